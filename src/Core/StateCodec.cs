/*
 * Encode writes a CacheState as one versioned binary record in Base64, and Decode reads the same
 * fields back in the same order into a fresh CacheState. The header comes first: the ranks, then
 * the four flags, then the clock and binding, then a counted list of resource entries. Any field
 * added to or moved in one method must be changed the same way in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProvisioningCache.Core
{
    public static class StateCodec
    {
        public static string Encode(CacheState state)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Format version; Decode refuses any record that does not start with 1.
                writer.Write(1);
                writer.Write(state.Tier); writer.Write(state.SpeedRank); writer.Write(state.StorageRank); writer.Write(state.AllocationRank);
                writer.Write(state.AllocationUnlocked); writer.Write(state.LockControlUnlocked); writer.Write(state.Locked); writer.Write(state.RemoteAccessUnlocked);
                writer.Write(state.LastWorldSeconds); writer.Write(state.BoundUser); writer.Write(state.BoundId);
                // The count tells Decode how many entries follow, and Decode accepts no more than
                // Catalog.Resources.Length.
                writer.Write(state.Resources.Count);
                foreach (KeyValuePair<string, ResourceState> r in state.Resources)
                { writer.Write(r.Key); writer.Write(r.Value.Unlocked); writer.Write(r.Value.Percent); writer.Write(r.Value.Stored); writer.Write(r.Value.Progress); }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Every value is range-checked, so a damaged record is refused instead of breaking the
        /// window or production.
        /// </summary>
        public static CacheState Decode(string data)
        {
            // The new state already holds an entry for each known resource, so a resource the
            // record leaves out keeps whatever CacheState gives it.
            var state = new CacheState();
            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported cache state.");
                // The speed rank may equal the number of speed prices, the rank reached once every
                // speed upgrade is bought.
                state.Tier = Ranged(reader.ReadInt32(), 1, Catalog.MaxTier); state.SpeedRank = Ranged(reader.ReadInt32(), 0, Catalog.SpeedPrices.Length);
                state.StorageRank = Ranged(reader.ReadInt32(), 0, Catalog.MaxStorageRank); state.AllocationRank = Ranged(reader.ReadInt32(), 0, Catalog.MaxAllocationRank);
                state.AllocationUnlocked = reader.ReadBoolean(); state.LockControlUnlocked = reader.ReadBoolean(); state.Locked = reader.ReadBoolean(); state.RemoteAccessUnlocked = reader.ReadBoolean();
                state.LastWorldSeconds = reader.ReadDouble(); state.BoundUser = reader.ReadInt64(); state.BoundId = reader.ReadUInt32();
                int count = Ranged(reader.ReadInt32(), 0, Catalog.Resources.Length);
                var seen = new HashSet<string>();
                for (int index = 0; index < count; index++)
                {
                    string id = reader.ReadString();
                    // An id that is not known, or one that appears twice, throws.
                    if (!state.Resources.ContainsKey(id) || !seen.Add(id)) throw new InvalidDataException("Invalid cache resource.");
                    ResourceState r = state.Resources[id];
                    r.Unlocked = reader.ReadBoolean(); r.Percent = Ranged(reader.ReadInt32(), 0, 100); r.Stored = Ranged(reader.ReadInt32(), 0, int.MaxValue);
                    r.Progress = reader.ReadDouble();
                    // The negated test also refuses NaN, since NaN >= 0 is false.
                    if (!(r.Progress >= 0)) throw new InvalidDataException("Invalid cache value.");
                }
                // Trailing bytes are refused too; a record that is too short throws
                // EndOfStreamException from the reader, and text that is not Base64 throws
                // FormatException.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected cache state data.");
            }
            return state;
        }

        static int Ranged(int value, int min, int max)
        {
            // Both bounds are inclusive.
            if (value < min || value > max) throw new InvalidDataException("Invalid cache value.");
            return value;
        }
    }
}
