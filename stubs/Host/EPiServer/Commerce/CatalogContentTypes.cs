/*
 * Stand-in for the host's catalog content model (EPiServer.Commerce.Catalog.ContentTypes): catalogs,
 * nodes (categories) and entries (products, variants, bundles, packages) as content, with their SEO
 * information; and the property types catalog models use (EPiServer.Commerce.SpecializedProperties).
 */
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Core;
using Mediachase.Commerce.Catalog;

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    public abstract class CatalogContentBase : BasicContent
    {
        /// <summary>The id of the catalog the item belongs to (a catalog's own id for a catalog).</summary>
        public virtual int CatalogId { get; set; }

        public abstract CatalogContentType ContentType { get; }
    }

    public class CatalogContent : CatalogContentBase
    {
        public override CatalogContentType ContentType => CatalogContentType.Catalog;

        /// <summary>A catalog's id is its content id, known once it is saved; it cannot be set.</summary>
        public override int CatalogId { get => ContentLink?.ID ?? 0; set { } }

        public virtual string DefaultCurrency { get; set; }

        public virtual string DefaultLanguage { get; set; }

        public virtual IEnumerable<string> CatalogLanguages { get; set; } = [];

        public virtual bool IsPrimary { get; set; }

        public virtual string Owner { get; set; }

        public virtual string WeightBase { get; set; }

        public virtual string LengthBase { get; set; }

        public virtual IEnumerable<string> Sites { get; set; } = [];
    }

    public interface ISearchEngineInformation
    {
        string SeoUri { get; set; }

        SeoInformation SeoInformation { get; set; }
    }

    public abstract class NodeContentBase : CatalogContentBase
    {
        public override CatalogContentType ContentType => CatalogContentType.CatalogNode;
    }

    public class NodeContent : NodeContentBase, ISearchEngineInformation
    {
        public virtual string Code { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual string SeoUri { get; set; }

        public virtual SeoInformation SeoInformation { get; set; } = new();

        public override object CreateWritableClone()
        {
            var clone = (NodeContent)base.CreateWritableClone();
            clone.SeoInformation = (SeoInformation)SeoInformation?.CreateWritableClone();
            return clone;
        }
    }

    public abstract class EntryContentBase : CatalogContentBase, ISearchEngineInformation
    {
        public override CatalogContentType ContentType => CatalogContentType.CatalogEntry;

        public virtual string Code { get; set; }

        public virtual string DisplayName { get; set; }

        public virtual string SeoUri { get; set; }

        public virtual SeoInformation SeoInformation { get; set; } = new();

        /// <summary>The entry's kind: "product", "variation", "bundle" or "package".</summary>
        public abstract string ClassTypeId { get; }

        public override object CreateWritableClone()
        {
            var clone = (EntryContentBase)base.CreateWritableClone();
            clone.SeoInformation = (SeoInformation)SeoInformation?.CreateWritableClone();
            return clone;
        }
    }

    public class ProductContent : EntryContentBase
    {
        public override string ClassTypeId => "product";
    }

    public class VariationContent : EntryContentBase
    {
        public override string ClassTypeId => "variation";
    }

    public class BundleContent : EntryContentBase
    {
        public override string ClassTypeId => "bundle";
    }

    public class PackageContent : EntryContentBase
    {
        public override string ClassTypeId => "package";
    }
}

namespace EPiServer.Commerce.SpecializedProperties
{
    public class SeoInformation : BlockData
    {
        public virtual string Title { get; set; }

        public virtual string Description { get; set; }

        public virtual string Keywords { get; set; }
    }

    /// <summary>A list-valued content property.</summary>
    public class ItemCollection<T> : List<T>
    {
    }

    /// <summary>A media asset linked to a catalog item.</summary>
    public class CommerceMedia
    {
        public ContentReference AssetLink { get; set; }

        public string AssetType { get; set; }

        public string GroupName { get; set; }

        public int SortOrder { get; set; }
    }
}
