/*
 * Creates a marketing promotion in two passes. promotion_create only checks the caller's rights
 * and echoes the requested values back as a confirmation island. The island's confirm action posts
 * those values to ConfirmCreatePromotion, which checks rights again, validates, resolves the
 * campaign and calls the promotion service. The campaign may be given as a content ID or as a
 * name: an ID is tried first and a name search is the fallback. Outcomes come back either as a
 * PromotionResponseModel or as an anonymous Message/StatusCode/Error object, and nothing is
 * created until the callback runs.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Opal.Tools;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

#region Parameters

[Description("Parameters for creating a new marketing promotion.")]
internal class CreatePromotionParameters
{
    [Required]
    [Description("Required. The promotion name.")]
    public required string Name { get; set; }

    /// <summary>
    /// CreatePromotionAsync picks the form by whether this text parses as a ContentReference, so a
    /// value that parses is always treated as an ID.
    /// </summary>
    [Required]
    [Description("Required. The campaign where the promotion will be created. Can be ID (e.g., '123') or name (e.g., 'Summer Sale').")]
    public required string Campaign { get; set; }

    [Description("Optional. The promotion description.")]
    public string? Description { get; set; }

    [Required]
    [Description("Required. The full type name of the promotion (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems'). Use list-promotion-types tool to get available types.")]
    public required string PromotionType { get; set; }
}

/// <summary>
/// Request model for confirming the promotion creation.
/// </summary>
[Description("Request model for confirming the promotion creation.")]
internal class CreatePromotionCallbackRequest
{
    /// <summary>
    /// Receives the hidden "key" island field, which CreateConfirmationIsland sets to
    /// ConfirmationTitle; the callback does not read it.
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    /// <summary>
    /// Nullable because the values come back from the island; ValidateParameters rejects an empty
    /// Campaign, Name or PromotionType before any of them is used.
    /// </summary>
    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The campaign ID or name.")]
    public string? Campaign { get; set; }

    [Description("The promotion description.")]
    public string? Description { get; set; }

    [Description("The full type name of the promotion.")]
    public string? PromotionType { get; set; }
}

#endregion

#region Response Model

/// <summary>
/// Response model for promotion creation/update operations.
/// </summary>
[Description("Response model for promotion creation/update operations.")]
internal class PromotionResponseModel
{
    /// <summary>
    /// CreatePromotionAsync sets 200 on success, 400 when a campaign name is not found, and 500
    /// when the service returns nothing.
    /// </summary>
    [Description("The HTTP status code. 200 = success, 400 = bad request, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Left empty on every non-200 result, which is what keeps FormatSuccessMessage from adding a
    /// link to an error.
    /// </summary>
    [Description("URL to edit the promotion in the Commerce admin interface. Display as a clickable link.")]
    public string LinkUrl { get; set; } = string.Empty;
}

#endregion

/// <summary>
/// Both entry points pass this type to the guard before doing anything else, and a refusal is
/// turned into an error object built from its Detail, StatusCode and Title.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CreatePromotionTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Sent as the value of the hidden key field, so the confirmation can carry it back as Key.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Promotion Creation";
    /// <summary>
    /// Used by FormatSuccessMessage only when the response message is null.
    /// </summary>
    private const string SuccessMessage = "Promotion created successfully";
    private const string EditPromotionLinkText = "Click here to edit new promotion";
    private readonly IPromotionService _promotionService = promotionService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Executes the create-promotion tool with the provided parameters and returns a response indicating success, validation errors, or a confirmation prompt for a pending promotion creation operation.
    /// </summary>
    /// <param name="parameters">The input parameters required to create a new promotion, including name, campaign, description, and promotion type. All fields except description must be supplied according to validation rules.</param>
    /// <param name="context">The runtime context that provides additional information about the current operation and environment.</param>
    /// <returns>Returns an object describing the outcome: either an error response describing validation issues, an island
    /// requesting user confirmation for creating the promotion, HTTP status code of 200 indicating success, a message
    /// describing the result, and a link to edit the promotion in the Commerce admin interface. Present the link as a markdown clickable format with the message: followed by a newline
    /// and then [Link text]([promotion edit linkUrl]).</returns>
    [OpalTool(Name = "promotion_create")]
    [Description("Creates a new commerce marketing promotion. Steps: 1. Provide the campaign (ID or name) where the promotion belongs (required). The campaign must exist. 2. Use the list-promotion-types tool to get available promotion types, then select one. 3. Provide the promotion name (required). 4. Optionally provide a description. 5. Confirm to create the promotion. 6. Returns StatusCode, Message, and EditLinkUrl to the newly created promotion. 7. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization("OptiID", "default", isRequired: true)]
    public async Task<object> ExecuteAsync(CreatePromotionParameters parameters, OpalToolContext context)
    {
        // Only the refusal is inspected. The first pass does no validation or lookup, so a bad
        // campaign or promotion type surfaces only after the user confirms.
        var (_, refusal) = await _guard.AuthorizeAsync<CreatePromotionTool>(context);
        if (refusal != null) return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        // Returns the island without creating anything; the user's confirmation is what triggers
        // ConfirmCreatePromotion.
        return CreateConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmCreatePromotion(CreatePromotionCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback is its own entry point with its own context, so rights are checked here
        // again rather than carried over from ExecuteAsync.
        var (_, refusal) = await _guard.AuthorizeAsync<CreatePromotionTool>(context);
        if (refusal != null) return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);

        try
        {
            // Validation runs on the posted-back values, because these, not the original
            // parameters, are what gets created.
            var validationResult = ValidateParameters(parameters);
            if (validationResult != null) return validationResult;

            var response = await CreatePromotionAsync(parameters);
            if (response == null)
            {
                // CreatePromotionAsync reports its own failures as 400 or 500 models, so this
                // branch only covers a null result.
                return CreateErrorResponse("Failed to create promotion", 500);
            }

            // Adds the markdown edit link only to a 200 response that has a link; 400 and 500
            // models pass through unchanged.
            FormatSuccessMessage(response);
            return response;
        }
        catch (Core.Security.CommerceAccessDeniedException deniedEx)
        {
            return CreateErrorResponse(deniedEx.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a 500, with the exception's message in Message and its
            // full text in Error.
            return CreateErrorResponse($"Error creating promotion: {ex.Message}", 500, ex.ToString());
        }
    }

    private static IslandResponse CreateConfirmationIsland(CreatePromotionParameters parameters)
    {
        // Builds one island with five fields and a single action; the action's Endpoint names
        // ConfirmCreatePromotion, which is how the confirmation reaches the callback.
        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        // Field names are lower-case forms of the callback request's property
                        // names, and description falls back to an empty string so the field always
                        // has a value.
                        Fields =
                        [
                            new IslandField
                            {
                                // Hidden, so the user reviews only the name, description, type and
                                // campaign.
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitle,
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "name",
                                Label = "Promotion Name",
                                Type = "string",
                                Value = parameters.Name
                            },
                            new IslandField
                            {
                                Name = "description",
                                Label = "Description",
                                Type = "string",
                                Value = parameters.Description ?? ""
                            },
                            new IslandField
                            {
                                Name = "promotionType",
                                Label = "Promotion Type",
                                Type = "string",
                                Value = parameters.PromotionType
                            },
                            new IslandField
                            {
                                Name = "campaign",
                                Label = "Campaign",
                                Type = "string",
                                Value = parameters.Campaign
                            }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Operation "create" marks this as the step that writes data,
                                // unlike the first pass.
                                Name = "confirm",
                                Label = "Confirm Create Promotion",
                                Operation = "create",
                                Endpoint = "ConfirmCreatePromotion"
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Checks Campaign, then Name, then PromotionType and reports only the first missing one as a
    /// 400; it returns null when all three are present, and Description stays optional.
    /// </summary>
    private static object? ValidateParameters(CreatePromotionCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Campaign))
        {
            return CreateErrorResponse("Campaign is required", 400);
        }

        if (string.IsNullOrEmpty(parameters.Name))
        {
            return CreateErrorResponse("Promotion name is required", 400);
        }

        if (string.IsNullOrEmpty(parameters.PromotionType))
        {
            return CreateErrorResponse("Promotion type is required", 400);
        }

        return null;
    }

    private async Task<PromotionResponseModel?> CreatePromotionAsync(CreatePromotionCallbackRequest parameters)
    {
        // The ! operators rely on ValidateParameters having already rejected a null or empty Name
        // and PromotionType.
        var model = new Commerce.Opal.Core.Model.CreatePromotionModel
        {
            Name = parameters.Name!,
            Description = parameters.Description ?? "",
            PromotionType = parameters.PromotionType!
        };

        // Resolve campaign ID or name
        ContentReference campaignReference;
        // When the text parses, it is used directly with no existence check. For example, '123'
        // goes straight to the service, while 'Summer Sale' fails to parse and is searched by
        // name.
        if (!ContentReference.TryParse(parameters.Campaign, out campaignReference))
        {
            // If it's not a valid ID, try to find by name
            var campaign = await _promotionService.GetCampaignAsync(parameters.Campaign!);
            // An unknown name yields a 400 model with an empty link, so FormatSuccessMessage
            // leaves it as it is.
            if (campaign == null)
            {
                return new PromotionResponseModel
                {
                    StatusCode = 400,
                    Message = $"Campaign '{parameters.Campaign}' not found.",
                    LinkUrl = ""
                };
            }
            campaignReference = campaign.ContentLink;
        }

        // The reference the service returns identifies the new promotion and is the one the edit
        // link points to.
        var response = await _promotionService.CreatePromotionAsync(campaignReference, model);
        if (response == null)
        {
            return new PromotionResponseModel
            {
                StatusCode = 500,
                Message = "Failed to create promotion.",
                LinkUrl = ""
            };
        }

        // The base URL is only fetched after a successful create, so failed attempts make no extra
        // call.
        var baseUrl = await _promotionService.GetSiteBaseUrlAsync();

        return new PromotionResponseModel
        {
            StatusCode = 200,
            Message = "Promotion created successfully.",
            LinkUrl = $"{baseUrl}/ui/Commerce/marketing#context=epi.cms.contentdata:///{response.ToFormattedString()}"
        };
    }

    /// <summary>
    /// Changes the model in place. The message becomes the original text, a blank line, then a
    /// markdown link, for example "Promotion created successfully.\n\n[Click here to edit new
    /// promotion](LinkUrl)".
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
    /// Returns an anonymous object rather than PromotionResponseModel. Error is left out entirely
    /// when null, so guard and exception errors have three members while validation errors have
    /// two.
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
