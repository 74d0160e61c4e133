/*
 * Checks update discovery: UpdateChecker fetches a release document from LatestReleaseEndpoint and
 * parses it into an AvailableUpdate, and the presentation rules decide when the banner, About
 * notice and toast show. Release builds a document describing a 1.5.0 x64 release, newer than
 * Current, and each refusal case changes one field.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace ua.ixnonix.sonactl.Tests;

public sealed class UpdateCheckerTests
{
    /// <summary>
    /// The running version every check compares against; Release's default 1.5.0 is newer.
    /// </summary>
    private static readonly Version Current = new(1, 4, 2);

    private static string Release(int schemaVersion = 1, string slug = "sonactl", string version = "1.5.0",
        string pageUrl = "https://sonactl.example/releases/1.5.0", string architecture = "x64",
        string downloadUrl = "https://sonactl.example/download/sonactl-x64.msi") =>
        JsonSerializer.Serialize(new
        {
            schemaVersion,
            slug,
            version,
            pageUrl,
            releases = new[] { new { architecture, downloadUrl } }
        });

    /// <summary>
    /// Answers only the latest-release endpoint; any other address gets 404.
    /// </summary>
    private sealed class LatestReleaseHandler(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(request.RequestUri == UpdateChecker.LatestReleaseEndpoint
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task CheckAsync_ReadsTheLatestRelease()
    {
        using var client = new HttpClient(new LatestReleaseHandler(Release()));

        var update = await new UpdateChecker(client).CheckAsync(Current, "x64");

        // The update holds the parsed version and both addresses as absolute Uris.
        Assert.Equal(new AvailableUpdate(new Version(1, 5, 0), new Uri("https://sonactl.example/releases/1.5.0"),
            new Uri("https://sonactl.example/download/sonactl-x64.msi")), update);
    }

    [Fact]
    public void ParseAvailableUpdate_RefusesWhatIsNotANewerReleaseForThisArchitecture()
    {
        // A schema other than 1, another slug, or a version equal to the current one each give
        // null.
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(schemaVersion: 2), Current, "x64"));
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(slug: "other"), Current, "x64"));
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(version: "1.4.2"), Current, "x64"));
        // Relative page or download addresses are refused too.
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(pageUrl: "releases/1.5.0"), Current, "x64"));
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(downloadUrl: "sonactl-x64.msi"), Current, "x64"));
        // A release for another architecture gives null, while the architecture match ignores
        // case.
        Assert.Null(UpdateChecker.ParseAvailableUpdate(Release(architecture: "arm64"), Current, "x64"));
        Assert.NotNull(UpdateChecker.ParseAvailableUpdate(Release(architecture: "X64"), Current, "x64"));
    }

    [Fact]
    public void Presentation_DismissalHidesOnlyTheBanner_AndTheToastShowsOncePerVersion()
    {
        var state = new UpdatePresentationState();
        var update = new AvailableUpdate(new Version(1, 5, 0), new Uri("https://sonactl.example/"),
            new Uri("https://sonactl.example/download"));
        state.SetAvailable(update);
        // Dismissing hides the banner, and a newer version set afterwards does not bring it back,
        // while the About notice still shows.
        state.DismissMainBanner();
        state.SetAvailable(update with { Version = new Version(1, 6, 0) });

        Assert.Equal((false, true), (state.ShowMainBanner, state.ShowAboutNotice));
        // The second argument is the last version shown as text: none shows the toast, the same
        // three-part version does not, a newer one does.
        Assert.True(UpdateNotificationPolicy.ShouldShowToast(update.Version, ""));
        Assert.False(UpdateNotificationPolicy.ShouldShowToast(update.Version, update.Version.ToString(3)));
        Assert.True(UpdateNotificationPolicy.ShouldShowToast(new Version(1, 6, 0), update.Version.ToString(3)));
    }
}
