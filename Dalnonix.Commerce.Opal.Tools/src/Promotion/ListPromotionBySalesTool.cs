/*
 * Ranks the promotions the signed-in user may read by how many orders used them, optionally
 * limited to campaigns that target one market. GetPromotionStatistics loads the campaigns directly
 * under the campaign root and drops those outside the market or unreadable. It then gathers the
 * remaining campaigns' promotions, filters those for read access and looks up each one's order
 * count. ExecuteAsync turns the sorted list and the withheld count into a PromotionBySalesResponse
 * or a problem result.
 */
using System.ComponentModel;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Core;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Optional parameters for filtering promotions by sales statistics.
/// </summary>
[Description("Optional parameters for filtering promotions by sales statistics.")]
internal class PromotionBySalesParameters
{
    /// <summary>
    /// Optional. Filter by market identifier to see promotions for a specific market.
    /// </summary>
    [Description("Optional. Filter by market identifier to see promotions for a specific market.")]
    public string? MarketId { get; set; }
}

/// <summary>
/// Response containing promotions ranked by sales, plus how many were withheld from the ranking.
/// </summary>
[Description("Response containing promotions ranked by sales, plus how many were withheld from the ranking.")]
internal class PromotionBySalesResponse
{
    /// <summary>
    /// The HTTP status code. 200 = success.
    /// </summary>
    [Description("The HTTP status code. 200 = success.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// A message describing the result, including any promotions withheld from the ranking.
    /// </summary>
    [Description("A message describing the result, including any promotions withheld from the ranking.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Promotions the signed-in user has read access to, ordered by orders placed, highest first.
    /// Each carries an AccessRights object saying what the user may do with it.
    /// </summary>
    [Description(
        "Promotions the signed-in user has read access to, ordered by orders placed, highest first. Each carries " +
        "an AccessRights object saying what the user may do with it.")]
    public List<object> Promotions { get; set; } = [];

    /// <summary>
    /// How many promotions are in the Promotions list. Withheld promotions are not counted
    /// here.
    /// </summary>
    [Description("How many promotions are in the Promotions list. Withheld promotions are not counted here.")]
    public int TotalCount { get; set; }

    /// <summary>
    /// How many promotions were withheld because the signed-in user does not have read
    /// access to them.
    /// </summary>
    [Description(
        "How many promotions were withheld because the signed-in user does not have read access to them. Greater " +
        "than zero means the ranking is partial - a withheld promotion may outsell every promotion shown. The " +
        "withheld promotions are not identified.")]
    public int WithheldCount { get; set; }
}

/// <summary>
/// Retrieves Commerce Connect promotions ordered by sales volume.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class ListPromotionBySalesTool(
    CommerceToolGuard guard,
    IContentLoader contentLoader,
    MarketingStatisticRepository marketingStatisticRepository,
    ICommerceContentAccessEvaluator accessEvaluator)
{
    [OpalTool(Name = "promotion_list_by_sales")]
    [Description(
        "Retrieves a list of promotions from Commerce Connect, ordered by sales volume (orders placed). " +
        "Useful for analyzing top-performing promotions and understanding which discounts drive the most conversions. " +
        "Returns promotion details including name, description, coupon code, discount type, and order count. " +
        "Promotions the signed-in user cannot read are omitted from the ranking and counted in WithheldCount, " +
        "so the list may not be the whole picture; each returned promotion carries an AccessRights object saying " +
        "what the user may do with it.")]
    [OpalAuthorization("OptiID")]
    public async Task<object> ExecuteAsync(PromotionBySalesParameters parameters, OpalToolContext context)
    {
        var (_, refusal) = await guard.AuthorizeAsync<ListPromotionBySalesTool>(context);
        if (refusal is not null)
        {
            // A refusal from the guard is returned as is, before any content is loaded.
            return refusal;
        }

        try
        {
            var result = GetPromotionStatistics(parameters);

            // 404 is used only when nothing was found at all. If every promotion was withheld, the
            // reply is still 200 with an empty list and a positive WithheldCount, which shows the
            // user that promotions exist that they cannot see.
            if (result.Items.Count == 0 && result.WithheldCount == 0)
            {
                return Results.Problem(
                    detail: "No promotion statistics found",
                    statusCode: StatusCodes.Status404NotFound);
            }

            // With 3 ranked and 2 withheld promotions, the message begins "Ranked 3 promotion(s)
            // by sales. 2 further promotion(s) were withheld"; with none withheld, only the first
            // sentence is used. TotalCount never includes withheld promotions.
            return new PromotionBySalesResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = result.WithheldCount > 0
                    ? $"Ranked {result.Items.Count} promotion(s) by sales. {result.WithheldCount} further " +
                      $"promotion(s) were withheld because you do not have read access to them, so the " +
                      $"ranking may not reflect every promotion."
                    : $"Ranked {result.Items.Count} promotion(s) by sales.",
                Promotions = result.Items.ToList(),
                TotalCount = result.Items.Count,
                WithheldCount = result.WithheldCount
            };
        }
        catch (Exception ex)
        {
            // Any failure while loading content or statistics becomes a 500 problem result with
            // the exception message as its detail.
            return Results.Problem(
                title: "Retrieves a list of promotions from Commerce Connect for promotion statistics failed",
                detail: ex.Message,
                statusCode: 500);
        }
    }

    /// <summary>
    /// Retrieves promotion statistics from Commerce Connect.
    /// If a marketId is specified, filters by market.
    /// </summary>
    private FilteredResult<object> GetPromotionStatistics(PromotionBySalesParameters parameters)
    {
        // GetChildren returns only the root's direct children of type SalesCampaign.
        IEnumerable<SalesCampaign> campaigns = contentLoader.GetChildren<SalesCampaign>(GetCampaignFolderRoot());

        // A null or empty MarketId means no market filter. The Where is lazy and only runs when
        // the readable filter below enumerates the campaigns.
        if (!string.IsNullOrEmpty(parameters.MarketId))
        {
            campaigns = campaigns.Where(c => TargetsMarket(c, parameters.MarketId));
        }

        var promotions = new List<PromotionData>();
        // Read access is checked on campaigns before their promotions are loaded, so promotions
        // under an unreadable campaign are never fetched. Only this check's Items are used, so
        // those promotions do not appear in WithheldCount either.
        foreach (var campaign in accessEvaluator.FilterReadable(campaigns).Items)
        {
            promotions.AddRange(contentLoader.GetChildren<PromotionData>(campaign.ContentLink));
        }

        // This second check supplies both the visible promotions and the WithheldCount that the
        // response reports.
        var promotionsResult = accessEvaluator.FilterReadable(promotions);

        // Each promotion becomes an anonymous object with its own AccessRights and one statistics
        // lookup. The list is then sorted by order count, highest first: counts 5, 12 and 0 come
        // out as 12, 5, 0. Ties keep their load order because OrderByDescending is stable.
        // Cast<object> lets the anonymous items fit FilteredResult<object>.
        return new FilteredResult<object>(
            [.. promotionsResult.Items
                    .Select(p => new
                    {
                        Description = p.Description,
                        CouponCode = p.Coupon.Code,
                        DiscountType = p.DiscountType,
                        OrderPlaced = marketingStatisticRepository.GetStatistic(p.ContentLink).Value,
                        PromotionGuid = p.ContentGuid,
                        PromotionName = p.Name,
                        AccessRights = accessEvaluator.GetRights(p)
                    })
                    .OrderByDescending(p => p.OrderPlaced)
                    .Cast<object>()],
            promotionsResult.WithheldCount);
    }

    /// <summary>
    /// Gets the content reference for the commerce campaign folder.
    /// </summary>
    private static ContentReference GetCampaignFolderRoot()
    {
        // The starting folder is always the static SalesCampaignFolder.CampaignRoot, never a value
        // supplied by the caller.
        return SalesCampaignFolder.CampaignRoot;
    }
    /// <summary>
    /// A campaign with no TargetMarkets list never matches. Matching ignores case, so marketId 'us'
    /// matches a target market 'US'.
    /// </summary>
    private static bool TargetsMarket(SalesCampaign campaign, string marketId)
    {
        var markets = campaign.TargetMarkets;
        if (markets == null) return false;

        return markets.Contains(marketId, StringComparer.OrdinalIgnoreCase);
    }
}
