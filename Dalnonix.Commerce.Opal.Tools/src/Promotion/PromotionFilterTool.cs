/*
 * Searches promotions in two stages. Campaigns directly under the campaign root are narrowed by
 * target market and campaign dates, then by the caller's read access. The promotions inside the
 * surviving campaigns are narrowed by active status, name and runtime type name, then checked for
 * read access a second time. Only matches dropped by that second check are counted as withheld;
 * promotions in unreadable campaigns disappear without being counted. Readable matches are
 * projected into anonymous objects that each carry the caller's access rights, and ExecuteAsync
 * wraps them in a PromotionFilterResponse or returns a problem result.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;
using EPiServer.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Optional filter parameters for searching promotions. All filters are optional and can be combined.
/// </summary>
[Description("Optional filter parameters for searching promotions. All filters are optional and can be combined.")]
internal class PromotionFilterParameters
{
    /// <summary>
    /// Gets or sets the promotion name filter (contains search).
    /// </summary>
    [Description("Optional. Filter by promotion name using contains search. Example: 'Summer' matches 'Summer Sale', 'Best Summer Deals', etc.")]
    public string? Name { get; set; }

    /// <summary>
    /// Gets or sets whether to filter by active promotions only.
    /// </summary>
    [Description("Optional. Filter by active status. True = active promotions only, False = inactive only, null/omit = all promotions.")]
    public bool? IsActive { get; set; }

    /// <summary>
    /// Gets or sets the content type to filter by.
    /// </summary>
    [Description("Optional. Filter by content type. The values: 'SalesCampaign', 'PromotionData', or specific promotion type names.")]
    public string? ContentType { get; set; }

    /// <summary>
    /// Gets or sets the list of markets to filter by.
    /// </summary>
    [Description("Optional. List of market identifiers to filter promotions by target markets. Use the get-markets tool to retrieve available market IDs.")]
    public List<string>? Markets { get; set; }

    /// <summary>
    /// Gets or sets the valid from date filter (promotions starting on or after this date).
    /// </summary>
    [Description("Optional. Filter promotions starting on or after this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-01-01').")]
    public string? ValidFrom { get; set; }

    /// <summary>
    /// Gets or sets the valid until date filter (promotions ending on or before this date).
    /// </summary>
    [Description("Optional. Filter promotions ending on or before this date. Format: yyyy-MM-dd or ISO 8601 (e.g., '2024-12-31').")]
    public string? ValidUntil { get; set; }
}

/// <summary>
/// Response containing the promotions that matched the filter, plus how many matches were withheld.
/// </summary>
[Description("Response containing the promotions that matched the filter, plus how many matches were withheld.")]
internal class PromotionFilterResponse
{
    /// <summary>
    /// Gets or sets the HTTP status code indicating the result.
    /// </summary>
    [Description("The HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets how many promotions are in the returned list.
    /// </summary>
    [Description("How many promotions are in the Promotions list. Withheld matches are not counted here.")]
    public int TotalCount { get; set; }

    /// <summary>
    /// Gets or sets how many matching promotions were withheld by the access layer.
    /// </summary>
    /// <remarks>
    /// A non-zero value means results were hidden because the signed-in user is not allowed to read
    /// them. The withheld promotions are not identified. The agent must mention this rather than
    /// presenting the filtered list as complete, otherwise the user is misled about how many
    /// promotions exist.
    /// </remarks>
    [Description("How many matching promotions were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. The withheld promotions are not identified.")]
    public int WithheldCount { get; set; }

    /// <summary>
    /// Gets or sets the message describing the result of the operation.
    /// </summary>
    [Description("A message describing the result, including any withheld matches.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the list of matching promotions.
    /// </summary>
    [Description("The matching promotions the signed-in user has read access to. Each carries an AccessRights object saying what the user may do with it.")]
    public List<object> Promotions { get; set; } = new();
}

/// <summary>
/// Tool for filtering and searching promotion data in Commerce Connect.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class PromotionFilterTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IContentLoader _contentLoader;
    private readonly ICommerceContentAccessEvaluator _accessEvaluator;

    /// <summary>
    /// Initializes a new instance of the <see cref="PromotionFilterTool"/> class.
    /// </summary>
    /// <param name="guard">The shared guard that refuses a non-commerce caller before any browse work.</param>
    /// <param name="contentLoader">The content loader used to read campaigns and promotions.</param>
    /// <param name="accessEvaluator">Evaluates promotion access for the calling user.</param>
    public PromotionFilterTool(
        CommerceToolGuard guard,
        IContentLoader contentLoader,
        ICommerceContentAccessEvaluator accessEvaluator)
    {
        _guard = guard;
        _contentLoader = contentLoader;
        _accessEvaluator = accessEvaluator;
    }

    /// <summary>
    /// Executes the promotion filter operation to search for promotions based on criteria.
    /// </summary>
    /// <param name="parameters">The search criteria for filtering promotions.</param>
    /// <param name="context">The tool invocation context.</param>
    /// <returns>A response containing the filtered list of promotions.</returns>
    [OpalTool(Name = "promotion_filter")]
    [System.ComponentModel.Description("Filters and searches promotion data in Commerce Connect using optional criteria. All filter parameters are optional and can be combined. Supports filtering by: name (contains search), active status, content type, target markets, valid from date, and valid until date. Returns a list of promotions with their details including ID, name, type, and dates. Promotions the signed-in user cannot read are omitted from the list and counted in WithheldCount; each returned promotion carries an AccessRights object saying what the user may do with it.")]
    [OpalAuthorization(AuthorizationSchemeName.OptiID, AuthorizeAll = true)]
    public async Task<object> ExecuteAsync(PromotionFilterParameters parameters, OpalToolContext context)
    {
        // The guard runs before any content is loaded, and its refusal object is returned to the
        // caller unchanged.
        var (_, refusal) = await _guard.AuthorizeAsync<PromotionFilterTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            // All loading and filtering happens synchronously inside the try, so an exception from
            // the content loader or the access evaluator becomes a 500 problem result.
            var filtered = GetPromotions(parameters);

            // A 404 is returned only when nothing matched at all. If every match was withheld, for
            // example 0 items and 3 withheld, the result is still 200 with an empty list and the
            // message 'Found 0 promotion(s). 3 further match(es) were withheld...', so the caller
            // learns that hidden promotions exist.
            if (filtered.Items.Count == 0 && filtered.WithheldCount == 0)
            {
                return Results.Problem("No promotions found matching the criteria", statusCode: StatusCodes.Status404NotFound);
            }

            // TotalCount is the length of the returned list only; withheld matches are reported
            // separately in WithheldCount.
            return new PromotionFilterResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = filtered.WithheldCount > 0
                    ? $"Found {filtered.Items.Count} promotion(s). {filtered.WithheldCount} further match(es) "
                      + "were withheld because you do not have read access to them."
                    : $"Found {filtered.Items.Count} promotion(s).",
                Promotions = [.. filtered.Items],
                TotalCount = filtered.Items.Count,
                WithheldCount = filtered.WithheldCount
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is exposed in the problem detail, under a fixed title.
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError, title: "Filters and searches promotion data from Commerce Connect failed");
        }
    }

    /// <summary>
    /// Layers the promotion filters on top of the campaign filtering done in GetAllPromotions. Each
    /// filter is applied only when its parameter is set, so an empty parameter object returns every
    /// readable promotion from every readable campaign.
    /// </summary>
    private FilteredResult<object> GetPromotions(PromotionFilterParameters parameters)
    {
        var allPromotions = GetAllPromotions(parameters);

        // Apply filters
        if (parameters.IsActive.HasValue)
        {
            allPromotions = allPromotions.Where(p => p.IsActive == parameters.IsActive.Value);
        }

        if (!string.IsNullOrEmpty(parameters.Name))
        {
            // string.Contains(string) compares ordinally, so the match is case-sensitive: 'Summer'
            // matches 'Best Summer Deals', but 'summer' does not.
            allPromotions = allPromotions.Where(p => p.Name.Contains(parameters.Name));
        }

        if (!string.IsNullOrEmpty(parameters.ContentType))
        {
            // Compares the runtime type's short name exactly and case-sensitively, so the caller
            // must give a class name such as 'BuyQuantityGetFreeItems' rather than a
            // namespace-qualified name.
            allPromotions = allPromotions.Where(p => p.GetType().Name.Equals(parameters.ContentType));
        }

        // Enforce access last, over the combined result.
        var readable = _accessEvaluator.FilterReadable(allPromotions);

        // ContentLink is projected as the numeric ID only, so a promotion at '123_456' appears as
        // 123. Rights are evaluated per promotion, and only for those that passed the read filter.
        return new FilteredResult<object>(readable.Items.Select(p => new
        {
            p.Name,
            ContentType = p.GetType().Name,
            ContentLink = p.ContentLink.ID,
            p.Created,
            Language = p.LanguageBranch(),
            p.Description,
            p.DiscountType,
            PromotionGuid = p.ContentGuid,
            AccessRights = _accessEvaluator.GetRights(p)
        }).ToList<object>(), readable.WithheldCount);
    }

    /// <summary>
    /// Gets the promotions of the readable campaigns that pass the market and date filters.
    /// </summary>
    private IEnumerable<PromotionData> GetAllPromotions(PromotionFilterParameters parameters)
    {
        // GetChildren returns only the direct children of the campaign root that are SalesCampaign
        // instances, so campaigns placed deeper are not searched.
        var campaignsInCommerceConnect = _contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());

        // Apply market filter
        if (parameters.Markets is not null && parameters.Markets.Count > 0)
        {
            // Keeps a campaign when any of its target markets equals any requested market,
            // ignoring case, so a campaign targeting 'US' and 'SE' survives a filter of ['se'].
            // Campaigns with no TargetMarkets are dropped whenever a market filter is given.
            campaignsInCommerceConnect = campaignsInCommerceConnect
                .Where(c => c.TargetMarkets is not null && c.TargetMarkets.Intersect(parameters.Markets, StringComparer.OrdinalIgnoreCase).Any());
        }

        // Apply date filters
        if (DateTime.TryParse(parameters.ValidFrom, out var validFrom))
        {
            // The dates apply to the campaign, not to individual promotions. A null or unparsable
            // string fails TryParse and the filter is silently skipped, and parsing follows the
            // current culture.
            campaignsInCommerceConnect = campaignsInCommerceConnect.Where(c => c.ValidFrom >= validFrom);
        }

        if (DateTime.TryParse(parameters.ValidUntil, out var validUntil))
        {
            // A date-only value covers the whole day, so '2024-12-31' keeps a campaign ending at
            // 18:00 on that day.
            if (validUntil.TimeOfDay == TimeSpan.Zero) validUntil = validUntil.AddDays(1).AddTicks(-1);
            campaignsInCommerceConnect = campaignsInCommerceConnect.Where(c => c.ValidUntil <= validUntil);
        }

        var allPromotions = new List<PromotionData>();

        // Read permission is decided on the campaign, which is the access unit. Promotions
        // inside a campaign the caller cannot read are not counted, either.
        var readableCampaigns = _accessEvaluator.FilterReadable(campaignsInCommerceConnect);
        foreach (var campaign in readableCampaigns.Items)
        {
            // Only the direct children of each readable campaign that are PromotionData are
            // collected, in the order the campaigns are visited.
            allPromotions.AddRange(_contentLoader.GetChildren<PromotionData>(campaign.ContentLink));
        }

        return allPromotions;
    }

    /// <summary>
    /// Gets the campaign folder root reference.
    /// </summary>
    private static ContentReference GetCampaignFolderRoot()
    {
        // Every search starts from the fixed campaign root, and no parameter lets the caller
        // search anywhere else.
        return SalesCampaignFolder.CampaignRoot;
    }
}
