/*
 * Answers one promotion lookup. After the shared guard approves the caller, the identifier is
 * first tried as a content reference against the content repository, and failing that it is passed
 * to the promotion service as a name. A promotion that is found but not readable by the caller is
 * dropped, so missing and hidden promotions end in the same 404. A readable promotion is mapped
 * into PromotionDetailInfo with the caller's access rights, a banner URL and an edit link built
 * from the site base URL. Audit fields and the type's property metadata are added only on request.
 * Failures come back as anonymous objects carrying Message and StatusCode, and success comes back
 * as a typed PromotionDetailResponse.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using EPiServer.Web.Routing;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;
using EPiServer.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Parameters for retrieving detailed information about a specific promotion.
/// </summary>
[Description("Parameters for retrieving detailed information about a specific promotion.")]
internal class PromotionDetailParameters
{
    /// <summary>
    /// Gets the promotion name or ID to retrieve.
    /// </summary>
    [Description("Required. The promotion name or ID (ContentReference format). Examples: 'Summer Sale Discount' (name) or '123' or '123_456' (ID).")]
    [Required]
    public required string Identifier { get; set; }

    /// <summary>
    /// Gets a value indicating whether to include additional details in the response.
    /// </summary>
    [Description("Optional. Set to true to include additional details: audit info (ContentGuid, Created, Changed, CreatedBy, ChangedBy) and all promotion type properties with metadata (attributes, types, descriptions). Default is false.")]
    public bool IncludeAdditionalDetails { get; set; }
}

/// <summary>
/// Response model containing the result of the promotion detail retrieval operation.
/// </summary>
[Description("Response model containing the result of the promotion detail retrieval operation.")]
internal class PromotionDetailResponse
{
    /// <summary>
    /// Gets or sets the HTTP status code indicating the result.
    /// </summary>
    [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the detailed promotion information.
    /// </summary>
    [Description("The detailed promotion information. Null if the promotion was not found.")]
    public PromotionDetailInfo? Promotion { get; set; }

    /// <summary>
    /// Gets or sets the message describing the result of the operation.
    /// </summary>
    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Comprehensive information about a promotion including configuration, scheduling, and metadata.
/// </summary>
[Description("Comprehensive information about a promotion including configuration, scheduling, and metadata.")]
internal class PromotionDetailInfo
{
    /// <summary>
    /// Gets or sets the promotion ID in ContentReference format.
    /// </summary>
    [Description("The promotion ID in ContentReference format (e.g., '123' or '123_456').")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the promotion name.
    /// </summary>
    [Description("The promotion display name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the promotion description.
    /// </summary>
    [Description("The promotion description text.")]
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the promotion type (e.g., BuyQuantityGetFreeItems, SpendAmountGetPercentageDiscount).
    /// </summary>
    [Description("The promotion type (e.g., 'BuyQuantityGetFreeItems', 'SpendAmountGetPercentageDiscount').")]
    public string PromotionType { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the full promotion type name including namespace.
    /// </summary>
    [Description("The full promotion type name including namespace.")]
    public string FullTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the promotion is active.
    /// </summary>
    [Description("Whether the promotion is currently active and can be applied.")]
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the campaign ID if the promotion belongs to a campaign.
    /// </summary>
    [Description("The parent campaign ID (ContentReference format). Null if not associated with a campaign.")]
    public string? CampaignId { get; set; }

    /// <summary>
    /// Gets or sets the promotion priority for evaluation order.
    /// </summary>
    [Description("The promotion priority. Lower numbers = higher priority. Used when multiple promotions could apply.")]
    public int Priority { get; set; }

    /// <summary>
    /// Gets or sets the coupon code for the promotion.
    /// </summary>
    [Description("The coupon code for this promotion. Null if no coupon is required.")]
    public string? CouponCode { get; set; }

    /// <summary>
    /// Gets or sets the banner image URL for the promotion.
    /// </summary>
    [Description("The banner image URL (includes hostname). Null if no banner is configured.")]
    public string? Banner { get; set; }

    /// <summary>
    /// Gets or sets the discount type (e.g., PercentageDiscount, AmountDiscount).
    /// </summary>
    [Description("The discount type (e.g., 'PercentageDiscount', 'AmountDiscount', 'FreeItem').")]
    public string? DiscountType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the promotion has redemption limits.
    /// </summary>
    [Description("Whether the promotion has redemption limits (per customer or total usage limits).")]
    public bool HasRedemptionLimits { get; set; }

    /// <summary>
    /// Gets or sets the catalog items excluded from this promotion.
    /// </summary>
    [Description("List of catalog item IDs excluded from this promotion (ContentReference format).")]
    public List<string> ExcludedCatalogItems { get; set; } = [];

    /// <summary>
    /// Gets or sets the content items excluded from this promotion.
    /// </summary>
    [Description("List of content item IDs excluded from this promotion (ContentReference format).")]
    public List<string> ExcludedItems { get; set; } = [];

    /// <summary>
    /// Gets or sets the valid from date/time for the promotion.
    /// </summary>
    [Description("The promotion start date/time. Null if inheriting schedule from parent campaign.")]
    public DateTime? ValidFrom { get; set; }

    /// <summary>
    /// Gets or sets the valid until date/time for the promotion.
    /// </summary>
    [Description("The promotion end date/time. Null if inheriting schedule from parent campaign.")]
    public DateTime? ValidUntil { get; set; }

    /// <summary>
    /// Gets or sets whether the promotion has its own schedule.
    /// </summary>
    [Description("Whether the promotion has its own schedule. If false, uses parent campaign schedule.")]
    public bool IsScheduled { get; set; }

    /// <summary>
    /// Gets or sets the content GUID.
    /// </summary>
    [Description("The unique content GUID. Only included when IncludeAdditionalDetails is true.")]
    public Guid? ContentGuid { get; set; }

    /// <summary>
    /// Gets or sets the created date/time.
    /// </summary>
    [Description("When the promotion was created. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Created { get; set; }

    /// <summary>
    /// Gets or sets the changed date/time.
    /// </summary>
    [Description("When the promotion was last modified. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Changed { get; set; }

    /// <summary>
    /// Gets or sets the created by user.
    /// </summary>
    [Description("Username who created the promotion. Only included when IncludeAdditionalDetails is true.")]
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Gets or sets the changed by user.
    /// </summary>
    [Description("Username who last modified the promotion. Only included when IncludeAdditionalDetails is true.")]
    public string? ChangedBy { get; set; }

    /// <summary>
    /// Gets or sets the promotion type fields (properties specific to this promotion type).
    /// </summary>
    [Description("All properties for this promotion type with metadata. Only included when IncludeAdditionalDetails is true.")]
    public List<PromotionPropertyDetail>? Properties { get; set; }

    /// <summary>
    /// Gets or sets the URL to edit this promotion in the Commerce admin interface.
    /// </summary>
    [Description("URL to edit this promotion in the Commerce admin interface. Display as a clickable link.")]
    public string EditLinkUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets what the signed-in user may do with the promotion.
    /// </summary>
    /// <remarks>
    /// Editing a promotion requires both Edit and Publish, because every promotion save publishes.
    /// The agent must check this before offering an edit, clone, or delete, and must say plainly
    /// when a change needs an elevated account.
    /// </remarks>
    [Description("What the signed-in user may do with this promotion (view/create/edit/delete/publish). Changing a promotion requires BOTH edit and publish, because every promotion save publishes. Check this before offering an edit, clone, or delete.")]
    public CommerceAccessRights? AccessRights { get; set; }
}

/// <summary>
/// Detailed information about a promotion property.
/// </summary>
[Description("Detailed information about a promotion property.")]
internal class PromotionPropertyDetail
{
    /// <summary>
    /// Gets or sets the property name.
    /// </summary>
    [Description("The property name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the property path (uses underscore separator for nested properties, e.g., "Condition_RequiredQuantity").
    /// </summary>
    [Description("The property path. Uses underscore notation for nested properties (e.g., 'Condition_RequiredQuantity').")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the property type name.
    /// </summary>
    [Description("The property type (e.g., 'Int32', 'String', 'Decimal').")]
    public string TypeName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the full type name including namespace.
    /// </summary>
    [Description("The full type name including namespace.")]
    public string FullTypeName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the display name from Display attribute.
    /// </summary>
    [Description("The display name from Display attribute.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the description from Description or Display attribute.
    /// </summary>
    [Description("The property description from Description or Display attribute.")]
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the group name from Display attribute.
    /// </summary>
    [Description("The group name for organizing properties in the UI.")]
    public string? GroupName { get; set; }

    /// <summary>
    /// Gets or sets the display order from Display attribute.
    /// </summary>
    [Description("The display order for this property.")]
    public int? Order { get; set; }

    /// <summary>
    /// Gets or sets the prompt text from Display attribute.
    /// </summary>
    [Description("The prompt or placeholder text for this property.")]
    public string? Prompt { get; set; }

    /// <summary>
    /// Gets or sets whether the property is required (marked with RequiredAttribute).
    /// </summary>
    [Description("Whether the property is marked with RequiredAttribute.")]
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets whether the property is a collection type.
    /// </summary>
    [Description("Whether the property is a collection type.")]
    public bool IsCollection { get; set; }

    /// <summary>
    /// Gets or sets whether the property is a nested complex type.
    /// </summary>
    [Description("Whether this property is a nested complex type.")]
    public bool IsNestedType { get; set; }

    /// <summary>
    /// Gets or sets the minimum value constraint from RangeAttribute.
    /// </summary>
    [Description("The minimum allowed value for numeric properties.")]
    public object? MinValue { get; set; }

    /// <summary>
    /// Gets or sets the maximum value constraint from RangeAttribute.
    /// </summary>
    [Description("The maximum allowed value for numeric properties.")]
    public object? MaxValue { get; set; }

    /// <summary>
    /// Gets or sets the maximum length constraint from StringLengthAttribute or MaxLengthAttribute.
    /// </summary>
    [Description("The maximum length for string properties.")]
    public int? MaxLength { get; set; }

    /// <summary>
    /// Gets or sets the default value from DefaultValueAttribute.
    /// </summary>
    [Description("The default value for this property.")]
    public object? DefaultValue { get; set; }

    /// <summary>
    /// Gets or sets the UI hint for rendering (e.g., "Frontend.Money", "Frontend.Null").
    /// </summary>
    [Description("The UI hint indicating how this property should be rendered.")]
    public string? UIHint { get; set; }

    /// <summary>
    /// Gets or sets the list of attributes applied to this property.
    /// </summary>
    [Description("List of attribute names applied to this property.")]
    public List<string> Attributes { get; set; } = [];
}

/// <summary>
/// Tool for getting detailed information about a specific promotion.
/// Unified tool that can find by name or ID and optionally include additional details.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="PromotionDetailTool"/> class.
/// </remarks>
/// <param name="promotionService">The promotion service.</param>
/// <param name="guard">The shared guard that refuses a non-commerce caller before any browse work.</param>
/// <param name="contentRepository">The content repository used to load a promotion by content id.</param>
/// <param name="urlResolver">The URL resolver used for the banner image URL.</param>
/// <param name="accessEvaluator">Evaluates promotion access for the calling user.</param>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class PromotionDetailTool(
    IPromotionService promotionService,
    CommerceToolGuard guard,
    IContentRepository contentRepository,
    IUrlResolver urlResolver,
    ICommerceContentAccessEvaluator accessEvaluator)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;
    private readonly IContentRepository _contentRepository = contentRepository;
    private readonly IUrlResolver _urlResolver = urlResolver;
    /// <summary>
    /// The access evaluator is used twice per request: once in ExecuteAsync to decide Read access,
    /// and once in BuildPromotionInfoAsync to fill AccessRights on the returned info.
    /// </summary>
    private readonly ICommerceContentAccessEvaluator _accessEvaluator = accessEvaluator;

    /// <summary>
    /// Executes the promotion detail retrieval operation.
    /// </summary>
    /// <param name="parameters">The parameters for retrieving promotion details.</param>
    /// <param name="context">The tool invocation context.</param>
    /// <returns>A response containing the detailed promotion information.</returns>
    [OpalTool(Name = "promotion_detail")]
    [Description("Retrieves detailed information about a commerce marketing promotion by name or ID. The identifier can be either the promotion name (case-insensitive search) or the promotion ID (ContentReference format like '123' or '123_456'). Returns promotion details including: ID, name, description, type, dates, active status, priority, coupon code, discount type, and excluded items. Set includeAdditionalDetails to true to also retrieve: ContentGuid, Created, Changed, CreatedBy, ChangedBy, and all promotion type properties with their metadata (attributes, types, descriptions). The response carries an AccessRights object saying what the signed-in user may do with the promotion - check it before offering an edit, clone, or delete.")]
    [OpalAuthorization(AuthorizationSchemeName.OptiID, AuthorizeAll = true)]
    public async Task<object> ExecuteAsync(PromotionDetailParameters parameters, OpalToolContext context)
    {
        // The guard runs before the identifier is even checked, so a refused caller never triggers
        // a repository or service lookup; the first tuple element is not needed here.
        var (_, refusal) = await _guard.AuthorizeAsync<PromotionDetailTool>(context);
        if (refusal is not null)
        {
            // The refusal is reshaped into this tool's error shape: its Detail becomes Message and
            // its Title goes into Error, which CreateErrorResponse leaves out when the title is
            // null.
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // Everything after authorisation sits in one try, so an unexpected exception from the
        // service calls or from mapping becomes a 500 response instead of escaping the tool.
        try
        {
            // Identifier is declared required, but an empty or whitespace value can still arrive;
            // it is rejected with 400 before any lookup is attempted.
            if (string.IsNullOrWhiteSpace(parameters.Identifier))
            {
                return CreateErrorResponse("Promotion name or ID is required", 400);
            }

            // Starts as null so that either lookup path can fill it, and so that a failure of both
            // leads to the single not-found branch below.
            PromotionData? promotion = null;

            // Identifiers in content-reference form such as '123' or '123_456' are tried as IDs
            // first, while a name like 'Summer Sale Discount' fails to parse and goes straight to
            // the name lookup. A name that itself parses as a reference is also tried as an ID
            // first.
            if (ContentReference.TryParse(parameters.Identifier, out var contentRef))
            {
                try
                {
                    // Get<PromotionData> throws when the reference points to nothing or to content
                    // that is not a promotion, so the call is wrapped to turn those cases into a
                    // fall-through.
                    promotion = _contentRepository.Get<PromotionData>(contentRef);
                }
                catch
                {
                    // Any failure of the ID lookup is discarded, so the same string is then tried
                    // as a name below rather than being reported as an error.
                    promotion = null;
                }
            }

            // The service lookup runs only when the ID path produced nothing, and it receives the
            // identifier exactly as the caller sent it.
            promotion ??= await _promotionService.GetPromotionDataAsync(parameters.Identifier);

            // Match and access are checked together: a promotion the user cannot read is reported
            // exactly like one that does not exist, so its presence is not revealed.
            if (promotion is not null && !_accessEvaluator.HasAccess(promotion, AccessLevel.Read))
            {
                promotion = null;
            }

            if (promotion is null)
            {
                // The message names both possible causes and echoes the caller's identifier, so it
                // reads the same whether the lookup or the access check emptied the result.
                return CreateErrorResponse(
                    $"Promotion not available with identifier: {parameters.Identifier}. It does not exist, or you do not have access to it.",
                    404);
            }

            // Get base URL for edit link
            var baseUrl = await _promotionService.GetSiteBaseUrlAsync();

            // The base URL is fetched here because BuildPromotionInfoAsync only concatenates it
            // into the edit link and does not look it up itself.
            var promotionInfo = await BuildPromotionInfoAsync(promotion, parameters.IncludeAdditionalDetails, baseUrl);

            // Success returns the typed response while failures return anonymous objects. Both
            // expose Message and StatusCode, which is why ExecuteAsync is declared to return
            // object.
            return new PromotionDetailResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = "Promotion retrieved successfully.",
                Promotion = promotionInfo
            };
        }
        catch (Exception ex)
        {
            // Message carries only the exception message, while Error gets ex.ToString(), which
            // also holds the exception type, any inner exceptions and the stack trace.
            return CreateErrorResponse(
                $"Error retrieving promotion: {ex.Message}",
                StatusCodes.Status500InternalServerError,
                ex.ToString());
        }
    }

    /// <summary>
    /// Copies the promotion's core fields into PromotionDetailInfo and resolves the optional
    /// banner. Only when includeAdditionalDetails is true does it add audit data and make the extra
    /// service call for the type's property metadata.
    /// </summary>
    private async Task<PromotionDetailInfo> BuildPromotionInfoAsync(PromotionData promotion, bool includeAdditionalDetails, string baseUrl)
    {
        // The unwrapped type is used both for the reported type names and, further down, as the
        // key for the property metadata lookup, so the two always describe the same class.
        var promotionType = GetActualType(promotion.GetType());
        var promotionInfo = new PromotionDetailInfo
        {
            Id = promotion.ContentLink.ToFormattedString(),
            Name = promotion.Name,
            Description = promotion.Description?.ToString() ?? "",
            IsActive = promotion.IsActive,
            PromotionType = promotionType.Name,
            FullTypeName = promotionType.FullName ?? promotionType.Name,
            CampaignId = promotion.ParentLink?.ToFormattedString(),
            Priority = promotion.Priority,
            CouponCode = promotion.Coupon?.Code,
            DiscountType = promotion.DiscountType.ToString(),
            ValidFrom = promotion.Schedule?.ValidFrom,
            ValidUntil = promotion.Schedule?.ValidUntil,
            IsScheduled = promotion.Schedule is not null,
            ExcludedCatalogItems = promotion.ExcludedCatalogItems?.Select(x => x.ToString()).ToList() ?? [],
            ExcludedItems = promotion.ExcludedItems?.Select(x => x.ToString()).ToList() ?? [],
            HasRedemptionLimits = promotion.RedemptionLimits is not null,
            EditLinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{promotion.ContentLink.ToFormattedString()}",
            AccessRights = _accessEvaluator.GetRights(promotion)
        };

        // Resolve banner URL if banner exists
        if (!ContentReference.IsNullOrEmpty(promotion.Banner))
        {
            // Banner stays null unless the promotion has a non-empty banner reference; when one
            // exists, the text stored is whatever the URL resolver returns for it.
            promotionInfo.Banner = _urlResolver.GetUrl(promotion.Banner);
        }

        // Include additional details if requested (audit info and promotion type fields)
        if (includeAdditionalDetails)
        {
            // Audit fields are set only in this branch; without additional details they stay null
            // on the response.
            promotionInfo.ContentGuid = promotion.ContentGuid;
            promotionInfo.Created = promotion.Created;
            promotionInfo.Changed = promotion.Changed;
            promotionInfo.CreatedBy = promotion.CreatedBy;
            promotionInfo.ChangedBy = promotion.ChangedBy;

            // The type name passed here matches the FullTypeName set above, with the same fallback
            // to the short name when FullName is null.
            var properties = await _promotionService.GetPromotionPropertiesAsync(promotionType.FullName ?? promotionType.Name);
            // Each property description from the service is copied field by field into the
            // response model, keeping the order in which the service returned them.
            promotionInfo.Properties = properties.Select(p => new PromotionPropertyDetail
            {
                Name = p.Name,
                Path = p.Path,
                TypeName = p.TypeName,
                FullTypeName = p.FullTypeName,
                DisplayName = p.DisplayName,
                Description = p.Description,
                GroupName = p.GroupName,
                Order = p.Order,
                Prompt = p.Prompt,
                IsRequired = p.IsRequired,
                IsCollection = p.IsCollection,
                IsNestedType = p.IsNestedType,
                MinValue = p.MinValue,
                MaxValue = p.MaxValue,
                MaxLength = p.MaxLength,
                DefaultValue = p.DefaultValue,
                UIHint = p.UIHint,
                Attributes = p.Attributes
            }).ToList();
        }

        return promotionInfo;
    }

    /// <summary>
    /// Builds the anonymous error shape used by every failure path. The Error key is present only
    /// when a value is passed. The 400 and 404 paths produce just Message and StatusCode, the 500
    /// path adds exception details, and a guard refusal adds its title when it has one.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return error is not null
            ? new { Message = message, StatusCode = statusCode, Error = error }
            : new { Message = message, StatusCode = statusCode };
    }

    /// <summary>
    /// Unwraps a runtime proxy to the promotion class it derives from, so a proxy subclass of
    /// BuyQuantityGetFreeItems is reported as BuyQuantityGetFreeItems. Only one level is unwrapped,
    /// and a type whose name matches neither pattern is returned unchanged.
    /// </summary>
    private static Type GetActualType(Type type)
    {
        // If this is an EPiServer dynamic proxy, get the base type
        if (type.Name.Contains("_DynamicProxy") || type.Name.EndsWith("Proxy"))
        {
            var baseType = type.BaseType;
            // If the base type is missing or is object, there is no more specific class to report,
            // so the matched type itself is kept.
            if (baseType is not null && baseType != typeof(object))
            {
                return baseType;
            }
        }

        return type;
    }
}
