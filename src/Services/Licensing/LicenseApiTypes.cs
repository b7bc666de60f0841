using System.Text.Json.Serialization;

namespace IgraphMcp.Services.Licensing;

/// <summary>
/// Thrown by KeygenClient when a request cannot be made or its reply cannot be read.
/// </summary>
public class LicenseException : Exception
{
    public LicenseException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// One entry of the errors array of a JSON:API reply.
/// </summary>
public class ApiError
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

public class MachineAttributes
{
    [JsonPropertyName("fingerprint")]
    public string? Fingerprint { get; set; }
}

/// <summary>
/// Result of LookupLicenseAsync: Data when the licence was found, Error otherwise.
/// </summary>
public class LicenseLookupResponse
{
    public LicenseLookupData? Data { get; set; }

    public string? Error { get; set; }
}

public class LicenseLookupData
{
    public string? Id { get; set; }

    public string? Type { get; set; }

    public LicenseLookupAttributes? Attributes { get; set; }
}

public class LicenseLookupAttributes
{
    public string? Key { get; set; }

    public DateTime? Created { get; set; }
}
