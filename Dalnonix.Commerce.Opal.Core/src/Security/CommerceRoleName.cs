/*
 * The host roles that open each tool scope, and the one way role names are compared: trimmed, and
 * without regard to case.
 */
namespace Dalnonix.Commerce.Opal.Core.Security;

internal static class CommerceRoleName
{
    public const string CatalogManagers = "CatalogManagers";
    public const string MarketingManagers = "MarketingManagers";
    public const string OrderManagers = "OrderManagers";
    public const string CommerceAdmins = "CommerceAdmins";

    public static readonly IReadOnlyList<string> CatalogRoles = [CatalogManagers];
    public static readonly IReadOnlyList<string> MarketingRoles = [MarketingManagers];
    public static readonly IReadOnlyList<string> OrderRoles = [OrderManagers];

    /// <summary>Roles that open every scope.</summary>
    public static readonly IReadOnlyList<string> AdminRoles = [CommerceAdmins];

    public static IEqualityComparer<string?> Comparer { get; } = StringComparer.OrdinalIgnoreCase;

    /// <summary>Null for a blank name, else the name without surrounding white space.</summary>
    public static string? Normalize(string? role) => string.IsNullOrWhiteSpace(role) ? null : role.Trim();
}
