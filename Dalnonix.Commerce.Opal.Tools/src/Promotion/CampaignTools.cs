/*
 * Updates a marketing campaign's name and description for the assistant and answers with a status,
 * a message and a Markdown edit link. ExecuteAsync first runs the access guard, then validates the
 * ID and calls the promotion service. It then builds a back-office link from the site base URL and
 * appends that link to the message. Every failure, thrown exceptions included, comes back as an
 * anonymous object with Message and StatusCode rather than propagating.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using EPiServer.Commerce.Marketing;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class UpdateCampaignTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Used by FormatSuccessMessage when the model's Message is null.
    /// </summary>
    private const string SuccessMessage = "Campaign updated successfully";
    private const string EditCampaignLinkText = "Click here to edit campaign";

    [OpalTool(name: "campaign_update")]

    [Description(
        "Updates an existing commerce marketing campaign. " +
        "1. Provide the campaign ID or campaign name (required). " +
        "2. Provide the properties to update (name and/or description). " +
        "3. Returns StatusCode, Message, and EditLinkUrl to the updated campaign. " +
        "4. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(
          UpdateCampaignParameters parameters,
          OpalToolContext context)
    {
        (_, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<UpdateCampaignTool>(context);
        // A refusal is reported in the same shape as other errors, with its title placed in the
        // Error field.
        if (refusal is not null)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // Access-denied exceptions map to 403; any other exception maps to 500 with the full
        // exception text in Error.
        try
        {
            //check params
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
            {
                return validationError;
            }

            //update campaign
            var updatedModel = await UpdateCampaignAsync(parameters);
            // A null model means the service returned no reference for the updated campaign.
            if (updatedModel == null)
            {
                return CreateErrorResponse("Failed to update campaign", 500);
            }

            //format message
            FormatSuccessMessage(updatedModel);

            return updatedModel;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CreateErrorResponse(ex.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            return CreateErrorResponse($"Error updating campaign: {ex.Message}", 500, ex.ToString());
        }
    }

    private static object? ValidateParameters(UpdateCampaignParameters parameters)
    {
        // Only a null or empty ID is rejected; a whitespace ID passes here and goes on to the
        // ContentReference constructor.
        if (string.IsNullOrEmpty(parameters.Id))
        {
            return CreateErrorResponse("Campaign Id is required", 400);
        }

        return null;
    }

    private async Task<CampaignResponseModel?> UpdateCampaignAsync(UpdateCampaignParameters parameters)
    {
        // An omitted name stays null, while an omitted description is sent as an empty string.
        var updateModel = new UpdateCampaignModel
        {
            Name = parameters.Name,
            Description = parameters.Description ?? "",
        };

        var campaignRef = new EPiServer.Core.ContentReference(parameters.Id);
        var response = await promotionService.UpdateCampaignAsync(campaignRef, updateModel);

        if (response == null)
        {
            return null;
        }

        var baseUrl = await promotionService.GetSiteBaseUrlAsync();

        return new CampaignResponseModel
        {
            StatusCode = 200,
            Message = "Campaign updated successfully.",
            LinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{response.ToFormattedString()}"

        };
    }

    /// <summary>
    /// Only a 200 response that has a link is changed: two newlines and a Markdown link labelled
    /// with EditCampaignLinkText are appended to the message.
    /// </summary>
    private static void FormatSuccessMessage(CampaignResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var originalMessage = model.Message ?? SuccessMessage;
            model.Message = originalMessage + "\n\n[" + EditCampaignLinkText + "](" + model.LinkUrl + ")";
        }
    }

    /// <summary>
    /// Returns an anonymous object, so the Error property exists only when an error detail is
    /// given.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return error is null
            ? new { Message = message, StatusCode = statusCode }
            : new { Message = message, StatusCode = statusCode, Error = error };
    }
}
[Description("Parameters for updating an existing marketing campaign.")]
internal class UpdateCampaignParameters
{
    [Required]
    [Description("Required. The campaign ID (ContentReference format, e.g., '123').")]
    public required string Id { get; set; }

    [Description("Optional. The new campaign name. Leave empty to keep existing.")]
    public string? Name { get; set; }

    [Description("Optional. The new campaign description. Leave empty to keep existing.")]
    public string? Description { get; set; }
}
