/*
 * Fetches a JSON release description over HTTP and turns it into an AvailableUpdate only when it
 * offers a newer version of this app with a download for the given architecture. CheckAsync makes
 * the request and passes the raw text to ParseAvailableUpdate, which is static so it also works on
 * JSON obtained elsewhere. Rejected content gives null, but request failures and malformed JSON
 * still throw.
 */
using System.Net.Http;
using System.Text.Json;

namespace ua.ixnonix.sonactl;
public sealed class UpdateChecker
{
    public static readonly Uri LatestReleaseEndpoint = new("https://updates.example/api/apps/sonactl/latest.json");
    private readonly HttpClient _httpClient;
    public UpdateChecker(HttpClient httpClient) => _httpClient = httpClient;
    public async Task<AvailableUpdate?> CheckAsync(Version currentVersion, string architecture, CancellationToken cancellationToken = default) =>
        ParseAvailableUpdate(await _httpClient.GetStringAsync(LatestReleaseEndpoint, cancellationToken), currentVersion, architecture);
    public static AvailableUpdate? ParseAvailableUpdate(string json, Version currentVersion, string architecture)
    {
        var response = JsonSerializer.Deserialize<LatestReleaseResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Null is returned when the schema is not 1, the slug differs ignoring case, the version
        // fails to parse or is not newer (1.2 against current 1.2 is rejected), or the page URL is
        // not absolute.
        if (response?.SchemaVersion != 1 || !string.Equals(response.Slug, "sonactl", StringComparison.OrdinalIgnoreCase) || !Version.TryParse(response.Version, out var version) || version <= currentVersion || !Uri.TryCreate(response.PageUrl, UriKind.Absolute, out var pageUrl))
            return null;
        // The first release matching the architecture ignoring case wins, and a missing array
        // yields null.
        var release = response.Releases?.FirstOrDefault(item => string.Equals(item.Architecture, architecture, StringComparison.OrdinalIgnoreCase));
        return release is not null && Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var downloadUrl)
            ? new(version, pageUrl, downloadUrl) : null;
    }
    private sealed class LatestReleaseResponse
    {
        public int SchemaVersion { get; set; }
        public string? Slug { get; set; }
        public string? Version { get; set; }
        public string? PageUrl { get; set; }
        public ReleaseResponse[]? Releases { get; set; }
    }
    private sealed class ReleaseResponse
    {
        public string? Architecture { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
