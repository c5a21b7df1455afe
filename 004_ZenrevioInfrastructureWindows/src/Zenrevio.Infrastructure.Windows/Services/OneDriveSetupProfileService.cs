using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Optional approot transport. Microsoft Graph stores only the sanitised profile.</summary>
public sealed class OneDriveSetupProfileService
{
    internal const string ProfileUri =
        "https://graph.microsoft.com/v1.0/me/drive/special/approot:/zenrevio-profile-v1.json:/content";

    private readonly HttpClient httpClient;
    private readonly ISetupAccessTokenProvider tokenProvider;

    public OneDriveSetupProfileService(
        HttpClient httpClient,
        ISetupAccessTokenProvider tokenProvider)
    {
        this.httpClient = httpClient
            ?? throw new ArgumentNullException(nameof(httpClient));
        this.tokenProvider = tokenProvider
            ?? throw new ArgumentNullException(nameof(tokenProvider));
    }

    public async Task<bool> UploadAsync(
        SetupProfileDocument profile,
        CancellationToken cancellationToken)
    {
        string? token = await this.tokenProvider.GetAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        using var request = new HttpRequestMessage(HttpMethod.Put, ProfileUri)
        {
            Content = new StringContent(
                SetupProfileCodec.Serialize(profile), Encoding.UTF8,
                "application/json"),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await this.httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }

    public async Task<SetupProfileDocument?> DownloadAsync(
        CancellationToken cancellationToken)
    {
        string? token = await this.tokenProvider.GetAccessTokenAsync(cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, ProfileUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await this.httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound || !response.IsSuccessStatusCode)
        {
            return null;
        }

        byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        if (bytes.Length > 65536)
        {
            throw new InvalidDataException("The cloud setup profile is too large.");
        }

        return SetupProfileCodec.Deserialize(Encoding.UTF8.GetString(bytes));
    }
}
