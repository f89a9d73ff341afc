/*
 * Stand-in for the host's catalog services (EPiServer.Commerce.Catalog and .Linking): the relations
 * between entries (a product's variants, a bundle's and a package's entries) and the catalog archive
 * that removed catalog items go to.
 */
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Core;
using EPiServer.Security;

namespace EPiServer.Commerce.Catalog.Linking
{
    public abstract class Relation
    {
        public ContentReference Parent { get; init; }

        public ContentReference Child { get; init; }
    }

    /// <summary>A variant of a product.</summary>
    public class ProductVariation : Relation
    {
    }

    public class BundleEntry : Relation
    {
    }

    public class PackageEntry : Relation
    {
    }

    public interface IRelationRepository
    {
        /// <summary>The relations of that kind from the parent entry, in the order they were seeded.</summary>
        IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation;
    }

    public class InMemoryRelationRepository(IEnumerable<Relation> relations) : IRelationRepository
    {
        private readonly List<Relation> _relations = [.. relations];

        public IEnumerable<T> GetChildren<T>(ContentReference parentLink) where T : Relation =>
            _relations.OfType<T>().Where(r => r.Parent.ID == parentLink?.ID).ToList();
    }
}

namespace EPiServer.Commerce.Catalog
{
    public interface ICatalogArchive
    {
        /// <summary>Takes a node or entry out of its catalog into the archive, from where it can be restored.</summary>
        ContentReference ArchiveContent(ContentReference contentLink);
    }

    /// <summary>The archive is a folder outside every catalog; archived items keep their content and versions.</summary>
    public class CatalogArchive(IContentRepository contentRepository, ContentReference archiveFolder) : ICatalogArchive
    {
        public ContentReference ArchiveContent(ContentReference contentLink) =>
            contentRepository.Move(contentLink, archiveFolder, AccessLevel.Delete, AccessLevel.NoAccess);
    }
}
