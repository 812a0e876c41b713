/*
 * Checks NetworkPolicy.Authorize, which returns an empty string when an action is allowed and a
 * message when it is not. Authorize takes the acting player, the owner, a distance, an action
 * name, the access route, a boolean flag and the cache state, and it checks access before action
 * rights. Also checks that repeated request numbers and stale upgrade quotes are rejected.
 */
using ProvisioningCache.Core;
using Xunit;

namespace ProvisioningCache.Tests.Core
{
    public class NetworkPolicyTests
    {
        const long Owner = 1, Visitor = 2;

        [Fact]
        public void AccessIsCheckedFirst()
        {
            var state = new CacheState();
            // Admin remote access with the flag false is refused with the admin message.
            Assert.Equal("Server admin access required.", NetworkPolicy.Authorize(Visitor, Owner, 0, "collect", CacheAccess.AdminRemote, false, state));
            // A non-owner cannot use owner remote access, even with the flag true.
            Assert.NotEqual("", NetworkPolicy.Authorize(Visitor, Owner, 0, "collect", CacheAccess.OwnerRemote, true, state));
            // The owner's remote access is refused while the state lacks Remote Access, but a null
            // state lets it pass.
            Assert.NotEqual("", NetworkPolicy.Authorize(Owner, Owner, 0, "collect", CacheAccess.OwnerRemote, false, state));
            Assert.Equal("", NetworkPolicy.Authorize(Owner, Owner, 0, "collect", CacheAccess.OwnerRemote, false, null));
            // Nearby access allows a distance of exactly 10 but not 10.5.
            Assert.NotEqual("", NetworkPolicy.Authorize(Owner, Owner, 10.5, "collect", CacheAccess.Nearby, false, state));
            Assert.Equal("", NetworkPolicy.Authorize(Owner, Owner, 10, "collect", CacheAccess.Nearby, false, state));
        }

        [Fact]
        public void ActionsNeedTheirRights()
        {
            // Both lock switches are on, so only the action rules decide.
            var state = new CacheState { LockControlUnlocked = true, Locked = true };
            Assert.Equal("Only the owner can change allocation.", NetworkPolicy.Authorize(Visitor, Owner, 1, "allocate", CacheAccess.Nearby, true, state));
            Assert.Equal("Only the owner can upgrade.", NetworkPolicy.Authorize(Visitor, Owner, 1, "purchase", CacheAccess.Nearby, true, state));
            // Purchase passes for a non-owner through admin remote access with the flag true,
            // unlike allocate and lock.
            Assert.Equal("", NetworkPolicy.Authorize(Visitor, Owner, 1, "purchase", CacheAccess.AdminRemote, true, state));
            Assert.Equal("Only the owner with Lock Control can change the lock.", NetworkPolicy.Authorize(Visitor, Owner, 1, "lock", CacheAccess.AdminRemote, true, state));
            // A locked cache refuses collection by anyone but its owner, even through admin
            // access.
            Assert.Equal("This cache is locked. Only its owner can collect.", NetworkPolicy.Authorize(Visitor, Owner, 1, "collect", CacheAccess.AdminRemote, true, state));
            Assert.Equal("", NetworkPolicy.Authorize(Owner, Owner, 1, "collect", CacheAccess.Nearby, false, state));
            // collect_all is refused, even for the owner standing nearby.
            Assert.NotEqual("", NetworkPolicy.Authorize(Owner, Owner, 1, "collect_all", CacheAccess.Nearby, false, state));
            state.LockControlUnlocked = false;
            // Without Lock Control, the owner can no longer change the lock.
            Assert.NotEqual("", NetworkPolicy.Authorize(Owner, Owner, 1, "lock", CacheAccess.Nearby, false, state));
        }

        [Fact]
        public void RequestsAndQuotesMustBeCurrent()
        {
            // A request number equal to the last one seen is not new; a larger one is.
            Assert.False(NetworkPolicy.IsNewRequest(5, 5));
            Assert.True(NetworkPolicy.IsNewRequest(6, 5));
            var state = new CacheState { Tier = 2, SpeedRank = 1, StorageRank = 3, AllocationRank = 4 };
            Assert.True(NetworkPolicy.QuoteMatches(state, 2, 1, 3, 4));
            // One differing rank is enough to make the quote stale.
            Assert.False(NetworkPolicy.QuoteMatches(state, 2, 1, 3, 5));
        }
    }
}
