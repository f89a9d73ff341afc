/*
 * Exposes a catalog search as an Opal tool that takes caller-supplied keywords and filters and
 * returns the matching catalog content along with a report of what the search did. The guard
 * authorizes the caller first, then the raw parameters are logged and converted by BuildCriteria
 * into a CatalogContentSearchCriteria, rejecting an unknown content type, inventory status or
 * culture with a 400. The criteria go to ICatalogContentService.SearchCatalogContent, whose
 * outcome supplies the page of items, the match and scan counts, the market and the filter report.
 * These are copied into a CatalogContentSearchResponse, together with a prose summary from
 * BuildResponseMessage. Failures are mapped to a 400 for ArgumentException, the shared refusal for
 * CommerceAccessDeniedException, and a 500 for anything else.
 */
using System.ComponentModel;
using EPiServer.Logging;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;
using Dalnonix.Commerce.Opal.Core.Model;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Tool for searching catalog content (entries and categories) by keyword and optional filters.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentSearchTool
{
    /// <summary>
    /// Performs the actual search; this class only ever calls SearchCatalogContent on it.
    /// </summary>
    private readonly ICatalogContentService _catalogContentService;
    /// <summary>
    /// Static, so one logger is shared by every instance; it is only ever handed to the
    /// CatalogToolLog helpers.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentSearchTool));
    /// <summary>
    /// Consulted at the start of every ExecuteAsync call, before any parameter is read or logged.
    /// </summary>
    private readonly CommerceToolGuard _guard;


    /// <summary>
    /// Both dependencies are injected and stored as given; the constructor does no other work.
    /// </summary>
    public CatalogContentSearchTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
    }

    /// <summary>
    /// Executes the catalog content search tool.
    /// </summary>
    [OpalTool(Name = "catalog_content_search")]
    [Description("Search catalog content - entries (products, variants, bundles, packages) or categories - with ACCURATE PRICING and REAL-TIME INVENTORY. Reads the catalog directly, so DRAFT and UNPUBLISHED content is found just as reliably as live content. USE THIS TOOL WHEN USER WANTS TO: (1) Find content by keyword - e.g. 'find blue shirts', 'show laptops', 'list all variants'. Matching is CONTAINS and case-insensitive over code, name, display name and description. (2) Find unpublished or inactive items - e.g. 'show me unpublished products'. Use StatusFilter. (3) Find categories rather than products - e.g. 'list the categories under mens-clothing'. Use ContentType='Node'. (4) Filter by PRICE RANGE - MinPrice and/or MaxPrice. Entries only. If the user names a MARKET or a country with the price ('under $50 in the US market'), pass MarketId as well: prices differ per market, and without it both the filter and the prices returned are the site's current market's. MarketId is the market's IDENTIFIER ('UK'), not its name ('United Kingdom') - if the user gives a name or a country, call 'commerce_list_market' first and take the MarketId from the matching entry. (5) Filter by STOCK - InventoryStatus='InStock', 'OutOfStock' or 'NotTracked'. Entries only. (6) Filter on ANY custom property - AdditionalParameters={'Color':'Red','Size':'M'}. Each content type is matched against the properties it actually declares. PARAMETERS THAT NARROW THE SEARCH: - ContentType: 'Entry' (default; products, variants, bundles, packages) or 'Node'/'Category'. - Parent: the CONTENT REFERENCE (content link) of the catalog or category to search beneath - NOT its name and NOT its code. IF THE USER NAMES A PARENT BY NAME OR CODE (e.g. 'in mens-clothing', 'under the Shoes category') -> STOP. Do not guess and do not pass the name or code here. FIRST call the 'catalog_content_detail' tool with that name or code to get the category's ContentLink, THEN call this tool with that ContentLink as Parent. Omitted means search every catalog you can read, from the catalog root. - StatusFilter: 'active' (published AND within its publish dates), 'inactive', 'published', 'unpublished'. - ItemTypeFilter: 'product', 'variant', 'bundle', 'package', comma-separated. Entries only. - MarketId: the IDENTIFIER of the market to price against, e.g. 'US'. Entries only. IF THE USER NAMES THE MARKET BY NAME OR COUNTRY (e.g. 'the United Kingdom market', 'in Germany') -> STOP. FIRST call the 'commerce_list_market' tool and match what they said against each entry's MarketName, MarketDescription or Countries, THEN pass that entry's MarketId here. Omitted means the site's current market. COMBINE AS MANY AS APPLY - every criterion is evaluated in one pass, so filtering is cheaper than searching broadly and sifting afterwards. Example: 'unpublished red shirts under $50 in mens-clothing' -> first call catalog_content_detail with Code='mens-clothing' to get its ContentLink (say '75'), then Query='shirt', StatusFilter='unpublished', MaxPrice=50, Parent='75', AdditionalParameters={'Color':'Red'}. AT LEAST ONE criterion is required; Query='*' matches everything under Parent. RETURNS: code, name, display name, content type, content link, parent link, catalog, language, brand, PRICING from IPriceService for the market named by the answer's MarketId/Currency fields - quote the market whenever you quote a price - INVENTORY from IInventoryService (status and quantities), publication state (IsPublished, IsActive, PublicationStatus, InactiveReason, StartPublish, StopPublish), audit fields, URL, and AdditionalProperties carrying THE FULL PROPERTY SET OF THE ITEM'S OWN CONTENT TYPE - the fields Commerce declares on it (a variant's Weight, TrackInventory and ShippingDimensions, a product's VariantsReference, a bundle's BundleReference, a package's PackageReference, a category's SeoInformation and SeoUri, ClassTypeId, MetaClassId) alongside the ones the site modelled (Color, Size, Material). Block-shaped values (SeoInformation, ShippingDimensions, CommerceMediaCollection entries) come back as nested maps of their own fields; a property the item does not set is LEFT OUT rather than reported as null, so read it as 'absent' and not as 'empty'. Categories return null for the commercial fields because they have none. ALSO RETURNS A REPORT OF WHAT THE SEARCH ACTUALLY DID - repeat it to the user rather than presenting the hits as the whole answer: MatchedCount (matches found) vs TotalCount (returned, capped by PageSize), ItemsInspected and ScanTruncated (true = the scan hit its limit, so there may be more - tell the user and suggest narrowing by Parent or Query), AppliedFilters, NotApplicableFilters (dropped, e.g. a price filter on a category search), UnrecognisedAttributes (no type declares them, so they matched nothing) and WithheldCount (matches the user may not read).")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(CatalogContentSearchParameters parameters, OpalToolContext context)
    {
        // Authorization comes first, so a refused caller receives the guard's refusal object
        // instead of a CatalogContentSearchResponse, and nothing about the request is logged. The
        // first element of the returned pair is not used here.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentSearchTool>(context);
        if (refusal is not null)
            return refusal;

        // Logs the raw parameters before validation, so calls that are later rejected with a 400
        // still leave a trace of what was asked.
        CatalogToolLog.Invoked(_logger, "catalog_content_search", parameters);

        // BuildCriteria returns exactly one of the pair as non-null, so an error here means the
        // service is never reached.
        var (criteria, validationError) = BuildCriteria(parameters);
        if (validationError != null)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, validationError);
            return new CatalogContentSearchResponse
            {
                StatusCode = 400,
                Message = validationError
            };
        }

        // The try covers both the service call and the assembly of the response, so a failure in
        // either is mapped to one of the catch blocks below.
        try
        {
            // Criteria cannot be null at this point, because BuildCriteria yields non-null
            // criteria exactly when its error is null.
            var outcome = _catalogContentService.SearchCatalogContent(criteria);
            // This is the page the service returned. MatchedCount from the same outcome can exceed
            // its size, and all the page-level counts below are taken from this collection only.
            var items = outcome.Results.Items;

            // Built before logging so that the success log and the response carry the same summary
            // text.
            var message = BuildResponseMessage(parameters, outcome);
            CatalogToolLog.Succeeded(_logger, "catalog_content_search", message);
            // Every returned item is logged separately with its properties, so a large page
            // produces one log record per item.
            foreach (var matched in items)
                CatalogToolLog.ContentProperties(_logger, "catalog_content_search", "matched", matched);

            // The four status counts cover only the returned page, never all matches. For a page
            // of 3 items with 2 active and 1 published, the counts are Active 2, Inactive 1,
            // Published 1, Unpublished 2. Active plus Inactive, and likewise Published plus
            // Unpublished, always equal TotalCount.
            return new CatalogContentSearchResponse
            {
                StatusCode = 200,
                Message = message,
                TotalCount = items.Count,
                MatchedCount = outcome.MatchedCount,
                ActiveCount = items.Count(item => item.IsActive),
                InactiveCount = items.Count(item => !item.IsActive),
                PublishedCount = items.Count(item => item.IsPublished),
                UnpublishedCount = items.Count(item => !item.IsPublished),
                WithheldCount = outcome.Results.WithheldCount,
                ItemsInspected = outcome.ItemsInspected,
                ScanTruncated = outcome.ScanTruncated,
                MarketId = outcome.MarketId,
                Currency = outcome.Currency,
                AppliedFilters = outcome.Filters.Applied,
                NotApplicableFilters = outcome.Filters.NotApplicable,
                UnrecognisedAttributes = outcome.Filters.UnrecognisedAttributes,
                Items = items.ToList()
            };
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException raised during the search is treated as a caller error: it is
            // logged as a rejection and returned as a 400, with its message prefixed by "Invalid
            // parameters".
            CatalogToolLog.Rejected(_logger, "catalog_content_search", 400, exception.Message);
            return new CatalogContentSearchResponse
            {
                StatusCode = 400,
                Message = $"Invalid parameters: {exception.Message}"
            };
        }
        catch (CommerceAccessDeniedException exception)
        {
            // An access denial raised from inside the search returns the shared refusal shape from
            // CommerceAccessRefusal rather than a CatalogContentSearchResponse, and it is not
            // logged here.
            return CommerceAccessRefusal.ForProblem(exception);
        }
        catch (Exception exception)
        {
            // This catch must stay last, because C# rejects a general catch placed ahead of the
            // more specific ones above. Any other failure is logged with its exception and
            // reported as a 500 carrying the exception message.
            CatalogToolLog.Failed(_logger, "catalog_content_search", exception);
            return new CatalogContentSearchResponse
            {
                StatusCode = 500,
                Message = $"Failed to search catalog content: {exception.Message}"
            };
        }
    }

    /// <summary>
    /// Checks run in a fixed order: content type, then inventory status, then language. The first
    /// failure returns its message with null criteria. Query, ItemTypeFilter, StatusFilter, the
    /// prices, MarketId and PageSize are copied into the criteria as given, with no checks here.
    /// </summary>
    private static (CatalogContentSearchCriteria? Criteria, string? Error) BuildCriteria(
        CatalogContentSearchParameters parameters)
    {
        var (kind, kindError) = ParseContentType(parameters.ContentType);
        if (kindError != null)
        {
            return (null, kindError);
        }

        var (inventoryStatus, inventoryError) = ParseInventoryStatus(parameters.InventoryStatus);
        if (inventoryError != null)
        {
            return (null, inventoryError);
        }

        // IsNullOrEmpty treats a null reference and an empty ContentReference the same way, so
        // both become null, which the parameter text defines as searching from the catalog root.
        var parent = EPiServer.Core.ContentReference.IsNullOrEmpty(parameters.Parent)
            ? null
            : parameters.Parent;

        // Stays null when Language is null, empty or whitespace, leaving the choice of language to
        // whatever consumes the criteria.
        System.Globalization.CultureInfo? language = null;
        if (!string.IsNullOrWhiteSpace(parameters.Language))
        {
            try
            {
                // GetCultureInfo throws CultureNotFoundException for a name the runtime does not
                // know, and that exception is turned into a validation message instead of escaping
                // as a 500.
                language = System.Globalization.CultureInfo.GetCultureInfo(parameters.Language);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                return (null, $"Unknown language code '{parameters.Language}'.");
            }
        }

        var criteria = new CatalogContentSearchCriteria
        {
            Query = parameters.Query,
            Kind = kind,
            Parent = parent,
            ItemTypeFilter = parameters.ItemTypeFilter,
            StatusFilter = parameters.StatusFilter,
            MinPrice = parameters.MinPrice,
            MaxPrice = parameters.MaxPrice,
            MarketId = parameters.MarketId,
            InventoryStatus = inventoryStatus,
            Language = language,
            PageSize = parameters.PageSize
        };

        // A null AdditionalParameters simply adds no property filters.
        if (parameters.AdditionalParameters != null)
        {
            foreach (var pair in parameters.AdditionalParameters)
            {
                // Pairs are copied one at a time into the criteria's own dictionary instead of
                // sharing the caller's dictionary. Assigning through the indexer overwrites any
                // key that is already present instead of throwing.
                criteria.AdditionalParameters[pair.Key] = pair.Value;
            }
        }

        return (criteria, null);
    }

    /// <summary>
    /// Null or blank input defaults to Entry. The value is trimmed and lower-cased before matching,
    /// so " Category " maps to Node. An unknown value still returns Entry, but with an error, and
    /// BuildCriteria checks the error before using the kind.
    /// </summary>
    private static (CatalogContentKind Kind, string? Error) ParseContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType))
        {
            return (CatalogContentKind.Entry, null);
        }

        return contentType.Trim().ToLowerInvariant() switch
        {
            "entry" => (CatalogContentKind.Entry, null),
            "node" or "category" => (CatalogContentKind.Node, null),
            _ => (CatalogContentKind.Entry, $"Unknown ContentType '{contentType}'. Use 'Entry', 'Node' or 'Category'.")
        };
    }

    /// <summary>
    /// Null or blank input means no stock filter at all, which is different from any of the three
    /// statuses. Both the joined and hyphenated spellings are accepted, so "In-Stock" and "instock"
    /// both map to InStock, while "in stock" with a space is rejected.
    /// </summary>
    private static (InventoryStatusFilter? Status, string? Error) ParseInventoryStatus(string? inventoryStatus)
    {
        if (string.IsNullOrWhiteSpace(inventoryStatus))
        {
            return (null, null);
        }

        return inventoryStatus.Trim().ToLowerInvariant() switch
        {
            "instock" or "in-stock" => (InventoryStatusFilter.InStock, null),
            "outofstock" or "out-of-stock" => (InventoryStatusFilter.OutOfStock, null),
            "nottracked" or "not-tracked" => (InventoryStatusFilter.NotTracked, null),
            _ => (null,
                $"Unknown InventoryStatus '{inventoryStatus}'. Use 'InStock', 'OutOfStock' or 'NotTracked'.")
        };
    }

    /// <summary>
    /// Worked example: 25 matches, a 10-item page with 7 active and 4 published items, and Query
    /// "shirt" give "Found 25 item(s) matching 'shirt'. Returned 10. Active: 7, Inactive: 3,
    /// Published: 4, Unpublished: 6. 25 matched in total; increase PageSize to see more.", followed
    /// by any market, withheld, truncation or filter sentences.
    /// </summary>
    private static string BuildResponseMessage(CatalogContentSearchParameters parameters, CatalogContentSearchOutcome outcome)
    {
        var items = outcome.Results.Items;
        // IsNodeSearch normalises ContentType the same way ParseContentType does, so the wording
        // here always agrees with the kind that was actually searched.
        var itemWord = parameters.IsNodeSearch ? "categor(y/ies)" : "item(s)";
        // A blank Query is described as "your criteria", while "*" or any other text is quoted
        // back exactly as given.
        var topic = string.IsNullOrWhiteSpace(parameters.Query) ? "your criteria" : $"'{parameters.Query}'";

        var message =
            $"Found {outcome.MatchedCount} {itemWord} matching {topic}. " +
            (outcome.MatchedCount > items.Count ? $"Returned {items.Count}. " : string.Empty) +
            $"Active: {items.Count(item => item.IsActive)}, " +
            $"Inactive: {items.Count(item => !item.IsActive)}, " +
            $"Published: {items.Count(item => item.IsPublished)}, " +
            $"Unpublished: {items.Count(item => !item.IsPublished)}.";

        // Repeats the total only when the page was cut short, and pairs it with the PageSize hint.
        // When everything fits, no such sentence appears.
        if (outcome.MatchedCount > items.Count)
        {
            message += $" {outcome.MatchedCount} matched in total; increase PageSize to see more.";
        }

        // The market sentence appears only when the caller named a market on an entry search.
        // Without one, the response's MarketId and Currency fields still report the market that
        // was used, but the message says nothing about it.
        if (!string.IsNullOrWhiteSpace(parameters.MarketId) && !parameters.IsNodeSearch)
        {
            // Say the market out loud. A caller who asked about 'our United States
            // prices' should not have to compare the Price column against the site's
            // currency to work out which market it came from.
            message += $" Prices are from the '{outcome.MarketId}' market, in {outcome.Currency}.";
        }

        // Withheld matches are only counted here; which items they are is never revealed.
        if (outcome.Results.WithheldCount > 0)
        {
            message += $" {outcome.Results.WithheldCount} further match(es) were withheld because you " +
                       "do not have read access to them.";
        }

        // ItemsInspected is quoted so the reader can see how much of the catalog the partial
        // answer covers.
        if (outcome.ScanTruncated)
        {
            message += $" The scan stopped after examining {outcome.ItemsInspected} items, so this is a " +
                       "partial answer — narrow the search with Parent or more filters for a complete one.";
        }

        // Lists the names exactly as the service reported them, joined with commas, and names the
        // kind of search they were dropped from.
        if (outcome.Filters.NotApplicable.Count > 0)
        {
            message += $" Ignored for a {(parameters.IsNodeSearch ? "category" : "entry")} search: " +
                       $"{string.Join(", ", outcome.Filters.NotApplicable)}.";
        }

        // Only shown when at least one key matched no declared property, which lets a misspelled
        // attribute name be told apart from genuinely absent data.
        if (outcome.Filters.UnrecognisedAttributes.Count > 0)
        {
            message += $" No content type examined defines these attributes, so nothing could match them: " +
                       $"{string.Join(", ", outcome.Filters.UnrecognisedAttributes)}.";
        }

        return message;
    }
}

