namespace ProvisioningCache.Core
{
    /// <summary>How a request reaches the cache: beside it, the owner from afar, or an admin.</summary>
    public enum CacheAccess { Nearby, OwnerRemote, AdminRemote }
}
