/*
 * Lists promotion types as selectable suggestions. After the shared guard approves the caller,
 * each type from the promotion service becomes a suggestion whose title is the type name and whose
 * value is the full type name. A null or empty type list gives a 404 problem result.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Parameters for listing promotion types. No parameters required.
/// </summary>
[Description("Parameters for listing promotion types. No parameters required.")]
internal class PromotionTypesParameters
{
    // No parameters needed for listing promotion types
}

/// <summary>
/// Tool for listing available promotion types in Commerce Connect.
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="PromotionTypesTool"/> class.
/// </remarks>
/// <param name="promotionService">The promotion service.</param>
/// <param name="guard">The shared guard that refuses a non-commerce caller before any browse work.</param>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class PromotionTypesTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Executes the promotion types listing operation.
    /// </summary>
    /// <param name="parameters">The parameters for listing promotion types (none required).</param>
    /// <param name="context">The tool invocation context.</param>
    /// <returns>A response containing the list of available promotion types.</returns>
    [OpalTool(Name = "promotion_types_list")]
    [Description("Lists all available promotion types in Commerce Connect as clickable suggestions. When a user selects a promotion type, use its FullName value (the 'value' field) for creating a promotion. Examples: 'BuyQuantityGetFreeItems', 'SpendAmountGetPercentageDiscount', 'BuyFromCategoryGetItemDiscount'.")]
    [OpalAuthorization(AuthorizationSchemeName.OptiID, AuthorizeAll = true)]
    public async Task<object> ExecuteAsync(PromotionTypesParameters parameters, OpalToolContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<PromotionTypesTool>(context);
        if (refusal is not null)
        {
            // A guard refusal is returned unchanged, before the promotion service is called.
            return refusal;
        }

        // There is no try here, so an exception from the service propagates out of ExecuteAsync
        // instead of becoming a problem result.
        var promotionTypes = await _promotionService.GetPromotionTypesAsync();

        if (promotionTypes is null || !promotionTypes.Any())
        {
            return Results.Problem("No promotion types found", statusCode: StatusCodes.Status404NotFound);
        }

        // Value falls back to Name when FullName is null, so a type without a full name yields the
        // same text in both fields.
        var suggestions = promotionTypes.Select(pt => new PromotionTypeSuggestion
        {
            Title = pt.Name,
            Value = pt.FullName ?? pt.Name
        }).ToList();

        return new PromotionTypesResponse
        {
            Text = "Please select a promotion type:",
            Suggestions = suggestions
        };
    }
}