/// <summary>
/// Search parameters. At least one criterion is required; every other parameter is an optional filter.
/// </summary>
[Description("Search parameters. At least one criterion is required; every other parameter is an optional filter.")]
internal class CatalogContentSearchParameters
{
    /// <summary>
    /// Null or blank is reported in the message as "your criteria" instead of being quoted.
    /// </summary>
    [Description("OPTIONAL, but supply this or another criterion. Free-text keyword matched with CONTAINS (case-insensitive) against code, name, display name and any description property. Use '*' to match everything under Parent. Examples: 'laptop', 'shirt', 'SKU-407'.")]
    public string? Query { get; set; }

    /// <summary>
    /// Parsed by ParseContentType and reread by IsNodeSearch, and both accept the same spellings.
    /// </summary>
    [Description("OPTIONAL. What to search. 'Entry' (default) searches products, variants, bundles and packages. 'Node' (or 'Category') searches categories. When the user says 'find the category ...' or 'list subcategories', use 'Node'.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// An empty reference is treated the same as an omitted one by BuildCriteria.
    /// </summary>
    [Description("OPTIONAL. The CONTENT REFERENCE (content link) of the catalog or category to search within, e.g. '75' or '75__CatalogContent'. A NAME OR A CODE IS NOT ACCEPTED here. If the user names the parent instead ('in category X', 'under section Y'), FIRST call the 'catalog_content_detail' tool with that name or code to get the parent's ContentLink, THEN pass that ContentLink here. Omitted means every catalog you can read, from the catalog root. It is the cheapest way to narrow a search.")]
    public EPiServer.Core.ContentReference? Parent { get; set; }

    [Description("OPTIONAL, entries only. Types to include: 'product', 'variant', 'bundle', 'package'. Comma-separated for several. Ignored when ContentType is 'Node'.")]
    public string? ItemTypeFilter { get; set; }

    [Description("OPTIONAL. 'active' = published AND within its publish dates (live), 'inactive' = not live, 'published' = has Published status, 'unpublished' = draft or never published. When the user asks 'which are not live' or 'show drafts', use this.")]
    public string? StatusFilter { get; set; }

    [Description("OPTIONAL, entries only. Minimum unit price, inclusive, in the currency of the market being searched (see MarketId). Items with no price in that market never match a price filter. Ignored when ContentType is 'Node'.")]
    public decimal? MinPrice { get; set; }

    [Description("OPTIONAL, entries only. Maximum unit price, inclusive, in the currency of the market being searched (see MarketId). Ignored when ContentType is 'Node'.")]
    public decimal? MaxPrice { get; set; }

    /// <summary>
    /// Passed through unchanged. The market actually used comes back in the response's MarketId and
    /// Currency fields.
    /// </summary>
    [Description("OPTIONAL, entries only. The market IDENTIFIER whose prices to filter on and return - a short code such as 'US', 'UK' or 'DEFAULT', NOT a market's display name and NOT a country. SET THIS WHENEVER THE USER NAMES A MARKET OR A COUNTRY ALONGSIDE A PRICE - 'products under $50 in the US market', 'cheapest items in the UK'. IF THE USER NAMES THE MARKET BY NAME OR BY COUNTRY (e.g. 'the United Kingdom market', 'our German store', 'in Canada') -> STOP. Do not guess the identifier and do not pass the name here. FIRST call the 'commerce_list_market' tool, find the market whose MarketName, MarketDescription or Countries match what the user said, THEN call this tool with that entry's MarketId. If more than one market matches, ask the user which they meant rather than picking one. An item's price differs per market, so MinPrice/MaxPrice are compared against THIS market's prices and the Price returned comes from the same market. Omitted means the site's current market, which is the existing behaviour. An identifier this site does not define is rejected. Ignored when ContentType is 'Node' - categories have no price.")]
    public string? MarketId { get; set; }

    /// <summary>
    /// Parsed by ParseInventoryStatus, which also accepts hyphenated forms such as "out-of-stock".
    /// </summary>
    [Description("OPTIONAL, entries only. 'InStock' (purchase-available quantity above zero), 'OutOfStock' (tracked but none available), or 'NotTracked' (no inventory record at all — a different thing from zero stock). Ignored when ContentType is 'Node'.")]
    public string? InventoryStatus { get; set; }

    /// <summary>
    /// Copied pair by pair into the criteria by BuildCriteria.
    /// </summary>
    [Description("OPTIONAL. Filter on any property the content type declares, as name/value pairs — e.g. {'Color':'Red','Size':'M','Brand':'Nike'}. Text is matched with CONTAINS (case-insensitive); numbers, booleans and dates are matched exactly; collections match if any element matches. Each item is checked against the properties ITS OWN type declares, so a key one type does not have simply excludes that item. Keys no examined type declares are reported in UnrecognisedAttributes.")]
    public Dictionary<string, string>? AdditionalParameters { get; set; }

    /// <summary>
    /// Must name a culture the runtime recognises, or the call is rejected with a 400 before any
    /// search runs.
    /// </summary>
    [Description("OPTIONAL. Language code for localized results. Examples: 'en', 'sv', 'de'. Defaults to the site's current language.")]
    public string? Language { get; set; }

    /// <summary>
    /// Defaults to 10000 when the caller leaves it out. It is copied into the criteria without a
    /// range check here.
    /// </summary>
    [Description("OPTIONAL. Number of results (1-10000). Default 10000. Use a larger value for 'show all' or comprehensive checks.")]
    public int PageSize { get; set; } = 10000;

    /// <summary>
    /// Applies the same trim and lower-casing as ParseContentType, so "Node" and "CATEGORY" both
    /// give true. An unrecognised or missing ContentType gives false.
    /// </summary>
    internal bool IsNodeSearch => ContentType?.Trim().ToLowerInvariant() is "node" or "category";
}

/// <summary>
/// Catalog content search results, with a status summary and a report of what each filter did.
/// </summary>
[Description("Catalog content search results, with a status summary and a report of what each filter did.")]
internal class CatalogContentSearchResponse
{
    /// <summary>
    /// On the 400 and 500 paths only StatusCode and Message are set, so every count stays zero,
    /// MarketId and Currency stay empty, and all the lists stay empty.
    /// </summary>
    [Description("HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Set from the size of the returned page, which is also the total of the active and inactive
    /// counts.
    /// </summary>
    [Description("How many items were returned in this page.")]
    public int TotalCount { get; set; }

    [Description("How many items matched in total. Greater than TotalCount means the page was cut short — raise PageSize to see the rest.")]
    public int MatchedCount { get; set; }

    [Description("Count of ACTIVE items in this page (published AND within their publish dates).")]
    public int ActiveCount { get; set; }

    [Description("Count of INACTIVE items in this page (not live on the website).")]
    public int InactiveCount { get; set; }

    [Description("Count of items with Published status (which may still be inactive if outside their dates).")]
    public int PublishedCount { get; set; }

    [Description("Count of draft or unpublished items in this page.")]
    public int UnpublishedCount { get; set; }

    [Description("Summary message with counts, plus a sentence for anything the items alone do not show: more matches than fit the page, withheld matches, a truncated scan, dropped filters, unrecognised attributes.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Taken from the outcome's Results, not computed from Items.
    /// </summary>
    [Description("How many matching items were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. The withheld items are not identified, and they are not counted in TotalCount, MatchedCount or any of the status counts.")]
    public int WithheldCount { get; set; }

    [Description("How many catalog items were examined to produce this answer. Present so ScanTruncated can be interpreted.")]
    public int ItemsInspected { get; set; }

    [Description("True when the scan stopped at its ceiling before exhausting the subtree, which makes this answer a SAMPLE rather than the whole of it. Narrow the search with Parent or more filters. Do not report a truncated result as a complete count.")]
    public bool ScanTruncated { get; set; }

    /// <summary>
    /// Empty unless the search succeeded, because the error paths never assign it.
    /// </summary>
    [Description("The market the Price and DiscountedPrice fields were read in, and that MinPrice/MaxPrice were compared against — the market requested, or the site's current one when none was requested. The same item is a different number in every market, so quote this whenever you quote a price.")]
    public string MarketId { get; set; } = string.Empty;

    [Description("The currency code of that market, e.g. 'USD'. Every price in this answer is in it.")]
    public string Currency { get; set; } = string.Empty;

    [Description("The filters that actually took effect.")]
    public List<string> AppliedFilters { get; set; } = new();

    [Description("Filters that were supplied but do not apply to the kind of content searched — price or stock on a category search, for example. They were ignored, not rejected.")]
    public List<string> NotApplicableFilters { get; set; } = new();

    [Description("AdditionalParameters keys that no content type examined by this scan declares. Nothing could match them, so an empty result may be a misspelled property name rather than an absence of data.")]
    public List<string> UnrecognisedAttributes { get; set; } = new();

    /// <summary>
    /// Built as a List copy of the outcome's page.
    /// </summary>
    [Description("The matching catalog content, with full details. IDENTITY: Code, Name, DisplayName, ContentType, ContentLink, ParentLink, CatalogId, LanguageBranch. PROPERTIES: 'AdditionalProperties' carries the FULL property set of the item's own content type - the fields Commerce declares on it (Weight, TrackInventory, ShippingDimensions, VariantsReference, BundleReference, PackageReference, SeoInformation, SeoUri, ClassTypeId, MetaClassId) and the ones the site modelled (Color, Size, Material). Example: Items[0].AdditionalProperties['Color'], and Items[0].AdditionalProperties['SeoInformation']['Title'] for a block. A property the item does not set is absent from the map rather than present with a null. PRICING: Price and DiscountedPrice come from IPriceService for the market named in this response's MarketId field, in its Currency. Null means the item has no price there — not a price of zero. INVENTORY: InventoryStatus (InStock/OutOfStock/Backorderable/Preorderable/NotTracked), InStockQuantity, BackorderQuantity, PreorderQuantity from IInventoryService. PUBLICATION: IsPublished, IsActive, PublicationStatus, InactiveReason, StartPublish, StopPublish. AUDIT: Created, CreatedBy, Changed, ChangedBy. Plus ImageUrl and Url. Categories return null for Price, stock and availability because a category has none.")]
    public List<CatalogContentSearchResult> Items { get; set; } = new();
}
