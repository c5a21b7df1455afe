/*
 * Tests uploading and downloading the setup profile through Microsoft Graph's app folder. It uses
 * a fake token provider and a fake HTTP handler that records requests and echoes back the last
 * body it received. Since the handler keeps state, an upload followed by a download on the same
 * handler returns what was uploaded. Without a token nothing is sent. A not-found answer reads as
 * no profile, and malformed, unsupported or oversized content throws InvalidDataException.
 */
using System.Net;
using System.Text;
using Zenrevio.Domain.Models;
using Zenrevio.Infrastructure.Windows.Services;

namespace Zenrevio.Tests.Infrastructure;

public sealed class OneDriveSetupProfileServiceTests
{
    /// <summary>
    /// A null value stands for a signed-out user.
    /// </summary>
    private sealed class Token(string? value) : ISetupAccessTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult(value);
    }

    /// <summary>Keeps what was uploaded and serves it back, or answers with a fixed status and body.</summary>
    internal sealed class CloudHandler(HttpStatusCode status = HttpStatusCode.OK, string? body = null) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is recorded with its method, address and Authorization header text, in
        /// order.
        /// </summary>
        public List<(HttpMethod Method, Uri? Uri, string? Authorization)> Requests { get; } = [];

        /// <summary>
        /// Starts as the fixed body and is replaced by any request content, so every later response
        /// returns the last upload.
        /// </summary>
        public string? Stored { get; private set; } = body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add((request.Method, request.RequestUri, request.Headers.Authorization?.ToString()));
            if (request.Content is not null)
            {
                Stored = await request.Content.ReadAsStringAsync(cancellationToken);
            }

            // With nothing stored, the response body is an empty string with the configured
            // status.
            return new HttpResponseMessage(status) { Content = new StringContent(Stored ?? string.Empty, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// The selection holds optimization ids, application ids and the gaming preset "competitive";
    /// revision 4 is compared after the round trip.
    /// </summary>
    private static readonly SetupProfileDocument Profile = SetupProfileDocument.Create(
        new SetupSelection(["show-file-extensions"], ["Mozilla.Firefox", "7zip.7zip"], "competitive"), "Graphite", "tr-TR", 4);

    [Fact]
    public async Task TheProfileIsUploadedToTheAppFolderAndRestoredAsItWas()
    {
        var handler = new CloudHandler();
        var service = new OneDriveSetupProfileService(new HttpClient(handler), new Token("access-token"));

        Assert.True(await service.UploadAsync(Profile, CancellationToken.None));
        var restored = await service.DownloadAsync(CancellationToken.None);

        // Upload is a PUT and download a GET, both with the bearer token to the Graph app-root
        // path.
        Assert.Equal([HttpMethod.Put, HttpMethod.Get], handler.Requests.Select(request => request.Method));
        Assert.All(handler.Requests, request =>
        {
            Assert.Equal("Bearer access-token", request.Authorization);
            Assert.Equal("graph.microsoft.com", request.Uri!.Host);
            Assert.Contains("/special/approot:", request.Uri.AbsolutePath);
        });
        Assert.NotNull(restored);
        Assert.Equal((Profile.Revision, Profile.Theme, Profile.Language, "competitive"),
            (restored.Revision, restored.Theme, restored.Language, restored.Selection.GamingPreset));
        Assert.Equal(Profile.Selection.ApplicationIds, restored.Selection.ApplicationIds);
    }

    [Fact]
    public async Task WithoutATokenNothingIsSentAndAMissingProfileIsNull()
    {
        // Both services share one handler answering 404, so the empty request list proves the
        // signed-out calls sent nothing.
        var handler = new CloudHandler(HttpStatusCode.NotFound);
        var signedOut = new OneDriveSetupProfileService(new HttpClient(handler), new Token(null));
        var signedIn = new OneDriveSetupProfileService(new HttpClient(handler), new Token("access-token"));

        Assert.False(await signedOut.UploadAsync(Profile, CancellationToken.None));
        Assert.Null(await signedOut.DownloadAsync(CancellationToken.None));
        Assert.Empty(handler.Requests);
        Assert.Null(await signedIn.DownloadAsync(CancellationToken.None));
    }

    /// <summary>
    /// The rows cover an unknown schema version, a missing selection, an empty optimization id and
    /// text that is not JSON; null is replaced below by an oversized body.
    /// </summary>
    [Theory]
    [InlineData("{\"schemaVersion\":2,\"revision\":1,\"theme\":\"Dark\",\"language\":\"en-US\",\"selection\":{\"optimizationIds\":[],\"applicationIds\":[]}}")]
    [InlineData("{\"schemaVersion\":1,\"revision\":1,\"theme\":\"Dark\",\"language\":\"en-US\"}")]
    [InlineData("{\"schemaVersion\":1,\"revision\":1,\"theme\":\"Dark\",\"language\":\"en-US\",\"selection\":{\"optimizationIds\":[\"\"],\"applicationIds\":[]}}")]
    [InlineData("not json")]
    [InlineData(null)]
    public async Task AnInvalidOrOversizedCloudProfileIsRefused(string? body)
    {
        // A theme of 70,000 characters makes the body too large.
        body ??= "{\"theme\":\"" + new string('x', 70_000) + "\"}";
        var service = new OneDriveSetupProfileService(new HttpClient(new CloudHandler(body: body)), new Token("access-token"));

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(CancellationToken.None));
    }
}
