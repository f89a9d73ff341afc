/*
 * A catalog search: what the caller asks for, the page of results with what the search actually did,
 * and one result with its publication state, price and stock.
 */
using System.Globalization;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Core.Model;

public class CatalogContentSearchCriteria
{
    public string Query { get; set; }
    public CatalogContentKind Kind { get; set; }
    public ContentReference Parent { get; set; }
    public string ItemTypeFilter { get; set; }
    public string StatusFilter { get; set; }
    public decimal? MinPrice { get; set; }
    public decimal? MaxPrice { get; set; }
    public string MarketId { get; set; }
    public InventoryStatusFilter? InventoryStatus { get; set; }
    public CultureInfo Language { get; set; }
    public int PageSize { get; set; }

    /// <summary>Property name to value; names keep their case here, and the search compares them ignoring it.</summary>
    public Dictionary<string, string> AdditionalParameters { get; } = new();
}

public class CatalogContentSearchOutcome
{
    public FilteredResult<CatalogContentSearchResult> Results { get; init; }
    public int MatchedCount { get; init; }
    public int ItemsInspected { get; init; }
    public bool ScanTruncated { get; init; }
    public FilterReport Filters { get; init; }
    public string MarketId { get; init; }
    public string Currency { get; init; }
}

/// <summary>Which supplied filters were applied, which had no meaning for the search, and which attributes no item carried.</summary>
public class FilterReport
{
    public List<string> Applied { get; } = [];
    public List<string> NotApplicable { get; } = [];
    public List<string> UnrecognisedAttributes { get; } = [];
}

public class CatalogContentSearchResult
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string ContentType { get; set; }
    public string ContentLink { get; set; }
    public string ParentLink { get; set; }
    public int CatalogId { get; set; }
    public string LanguageBranch { get; set; }
    public string PublicationStatus { get; set; }
    public bool IsPublished { get; set; }
    public bool IsActive { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public string InactiveReason { get; set; }
    public DateTime? Created { get; set; }
    public string CreatedBy { get; set; }
    public DateTime? Changed { get; set; }
    public string ChangedBy { get; set; }
    public string Url { get; set; }
    public Dictionary<string, object> AdditionalProperties { get; set; }
    public decimal? Price { get; set; }
    public decimal? DiscountedPrice { get; set; }
    public bool? IsAvailable { get; set; }
    public decimal? InStockQuantity { get; set; }
    public decimal? BackorderQuantity { get; set; }
    public decimal? PreorderQuantity { get; set; }
    public string InventoryStatus { get; set; }
    public string Brand { get; set; }
}
