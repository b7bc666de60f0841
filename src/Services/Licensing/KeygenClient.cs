/*
 * Wraps a JSON:API licensing service over REST: it validates a license key against a machine
 * fingerprint, registers, pings, lists and deletes machine records, and looks up license details.
 * The constructor reads the account settings once into readonly fields. The shared _client serves
 * the validate-key calls, while each machine call builds its own RestClient and authenticates with
 * a "License <key>" header. ValidateLicenseAsync and ActivateDeviceAsync rethrow failures as
 * LicenseException; the other calls log and return false, null or an object carrying an error.
 * NeedsActivation and IsLockedToAnotherMachine interpret the Meta.Code that validation returns,
 * and the classes at the end are the System.Text.Json shapes of the response bodies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RestSharp;

namespace IgraphMcp.Services.Licensing;

public class KeygenClient
{
    /// <summary>
    /// Copied from KeygenConfig in the constructor; _apiUrl and _accountSlug together form the base
    /// path of every client this class creates.
    /// </summary>
    private readonly string _accountSlug;
    /// <summary>
    /// Sent as the product in the scope of ValidateLicenseAsync; LookupLicenseAsync sends no scope
    /// at all.
    /// </summary>
    private readonly string _productId;  
    private readonly string _policyId;
    private readonly string _apiUrl;
    /// <summary>
    /// Its base URL has no trailing slash, and it serves only the validate-key requests; the
    /// machine calls build clients whose base ends with a slash.
    /// </summary>
    private readonly RestClient _client;
    private readonly ILogger<KeygenClient> _logger;

    public KeygenClient(IConfiguration configuration, ILogger<KeygenClient> logger)
    {
        _logger = logger;
        var keygenConfig = new KeygenConfig();
        _accountSlug = keygenConfig.AccountSlug;
        _productId = keygenConfig.ProductId;
        _policyId = keygenConfig.PolicyId;
        _apiUrl = keygenConfig.ApiUrl;
        
        _client = new RestClient($"{_apiUrl}/accounts/{_accountSlug}");
        // Default headers go on every request made through _client, so the validate-key requests
        // don't set them per call.
        _client.AddDefaultHeader("Accept", "application/vnd.api+json");
        _client.AddDefaultHeader("Content-Type", "application/vnd.api+json");
        
        _logger.LogDebug("Keygen client initialized for account: {AccountSlug}", _accountSlug);
        _logger.LogDebug("Using Product ID: {ProductId}, Policy ID: {PolicyId}", _productId, _policyId);
    }

    /// <summary>
    /// Posts the key to validate-key with a scope of product and fingerprint, plus machine when
    /// machineId is given. A non-2xx status returns Valid=false with Code HTTP_ERROR instead of
    /// throwing. Any exception is rethrown as LicenseException, including the one Substring raises
    /// when the key is shorter than eight characters.
    /// </summary>
    public async Task<ValidationResponse> ValidateLicenseAsync(string licenseKey, string fingerprint, string? machineId = null)
    {
        try
        {
            var validationMode = machineId != null ? "with fingerprint + machine" : "with fingerprint only";
            _logger.LogInformation("Validating license key: {LicenseKey}... {ValidationMode}", 
                licenseKey.Substring(0, 8), validationMode);

            var request = new RestRequest("licenses/actions/validate-key", Method.Post);
            
            // Build the validation scope - include machine if given
            object validationBody;
            // A null machineId leaves the machine property out of the scope entirely rather than
            // sending it as null.
            if (machineId != null)
            {
                validationBody = new
                {
                    product = _productId,
                    fingerprint = fingerprint,
                    machine = machineId
                };
            }
            else
            {
                // Regular validation: check if existing activation is valid
                validationBody = new
                {
                    product = _productId,
                    fingerprint = fingerprint  // Check specific machine, not all machines
                };
            }
            
            // Serializes to, for example,
            // {"meta":{"key":"...","scope":{"product":"...","fingerprint":"..."}}}, with key and
            // scope nested under meta.
            var body = new
            {
                meta = new
                {
                    key = licenseKey,
                    scope = validationBody
                }
            };

            request.AddJsonBody(body);
            var response = await _client.ExecuteAsync(request);

            _logger.LogDebug("Validation response status: {StatusCode}", response.StatusCode);
            
            // IsSuccessful is also false on transport failures; in that case StatusCode is 0 and
            // ErrorMessage holds the cause, so Detail reads "HTTP 0: ...".
            if (!response.IsSuccessful)
            {
                _logger.LogError("HTTP Error: {StatusCode} - {ErrorMessage}", 
                    response.StatusCode, response.ErrorMessage);
                
                return new ValidationResponse 
                { 
                    Meta = new ValidationMeta 
                    { 
                        Valid = false, 
                        Code = "HTTP_ERROR", 
                        Detail = $"HTTP {response.StatusCode}: {response.ErrorMessage}" 
                    } 
                };
            }

            // A null body falls back to "{}", which deserializes to a response whose Meta is null.
            // The caller then gets no Valid flag rather than an exception.
            var content = response.Content ?? "{}";

            // The JsonPropertyName attributes on the model classes map the lower-case JSON keys,
            // because the default serializer options match names case-sensitively.
            var validation = JsonSerializer.Deserialize<ValidationResponse>(content);

            if (validation?.Meta != null)
            {
                _logger.LogInformation("License validation result: {Valid} (Code: {Code})", 
                    validation.Meta.Valid, validation.Meta.Code);
                
                if (!validation.Meta.Valid)
                {
                    _logger.LogWarning("License validation failed: {Detail}", validation.Meta.Detail);
                }
            }

            // Deserialize returns null only for a literal JSON null body, and that case becomes an
            // empty response.
            return validation ?? new ValidationResponse();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License validation failed");
            throw new LicenseException($"License validation error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Registers this fingerprint as a machine under licenseId, named after the host and tagged
    /// with its OS. A 409 Conflict is redirected to GetExistingMachineActivationAsync. Any other
    /// failure returns a single ApiError, and exceptions are rethrown as LicenseException.
    /// </summary>
    public async Task<ActivationResponse> ActivateDeviceAsync(string licenseId, string licenseKey, string fingerprint)
    {
        try
        {
            _logger.LogInformation("Activating device for license: {LicenseId}", licenseId);

            // The trailing slash on the base URL is joined with the relative resource "machines"
            // to form the request path.
            var machineClient = new RestClient($"{_apiUrl}/accounts/{_accountSlug}/");
            machineClient.AddDefaultHeader("Accept", "application/vnd.api+json");
            machineClient.AddDefaultHeader("Content-Type", "application/vnd.api+json");

            var request = new RestRequest("machines", Method.Post);
            // Authenticates with the license key itself, under the License scheme.
            request.AddHeader("Authorization", $"License {licenseKey}");
            
            // JSON:API resource body: the attributes describe the machine, and
            // relationships.license links it to the license record licenseId.
            var body = new
            {
                data = new
                {
                    type = "machines",
                    attributes = new
                    {
                        fingerprint = fingerprint,
                        name = Environment.MachineName,
                        platform = GetCurrentPlatform()
                    },
                    relationships = new
                    {
                        license = new
                        {
                            data = new
                            {
                                type = "licenses",
                                id = licenseId
                            }
                        }
                    }
                }
            };

            request.AddJsonBody(body);
            var response = await machineClient.ExecuteAsync(request);

            _logger.LogDebug("Device activation response status: {StatusCode}", response.StatusCode);

            // A conflict means the machine is already activated
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                _logger.LogInformation("Machine already activated (UNIQUENESS_CONFLICT) - retrieving existing machine");
                // Get the existing machine data instead of failing
                return await GetExistingMachineActivationAsync(licenseId, licenseKey, fingerprint);
            }
            
            // This check follows the Conflict branch, so a 409 never reaches the generic HTTP
            // error result.
            if (!response.IsSuccessful)
            {
                _logger.LogError("Activation HTTP Error: {StatusCode} - {ErrorMessage}", 
                    response.StatusCode, response.ErrorMessage);
                _logger.LogError("Activation HTTP Response Content: {Content}", response.Content);
                
                return new ActivationResponse 
                { 
                    Errors = new List<ApiError> 
                    { 
                        new ApiError 
                        { 
                            Title = "HTTP Error", 
                            Detail = $"HTTP {response.StatusCode}: {response.ErrorMessage}" 
                        } 
                    } 
                };
            }

            // A 2xx body can still carry errors instead of data. Both cases are only logged, and
            // the parsed object goes back to the caller unchanged.
            var activation = JsonSerializer.Deserialize<ActivationResponse>(response.Content ?? "{}");

            if (activation?.Data != null)
            {
                _logger.LogInformation("Device activated successfully: {MachineId}", activation.Data.Id);
            }
            else if (activation?.Errors != null && activation.Errors.Any())
            {
                // Only the first error is logged, though the caller receives the whole list.
                var error = activation.Errors.First();
                _logger.LogError("Device activation failed: {Detail} (Code: {Code})", 
                    error.Detail, error.Code);
            }

            return activation ?? new ActivationResponse();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Device activation failed");
            throw new LicenseException($"Device activation error: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Recovers from a conflict by listing the license's machines and returning the one whose
    /// fingerprint matches exactly. A failed request, an empty body, no match or an exception all
    /// yield an ActivationResponse with Data and Errors both null, so callers must check Data.
    /// </summary>
    private async Task<ActivationResponse> GetExistingMachineActivationAsync(string licenseId, string licenseKey, string fingerprint)
    {
        try
        {
            var machineClient = new RestClient($"{_apiUrl}/accounts/{_accountSlug}/");
            machineClient.AddDefaultHeader("Accept", "application/vnd.api+json");
            
            var request = new RestRequest($"licenses/{licenseId}/machines", Method.Get);
            request.AddHeader("Authorization", $"License {licenseKey}");
            
            var response = await machineClient.ExecuteAsync(request);
            
            if (response.IsSuccessful && !string.IsNullOrEmpty(response.Content))
            {
                // If several records share the fingerprint, the first one listed wins; records
                // without attributes never match.
                var existingMachine = JsonSerializer.Deserialize<MachinesListResponse>(response.Content)?.Data?.FirstOrDefault(m => 
                    m.Attributes?.Fingerprint == fingerprint);
                    
                if (existingMachine != null)
                {
                    _logger.LogInformation("Found existing machine: {MachineId}", existingMachine.Id);
                    return new ActivationResponse { Data = existingMachine };
                }
            }
            
            _logger.LogWarning("Could not find existing machine after uniqueness conflict");
            return new ActivationResponse();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get existing machine after uniqueness conflict");
            return new ActivationResponse();
        }
    }

    /// <summary>
    /// Pings an existing machine record, so machineId must be the record ID returned by activation
    /// or by GetMachineIdAsync. Returns true on any 2xx status and false on any other status or on
    /// an exception, without throwing.
    /// </summary>
    public async Task<bool> SendHeartbeatAsync(string machineId, string licenseKey)
    {
        try
        {
            _logger.LogDebug("Sending heartbeat for machine: {MachineId}", machineId);

            // Use correct Keygen machine ID for ping (not fingerprint)
            var machineClient = new RestClient($"{_apiUrl}/accounts/{_accountSlug}/");
            machineClient.AddDefaultHeader("Accept", "application/vnd.api+json");
            
            var request = new RestRequest($"machines/{machineId}/actions/ping", Method.Post);
            // IMPORTANT: Use License prefix, not Bearer for ping authentication
            request.AddHeader("Authorization", $"License {licenseKey}");

            // The response body is never read; only the status decides the result.
            var response = await machineClient.ExecuteAsync(request);

            if (response.IsSuccessful)
            {
                _logger.LogDebug("Heartbeat sent successfully");
                return true;
            }
            else
            {
                _logger.LogWarning("Heartbeat failed: {StatusCode}", response.StatusCode);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Heartbeat failed with exception");
            return false;
        }
    }

    /// <summary>
    /// Any other code gives false, including HTTP_ERROR from ValidateLicenseAsync. Matching is by
    /// exact string, so a null code falls to the discard arm.
    /// </summary>
    public bool NeedsActivation(string code)
    {
        return code switch
        {
            "NO_MACHINE" => true,        // Device not activated for license
            "NO_MACHINES" => true,       // No machines activated for license yet
            _ => false
        };
    }

    public bool IsLockedToAnotherMachine(string code)
    {
        // Case-sensitive equality, so a null or differently cased code returns false.
        return code == "FINGERPRINT_SCOPE_MISMATCH";  // Only when license is locked to different machine
    }

    /// <summary>
    /// Reuses validate-key without a scope to read the license's id, type, key and creation time.
    /// Meta.Valid is not checked, so data comes back even when validation fails. It never throws:
    /// HTTP failures, missing data and exceptions all return Data null with Error text.
    /// </summary>
    public async Task<LicenseLookupResponse> LookupLicenseAsync(string licenseKey)
    {
        try
        {
            _logger.LogInformation("Looking up license: {LicenseKey}...", licenseKey.Substring(0, 8));

            // Use validation endpoint to get license details
            var request = new RestRequest("licenses/actions/validate-key", Method.Post);
            
            var body = new
            {
                meta = new
                {
                    key = licenseKey
                }
            };

            request.AddJsonBody(body);
            var response = await _client.ExecuteAsync(request);

            _logger.LogInformation("License lookup HTTP Response Status: {StatusCode}", response.StatusCode);
            // Logs the whole response body at debug level, including the license key it contains.
            _logger.LogDebug("License lookup HTTP Response Content: {Content}", response.Content);
            
            if (!response.IsSuccessful)
            {
                _logger.LogError("License lookup HTTP Error: {StatusCode} - {ErrorMessage}", 
                    response.StatusCode, response.ErrorMessage);
                
                return new LicenseLookupResponse
                {
                    Data = null,
                    Error = $"HTTP {response.StatusCode}: {response.ErrorMessage}"
                };
            }

            // Parse from validation response format
            var validation = JsonSerializer.Deserialize<ValidationResponse>(response.Content ?? "{}");
            // Only Key and Created are copied into the lookup result; Updated and Expiry are
            // dropped.
            if (validation?.Data != null)
            {
                _logger.LogInformation("License lookup successful: ID={Id}", validation.Data.Id);
                
                return new LicenseLookupResponse
                {
                    Data = new LicenseLookupData
                    {
                        Id = validation.Data.Id,
                        Type = validation.Data.Type,
                        Attributes = new LicenseLookupAttributes
                        {
                            Key = validation.Data.Attributes?.Key,
                            Created = validation.Data.Attributes?.Created
                        }
                    }
                };
            }
            
            return new LicenseLookupResponse
            {
                Data = null,
                Error = "License data not found in validation response"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License lookup failed");
            return new LicenseLookupResponse
            {
                Data = null,
                Error = $"Exception: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Lists the machines under the path built from licenseKey and returns the Id of the first one
    /// whose fingerprint matches exactly. Returns null on a failed request, an empty body, no match
    /// or any exception, including the Substring throw when the fingerprint is shorter than eight
    /// characters.
    /// </summary>
    public async Task<string?> GetMachineIdAsync(string licenseKey, string fingerprint)
    {
        try
        {
            _logger.LogDebug("Getting machine ID for fingerprint: {Fingerprint}...", 
                fingerprint.Substring(0, 8));

            // Create client to list the license's machines
            var listClient = new RestClient($"{_apiUrl}/accounts/{_accountSlug}/");
            listClient.AddDefaultHeader("Accept", "application/vnd.api+json");
            
            var request = new RestRequest($"licenses/{licenseKey}/machines", Method.Get);
            request.AddHeader("Authorization", $"License {licenseKey}");
            
            var response = await listClient.ExecuteAsync(request);
            
            _logger.LogDebug("GetMachineId HTTP Status: {StatusCode}", response.StatusCode);
            
            if (response.IsSuccessful && !string.IsNullOrEmpty(response.Content))
            {
                var machinesList = JsonSerializer.Deserialize<MachinesListResponse>(response.Content);
                var machine = machinesList?.Data?.FirstOrDefault(m => 
                    m.Attributes?.Fingerprint == fingerprint);
                
                // A matching record that has a null Id is treated as not found.
                if (machine?.Id != null)
                {
                    _logger.LogInformation("✅ Found machine ID: {MachineId}", machine.Id);
                    return machine.Id;
                }
            }
            
            _logger.LogWarning("Could not find machine ID for fingerprint");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get machine ID");
            return null;
        }
    }

    /// <summary>
    /// Deletes the machine record, and only 204 counts as success, so a 200 response also returns
    /// false. Failures and exceptions are logged and return false rather than throwing.
    /// </summary>
    public async Task<bool> DeactivateMachineAsync(string machineId, string licenseKey)
    {
        try
        {
            _logger.LogInformation("Deactivating machine: {MachineId}", machineId);

            var machineClient = new RestClient($"{_apiUrl}/accounts/{_accountSlug}/");
            machineClient.AddDefaultHeader("Accept", "application/vnd.api+json");
            
            var request = new RestRequest($"machines/{machineId}", Method.Delete);
            request.AddHeader("Authorization", $"License {licenseKey}");

            var response = await machineClient.ExecuteAsync(request);

            // 204 No Content is success for DELETE
            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                _logger.LogInformation("Machine {MachineId} deactivated successfully", machineId);
                return true;
            }
            else
            {
                _logger.LogError("Machine deactivation failed: {StatusCode} - {Content}", response.StatusCode, response.Content);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Machine deactivation failed");
            return false;
        }
    }


    /// <summary>
    /// The checks run in order and return on the first match; any other OS, such as FreeBSD, is
    /// reported as "unknown".
    /// </summary>
    private static string GetCurrentPlatform()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";  
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }
}

/// <summary>
/// Top-level validate-key body; keys missing from the JSON leave their properties null.
/// </summary>
public class ValidationResponse
{
    [JsonPropertyName("meta")]
    public ValidationMeta? Meta { get; set; }
    
    [JsonPropertyName("data")]
    public LicenseData? Data { get; set; }
    
    [JsonPropertyName("errors")]
    public List<ApiError>? Errors { get; set; }
}

public class ValidationMeta
{
    /// <summary>
    /// Valid defaults to false when the key is absent, so a meta object without valid reads as
    /// invalid.
    /// </summary>
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }
    
    [JsonPropertyName("code")]
    public string? Code { get; set; }
    
    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
    
    /// <summary>
    /// Left untyped, so System.Text.Json fills it with a JsonElement holding the raw scope.
    /// </summary>
    [JsonPropertyName("scope")]
    public object? Scope { get; set; }
}

public class LicenseData
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    
    [JsonPropertyName("attributes")]
    public LicenseAttributes? Attributes { get; set; }
}

public class LicenseAttributes
{
    [JsonPropertyName("key")]
    public string? Key { get; set; }
    
    /// <summary>
    /// Dates use System.Text.Json's ISO 8601 parsing. A non-ISO string throws JsonException, which
    /// ValidateLicenseAsync turns into LicenseException and LookupLicenseAsync into Error text.
    /// </summary>
    [JsonPropertyName("created")]
    public DateTime? Created { get; set; }
    
    [JsonPropertyName("updated")]
    public DateTime? Updated { get; set; }
    
    [JsonPropertyName("expiry")]
    public DateTime? Expiry { get; set; }
}

/// <summary>
/// When the conflict recovery finds nothing, it returns an empty instance with both properties
/// null.
/// </summary>
public class ActivationResponse
{
    [JsonPropertyName("data")]
    public MachineData? Data { get; set; }
    
    [JsonPropertyName("errors")]
    public List<ApiError>? Errors { get; set; }
}

/// <summary>
/// Only data is read, so pagination links and meta are ignored and the fingerprint search covers
/// just the returned page.
/// </summary>
public class MachinesListResponse
{
    [JsonPropertyName("data")]
    public List<MachineData>? Data { get; set; }
}

/// <summary>
/// Shared by activation responses and machine listings; Id is the record ID that the ping and
/// delete calls put in their paths.
/// </summary>
public class MachineData
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
    
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    
    [JsonPropertyName("attributes")]
    public MachineAttributes? Attributes { get; set; }
}
