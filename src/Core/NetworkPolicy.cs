namespace ProvisioningCache.Core
{
    public static class NetworkPolicy
    {
        /// <summary>The window closes beyond 5 m; the rest is room for position lag.</summary>
        public const double NearbyRange = 10;

        public static bool IsNewRequest(long nonce, long last) { return nonce > last; }

        /// <summary>Every price depends on the tier and the ranks, so a quote holds only while they do.</summary>
        public static bool QuoteMatches(CacheState state, int tier, int speed, int storage, int allocation)
        { return state.Tier == tier && state.SpeedRank == speed && state.StorageRank == storage && state.AllocationRank == allocation; }

        /// <summary>
        /// Returns "" when allowed, else the reason the player sees. Without a state only the access
        /// itself is checked.
        /// </summary>
        public static string Authorize(long player, long owner, double distance, string action, CacheAccess access, bool isAdmin, CacheState state)
        {
            bool isOwner = player == owner;
            if (access == CacheAccess.AdminRemote) { if (!isAdmin) return "Server admin access required."; }
            else if (access == CacheAccess.OwnerRemote)
            {
                if (!isOwner) return "You can only open your own cache remotely.";
                if (state != null && !state.RemoteAccessUnlocked) return "Buy Remote Access to open your cache from anywhere.";
            }
            else if (!(distance <= NearbyRange)) return "Move closer to the cache.";
            if (state == null) return "";
            bool manager = isOwner || access == CacheAccess.AdminRemote;
            switch (action)
            {
                case "initialize": return manager ? "" : "Only the owner can set up this cache.";
                case "allocate": return manager ? "" : "Only the owner can change allocation.";
                case "purchase": return manager ? "" : "Only the owner can upgrade.";
                case "lock": return isOwner && state.LockControlUnlocked ? "" : "Only the owner with Lock Control can change the lock.";
                case "collect": return !state.Locked || isOwner ? "" : "This cache is locked. Only its owner can collect.";
                default: return "Unknown cache action.";
            }
        }
    }
}
