namespace ElnoLor.Scheduling;

/// <summary>
/// The order in which the rota generator uses up its staff: members who fill a named job role are
/// picked before managers, and managers before general staff.
/// </summary>
public static class PreservedRoles
{
    /// <summary>
    /// The priority tier of a role, lower first: a named job role 0, <c>Manager</c> 1, and
    /// <c>General</c> or no role 2 (case-insensitive).
    /// </summary>
    public static int GetPriorityTier(string? role)
    {
        if (string.IsNullOrWhiteSpace(role) || string.Equals(role.Trim(), "General", StringComparison.OrdinalIgnoreCase))
            return 2;
        return string.Equals(role.Trim(), "Manager", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }
}
