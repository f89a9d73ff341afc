/*
 * Reads the caller's identity and roles from claims. Role matching passes both claim values and
 * requested roles through CommerceRoleName's normalization and comparer, so the two sides are
 * compared on the same terms.
 */
using System.Security.Claims;
using Dalnonix.Commerce.Opal.Core.Security;

namespace Dalnonix.Commerce.Opal.Tools;

internal static class OpalToolPrincipalExtensions
{
    public static string? GetUser(this ClaimsPrincipal principal)
    {
        if (principal == null)
        {
            return null;
        }

        // Takes the first name-identifier claim and returns null when there is none.
        return principal.Claims.FirstOrDefault(c => c.Type == ClaimTypes.NameIdentifier)?.Value;
    }

    public static string? NormalizeRole(string? role)
    {
        return CommerceRoleName.Normalize(role);
    }

    /// <summary>
    /// Returns false for a null principal, for null or empty roles, or for roles that hold only
    /// nulls; a single matching role is enough.
    /// </summary>
    public static bool CanManage(this ClaimsPrincipal principal, IEnumerable<string>? roles)
    {
        if (principal == null)
        {
            return false;
        }

        if (roles == null)
        {
            return false;
        }

        var userRoles = principal.Claims
            .Where(c => c.Type == ClaimTypes.Role)
            .Select(static c => NormalizeRole(c.Value))
            .ToHashSet(CommerceRoleName.Comparer);

        return roles.Any(role => role != null && userRoles.Contains(NormalizeRole(role)!));
    }
}
