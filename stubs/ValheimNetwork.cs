// Stand-in for the game's networking and world data (assembly_valheim): ZPackage, ZDO, ZDOMan, ZNet and ZRoutedRpc of a listen server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same on every run and every peer.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars { public static readonly int s_playerID = "playerID".GetStableHashCode(); }

/// <summary>One networked object's data: typed fields keyed by the stable hash of their names.</summary>
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    internal readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    internal readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    internal readonly Dictionary<int, ZDOID> ids = new Dictionary<int, ZDOID>();
    int prefab;
    long owner;
    Vector3 position;
    ObjectType type;
    public bool Persistent { get; set; }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => ids[name.GetStableHashCode()] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;
    public int GetInt(string name, int defaultValue = 0) => ints.TryGetValue(name.GetStableHashCode(), out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => strings.TryGetValue(name.GetStableHashCode(), out string v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => ids.TryGetValue(name.GetStableHashCode(), out ZDOID v) ? v : ZDOID.None;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public void SetOwner(long uid) => owner = uid;
    public void SetType(ObjectType value) => type = value;
}

public static class ZDOExtraData
{
    /// <summary>Hands out a ZDO's stored fields by type; floats, vectors, rotations and byte arrays are never stored here.</summary>
    public static bool GetData(ZDOID id, out Dictionary<int, float> floats, out Dictionary<int, Vector3> vectors, out Dictionary<int, Quaternion> rotations,
        out Dictionary<int, int> ints, out Dictionary<int, long> longs, out Dictionary<int, string> strings, out Dictionary<int, byte[]> arrays, out Dictionary<int, ZDOID> ids)
    {
        ZDO z = ZDOMan.instance?.GetZDO(id);
        floats = null; vectors = null; rotations = null; arrays = null;
        ints = z?.ints; longs = z?.longs; strings = z?.strings; ids = z?.ids;
        return z != null;
    }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    const int ChunkSize = 16;
    readonly List<ZDO> objects = new List<ZDO>();
    readonly Dictionary<ZDOID, ZDO> byId = new Dictionary<ZDOID, ZDO>();
    uint nextId = 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var z = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), nextId++) };
        z.SetPosition(position); z.SetPrefab(prefabHash); z.SetOwner(ZNet.GetUID());
        objects.Add(z); byId.Add(z.m_uid, z);
        return z;
    }

    public ZDO GetZDO(ZDOID id) => byId.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO z)
    {
        if (byId.Remove(z.m_uid)) objects.Remove(z);
    }

    /// <summary>Looks at one chunk of objects per call from index on; true once the last chunk is done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode(), end = Math.Min(objects.Count, index + ChunkSize);
        for (; index < end; index++) if (objects[index].GetPrefab() == hash) zdos.Add(objects[index]);
        return index >= objects.Count;
    }
}

public sealed class ZNetPeer { public long m_uid; public ZDOID m_characterID; public string m_playerName; }

public sealed class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }
    public static ZNet instance;
    internal static long uid;
    internal long worldUid;
    internal double time;
    internal readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public static long GetUID() => uid;
    public long GetWorldUID() => worldUid;
    public double GetTimeSeconds() => time;
    /// <summary>This world is a listen server: the host is the server.</summary>
    public bool IsServer() => true;
    public ZNetPeer GetServerPeer() => null;
    public ZNetPeer GetPeer(long peer) => peers.FirstOrDefault(p => p.m_uid == peer);
    public List<ZNetPeer> GetPeers() => peers.ToList();
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer) list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetZDOID() });
        list.AddRange(peers.Select(p => new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID }));
        return list;
    }
    /// <summary>Only the host is on the admin list.</summary>
    public bool IsAdmin(long peer) => peer == uid;
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, object>> handlers = new Dictionary<string, Action<long, object>>();

    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (sender, argument) => handler(sender, (T)argument);

    /// <summary>
    /// A call to this peer runs its handler at once with a fresh copy of the package; another peer's
    /// client is not simulated, so a call to it is logged.
    /// </summary>
    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        // Only the first parameter is passed on and the rest are dropped, whereas the game's
        // ZRoutedRpc serializes every parameter. A target of 0, which the game treats as
        // ZRoutedRpc.Everybody and delivers to all peers including this one, reaches no handler
        // here unless this peer's UID is 0; otherwise it is only logged.
        object argument = parameters[0] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[0];
        if (target == ZNet.GetUID()) { if (handlers.TryGetValue(method, out Action<long, object> handler)) handler(ZNet.GetUID(), argument); }
        else Host.Print("[rpc] " + method + " to " + (ZNet.instance.GetPeer(target)?.m_playerName ?? target.ToString()) + (argument is string text ? ": " + text : ""));
    }
}
