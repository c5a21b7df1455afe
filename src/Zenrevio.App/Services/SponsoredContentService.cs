/*
 * Loads an optional sponsored campaign from a JSON file and returns it only when the user allows
 * sponsored content and every field passes checks. A missing, oversized, unreadable or invalid
 * file yields null instead of an error.
 */
using System.IO;
using System.Text.Json;
using Zenrevio.Application.Contracts;
using Zenrevio.Domain.Models;

namespace Zenrevio.App.Services;

public sealed class SponsoredContentService
{
    /// <summary>
    /// Web defaults let camelCase JSON property names bind to these properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private readonly string campaignPath;

    public SponsoredContentService(string campaignPath)
    {
        this.campaignPath = campaignPath;
    }

    public SponsoredCampaign? GetActiveCampaign(UserSettings settings, DateTimeOffset now)
    {
        if (!settings.ShowSponsoredContent || !File.Exists(campaignPath))
        {
            return null;
        }

        try
        {
            // Files larger than 16 KiB are rejected before their contents are read.
            if (new FileInfo(campaignPath).Length > 16 * 1024)
            {
                return null;
            }

            var campaign = JsonSerializer.Deserialize<SponsoredCampaign>(
                File.ReadAllText(campaignPath), Options);
            // The campaign window is inclusive at both ends. A campaign whose start is not before
            // its end is rejected.
            return campaign is null || !IsValidText(campaign.TitleTr) || !IsValidText(campaign.TitleEn) ||
                   !IsValidText(campaign.DescriptionTr) || !IsValidText(campaign.DescriptionEn) ||
                   campaign.StartsAtUtc >= campaign.EndsAtUtc || now < campaign.StartsAtUtc ||
                   now > campaign.EndsAtUtc || !IsSafeDestination(campaign.DestinationUrl)
                ? null
                : campaign;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException)
        {
            // Only I/O, access and JSON errors are swallowed; any other exception propagates to
            // the caller.
            return null;
        }
    }

    private static bool IsValidText(string? value)
    {
        // Text must be non-blank, at most 240 characters and free of control characters such as
        // line breaks.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 240 &&
               value.All(character => !char.IsControl(character));
    }

    private static bool IsSafeDestination(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) &&
               !uri.IsLoopback && Uri.CheckHostName(uri.Host) == UriHostNameType.Dns &&
               !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }
}
