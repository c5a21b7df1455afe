/*
 * Uploads and downloads a setup profile as a single JSON file in the signed-in user's OneDrive app
 * folder through Microsoft Graph, authenticating each request with a bearer token from the
 * injected provider. SetupProfileCodec turns the profile into JSON on upload and parses and
 * validates it on download, so only profiles that pass its checks reach callers. A missing token
 * or a non-success response gives false or null instead of an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Zenrevio.Domain.Models;

namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>Optional approot transport. Microsoft Graph stores only the sanitised profile.</summary>
public sealed class OneDriveSetupProfileService
{
    /// <summary>
    /// One fixed file in the approot special folder: PUT to this content path creates or replaces
    /// it, and GET returns its bytes.
    /// </summary>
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
        // A null or blank token means no usable account, and the upload returns false without
        // sending anything.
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
        // Only the status is checked; the response body is never read.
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
        // A missing file (404) and every other failure both give null, so callers cannot tell them
        // apart.
        if (response.StatusCode == HttpStatusCode.NotFound || !response.IsSuccessStatusCode)
        {
            return null;
        }

        byte[] bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        // The whole body is read before this size check; anything over 64 KiB throws instead of
        // being parsed.
        if (bytes.Length > 65536)
        {
            throw new InvalidDataException("The cloud setup profile is too large.");
        }

        return SetupProfileCodec.Deserialize(Encoding.UTF8.GetString(bytes));
    }
}

/// <summary>The JSON form of the setup profile that the cloud keeps: its own fields only, checked on the way in.</summary>
public static class SetupProfileCodec
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, and both Serialize and
    /// Deserialize share them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Serialize(SetupProfileDocument profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return JsonSerializer.Serialize(profile, JsonOptions);
    }

    public static SetupProfileDocument Deserialize(string json)
    {
        SetupProfileDocument? profile;
        try
        {
            profile = JsonSerializer.Deserialize<SetupProfileDocument>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            // Malformed JSON is rethrown as InvalidDataException, the same type that failed
            // validation throws, with the original kept as the inner exception.
            throw new InvalidDataException("The cloud setup profile is not valid JSON.", exception);
        }

        // The property pattern also rejects a null result, such as the one the JSON literal null
        // gives. The schema version must be exactly 1, the revision non-negative, theme and
        // language non-blank, both id lists present and no id blank.
        if (profile is not { SchemaVersion: 1, Selection.OptimizationIds: not null, Selection.ApplicationIds: not null }
            || profile.Revision < 0
            || string.IsNullOrWhiteSpace(profile.Theme)
            || string.IsNullOrWhiteSpace(profile.Language)
            || profile.Selection.OptimizationIds.Concat(profile.Selection.ApplicationIds).Any(string.IsNullOrWhiteSpace))
        {
            throw new InvalidDataException("The cloud setup profile is invalid.");
        }

        return profile;
    }
}
