/*
 * Lists the host's content types in narrowing sets by their model class: every type, the catalog
 * content types, the catalog types themselves, the node types and the entry types.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace Dalnonix.Commerce.Opal.Core.Internal;

[ServiceConfiguration(typeof(IContentTypesService))]
internal class DefaultContentTypesService(IContentTypeRepository contentTypeRepository) : IContentTypesService
{
    public IEnumerable<ContentType> GetAllTypes() => contentTypeRepository.List();

    public IEnumerable<ContentType> GetAllCatalogTypes() => TypesOf<CatalogContentBase>();

    /// <summary>The catalog types: CatalogContent and any type the site derives from it.</summary>
    public IEnumerable<ContentType> GetCustomCatalogTypes() => TypesOf<CatalogContent>();

    public IEnumerable<ContentType> GetAllNodeTypes() => TypesOf<NodeContentBase>();

    public IEnumerable<ContentType> GetAllEntryTypes() => TypesOf<EntryContentBase>();

    private IEnumerable<ContentType> TypesOf<TModel>() =>
        contentTypeRepository.List().Where(t => typeof(TModel).IsAssignableFrom(t.ModelType)).ToList();
}
