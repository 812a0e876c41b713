/*
 * Keeps the client's record of one granted collection, with the count granted for each item and
 * how many of each have been accepted so far. Deliver hands items out one at a time and calls the
 * save callback after each, so Encode can persist the record and Decode can restore it to resume.
 * Decode rejects data that fails any of its checks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProvisioningCache.Core
{
    /// <summary>The client's durable record of one granted collection, saved after every item.</summary>
    public sealed class CollectionDelivery
    {
        public long Request;
        public readonly Dictionary<string, int> Granted = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Accepted = new Dictionary<string, int>();

        public bool Matches(IReadOnlyDictionary<string, int> granted) { return CollectionLedger.EqualCounts(Granted, granted); }

        /// <summary>
        /// Each item is counted and saved as soon as it fits, so an interrupted delivery resumes
        /// without giving an item twice; an item that does not fit is left for the others.
        /// </summary>
        public void Deliver(Func<string, bool> addOne, Action saved)
        {
            foreach (KeyValuePair<string, int> item in Granted)
            {
                int accepted;
                Accepted.TryGetValue(item.Key, out accepted);
                // The loop stops at the first item addOne refuses and moves on to the next key.
                // The new count is written and saved before the next attempt, so with 3 granted
                // and 1 accepted, at most two more are tried.
                while (accepted < item.Value && addOne(item.Key)) { Accepted[item.Key] = ++accepted; saved(); }
            }
        }

        public string Encode()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // The leading 1 is the marker Decode requires before anything else.
                writer.Write(1); writer.Write(Request);
                CollectionLedger.WriteCounts(writer, Granted); CollectionLedger.WriteCounts(writer, Accepted);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static CollectionDelivery Decode(string data)
        {
            var delivery = new CollectionDelivery();
            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported collection delivery.");
                delivery.Request = reader.ReadInt64();
                if (delivery.Request <= 0) throw new InvalidDataException("Invalid delivery identity.");
                CollectionLedger.ReadCounts(reader, delivery.Granted); CollectionLedger.ReadCounts(reader, delivery.Accepted);
                CollectionLedger.ValidateAccepted(delivery.Granted, delivery.Accepted);
                // Bytes left over after both count tables make the record invalid rather than
                // being ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected delivery data.");
            }
            return delivery;
        }
    }
}
