/*
 * Maps each player ID to one persistent account ZDO that holds the cache state, ledger and
 * revision, and mirrors that state onto the placed piece the state is bound to. Load rebuilds the
 * map from existing account ZDOs, and GetOrCreate seeds a new account from a piece. Attach, Pause
 * and Advance change the decoded state, and Save writes it back. Advance does not save, so its
 * caller must pass the same state to Save afterwards.
 */
namespace ProvisioningCache;

using System.Linq;
using ProvisioningCache.Core;

internal sealed class CacheAccounts(ZDOMan world)
{
    internal const string OwnerKey = "pc.account.owner";
    internal const string LinkKey = "pc.mp.account";
    internal const string LedgerKey = "pc.mp.collections";
    internal const string RevisionKey = "pc.mp.revision";

    internal System.Collections.Generic.IEnumerable<ZDO> Records => records.Values;
    /// <summary>
    /// Keyed by the owner ID stored under OwnerKey, so each owner has at most one indexed account.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, ZDO> records = [];

    internal ZDO? Find(long owner) => records.TryGetValue(owner, out var account) ? account : null;

    internal void Load(System.Collections.Generic.List<ZDO> accounts)
    {
        records.Clear();
        // Sorting by ZDO ID makes the kept account predictable when several share an owner: the
        // lowest (UserID, ID) wins, and later ones are reported and left untouched.
        foreach (var account in accounts.OrderBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID))
        {
            var owner = account.GetLong(OwnerKey, 0);
            if (owner == 0) continue;
            if (!records.TryAdd(owner, account))
            {
                Plugin.Instance.ReportError("Duplicate cache account preserved for player " + owner);
                continue;
            }
            account.SetOwner(ZNet.GetUID());
            account.Persistent = true;
        }
    }

    internal ZDO GetOrCreate(long owner, ZDO piece)
    {
        if (records.TryGetValue(owner, out var account)) return account;
        var encoded = piece.GetString(MultiplayerCache.StateKey, "");
        // A piece with no stored state starts a fresh state clocked at the current world time;
        // otherwise the piece's state carries over, along with its ledger.
        var state = encoded.Length == 0 ? new CacheState { LastWorldSeconds = ZNet.instance.GetTimeSeconds() } : StateCodec.Decode(encoded);
        var ledger = CollectionLedger.Decode(piece.GetString(LedgerKey, ""), state);
        account = world.CreateNewZDO(UnityEngine.Vector3.zero, Plugin.AccountPrefabName.GetStableHashCode());
        account.SetPrefab(Plugin.AccountPrefabName.GetStableHashCode());
        account.Persistent = true;
        account.SetType(ZDO.ObjectType.Solid);
        account.SetOwner(ZNet.GetUID());
        // Metadata is copied before OwnerKey and the piece marker are set, so those later writes
        // win over any copied values under the same keys.
        if (encoded.Length > 0) CopyPieceMetadata(piece, account);
        account.Set(OwnerKey, owner);
        RememberPiece(account, piece.m_uid);
        Save(account, state, ledger);
        records.Add(owner, account);
        return account;
    }

    internal void Attach(ZDO account, ZDO piece)
    {
        var state = StateCodec.Decode(account.GetString(MultiplayerCache.StateKey, ""));
        CacheOwner.Remember(account, piece);
        CacheBinding.Attach(state, piece.m_uid.UserID, piece.m_uid.ID, ZNet.instance.GetTimeSeconds());
        RememberPiece(account, piece.m_uid);
        Save(account, state);
    }

    internal void Pause(ZDO account)
    {
        var state = StateCodec.Decode(account.GetString(MultiplayerCache.StateKey, ""));
        CacheBinding.Pause(state, ZNet.instance.GetTimeSeconds());
        Save(account, state);
    }

    internal void Advance(ZDO account, CacheState state)
    {
        // Production only runs while the bound piece still exists and was created by this owner;
        // otherwise the state is paused at the current time.
        if (BoundPiece(account, state) is not null) Production.Advance(state, ZNet.instance.GetTimeSeconds(), true);
        else CacheBinding.Pause(state, ZNet.instance.GetTimeSeconds());
    }

    internal ZDO? FindForPiece(ZDOID id)
    {
        var piece = world.GetZDO(id);
        // Fast path: trust the piece's creator and link only when the account also marks this
        // piece; otherwise scan every account for the marker.
        if (piece?.GetPrefab() == Plugin.PrefabName.GetStableHashCode() &&
            records.TryGetValue(piece.GetLong("creator"), out var record) &&
            piece.GetZDOID(LinkKey) == record.m_uid && record.GetInt(PieceKey(id)) == 1) return record;
        return records.Values.FirstOrDefault(record => record.GetInt(PieceKey(id)) == 1);
    }

    internal void Save(ZDO account, CacheState state, CollectionLedger? ledger = null)
    {
        var encoded = StateCodec.Encode(state);
        // Each save bumps the revision and copies it to the bound piece, so an account at revision
        // 4 and its piece both end at 5.
        var revision = account.GetLong(RevisionKey, 0) + 1;
        account.SetOwner(ZNet.GetUID());
        account.Set(MultiplayerCache.StateKey, encoded);
        // Without a ledger argument the stored ledger is kept as is.
        if (ledger is not null) account.Set(LedgerKey, ledger.Encode());
        account.Set(RevisionKey, revision);
        if (BoundPiece(account, state) is not { } piece) return;
        piece.SetOwner(ZNet.GetUID());
        piece.Set(LinkKey, account.m_uid);
        piece.Set(MultiplayerCache.StateKey, encoded);
        piece.Set(RevisionKey, revision);
        piece.Set("pc.mp.used", account.GetInt("pc.mp.used"));
    }

    private ZDO? BoundPiece(ZDO account, CacheState state)
    {
        // A zero in either half of the bound ID means no piece is bound.
        if (state.BoundUser == 0 || state.BoundId == 0) return null;
        var id = new ZDOID(state.BoundUser, state.BoundId);
        var piece = world.GetZDO(id);
        return piece?.GetPrefab() == Plugin.PrefabName.GetStableHashCode() && piece.GetLong("creator") == account.GetLong(OwnerKey, 0) ? piece : null;
    }

    /// <summary>
    /// For user 12 and ID 34 the key is pc.account.piece.12.34.
    /// </summary>
    private static string PieceKey(ZDOID id) => "pc.account.piece." + id.UserID + "." + id.ID;
    private static void RememberPiece(ZDO account, ZDOID id) => account.Set(PieceKey(id), 1);

    private static void CopyPieceMetadata(ZDO source, ZDO target)
    {
        ZDOExtraData.GetData(source.m_uid, out _, out _, out _, out var ints, out var longs,
            out var strings, out _, out _);
        // Only int, long and string entries are copied.
        if (ints is not null) foreach (var pair in ints) target.Set(pair.Key, pair.Value, false);
        if (longs is not null) foreach (var pair in longs) target.Set(pair.Key, pair.Value);
        if (strings is not null) foreach (var pair in strings) target.Set(pair.Key, pair.Value);
    }
}
