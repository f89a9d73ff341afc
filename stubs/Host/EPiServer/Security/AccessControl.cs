/*
 * Stand-in for the host's content access rights (EPiServer.Security): the access levels, an access
 * control list that maps roles (or user names) to levels, and the repository that answers an item's
 * list. An item without a list of its own inherits its parent's.
 */
using System.Security.Principal;
using EPiServer.Core;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
    Read = 1,
    Create = 2,
    Edit = 4,
    Delete = 8,
    Publish = 16,
    FullAccess = Read | Create | Edit | Delete | Publish
}

public class AccessControlList(IReadOnlyDictionary<string, AccessLevel> entries)
{
    /// <summary>The union of the levels of every entry the principal matches by role or by name.</summary>
    public AccessLevel GetAccessLevel(IPrincipal principal) =>
        entries.Where(e => Matches(principal, e.Key)).Aggregate(AccessLevel.NoAccess, (all, e) => all | e.Value);

    public bool HasAccess(IPrincipal principal, AccessLevel level) => (GetAccessLevel(principal) & level) == level;

    private static bool Matches(IPrincipal principal, string name) =>
        principal?.Identity?.IsAuthenticated == true
        && (principal.IsInRole(name) || string.Equals(principal.Identity.Name, name, StringComparison.OrdinalIgnoreCase));
}

public interface IContentSecurityRepository
{
    /// <summary>The list that applies to the item: its own, else its nearest ancestor's; null for an unknown item.</summary>
    AccessControlList Get(ContentReference contentLink);
}
