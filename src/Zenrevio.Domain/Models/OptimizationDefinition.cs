/*
 * Immutable optimization description with its risk level; Category defaults to "general", and
 * IsApplied and HasBackup to false.
 */
namespace Zenrevio.Domain.Models;

public sealed record OptimizationDefinition(
    string Id,
    string Name,
    string Description,
    RiskLevel Risk,
    bool CanUndo,
    string Category = "general",
    bool IsApplied = false,
    bool HasBackup = false);
