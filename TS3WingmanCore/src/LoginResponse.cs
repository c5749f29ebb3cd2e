using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TS3Wingman.Core;

/// <summary>
/// Response from the login server
/// </summary>
public record LoginResponse(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("tier")] string Tier,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("totalDownloads")] int TotalDownloads,
    [property: JsonPropertyName("fidsHandled")] int FidsHandled,
    [property: JsonPropertyName("fidsArrivals")] int FidsArrivals,
    [property: JsonPropertyName("fidsDepartures")] int FidsDepartures
);
