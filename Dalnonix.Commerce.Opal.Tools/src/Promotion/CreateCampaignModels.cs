/*
 * Declares the input, confirmation-callback and result shapes for creating a marketing campaign.
 * The Description attributes are the text a tool caller sees for each field. Every field on the
 * callback request is nullable because its values are posted back from a form rather than typed by
 * the caller. The response carries a status code, a message and an edit link.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

#region Parameters

[Description("Parameters for creating a new marketing campaign.")]
internal class CreateCampaignParameters
{
    /// <summary>
    /// Required both by the data annotation and by the C# required modifier, so an instance cannot
    /// be built in code without a name.
    /// </summary>
    [Required]
    [Description("Required. The campaign name.")]
    public required string Name { get; set; }

    [Description("Optional. The campaign description.")]
    public string? Description { get; set; }

    /// <summary>
    /// Dates stay plain strings here, and nothing in these classes parses them or checks that
    /// ValidUntil comes after ValidFrom.
    /// </summary>
    [Required]
    [Description("Required. The start date (ValidFrom) in a valid date format (e.g., '2024-01-01' or '2024-01-01T00:00:00').")]
    public required string ValidFrom { get; set; }

    [Required]
    [Description("Required. The end date (ValidUntil) in a valid date format. Must be after ValidFrom.")]
    public required string ValidUntil { get; set; }
}

/// <summary>
/// Request model for confirming the campaign creation.
/// </summary>
[Description("Request model for confirming the campaign creation.")]
internal class CreateCampaignCallbackRequest
{
    /// <summary>
    /// Going by its description, Key carries a hidden island field's value, not something the user
    /// enters.
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    [Description("The campaign name.")]
    public string? Name { get; set; }

    [Description("The campaign description.")]
    public string? Description { get; set; }

    [Description("The campaign start date.")]
    public string? ValidFrom { get; set; }

    [Description("The campaign end date.")]
    public string? ValidUntil { get; set; }
}

#endregion

#region Response Model

/// <summary>
/// Response model for campaign creation/update operations.
/// </summary>
[Description("Response model for campaign creation/update operations.")]
internal class CampaignResponseModel
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default, so a result without an edit link still serialises a string rather than
    /// null.
    /// </summary>
    [Description("URL to edit the campaign in the Commerce admin interface. Display as a clickable link.")]
    public string LinkUrl { get; set; } = string.Empty;
}

#endregion
