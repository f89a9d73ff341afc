/*
 * Updates a marketing promotion's name, description, active flag and priority, then answers with a
 * status, a message and a Markdown edit link. ExecuteAsync runs the access guard and hands
 * straight on to ConfirmUpdatePromotion. That method validates the ID, calls the promotion
 * service, builds a back-office link from the site base URL and appends it to the message.
 * Failures come back as anonymous objects with Message and StatusCode instead of as exceptions.
 */
using System.ComponentModel;
using System.Text.Json;
using EPiServer.Commerce.Marketing;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class UpdatePromotionTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Executes the update promotion request.
    /// </summary>
    [OpalTool(name: "promotion_update")]

    [Description("Updates a commerce marketing promotion. Following these steps:"
                 + "1. Provides the promotion link id."
                 + "2. Declares promotion properties want to update. Likes Name, Description, IsActive, Priority..."
                 + "3. Confirms to update promotion."
                 + "4. The return value includes StatusCode, Message and EditLinkUrl to newly updated promotion."
                 + "5. If StatusCode is 200, show the EditLinkUrl to the user as updated promotion. Show the link with a hint text \"Click here to edit promotion\".")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(
        UpdatePromotionParameters parameters, OpalToolContext context)
    {
        (_, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<UpdatePromotionTool>(context);
        if (refusal is not null)
        {
            // A refusal uses the common error shape, with its title in the Error field.
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        return await ConfirmUpdatePromotion(parameters);
    }


    /// <summary>
    /// Runs no access check of its own, so the guard in ExecuteAsync has to run first.
    /// Access-denied exceptions become 403, and all other exceptions become 500 with the full
    /// exception text as Error.
    /// </summary>
    public async Task<object> ConfirmUpdatePromotion(
        UpdatePromotionParameters parameters)
    {
        try
        {
            // Validate parameters
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
            {
                return validationError;
            }

            // Update the promotion
            var updatedModel = await UpdatePromotionAsync(parameters);
            if (updatedModel == null)
            {
                return CreateErrorResponse("Failed to update promotion", 500);
            }

            // Format success message
            FormatSuccessMessage(updatedModel);
            return updatedModel;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error updating promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Null or empty lists become an empty string; otherwise the list is written as a JSON array,
    /// so the items a and b give ["a","b"].
    /// </summary>
    private static string SerializeList(List<string>? items)
    {
        if (items == null || items.Count == 0)
        {
            return "";
        }

        return JsonSerializer.Serialize(items);
    }

    private const string ConfirmationTitle = "Confirm Promotion Updating";
    private const string SuccessMessage = "Promotion updated successfully";
    private const string EditPromotionLinkText = "Click here to edit promotion";

    private object? ValidateParameters(UpdatePromotionParameters parameters)
    {
        // Only a null or empty ID is rejected; whitespace passes through to the ContentReference
        // constructor.
        if (string.IsNullOrEmpty(parameters.Id))
        {
            return CreateErrorResponse("Promotion Id is required", 400);
        }

        return null;
    }

    private async Task<PromotionResponseModel?> UpdatePromotionAsync(UpdatePromotionParameters parameters)
    {
        // Every field is passed on as given, so omitted values stay null, Description included.
        var updateModel = new UpdatePromotionModel
        {
            Name = parameters.Name,
            Description = parameters.Description,
            IsActive = parameters.IsActive,
            Priority = parameters.Priority
        };

        var promotionRef = new EPiServer.Core.ContentReference(parameters.Id);
        var response = await promotionService.UpdatePromotionAsync(promotionRef, updateModel);

        if (response == null)
        {
            return null;
        }

        var baseUrl = await promotionService.GetSiteBaseUrlAsync();

        return new PromotionResponseModel
        {
            StatusCode = 200,
            Message = "Update promotion successfully.",
            LinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{response.ToFormattedString()}"

        };
    }

    /// <summary>
    /// Changes only a 200 response that has a link, appending two newlines and a Markdown link
    /// labelled with EditPromotionLinkText.
    /// </summary>
    private void FormatSuccessMessage(PromotionResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var originalMessage = model.Message ?? SuccessMessage;
            model.Message = originalMessage + "\n\n[" + EditPromotionLinkText + "](" + model.LinkUrl + ")";
        }
    }

    /// <summary>
    /// Returns an anonymous object whose Error property exists only when an error detail is given.
    /// </summary>
    private object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return error is null
            ? new { Message = message, StatusCode = statusCode }
            : new { Message = message, StatusCode = statusCode, Error = error };
    }
}
