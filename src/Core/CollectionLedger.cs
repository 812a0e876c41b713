/*
 * Tracks material deliveries from a cache, with at most one receipt per player. Reserve sets stock
 * aside against a player's numbered request, and Available subtracts every incomplete reservation
 * from stored counts, so two pending requests cannot claim the same items. Acknowledge deducts the
 * counts the player accepted and completes the receipt. A repeated Reserve with the same request,
 * or a repeated Acknowledge with the same counts, returns the existing receipt. Encode and Decode
 * store the receipts as base64, and Decode checks them against the passed state's stock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProvisioningCache.Core
{
    /// <summary>
    /// Granted holds what was set aside at reservation and Accepted holds what was actually
    /// deducted. Zero counts are never stored in either.
    /// </summary>
    public sealed class CollectionReservation
    {
        public long Player, Request;
        public bool Complete;
        public readonly Dictionary<string, int> Granted = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Accepted = new Dictionary<string, int>();
    }

    /// <summary>Server-owned idempotency ledger for material delivery.</summary>
    public sealed class CollectionLedger
    {
        /// <summary>
        /// Keyed by player, so a newer request replaces that player's completed receipt instead of
        /// adding a second one.
        /// </summary>
        readonly Dictionary<long, CollectionReservation> receipts = new Dictionary<long, CollectionReservation>();
        public bool HasPending { get { foreach (CollectionReservation r in receipts.Values) if (!r.Complete) return true; return false; } }
        public CollectionReservation Find(long player) { CollectionReservation r; return receipts.TryGetValue(player, out r) ? r : null; }
        /// <summary>
        /// Only incomplete receipts hold stock back, and checked addition throws on overflow.
        /// Example: 10 stored with pending grants of 4 and 3 leaves 3, and grants above stock floor
        /// at 0.
        /// </summary>
        public int Available(CacheState state, string id)
        {
            int reserved = 0;
            foreach (CollectionReservation r in receipts.Values)
            {
                int count;
                if (!r.Complete && r.Granted.TryGetValue(id, out count)) reserved = checked(reserved + count);
            }
            return Math.Max(0, state.Resources[id].Stored - reserved);
        }

        /// <summary>
        /// A repeat of the current request returns the stored receipt unchanged even if wanted
        /// differs, so retries do not reserve twice. A different request is refused while the
        /// current one is pending, and a lower-numbered one is refused after it completes.
        /// </summary>
        public CollectionReservation Reserve(CacheState state, long player, long request, IReadOnlyDictionary<string, int> wanted)
        {
            if (player == 0 || request <= 0) throw new InvalidDataException("Invalid collection identity.");
            CollectionReservation existing = Find(player);
            if (existing != null)
            {
                if (existing.Request == request) return existing;
                if (!existing.Complete) throw new InvalidOperationException("Finish the pending collection before starting another.");
                if (request < existing.Request) throw new InvalidOperationException("Stale collection request.");
            }
            // Keys and counts are all checked before any reservation is built.
            foreach (KeyValuePair<string, int> item in wanted)
                if (!state.Resources.ContainsKey(item.Key) || item.Value < 0 || item.Value > 100000)
                    throw new InvalidDataException("Invalid requested item count.");
            // The cap of 1024 applies only to new players, because an existing player's entry is
            // overwritten.
            if (existing == null && receipts.Count >= 1024) throw new InvalidOperationException("Collection receipt capacity reached.");
            var reservation = new CollectionReservation { Player = player, Request = request };
            foreach (Resource resource in Catalog.Resources)
            {
                int requested;
                if (!wanted.TryGetValue(resource.Id, out requested)) continue;
                // The player's old receipt is complete and the new one is not yet stored, so
                // neither counts here. Example: wanting 5 with 3 available grants 3, and with none
                // available the resource is left out.
                int granted = Math.Min(requested, Available(state, resource.Id));
                if (granted > 0) reservation.Granted.Add(resource.Id, granted);
            }
            // An empty grant completes at once, so it never blocks the player's next request.
            reservation.Complete = reservation.Granted.Count == 0;
            receipts[player] = reservation;
            return reservation;
        }

        public CollectionReservation Acknowledge(CacheState state, long player, long request, IReadOnlyDictionary<string, int> accepted)
        {
            CollectionReservation receipt = Find(player);
            if (receipt == null || receipt.Request != request) throw new InvalidOperationException("Collection receipt not found.");
            // Each accepted count must lie between 0 and its granted count, and only granted
            // resources may appear.
            ValidateAccepted(receipt.Granted, accepted);
            if (receipt.Complete)
            {
                // A replay must carry the same counts, with absent keys read as zero.
                if (!EqualCounts(receipt.Accepted, accepted)) throw new InvalidDataException("Completed receipt cannot be changed.");
                return receipt;
            }
            // All counts are checked before any is deducted, so a shortfall throws with stock
            // untouched.
            foreach (KeyValuePair<string, int> item in accepted)
                if (state.Resources[item.Key].Stored < item.Value) throw new InvalidDataException("Reserved stock is missing.");
            foreach (KeyValuePair<string, int> item in accepted)
                if (item.Value > 0) { state.Resources[item.Key].Stored -= item.Value; receipt.Accepted.Add(item.Key, item.Value); }
            // Granted items that were not accepted stay in stock and become available again once
            // the receipt is complete.
            receipt.Complete = true;
            return receipt;
        }

        internal static void ValidateAccepted(IReadOnlyDictionary<string, int> granted, IReadOnlyDictionary<string, int> accepted)
        {
            foreach (KeyValuePair<string, int> item in accepted)
            {
                int grantedCount;
                if (item.Value < 0 || !granted.TryGetValue(item.Key, out grantedCount) || item.Value > grantedCount)
                    throw new InvalidDataException("Invalid delivered item count.");
            }
        }

        internal static bool EqualCounts(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b)
        {
            // Missing keys count as zero in both directions, so {Stone: 0} equals an empty map.
            foreach (KeyValuePair<string, int> item in a) { int other; if (item.Value != (b.TryGetValue(item.Key, out other) ? other : 0)) return false; }
            foreach (KeyValuePair<string, int> item in b) { int other; if (item.Value != (a.TryGetValue(item.Key, out other) ? other : 0)) return false; }
            return true;
        }

        public string Encode()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Layout: version 1, then the receipt count, then for each receipt the player,
                // request, completion flag, granted counts and accepted counts.
                writer.Write(1); writer.Write(receipts.Count);
                foreach (CollectionReservation r in receipts.Values)
                {
                    writer.Write(r.Player); writer.Write(r.Request); writer.Write(r.Complete);
                    WriteCounts(writer, r.Granted); WriteCounts(writer, r.Accepted);
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static CollectionLedger Decode(string data, CacheState state)
        {
            var ledger = new CollectionLedger();
            if (string.IsNullOrEmpty(data)) return ledger;
            // The limit is on the length of the base64 text and is checked before conversion.
            if (data.Length > 1048576) throw new InvalidDataException("Collection ledger is too large.");
            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported collection ledger.");
                int count = reader.ReadInt32();
                if (count < 0 || count > 1024) throw new InvalidDataException("Invalid receipt count.");
                for (int index = 0; index < count; index++)
                {
                    var r = new CollectionReservation { Player = reader.ReadInt64(), Request = reader.ReadInt64(), Complete = reader.ReadBoolean() };
                    // A zero player, a non-positive request or a duplicate player rejects the
                    // whole ledger.
                    if (r.Player == 0 || r.Request <= 0 || ledger.receipts.ContainsKey(r.Player)) throw new InvalidDataException("Invalid receipt identity.");
                    ReadCounts(reader, r.Granted); ReadCounts(reader, r.Accepted); ValidateAccepted(r.Granted, r.Accepted);
                    if (!r.Complete && r.Accepted.Count > 0) throw new InvalidDataException("Incomplete server receipt has delivery counts.");
                    ledger.receipts.Add(r.Player, r);
                }
                // Trailing bytes are rejected here, and short data makes BinaryReader throw.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected ledger data.");
            }
            foreach (Resource resource in Catalog.Resources)
            {
                // Repeats the Available sum for each resource, so pending reservations above the
                // passed state's stock fail the load.
                int reserved = 0; foreach (CollectionReservation r in ledger.receipts.Values) { int count; if (!r.Complete && r.Granted.TryGetValue(resource.Id, out count)) reserved = checked(reserved + count); }
                if (reserved > state.Resources[resource.Id].Stored) throw new InvalidDataException("Reserved stock exceeds stored stock.");
            }
            return ledger;
        }

        internal static void WriteCounts(BinaryWriter writer, IReadOnlyDictionary<string, int> counts)
        {
            // Each entry is written as a length-prefixed string key followed by its count.
            writer.Write(counts.Count);
            foreach (KeyValuePair<string, int> item in counts) { writer.Write(item.Key); writer.Write(item.Value); }
        }

        internal static void ReadCounts(BinaryReader reader, Dictionary<string, int> counts)
        {
            int count = reader.ReadInt32();
            // At most one entry per catalog resource is allowed. Amounts must be 1 to 100000,
            // which the ledger's own writes meet because zero counts are never stored and requests
            // cap at 100000.
            if (count < 0 || count > Catalog.Resources.Length) throw new InvalidDataException("Invalid material count.");
            for (int index = 0; index < count; index++)
            {
                string id = reader.ReadString(); int amount = reader.ReadInt32();
                if (Catalog.Find(id) == null || amount <= 0 || amount > 100000 || counts.ContainsKey(id)) throw new InvalidDataException("Invalid material receipt.");
                counts.Add(id, amount);
            }
        }
    }
}
