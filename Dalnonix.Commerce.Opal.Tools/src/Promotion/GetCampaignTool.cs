/*
 * Looks up one marketing campaign by ID or name and returns its details, an edit link and the
 * caller's rights on it. After the guard passes, an identifier that parses as a ContentReference
 * is loaded straight from the content repository. If that fails, or the text is not an ID, the
 * promotion service searches by name. A campaign the user may not read is treated the same as a
 * missing one, so both return 404. BuildCampaignInfo then maps the campaign; with additional
 * details it also lists the child promotions, dropping unreadable ones and counting them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

#region Parameters

/// <summary>
/// Parameters for retrieving campaign details by ID or name.
/// </summary>
[Description("Parameters for retrieving detailed information about a specific campaign.")]
internal class GetCampaignParameters
{
    [Required]
    [Description("Required. The campaign name or ID (ContentReference format). Examples: 'Summer Sale' (name) or '123' or '123_456' (ID).")]
    public required string Identifier { get; set; }

    /// <summary>
    /// When false, the audit fields and promotion list are never populated, and the repository is
    /// not asked for children.
    /// </summary>
    [Description("Optional. Set to true to include additional audit details and list of promotions. Default is false.")]
    public bool IncludeAdditionalDetails { get; set; } = false;
}

#endregion

#region Response Model

/// <summary>
/// Response containing the result of the campaign retrieval operation.
/// </summary>
[Description("Response containing the result of the campaign retrieval operation.")]
internal class GetCampaignResponse
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Set on every 200 response; error cases return an anonymous object instead, so ExecuteAsync
    /// never sends this type with Campaign null.
    /// </summary>
    [Description("The detailed campaign information. Null if the campaign was not found.")]
    public CampaignDetailInfo? Campaign { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;
}

#endregion

/// <summary>
/// The content repository serves direct ID loads and child listing, and the access evaluator serves
/// read checks, rights and promotion filtering.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class GetCampaignTool(
    IPromotionService promotionService,
    CommerceToolGuard guard,
    EPiServer.IContentRepository contentRepository,
    Dalnonix.Commerce.Opal.Core.Security.ICommerceContentAccessEvaluator accessEvaluator)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;
    private readonly EPiServer.IContentRepository _contentRepository = contentRepository;
    private readonly Dalnonix.Commerce.Opal.Core.Security.ICommerceContentAccessEvaluator _accessEvaluator = accessEvaluator;

    /// <summary>
    /// Executes the get campaign by ID or name tool with the provided parameters and returns the campaign details or an error response.
    /// </summary>
    /// <remarks>If the specified campaign does not exist, the response will indicate a not-found error with
    /// status code 404. For parameter or server errors, a 400 or 500 status code is returned, respectively. The
    /// operation requires appropriate OptiID authorization in the current context.</remarks>
    /// <param name="parameters">An object containing the campaign name or ID and a flag indicating whether to include additional campaign
    /// details in the response.</param>
    /// <returns>An object containing the campaign information if found, or an error response with details about the failure.</returns>
    [OpalTool(Name = "campaign_detail")]
    [Description("Retrieves detailed information about a commerce marketing campaign by name or ID. The identifier can be either the campaign name (case-insensitive search) or the campaign ID (ContentReference format like '123' or '123_456'). Returns campaign details including: ID, name, description, dates, active status, target markets, revenue goal, and visitor groups. Set includeAdditionalDetails to true to also retrieve: ContentGuid, Created, Changed, CreatedBy, ChangedBy, and a list of promotions within the campaign. The response carries an AccessRights object saying what the signed-in user may do with the campaign - check it before offering an edit or delete. Promotions the user cannot read are omitted from the list and counted in PromotionsWithheldCount.")]
    [OpalAuthorization("OptiID", "default", isRequired: true)]
    public async Task<object> ExecuteAsync(GetCampaignParameters parameters, OpalToolContext context)
    {
        // The refusal is turned into the same anonymous error shape used for every other failure.
        var (_, refusal) = await _guard.AuthorizeAsync<GetCampaignTool>(context);
        if (refusal != null) return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            // Whitespace-only input is rejected here too, before any lookup.
            if (string.IsNullOrWhiteSpace(parameters.Identifier))
            {
                return CreateErrorResponse("Campaign name or ID is required", 400);
            }

            EPiServer.Commerce.Marketing.SalesCampaign? campaign = null;

            // Prefer a direct ID lookup (avoids an API call); only fall back to name search if that fails.
            if (ContentReference.TryParse(parameters.Identifier, out var idRef))
            {
                // Any exception is swallowed and the campaign stays null, so the name search below
                // still runs. This covers, for example, an ID that does not exist or that points
                // at content that is not a SalesCampaign.
                try { campaign = _contentRepository.Get<EPiServer.Commerce.Marketing.SalesCampaign>(idRef); }
                catch (Exception) { campaign = null; }
            }
            // For example, '123' that matches no campaign falls through here and is then searched
            // as a name, while 'Summer Sale' never parses and goes straight to the search.
            if (campaign == null)
            {
                campaign = await _promotionService.GetCampaignAsync(parameters.Identifier);
            }

            // Existence and access are one answer: a campaign the user may not read is "not available".
            if (campaign != null && !_accessEvaluator.HasAccess(campaign, EPiServer.Security.AccessLevel.Read)) campaign = null;

            // The same message and 404 cover both a missing campaign and one the user cannot read,
            // so the response does not reveal which case applies.
            if (campaign == null)
            {
                return CreateErrorResponse($"Campaign not available with identifier: {parameters.Identifier}. It does not exist, or you do not have access to it.", 404);
            }

            // Get base URL for edit link
            var baseUrl = await _promotionService.GetSiteBaseUrlAsync();

            // Build campaign info
            var campaignInfo = BuildCampaignInfo(campaign, parameters.IncludeAdditionalDetails, baseUrl);

            // The edit link and rights travel inside Campaign, not on the response itself.
            return new GetCampaignResponse
            {
                StatusCode = 200,
                Message = "Campaign retrieved successfully.",
                Campaign = campaignInfo
            };
        }
        catch (Exception ex)
        {
            // Any failure after the guard, including the name search and the mapping, becomes a
            // 500 with the full exception text in Error.
            return CreateErrorResponse($"Error retrieving campaign: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// The base fields are always filled; audit data and promotions are added only when
    /// includeAdditionalDetails is true, and otherwise those members keep CampaignDetailInfo's
    /// defaults.
    /// </summary>
    private CampaignDetailInfo BuildCampaignInfo(
        EPiServer.Commerce.Marketing.SalesCampaign campaign,
        bool includeAdditionalDetails,
        string baseUrl)
    {
        // A null description, market list or visitor-group list becomes an empty string or empty
        // list, so callers always receive values.
        var result = new CampaignDetailInfo
        {
            Id = campaign.ContentLink.ToFormattedString(),
            Name = campaign.Name,
            Description = campaign.Description?.ToString() ?? "",
            ValidFrom = campaign.ValidFrom,
            ValidUntil = campaign.ValidUntil,
            IsActive = campaign.IsActive,
            TargetMarkets = campaign.TargetMarkets?.ToList() ?? new List<string>(),
            RevenueGoal = campaign.RevenueGoal,
            VisitorGroups = campaign.VisitorGroups?.Select(g => g.ToString()).ToList() ?? new List<string>(),
            EditLinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{campaign.ContentLink.ToFormattedString()}",
            AccessRights = _accessEvaluator.GetRights(campaign)
        };

        // Add audit details if requested
        if (includeAdditionalDetails)
        {
            // The audit fields are copied straight from the campaign with no access filtering
            // beyond the read check already passed.
            result.ContentGuid = campaign.ContentGuid;
            result.Created = campaign.Created;
            result.Changed = campaign.Changed;
            result.CreatedBy = campaign.CreatedBy;
            result.ChangedBy = campaign.ChangedBy;

            // Get promotions within the campaign and remove the ones the user cannot read.
            // FilteredResult counts the withheld items, so PromotionsWithheldCount says "not returned", not "none".
            var promotions = _accessEvaluator.FilterReadable(_contentRepository.GetChildren<EPiServer.Commerce.Marketing.PromotionData>(campaign.ContentLink));

            // Only readable promotions are mapped. PromotionType is the runtime class's short
            // name, such as BuyQuantityGetFreeItems, without its namespace.
            result.Promotions = promotions.Items.Select(p => new CampaignPromotionInfo
            {
                Id = p.ContentLink.ToFormattedString(),
                Name = p.Name,
                IsActive = p.IsActive,
                PromotionType = p.GetType().Name,
                AccessRights = _accessEvaluator.GetRights(p)
            }).ToList();
            // For example, five child promotions of which two are unreadable give three entries
            // and a withheld count of 2.
            result.PromotionsWithheldCount = promotions.WithheldCount;
        }

        return result;
    }

    /// <summary>
    /// Anonymous error shape; Error is included only when a value is passed.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        if (error != null)
        {
            return new { Message = message, StatusCode = statusCode, Error = error };
        }
        return new { Message = message, StatusCode = statusCode };
    }
}
