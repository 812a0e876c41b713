/*
 * StateCodec turns a CacheState into a base64 string and back. These tests check that a round trip
 * loses nothing and that Decode rejects a record with one bad field. Record writes a valid record
 * with BinaryWriter in the field order Decode reads, so each of its parameters corrupts one field.
 */
using System;
using System.IO;
using ProvisioningCache.Core;
using Xunit;

namespace ProvisioningCache.Tests.Core
{
    public class StateCodecTests
    {
        [Fact]
        public void RoundTripKeepsEveryField()
        {
            var state = new CacheState { Tier = 3, SpeedRank = 2, StorageRank = 1, AllocationRank = 4, AllocationUnlocked = true, Locked = true,
                RemoteAccessUnlocked = true, LastWorldSeconds = 123.5, BoundUser = 77, BoundId = 9 };
            state.Resources["Stone"].Unlocked = true; state.Resources["Stone"].Percent = 5; state.Resources["Stone"].Stored = 12; state.Resources["Stone"].Progress = 0.25;
            string encoded = StateCodec.Encode(state);
            CacheState decoded = StateCodec.Decode(encoded);
            // Re-encoding the decoded state must give the identical string, which covers every
            // field at once.
            Assert.Equal(encoded, StateCodec.Encode(decoded));
            Assert.Equal(12, decoded.Resources["Stone"].Stored);
            Assert.True(decoded.Locked);
        }

        /// <summary>A record written field by field, so one field at a time can be made wrong.</summary>
        static string Record(int marker = 1, int tier = 1, string firstId = "Wood", string secondId = "Stone", int percent = 70, double progress = 0, bool trailing = false)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // The leading fields are the marker, the tier, then three ints, four bools, a double,
            // a long and a uint, all left at zero.
            w.Write(marker); w.Write(tier); w.Write(0); w.Write(0); w.Write(0);
            w.Write(false); w.Write(false); w.Write(false); w.Write(false); w.Write(0d); w.Write(0L); w.Write(0u);
            // The entry count is followed by one entry per resource: an id string, a bool, the
            // percent, an int and the progress.
            w.Write(2);
            w.Write(firstId); w.Write(true); w.Write(percent); w.Write(0); w.Write(progress);
            w.Write(secondId); w.Write(false); w.Write(0); w.Write(0); w.Write(0d);
            // Adds one extra byte after the last entry.
            if (trailing) w.Write((byte)0);
            return Convert.ToBase64String(stream.ToArray());
        }

        [Fact]
        public void DamagedRecordsAreRejected()
        {
            // The defaults decode, so each failure below comes from the one changed field.
            Assert.Equal(70, StateCodec.Decode(Record()).Resources["Wood"].Percent);
            // The cases are a wrong marker, tier 9, an id other than Wood first, Wood repeated as
            // the second id, percent 101, negative progress and trailing data.
            foreach (string data in new[] { Record(marker: 2), Record(tier: 9), Record(firstId: "Planks"), Record(secondId: "Wood"),
                Record(percent: 101), Record(progress: -1), Record(trailing: true) })
                Assert.Throws<InvalidDataException>(() => StateCodec.Decode(data));
        }
    }
}
