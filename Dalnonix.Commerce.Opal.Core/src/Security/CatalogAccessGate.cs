/*
 * Decides, for one request, which catalogs the signed-in user may read: the catalogs directly below the
 * catalog root that the user has read access to. Items are then admitted or refused by their catalog.
 */
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.Security;

namespace Dalnonix.Commerce.Opal.Core.Security;

internal class CatalogAccessGate(IContentLoader contentLoader, ContentReference catalogRoot, ICommerceContentAccessEvaluator accessEvaluator)
{
    private readonly Lazy<(int Count, HashSet<int> Readable)> _catalogs = new(() =>
    {
        var catalogs = contentLoader.GetChildren<CatalogContent>(catalogRoot).ToList();
        return (catalogs.Count, catalogs.Where(c => accessEvaluator.HasAccess(c, AccessLevel.Read)).Select(c => c.CatalogId).ToHashSet());
    });

    /// <summary>False for a catalog the user may not read and for an unknown catalog id.</summary>
    public bool CanRead(int catalogId) => _catalogs.Value.Readable.Contains(catalogId);

    public void EnsureCanRead(int catalogId)
    {
        if (!CanRead(catalogId))
        {
            throw new CommerceAccessDeniedException("You do not have read access to this catalog.");
        }
    }

    /// <summary>Refuses a user who may read none of the catalogs; a site without catalogs refuses no one.</summary>
    public void EnsureAnyCatalogReadable()
    {
        if (_catalogs.Value.Count > 0 && _catalogs.Value.Readable.Count == 0)
        {
            throw new CommerceAccessDeniedException("You do not have read access to any catalog.");
        }
    }
}
