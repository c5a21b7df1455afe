/*
 * Immutable power plan description; Create rejects an empty GUID or a blank name before building
 * one, while the positional constructor skips those checks.
 */
namespace Zenrevio.Domain.Models;

public sealed record PowerPlanInfo(Guid Id, string Name, bool IsActive, bool IsZenrevioManaged = false)
{
    public static PowerPlanInfo Create(Guid id, string name, bool isActive, bool isZenrevioManaged = false)
    {
        if (id == Guid.Empty)
            throw new ArgumentException("Power plan id cannot be empty.", nameof(id));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Power plan name cannot be empty.", nameof(name));

        // The name is stored trimmed, so "  Balanced " becomes "Balanced".
        return new PowerPlanInfo(id, name.Trim(), isActive, isZenrevioManaged);
    }
}
