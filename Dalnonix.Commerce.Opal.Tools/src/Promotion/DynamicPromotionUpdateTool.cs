/*
 * Updates a promotion's editable settings by property path. A call to promotion_dynamic_update
 * with only an ID looks the promotion up and returns its name, type and editable info so the
 * caller can choose paths. A call that also carries properties applies them at once.
 * ConfirmDynamicUpdate is a callback entry point that validates the ID and properties and then
 * follows the same UpdatePromotionAsync path. Both entry points check rights through
 * CommerceToolGuard first and return either a PromotionResponseModel with an edit link or an
 * anonymous error object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

#region Parameters

[Description("Parameters for dynamic promotion update. First call without properties to get editable properties, then call with properties to update.")]
internal class DynamicPromotionUpdateParameters
{
    [Required]
    [Description("Required. The promotion content reference ID (e.g., '123').")]
    public required string Id { get; set; }

    /// <summary>
    /// Keys are flattened paths such as 'Discount_Percentage'; the values stay untyped objects and
    /// are handed to the service inside DynamicPromotionUpdateModel unchanged.
    /// </summary>
    [Description("Optional. Dictionary of property paths to their new values. Use underscore notation for nested properties (e.g., 'Condition_RequiredQuantity': 5, 'Discount_Percentage': 10).")]
    public Dictionary<string, object>? Properties { get; set; }
}

/// <summary>
/// Callback request for dynamic promotion update confirmation.
/// </summary>
[Description("Callback request for dynamic promotion update confirmation.")]
internal class DynamicPromotionUpdateCallbackRequest
{
    /// <summary>
    /// Defaults to empty, which ConfirmDynamicUpdate rejects with a 400.
    /// </summary>
    [Description("The promotion content reference ID.")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Initialised so it is not null by default; an empty dictionary is still rejected with a 400.
    /// </summary>
    [Description("Dictionary of property paths to their new values.")]
    public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
}

#endregion

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class DynamicPromotionUpdateTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Used only inside the Message text that UpdatePromotionAsync builds.
    /// </summary>
    private const string SuccessMessage = "Promotion updated successfully";
    private const string EditPromotionLinkText = "Click here to edit promotion";
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Executes a dynamic update operation on a promotion using the specified parameters and returns the updated promotion information.
    /// </summary>
    /// <param name="parameters">An object containing the promotion ID and an optional collection of properties to update.</param>
    /// <param name="context">The Opal tool context that provides information about the environment in which the tool is executed.</param>
    /// <returns>Returns an object describing the outcome: either an error response describing any issues. 
    /// If the properties parameter is initially null, it returns the existing promotion’s editable properties object so the caller can inspect current values and supply updated properties.
    /// If the properties parameter has values, HTTP status code of 200 indicating success, a message
    /// describing the result of the requested action, and a link to edit the promotion in the Commerce admin interface. Present the link as a markdown clickable format with the message: followed by a newline
    /// and then [Link text]([promotion edit linkUrl]).</returns>
    [OpalTool(Name = "promotion_dynamic_update")]
    [Description("Updates a commerce marketing promotion with dynamic property support. Following these steps:1. Provides the promotion ID to get promotion type and all editable properties.2. Returns the promotion type name and all properties with their current values.3. Specify which properties to update using property paths (e.g., 'Condition_RequiredQuantity').4. Confirms to update promotion.5. The return value includes StatusCode, Message and EditLinkUrl to newly updated promotion.6. If StatusCode is 200, show the EditLinkUrl to the user as updated promotion.")]
    [OpalAuthorization("OptiID", "default", isRequired: true)]
    public async Task<object> ExecuteAsync(DynamicPromotionUpdateParameters parameters, OpalToolContext context)
    {
        // A refusal stops the call before the promotion is even looked up.
        var (_, refusal) = await _guard.AuthorizeAsync<DynamicPromotionUpdateTool>(context);
        if (refusal != null) return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        // The lookup runs even when properties are supplied, so an unknown ID gets a 404 before
        // any update is attempted.
        var editableInfo = await _promotionService.GetPromotionEditableInfoAsync(parameters.Id);

        if (editableInfo == null)
        {
            return CreateErrorResponse($"Promotion with ID '{parameters.Id}' not found", 404);
        }

        // If properties provided, execute update immediately
        if (parameters.Properties != null && parameters.Properties.Count > 0)
        {
            // Applies the properties immediately with no confirmation step; the editable info
            // fetched above is not used on this path.
            return await UpdatePromotionAsync(parameters.Id, parameters.Properties);
        }

        // Otherwise return the editable info so the caller can choose what to update
        return new
        {
            StatusCode = 200,
            Message = $"Found promotion '{editableInfo.Name}' of type '{editableInfo.PromotionType}'. Provide property paths and values to update.",
            Promotion = editableInfo
        };
    }

    [OpalToolCallback]
    public async Task<object> ConfirmDynamicUpdate(DynamicPromotionUpdateCallbackRequest request, OpalCallbackContext context)
    {
        // The callback checks rights again under its own context instead of relying on an earlier
        // ExecuteAsync call.
        var (_, refusal) = await _guard.AuthorizeAsync<DynamicPromotionUpdateTool>(context);
        if (refusal != null) return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            // The ID is checked before the properties, so a request missing both reports only the
            // ID.
            if (string.IsNullOrEmpty(request.Id))
            {
                return CreateErrorResponse("Promotion Id is required", 400);
            }

            if (request.Properties == null || request.Properties.Count == 0)
            {
                return CreateErrorResponse("No properties specified for update", 400);
            }

            // UpdatePromotionAsync handles its own exceptions, so the catches below mainly cover
            // the checks above.
            return await UpdatePromotionAsync(request.Id, request.Properties);
        }
        catch (Core.Security.CommerceAccessDeniedException deniedEx)
        {
            return CreateErrorResponse(deniedEx.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error updating promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    private async Task<object> UpdatePromotionAsync(string promotionId, Dictionary<string, object> properties)
    {
        try
        {
            // Built straight from the raw ID string. An ArgumentException raised here or by the
            // service is caught below and reported as a 400.
            var contentReference = new EPiServer.Core.ContentReference(promotionId);
            var model = new Core.Model.DynamicPromotionUpdateModel
            {
                Properties = properties
            };

            // The edit link is built from the reference the service returns, not from the input
            // ID.
            var response = await _promotionService.UpdatePromotionDynamicAsync(contentReference, model);
            var baseUrl = await _promotionService.GetSiteBaseUrlAsync();

            // Unlike the create tool, this puts the markdown link directly into Message and
            // repeats the same URL in LinkUrl.
            return new PromotionResponseModel
            {
                StatusCode = 200,
                Message = $"{SuccessMessage}\n\n[{EditPromotionLinkText}]({baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{response.ToFormattedString()})",
                LinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{response.ToFormattedString()}"
            };
        }
        catch (ArgumentException ex)
        {
            // Checked before the general catch, so argument errors become 400 with only the
            // message and no Error text.
            return CreateErrorResponse(ex.Message, 400);
        }
        catch (Core.Security.CommerceAccessDeniedException deniedEx)
        {
            return CreateErrorResponse(deniedEx.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a 500, with the full exception text in Error.
            return CreateErrorResponse($"Failed to update promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Anonymous error shape; Error appears only when a value is passed.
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
