/*
 * Copies a promotion across two requests. ExecuteAsync checks the caller's rights and returns a
 * confirmation island pre-filled with the promotion and target campaign IDs. When the user
 * confirms, the host calls ConfirmClonePromotion with the island's field values. The callback
 * checks rights again, requires a promotion ID, asks the promotion service to clone, and builds an
 * edit link to the copy from the site base URL and the new content reference. Failures are
 * returned as small anonymous objects with a message and status code rather than thrown.
 */
namespace Dalnonix.Commerce.Opal.Tools.Promotion;

using System.ComponentModel.DataAnnotations;
using Core;
using Core.Security;
using EPiServer.Core;

/// <summary>
/// Tool for cloning promotion data in Commerce Connect.
/// Provides functionality to clone existing promotions with workflow support.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class ClonePromotionTool(
    CommerceToolGuard guard,
    IPromotionService promotionService)
{
    /// <summary>
    /// Used both as the hidden key field's value and as the confirm button's label.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Clone Promotion";

    private const string EditPromotionLinkText = "Click here to edit new promotion";

    private const string SuccessMessage = "Promotion cloned successfully";

    /// <summary>
    /// Executes promotion cloning with workflow support.
    /// </summary>
    /// <param name="parameters">The promotion cloning parameters.</param>
    /// <param name="context">The tool context that contains HTTP request information.</param>
    /// <returns>A ConfirmationIsland workflow or clone result.</returns>
    [OpalTool(Name = "promotion_clone")]
    [Description(@"Clones an existing commerce marketing promotion. Steps: 1. Provide the existing promotion ID (required). 2. Optionally provide a target campaign ID to clone the promotion into a different campaign. 3. Confirm to create the cloned promotion. 4. Returns StatusCode, Message, and EditLinkUrl to the newly cloned promotion. 5. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization(IdentityProviderName.OptiID)]
    public async Task<object> ExecuteAsync(ClonePromotionParameters parameters, OpalToolContext context)
    {
        // The refusal is reshaped into this tool's own error object, with Detail as Message, the
        // refusal's status code, and Title as Error.
        var (_, refusal) = await guard.AuthorizeAsync<ClonePromotionTool>(context);
        if (refusal is not null)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // Nothing is cloned and the IDs are not checked at this step; that work waits for the
        // confirmation callback.
        return CreateConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmClonePromotion(ClonePromotionCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback arrives as a separate request, so rights are checked again here; passing
        // the first step grants nothing to this one.
        var (_, refusal) = await guard.AuthorizeAsync<ClonePromotionTool>(context);
        if (refusal is not null)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // This runs before the try block and only rejects a null or empty promotion ID. The ID's
        // format and existence are not checked here.
        var validationError = ValidateParameters(parameters);
        if (validationError != null)
        {
            return validationError;
        }

        try
        {
            // A null or empty CampaignId is passed to the service unchanged.
            var contentLink = await promotionService.ClonePromotionAsync(
                parameters.PromotionId,
                parameters.CampaignId);

            // A null reference from the service is reported as a 500 with no Error field.
            if (contentLink == null)
            {
                return CreateErrorResponse("Failed to clone promotion", 500);
            }

            var baseUrl = await promotionService.GetSiteBaseUrlAsync();
            var linkUrl = baseUrl + "/ui/Commerce/marketing#context=epi.cms.contentdata:///" + contentLink.ToFormattedString();

            var model = new PromotionResponseModel
            {
                StatusCode = 200,
                Message = SuccessMessage,
                LinkUrl = linkUrl,
            };

            // Appends the link to the message as Markdown; LinkUrl stays set as well.
            FormatSuccessMessage(model);
            return model;
        }
        catch (Core.Security.CommerceAccessDeniedException accessEx)
        {
            // This catch must stay ahead of the general one. Access failures become a 403 with
            // Error set to "Access denied".
            return CreateErrorResponse(accessEx.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            // Any other failure returns a 500 whose Error holds the full exception text, including
            // the stack trace.
            return CreateErrorResponse($"Error cloning promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// The field names key, promotionId and campaignId line up with the properties of
    /// ClonePromotionCallbackRequest. The hidden key field carries the title through the round
    /// trip.
    /// </summary>
    private static Dalnonix.Opal.Tools.IslandResponse CreateConfirmationIsland(ClonePromotionParameters parameters)
    {
        return new Dalnonix.Opal.Tools.IslandResponse
        {
            Configuration =
            {
                Islands = new List<Dalnonix.Opal.Tools.Island>
                {
                    new()
                    {
                        Fields =
                        [
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitle,
                                Hidden = true,
                            },
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "promotionId",
                                Label = "Promotion ID",
                                Type = "string",
                                Value = parameters.PromotionId ?? string.Empty,
                            },
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "campaignId",
                                Label = "Target Campaign ID (Optional)",
                                Type = "string",
                                Value = parameters.CampaignId ?? string.Empty,
                            },
                        ],
                        Actions =
                        [
                            new Dalnonix.Opal.Tools.IslandAction
                            {
                                // Endpoint is taken from nameof, so the action keeps pointing at
                                // the callback if that method is renamed.
                                Name = "confirm",
                                Label = ConfirmationTitle,
                                Operation = "clone",
                                Endpoint = nameof(ConfirmClonePromotion),
                            },
                        ],
                    },
                },
            },
        };
    }

    /// <summary>
    /// Returns null when the request may proceed; otherwise returns the 400 error object to send
    /// back.
    /// </summary>
    private static object? ValidateParameters(ClonePromotionCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.PromotionId))
        {
            return CreateErrorResponse("Promotion ID is required");
        }

        return null;
    }

    /// <summary>
    /// Only a 200 with a non-empty link is changed. Example: the message becomes "Promotion cloned
    /// successfully", a blank line, then "[Click here to edit new promotion](url)".
    /// </summary>
    private static void FormatSuccessMessage(PromotionResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var baseMessage = model.Message ?? SuccessMessage;
            model.Message = $"{baseMessage}\n\n[{EditPromotionLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// Builds one of two anonymous shapes. Error is left out entirely when null, and the status
    /// defaults to 400 for validation errors.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode = 400, string? error = null)
    {
        return error != null
            ? new { Message = message, StatusCode = statusCode, Error = error }
            : new { Message = message, StatusCode = statusCode };
    }
}

[Description("Parameters for cloning an existing promotion to create a copy.")]
internal class ClonePromotionParameters
{
    /// <summary>
    /// Gets or sets the ID of the promotion to clone.
    /// </summary>
    [Required]
    [Description("Required. The ID of the existing promotion to clone (ContentReference format, e.g., '123').")]
    public string PromotionId { get; set; } = null!;

    /// <summary>
    /// Gets or sets the target campaign ID to clone the promotion into.
    /// </summary>
    [Description("Optional. The target campaign ID to clone the promotion into. If not specified, clones into the same campaign.")]
    public string? CampaignId { get; set; }
}

/// <summary>
/// All properties are nullable, so the required promotion ID is enforced by ValidateParameters
/// rather than by an attribute.
/// </summary>
[Description("Request model for confirming the promotion clone operation.")]
internal class ClonePromotionCallbackRequest
{
    /// <summary>
    /// Gets or sets the island title key (hidden field).
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    /// <summary>
    /// Gets or sets the ID of the promotion to clone.
    /// </summary>
    [Description("The ID of the promotion to clone.")]
    public string? PromotionId { get; set; }

    /// <summary>
    /// Gets or sets the target campaign ID.
    /// </summary>
    [Description("The target campaign ID for the cloned promotion.")]
    public string? CampaignId { get; set; }
}
