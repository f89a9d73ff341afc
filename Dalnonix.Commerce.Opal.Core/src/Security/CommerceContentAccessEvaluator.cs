/*
 * Judges the signed-in user's access to content from the host's access rights for each item (its own
 * list, or the one it inherits). The user is the host's current principal, which the tool guard sets.
 */
using Dalnonix.Commerce.Opal.Core.Model.Security;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace Dalnonix.Commerce.Opal.Core.Security;

[ServiceConfiguration(typeof(ICommerceContentAccessEvaluator))]
internal class CommerceContentAccessEvaluator(IContentSecurityRepository securityRepository) : ICommerceContentAccessEvaluator
{
    public CommerceAccessRights GetRights(IContent content)
    {
        var level = LevelOf(content);
        return new CommerceAccessRights
        {
            CanView = level.HasFlag(AccessLevel.Read),
            CanCreate = level.HasFlag(AccessLevel.Create),
            CanEdit = level.HasFlag(AccessLevel.Edit),
            CanDelete = level.HasFlag(AccessLevel.Delete),
            CanPublish = level.HasFlag(AccessLevel.Publish)
        };
    }

    /// <summary>Every flag of the level is needed.</summary>
    public bool HasAccess(IContent content, AccessLevel level) => (LevelOf(content) & level) == level;

    public void EnsureAccess(IContent content, AccessLevel level)
    {
        if (!HasAccess(content, level))
        {
            throw new CommerceAccessDeniedException(
                $"You do not have {level} access to '{content?.Name}' ({content?.ContentLink}).");
        }
    }

    public FilteredResult<T> FilterReadable<T>(IEnumerable<T> items)
        where T : IContent => FilterReadableBy(items, item => item);

    public FilteredResult<T> FilterReadableBy<T>(IEnumerable<T> items, Func<T, IContent> contentSelector)
    {
        var all = items.ToList();
        List<T> readable = [.. all.Where(item => HasAccess(contentSelector(item), AccessLevel.Read))];
        return new FilteredResult<T>(readable, all.Count - readable.Count);
    }

    /// <summary>NoAccess for a missing item or an item the host has no rights for.</summary>
    private AccessLevel LevelOf(IContent content) =>
        content is null
            ? AccessLevel.NoAccess
            : securityRepository.Get(content.ContentLink)?.GetAccessLevel(PrincipalInfo.CurrentPrincipal) ?? AccessLevel.NoAccess;
}
