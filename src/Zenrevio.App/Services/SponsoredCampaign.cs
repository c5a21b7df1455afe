/*
 * Holds one sponsored campaign as read from JSON: paired title and description texts, a
 * destination link, and an active time window. SponsoredContentService validates all of these
 * values.
 */
namespace Zenrevio.App.Services;

public sealed record SponsoredCampaign
{
    public string TitleTr { get; init; } = null!;

    public string TitleEn { get; init; } = null!;

    public string DescriptionTr { get; init; } = null!;

    public string DescriptionEn { get; init; } = null!;

    public string DestinationUrl { get; init; } = null!;

    public DateTimeOffset StartsAtUtc { get; init; }

    public DateTimeOffset EndsAtUtc { get; init; }
}
