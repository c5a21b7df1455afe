/*
 * Record holding the string lists of included and excluded diagnostic package items.
 */
namespace Zenrevio.Application.Contracts;
public sealed record DiagnosticPackageSummary(
    IReadOnlyList<string> IncludedItems,
    IReadOnlyList<string> ExcludedItems);
