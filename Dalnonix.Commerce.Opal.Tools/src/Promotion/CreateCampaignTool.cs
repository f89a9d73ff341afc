/*
 * Creates a sales campaign across two requests. ExecuteAsync checks the caller's rights and
 * returns a confirmation island holding the name, description and date range. On confirmation the
 * host calls ConfirmCreateCampaign with those field values. The callback checks rights again,
 * validates the name and dates, builds a CreateCampaignModel, asks the promotion service to create
 * it under the campaign root, and returns a model with an edit link. Validation must run before
 * CreateCampaignAsync, which re-parses the dates and relies on them being present and valid.
 */
namespace Dalnonix.Commerce.Opal.Tools.Promotion;

using System.ComponentModel.DataAnnotations;
using Core;
using Core.Model;
using Core.Security;
using EPiServer.Commerce.Marketing;
using EPiServer.Core;

/// <summary>
/// Tool for creating campaign data in Commerce Connect.
/// Provides functionality to create new commerce marketing campaigns with workflow support.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Marketing)]
internal class CreateCampaignTool(IPromotionService promotionService, CommerceToolGuard guard)
{
    /// <summary>
    /// Fills the hidden key field; the confirm button has its own label.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Campaign Creation";

    private const string EditCampaignLinkText = "Click here to edit new campaign";

    private const string SuccessMessage = "Campaign created successfully";

    /// <summary>
    /// Executes campaign creation with workflow support.
    /// </summary>
    /// <param name="parameters">The campaign creation parameters.</param>
    /// <param name="context">The tool context that contains HTTP request information.</param>
    /// <returns>A ConfirmationIsland workflow or creation result.</returns>
    [OpalTool(Name = "campaign_create")]
    [Description(@"Creates a new commerce marketing campaign. Steps: 1. Provide the campaign name (required). 2. Provide the campaign description (optional). 3. Provide the start date (ValidFrom) in a valid date format (required). 4. Provide the end date (ValidUntil) in a valid date format (required). 5. Confirm to create the campaign. 6. Returns StatusCode, Message, and EditLinkUrl to the newly created campaign. 7. If StatusCode is 200, display the EditLinkUrl as a clickable link.")]
    [OpalAuthorization(IdentityProviderName.OptiID)]
    public async Task<object> ExecuteAsync(CreateCampaignParameters parameters, OpalToolContext context)
    {
        // The guard's refusal is reshaped into this tool's error object. No validation happens at
        // this step.
        var (_, refusal) = await guard.AuthorizeAsync<CreateCampaignTool>(context);
        if (refusal is not null)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        // The raw inputs are shown back unchanged for confirmation; nothing is parsed or created
        // yet.
        return CreateConfirmationIsland(parameters);
    }

