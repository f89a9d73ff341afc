/*
 * The full description of one catalog item: what catalogs, nodes and entries share, then what each
 * kind adds. AdditionalProperties holds every further property of the item's own content type, and
 * AccessRights what the signed-in user may do with it.
 */
using Dalnonix.Commerce.Opal.Core.Model.Security;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Core.Model;

public abstract class CatalogContentDetailsBase
{
    public ContentReference ContentLink { get; set; }
    public Guid ContentGuid { get; set; }
    public string Name { get; set; }

    /// <summary>Null for catalogs, which have no code.</summary>
    public string Code { get; set; }

    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public string Status { get; set; }

    /// <summary>The language names of the item's branches, joined with "; ".</summary>
    public string ExistingLanguages { get; set; }

    public string MasterLanguage { get; set; }
    public DateTime Created { get; set; }
    public string CreatedBy { get; set; }
    public DateTime Changed { get; set; }
    public string ChangedBy { get; set; }
    public string ContentTypeName { get; set; }
    public Dictionary<string, object> AdditionalProperties { get; set; }
    public CommerceAccessRights AccessRights { get; set; }
}

public class CatalogDetails : CatalogContentDetailsBase
{
    public int CatalogId { get; set; }
    public string DefaultCurrency { get; set; }
    public string DefaultLanguage { get; set; }
    public string CatalogLanguages { get; set; }
    public bool IsPrimary { get; set; }
    public string Owner { get; set; }
    public string WeightBase { get; set; }
    public string LengthBase { get; set; }
    public List<string> Sites { get; set; }
    public string RouteSegment { get; set; }
    public int ChildrenCount { get; set; }
    public DateTime Saved { get; set; }
}

public class NodeDetails : CatalogContentDetailsBase
{
    public ContentReference ParentLink { get; set; }
    public string DisplayName { get; set; }
    public int CatalogId { get; set; }
    public string SeoUri { get; set; }
    public string RouteSegment { get; set; }
    public string ParentCatalogName { get; set; }
    public int ChildEntriesCount { get; set; }
    public DateTime Saved { get; set; }
}

public class EntryDetails : CatalogContentDetailsBase
{
    public ContentReference ParentLink { get; set; }
    public string DisplayName { get; set; }
    public int CatalogId { get; set; }

    /// <summary>The entry's class: "product", "variation", "bundle" or "package".</summary>
    public string EntryType { get; set; }

    public string SeoUri { get; set; }
}
