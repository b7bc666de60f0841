/*
 * Derives a machine fingerprint by reading three hardware identifiers, joining the non-empty ones
 * with "|" and hashing the result with SHA-256 into an uppercase hex string. Each reader catches
 * its own failures and returns an empty string, so a missing source changes the hashed input
 * instead of stopping the hash. GetHardwareInfo runs the same readers and the fingerprint again to
 * report every value side by side.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace IgraphMcp.Services.Licensing;

/// <summary>
/// Generates unique hardware fingerprints based on Windows hardware components
/// Uses Machine GUID, CPU ID, and Motherboard Serial Number
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsFingerprintService : IFingerprintService
{
    /// <summary>
    /// Used for all diagnostics; the readers log only a short prefix of each value they find.
    /// </summary>
    private readonly ILogger<WindowsFingerprintService> _logger;
    
    public WindowsFingerprintService(ILogger<WindowsFingerprintService> logger)
    {
        _logger = logger;
    }
    
    public string GetFingerprint()
    {
        // The three readers never throw, so this catch only sees failures in joining, hashing or
        // logging, and it rethrows them as InvalidOperationException.
        try
        {
            // Collect hardware components
            var components = new List<string>
            {
                GetMachineGuid(),
                GetCpuId(),
                GetMotherboardSerial()
            };
            
            // Concatenate all components
            var combined = string.Join("|", components.Where(c => !string.IsNullOrEmpty(c)));
            
            _logger.LogDebug("Fingerprint components: {Count} items", components.Count);
            
            // Generate SHA-256 hash
            using var sha256 = SHA256.Create();
            // Empty components are dropped before joining, so with no CPU ID the input becomes
            // "guid|serial", which gives a different hash than when all three values are present.
            var bytes = Encoding.UTF8.GetBytes(combined);
            var hash = sha256.ComputeHash(bytes);
            
            // Convert to hex string (uppercase)
            var fingerprint = Convert.ToHexString(hash);
            
            // SHA-256 gives 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
            // characters; only the first 8 go to the log.
            _logger.LogInformation("Generated hardware fingerprint: {Fingerprint}...", fingerprint[..8]);
            
            return fingerprint;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate hardware fingerprint");
            throw new InvalidOperationException("Cannot generate hardware fingerprint", ex);
        }
    }
    
    /// <summary>
    /// Get Windows Machine GUID from registry
    /// This is a stable identifier that doesn't change unless OS is reinstalled
    /// </summary>
    private string GetMachineGuid()
    {
        try
        {
            // OpenSubKey returns null when the key is absent, and the null-conditional chain turns
            // that or a missing value into null, which is then handled like an empty value.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var guid = key?.GetValue("MachineGuid")?.ToString();
            
            if (string.IsNullOrEmpty(guid))
            {
                _logger.LogWarning("MachineGuid not found in registry");
                return "";
            }
            
            _logger.LogDebug("Machine GUID: {GUID}...", guid[..8]);
            return guid;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Machine GUID");
            return "";
        }
    }
    
    /// <summary>
    /// Get CPU ID using WMI (Windows Management Instrumentation)
    /// </summary>
    private string GetCpuId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            using var collection = searcher.Get();
            
            // Only the first Win32_Processor instance is used, and any further instances are
            // ignored.
            var processor = collection.Cast<ManagementObject>().FirstOrDefault();
            var cpuId = processor?["ProcessorId"]?.ToString();
            
            if (string.IsNullOrEmpty(cpuId))
            {
                _logger.LogWarning("CPU ID not available");
                return "";
            }
            
            _logger.LogDebug("CPU ID: {CpuId}...", cpuId[..8]);
            return cpuId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU ID");
            return "";
        }
    }
    
    /// <summary>
    /// Get Motherboard Serial Number using WMI
    /// </summary>
    private string GetMotherboardSerial()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var collection = searcher.Get();
            
            // Only the first board is read. A serial that trims to the placeholder text "Base
            // Board Serial Number" is treated as unavailable, like null or empty, so it never
            // enters the hash; a real serial is returned untrimmed.
            var board = collection.Cast<ManagementObject>().FirstOrDefault();
            var serial = board?["SerialNumber"]?.ToString();
            
            // Filter out default/invalid values
            if (string.IsNullOrEmpty(serial) || serial.Trim() == "Base Board Serial Number")
            {
                _logger.LogWarning("Motherboard serial not available or default value");
                return "";
            }
            
            _logger.LogDebug("Motherboard Serial: {Serial}...", serial[..4]);
            return serial;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get motherboard serial");
            return "";
        }
    }
    
    /// <summary>
    /// Get detailed hardware information for debugging
    /// </summary>
    public Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();
        
        try
        {
            // The readers run here and then run again inside GetFingerprint. If GetFingerprint
            // throws, the catch stores its message under "Error" and keeps the three entries
            // already set, while MachineName and the later keys are never added.
            info["MachineGuid"] = GetMachineGuid();
            info["CpuId"] = GetCpuId();
            info["MotherboardSerial"] = GetMotherboardSerial();
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get hardware info");
            info["Error"] = ex.Message;
        }
        
        return info;
    }
}