    [OpalToolCallback]
    public async Task<object> ConfirmCreateCampaign(CreateCampaignCallbackRequest parameters, OpalCallbackContext context)
    {
        // Rights are checked again because the confirmation arrives as its own request.
        var (_, refusal) = await guard.AuthorizeAsync<CreateCampaignTool>(context);
        if (refusal is not null)
        {
            return CreateErrorResponse(refusal.Detail, refusal.StatusCode, refusal.Title);
        }

        try
        {
            // Validation sits inside the try block here, so an exception thrown while validating
            // also becomes a 500.
            var validationError = ValidateParameters(parameters);
            if (validationError != null)
            {
                return validationError;
            }

            var response = await CreateCampaignAsync(parameters);
            // Null means the service returned no content reference for the new campaign.
            if (response == null)
            {
                return CreateErrorResponse("Failed to create campaign", 500);
            }

            FormatSuccessMessage(response);
            return response;
        }
        catch (Core.Security.CommerceAccessDeniedException accessEx)
        {
            // This catch must stay before the general one. Access failures become a 403 with Error
            // set to "Access denied".
            return CreateErrorResponse(accessEx.Message, 403, "Access denied");
        }
        catch (Exception ex)
        {
            // Any other failure returns a 500 whose Error holds the full exception text.
            return CreateErrorResponse($"Error creating campaign: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// The field names key, name, description, validFrom and validUntil line up with the properties
    /// the callback reads.
    /// </summary>
    private static Dalnonix.Opal.Tools.IslandResponse CreateConfirmationIsland(CreateCampaignParameters parameters)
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
                                Name = "name",
                                Label = "Campaign Name",
                                Type = "string",
                                Value = parameters.Name,
                            },
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "description",
                                Label = "Description",
                                Type = "string",
                                Value = parameters.Description ?? string.Empty,
                            },
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "validFrom",
                                Label = "Start Date",
                                Type = "string",
                                Value = parameters.ValidFrom,
                            },
                            new Dalnonix.Opal.Tools.IslandField
                            {
                                Name = "validUntil",
                                Label = "End Date",
                                Type = "string",
                                Value = parameters.ValidUntil,
                            },
                        ],
                        Actions =
                        [
                            new Dalnonix.Opal.Tools.IslandAction
                            {
                                // Endpoint is taken from nameof, so the action follows the
                                // callback if that method is renamed.
                                Name = "confirm",
                                Label = "Confirm Create Campaign",
                                Operation = "create",
                                Endpoint = nameof(ConfirmCreateCampaign),
                            },
                        ],
                    },
                },
            },
        };
    }

    /// <summary>
    /// The checks run in order, and the first failure is returned as a 400. Dates are parsed with
    /// the current culture, and the end must be strictly later than the start: "2024-03-01" to
    /// "2024-03-01" is rejected, while "2024-03-01T09:00" to "2024-03-01T17:00" passes.
    /// </summary>
    private static object? ValidateParameters(CreateCampaignCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Name))
        {
            return CreateErrorResponse("Campaign name is required");
        }

        // An empty string and an unparseable one produce the same message.
        if (string.IsNullOrEmpty(parameters.ValidFrom) || !DateTime.TryParse(parameters.ValidFrom, out var validFrom))
        {
            return CreateErrorResponse("Valid start date (ValidFrom) is required");
        }

        if (string.IsNullOrEmpty(parameters.ValidUntil) || !DateTime.TryParse(parameters.ValidUntil, out var validUntil))
        {
            return CreateErrorResponse("Valid end date (ValidUntil) is required");
        }

        if (validUntil <= validFrom)
        {
            return CreateErrorResponse("End date must be after start date");
        }

        return null;
    }

    /// <summary>
    /// Parse and the null-forgiving operators depend on ValidateParameters having passed first; on
    /// unchecked input, Parse would throw into the general catch.
    /// </summary>
    private async Task<CampaignResponseModel?> CreateCampaignAsync(CreateCampaignCallbackRequest parameters)
    {
        var validFrom = DateTime.Parse(parameters.ValidFrom!);
        var validUntil = DateTime.Parse(parameters.ValidUntil!);

        var model = new CreateCampaignModel
        {
            Name = parameters.Name!,
            Description = parameters.Description ?? string.Empty,
            ValidFrom = validFrom,
            ValidUntil = validUntil,
        };

        // The campaign is created directly under the campaign root, the same folder the filter
        // tool lists.
        var contentLink = await promotionService.CreateCampaignAsync(
            SalesCampaignFolder.CampaignRoot,
            model);

        if (contentLink == null)
        {
            return null;
        }

        var baseUrl = await promotionService.GetSiteBaseUrlAsync();
        // Uses the same link pattern as the clone tool: the base URL, the marketing UI path, then
        // the formatted content reference, such as "123".
        var linkUrl = baseUrl + "/ui/Commerce/marketing#context=epi.cms.contentdata:///" + contentLink.ToFormattedString();

        return new CampaignResponseModel
        {
            StatusCode = 200,
            Message = "Campaign created successfully.",
            LinkUrl = linkUrl,
        };
    }

    /// <summary>
    /// Message is always set before this runs, so the SuccessMessage fallback applies only if it is
    /// null. A 200 becomes "Campaign created successfully." followed by a blank line and a Markdown
    /// edit link.
    /// </summary>
    private static void FormatSuccessMessage(CampaignResponseModel model)
    {
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var baseMessage = model.Message ?? SuccessMessage;
            model.Message = $"{baseMessage}\n\n[{EditCampaignLinkText}]({model.LinkUrl})";
        }
    }

    /// <summary>
    /// Error is omitted when null, and the status defaults to 400.
    /// </summary>
    private static object CreateErrorResponse(string message, int statusCode = 400, string? error = null)
    {
        return error != null
            ? new { Message = message, StatusCode = statusCode, Error = error }
            : new { Message = message, StatusCode = statusCode };
    }
}
