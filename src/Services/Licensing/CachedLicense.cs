namespace IgraphMcp.Services.Licensing;

/// <summary>
/// The licence as last confirmed by the licence server, kept in memory and in the cache file.
/// </summary>
public class CachedLicense
{
    public string LicenseKey { get; set; } = string.Empty;
    public string? MachineId { get; set; }
    public string MachineName { get; set; } = Environment.MachineName;
    public DateTime LastValidated { get; set; }
    public DateTime ValidUntil { get; set; }
    public DateTime? LastHeartbeat { get; set; }
}
