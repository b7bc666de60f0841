using IgraphMcp.Tools;
using Microsoft.Extensions.Logging;

namespace IgraphMcp.Services.Licensing;

/// <summary>
/// Node-locked licence check. The key comes from MCP_IGRAPH_LICENSE_KEY and the machine from
/// the hardware fingerprint; only a valid answer of the licence server in this run makes the
/// licence valid. A cached licence is reported in the status but never taken in its place: the
/// product has no grace period.
/// </summary>
public class LicenseService : IDisposable
{
    public const string LicenseKeyVariable = "MCP_IGRAPH_LICENSE_KEY";

    /// <summary>Hours between two heartbeats while a licence is valid.</summary>
    public const int HeartbeatInterval = 1;

    private readonly KeygenClient _client;
    private readonly ILicenseCacheService _cache;
    private readonly IFingerprintService _fingerprintService;
    private readonly ILogger<LicenseService> _logger;
    private Timer? _heartbeatTimer;

    public LicenseService(KeygenClient client, ILicenseCacheService cache,
        IFingerprintService fingerprintService, ILogger<LicenseService> logger)
    {
        _client = client;
        _cache = cache;
        _fingerprintService = fingerprintService;
        _logger = logger;
    }

    /// <summary>The licence the server confirmed in this run; null until then.</summary>
    public CachedLicense? CurrentLicense { get; private set; }

    /// <summary>
    /// Asks the licence server whether the configured key is valid for this machine, activating
    /// the machine first where the licence has none yet. Every failure is a refusal with its reason.
    /// </summary>
    public async Task<(bool IsValid, string Message)> ValidateLicenseAsync()
    {
        var (isValid, message) = await CheckWithServerAsync();
        if (!isValid)
        {
            StopHeartbeat();
            CurrentLicense = null;
            _logger.LogWarning("License refused: {Message}", message);
        }
        return (isValid, message);
    }

    /// <summary>The same validation as at startup, run again now.</summary>
    public async Task<bool> RevalidateLicenseAsync() => (await ValidateLicenseAsync()).IsValid;

    private async Task<(bool, string)> CheckWithServerAsync()
    {
        var licenseKey = Environment.GetEnvironmentVariable(LicenseKeyVariable);
        if (string.IsNullOrEmpty(licenseKey))
            return (false, $"No license information found. Set the {LicenseKeyVariable} environment variable or install via MSI installer.");

        try
        {
            var fingerprint = _fingerprintService.GetFingerprint();
            string? machineId = null;
            var validation = await _client.ValidateLicenseAsync(licenseKey, fingerprint);
            var code = validation.Meta?.Code ?? "";

            if (validation.Meta is { Valid: false } && _client.NeedsActivation(code))
            {
                var lookup = await _client.LookupLicenseAsync(licenseKey);
                if (lookup.Data?.Id == null)
                    return (false, $"License lookup failed: {lookup.Error}");

                var activation = await _client.ActivateDeviceAsync(lookup.Data.Id, licenseKey, fingerprint);
                machineId = activation.Data?.Id;
                if (machineId == null)
                    return (false, $"Device activation failed: {activation.Errors?.FirstOrDefault()?.Detail ?? "no machine returned"}");

                validation = await _client.ValidateLicenseAsync(licenseKey, fingerprint, machineId);
                code = validation.Meta?.Code ?? "";
            }

            if (validation.Meta == null)
                return (false, "The license server gave no verdict");
            if (!validation.Meta.Valid)
            {
                return _client.IsLockedToAnotherMachine(code)
                    ? (false, $"License is locked to another machine: {validation.Meta.Detail}")
                    : (false, $"License is not valid: {validation.Meta.Detail} ({code})");
            }

            machineId ??= await _client.GetMachineIdAsync(licenseKey, fingerprint);
            var now = DateTime.UtcNow;
            CurrentLicense = new CachedLicense
            {
                LicenseKey = licenseKey,
                MachineId = machineId,
                LastValidated = now,
                ValidUntil = validation.Data?.Attributes?.Expiry ?? now.AddHours(HeartbeatInterval),
                LastHeartbeat = CurrentLicense?.LastHeartbeat
            };
            await SaveToCacheAsync(CurrentLicense);
            StartHeartbeat();
            return (true, "License is valid");
        }
        catch (LicenseException ex)
        {
            return (false, ex.Message);
        }
    }

    private async Task SaveToCacheAsync(CachedLicense license)
    {
        try
        {
            await _cache.SaveLicenseAsync(license);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License cache could not be written");
        }
    }

    private void StartHeartbeat()
    {
        var period = TimeSpan.FromHours(HeartbeatInterval);
        _heartbeatTimer ??= new Timer(_ => SendHeartbeatAsync().GetAwaiter().GetResult(), null, period, period);
    }

    private void StopHeartbeat()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
    }

    private async Task SendHeartbeatAsync()
    {
        var license = CurrentLicense;
        if (license?.MachineId == null)
            return;
        if (await _client.SendHeartbeatAsync(license.MachineId, license.LicenseKey))
        {
            license.LastHeartbeat = DateTime.UtcNow;
            try
            {
                await _cache.UpdateLastHeartbeatAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Heartbeat time could not be cached");
            }
        }
    }

    /// <summary>
    /// Status for the manage tool: IsValid, IsRequired, LicenseKey (masked), HeartbeatInterval and
    /// HasCachedLicense always; LastHeartbeat, ValidUntil and LastValidated when known.
    /// </summary>
    public Dictionary<string, object> GetLicenseStatus()
    {
        var cached = _cache.LoadLicenseAsync().GetAwaiter().GetResult();
        var known = CurrentLicense ?? cached;
        var key = CurrentLicense?.LicenseKey
            ?? Environment.GetEnvironmentVariable(LicenseKeyVariable) ?? cached?.LicenseKey ?? "";

        var status = new Dictionary<string, object>
        {
            ["IsValid"] = CurrentLicense != null,
            ["IsRequired"] = true,
            ["LicenseKey"] = GroupedGraphTools.MaskLicenseKey(key),
            ["HeartbeatInterval"] = HeartbeatInterval,
            ["HasCachedLicense"] = cached != null
        };
        if (known?.LastHeartbeat != null)
            status["LastHeartbeat"] = known.LastHeartbeat.Value;
        if (known != null)
        {
            status["ValidUntil"] = known.ValidUntil;
            status["LastValidated"] = known.LastValidated;
        }
        return status;
    }

    public void Dispose() => StopHeartbeat();
}
