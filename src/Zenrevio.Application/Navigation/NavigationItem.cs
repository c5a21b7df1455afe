/*
 * Describes one navigation entry: its availability, its group and position in that group, and
 * whether and where it is pinned to the dock.
 */
namespace Zenrevio.Application.Navigation;

public sealed record NavigationItem(
    string Id,
    string ResourceKey,
    string Glyph,
    bool IsAvailable,
    string GroupKey = "NavGroupOverview",
    int GroupOrder = 0,
    bool IsDockPinned = false,
    int DockOrder = int.MaxValue);
