/*
 * Exercises the collection path in three parts. A CollectionDelivery hands granted items out one
 * at a time and saves after each one. A CollectionLedger reserves stock per request against a
 * CacheState and deducts only what a player accepted. CacheTarget turns typed text into an owner
 * id. The delivery and ledger tests go through Encode/Decode, so a saved string must be enough to
 * resume from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProvisioningCache.Core;
using Xunit;

namespace ProvisioningCache.Tests.Core
{
    public class CollectionTests
    {
        static CacheState Stocked(int wood, int stone)
        {
            var state = new CacheState();
            // Only Stored is set; every other resource field keeps the CacheState defaults.
            state.Resources["Wood"].Stored = wood; state.Resources["Stone"].Stored = stone;
            return state;
        }

        [Fact]
        public void AnInterruptedDeliveryResumesWithoutGivingTwice()
        {
            var delivery = new CollectionDelivery { Request = 7 };
            delivery.Granted.Add("Wood", 3); delivery.Granted.Add("Stone", 2);
            string saved = delivery.Encode();
            int given = 0;
            // The give callback succeeds twice and throws on the third item, while the save
            // callback re-encodes after each give, so saved holds the state just before the crash.
            Assert.Throws<IOException>(() => delivery.Deliver(id => { if (given == 2) throw new IOException("crash"); given++; return true; }, () => saved = delivery.Encode()));
            CollectionDelivery resumed = CollectionDelivery.Decode(saved);
            Assert.True(resumed.Matches(new Dictionary<string, int> { ["Wood"] = 3, ["Stone"] = 2 }));
            var received = new List<string>();
            // The asserts require the resumed delivery to skip what was already given: only one
            // Wood (refused here) and two Stone remain, and the two earlier Wood stay recorded as
            // accepted.
            resumed.Deliver(id => { if (id == "Wood") return false; received.Add(id); return true; }, () => { });
            Assert.Equal(new[] { "Stone", "Stone" }, received);
            Assert.Equal(2, resumed.Accepted["Wood"]);
            // A four-byte record that is not a valid delivery must fail with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => CollectionDelivery.Decode(Convert.ToBase64String(new byte[] { 2, 0, 0, 0 })));
        }

        [Fact]
        public void ReservationsHoldStockForOthers()
        {
            var state = Stocked(10, 0);
            var ledger = new CollectionLedger();
            // With 10 Wood stored, request 1 takes 6, request 2 gets only the 4 left, and request
            // 3, with nothing left, still reports Complete.
            Assert.Equal(6, ledger.Reserve(state, 1, 1, new Dictionary<string, int> { ["Wood"] = 6 }).Granted["Wood"]);
            Assert.Equal(4, ledger.Reserve(state, 2, 1, new Dictionary<string, int> { ["Wood"] = 6 }).Granted["Wood"]);
            Assert.True(ledger.Reserve(state, 3, 1, new Dictionary<string, int> { ["Wood"] = 6 }).Complete);
            // Reserving again with the same first two arguments returns the existing reservation
            // unchanged, and the new amount is ignored.
            Assert.Same(ledger.Find(1), ledger.Reserve(state, 1, 1, new Dictionary<string, int> { ["Wood"] = 1 }));
            // The same first argument with a different second one is refused.
            Assert.Throws<InvalidOperationException>(() => ledger.Reserve(state, 1, 2, new Dictionary<string, int> { ["Wood"] = 1 }));
        }

        [Fact]
        public void AcknowledgeDeductsOnlyWhatWasAccepted()
        {
            var state = Stocked(10, 5);
            var ledger = new CollectionLedger();
            ledger.Reserve(state, 1, 5, new Dictionary<string, int> { ["Wood"] = 8, ["Stone"] = 5 });
            // Acknowledging more than was granted (9 against 8) is rejected.
            Assert.Throws<InvalidDataException>(() => ledger.Acknowledge(state, 1, 5, new Dictionary<string, int> { ["Wood"] = 9 }));
            ledger.Acknowledge(state, 1, 5, new Dictionary<string, int> { ["Wood"] = 3 });
            // Only the 3 accepted Wood leave storage, so 10 − 3 = 7, and the granted Stone is
            // untouched.
            Assert.Equal((7, 5), (state.Resources["Wood"].Stored, state.Resources["Stone"].Stored));
            // Available equals Stored, so the acknowledged reservation no longer holds back the
            // other 5 granted Wood.
            Assert.Equal(7, ledger.Available(state, "Wood"));
            // After an acknowledge with 5 as the second argument, a reservation under the same
            // first argument with 4 is refused.
            Assert.Throws<InvalidOperationException>(() => ledger.Reserve(state, 1, 4, new Dictionary<string, int> { ["Wood"] = 1 }));
            // The decoded copy keeps the accepted amounts.
            CollectionLedger copy = CollectionLedger.Decode(ledger.Encode(), state);
            Assert.Equal(3, copy.Find(1).Accepted["Wood"]);
        }

        [Fact]
        public void LedgerDecodeRejectsGrantsBeyondStockAndTrailingData()
        {
            var state = Stocked(10, 0);
            var ledger = new CollectionLedger();
            ledger.Reserve(state, 1, 1, new Dictionary<string, int> { ["Wood"] = 10 });
            string encoded = ledger.Encode();
            // A ledger granting 10 Wood cannot be loaded against a state that holds only 9.
            Assert.Throws<InvalidDataException>(() => CollectionLedger.Decode(encoded, Stocked(9, 0)));
            // Appending one zero byte makes an otherwise valid record fail.
            Assert.Throws<InvalidDataException>(() => CollectionLedger.Decode(Convert.ToBase64String([.. Convert.FromBase64String(encoded), 0]), state));
        }

        [Fact]
        public void TargetsResolveByIdOrUniqueName()
        {
            var owners = new Dictionary<long, string> { [11] = "Astrid", [12] = "Bjorn", [13] = "bjorn", [14] = "Old Erik" };
            // Resolve returns an empty string on success; a quoted name matches regardless of case
            // and may contain a space.
            Assert.Equal(("", 14L), (CacheTarget.Resolve("\"old erik\"", owners, out long owner), owner));
            Assert.Equal(("", 11L), (CacheTarget.Resolve("11", owners, out owner), owner));
            // An id that is not in the map returns a message instead.
            Assert.NotEqual("", CacheTarget.Resolve("15", owners, out owner));
            // Both Bjorn and bjorn match BJORN, so the name is ambiguous, the message points to
            // ids, and owner is set to 0.
            Assert.Equal("Several cache owners have that name. Use their character ID from cache_admin.", CacheTarget.Resolve("BJORN", owners, out owner));
            Assert.Equal(0, owner);
        }
    }
}
