using System.Threading.Tasks;

namespace IgraphMcp.Services.Licensing
{
    /// <summary>
    /// Persists one cached license, along with its last heartbeat time, at the path returned by
    /// GetCacheFilePath. LoadLicenseAsync returns null when no license is cached. Validity is
    /// judged against a cache duration, so a stored license can be present yet no longer valid.
    /// </summary>
    public interface ILicenseCacheService
    {
        /// <summary>Save license response to cache.</summary>
        Task SaveLicenseAsync(CachedLicense license);

        /// <summary>Load license from cache.</summary>
        Task<CachedLicense?> LoadLicenseAsync();

        /// <summary>Check if cached license is valid (within cache duration).</summary>
        Task<bool> IsCachedLicenseValidAsync();

        /// <summary>Clear cached license.</summary>
        Task ClearCacheAsync();

        /// <summary>Update last heartbeat time.</summary>
        Task UpdateLastHeartbeatAsync();

        /// <summary>Get cache file path.</summary>
        string GetCacheFilePath();
    }
}
