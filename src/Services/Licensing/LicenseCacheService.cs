/*
 * Keeps the last server-confirmed licence in one file, in a folder chosen per OS. The file holds
 * JSON, wrapped with DPAPI at machine scope on Windows. Save and load both take the path from
 * GetCacheFilePath, so the file written is the one read back. Load turns any read, unprotect or
 * parse failure into null with a warning. The freshness check and the heartbeat update both build
 * on that load.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace IgraphMcp.Services.Licensing;

/// <summary>
/// Keeps the last confirmed licence in license.json, in the folder that the manage tool's
/// clear_license_cache deletes from. On Windows the bytes are protected with DPAPI at
/// LocalMachine scope; elsewhere the file holds the JSON as it is.
/// </summary>
public class LicenseCacheService : ILicenseCacheService
{
    /// <summary>
    /// A cache entry counts as fresh for 24 hours after LastValidated. For example, one validated
    /// 23 hours ago is fresh and one validated 25 hours ago is not.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(24);
    private readonly ILogger<LicenseCacheService> _logger;

    public LicenseCacheService(ILogger<LicenseCacheService> logger)
    {
        _logger = logger;
    }

    public string GetCacheFilePath()
    {
        var folder = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "MCP Igraph")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MCP Igraph");
        return Path.Combine(folder, "license.json");
    }

    public async Task SaveLicenseAsync(CachedLicense license)
    {
        var path = GetCacheFilePath();
        // This creates the folder on the first save. An existing folder is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(license);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine);
        await File.WriteAllBytesAsync(path, bytes);
    }

    public async Task<CachedLicense?> LoadLicenseAsync()
    {
        var path = GetCacheFilePath();
        if (!File.Exists(path))
            return null;
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            if (OperatingSystem.IsWindows())
                bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            return JsonSerializer.Deserialize<CachedLicense>(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License cache could not be read");
            return null;
        }
    }

    public async Task<bool> IsCachedLicenseValidAsync()
    {
        var license = await LoadLicenseAsync();
        // The comparison is strict, so an age of exactly 24 hours is stale. LastValidated is set
        // from UtcNow by LicenseService.
        return license != null && DateTime.UtcNow - license.LastValidated < CacheDuration;
    }

    public Task ClearCacheAsync()
    {
        var path = GetCacheFilePath();
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    public async Task UpdateLastHeartbeatAsync()
    {
        // Reads, changes and rewrites the whole entry. Save errors are not caught here and reach
        // the caller.
        var license = await LoadLicenseAsync();
        if (license == null)
            return;
        license.LastHeartbeat = DateTime.UtcNow;
        await SaveLicenseAsync(license);
    }
}
