using System.ComponentModel;
using Dalnonix.Commerce.Opal.Core.Model.Security;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Comprehensive information about a campaign including configuration and metadata.
/// </summary>
[Description("Comprehensive information about a campaign including configuration and metadata.")]
internal class CampaignDetailInfo
{
    /// <summary>
    /// The campaign ID in ContentReference format.
    /// </summary>
    [Description("The campaign ID in ContentReference format.")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The campaign display name.
    /// </summary>
    [Description("The campaign display name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The campaign description text.
    /// </summary>
    [Description("The campaign description text.")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// The date/time when the campaign becomes active.
    /// </summary>
    [Description("The date/time when the campaign becomes active.")]
    public DateTime? ValidFrom { get; set; }

    /// <summary>
    /// The date/time when the campaign expires.
    /// </summary>
    [Description("The date/time when the campaign expires.")]
    public DateTime? ValidUntil { get; set; }

    /// <summary>
    /// Whether the campaign is currently active.
    /// </summary>
    [Description("Whether the campaign is currently active.")]
    public bool IsActive { get; set; }

    /// <summary>
    /// The revenue goal for this campaign.
    /// </summary>
    [Description("The revenue goal for this campaign.")]
    public decimal RevenueGoal { get; set; }

    /// <summary>
    /// The list of target market identifiers for this campaign.
    /// </summary>
    [Description("The list of target market identifiers for this campaign.")]
    public List<string> TargetMarkets { get; set; } = [];

    /// <summary>
    /// The list of visitor group identifiers for targeting.
    /// </summary>
    [Description("The list of visitor group identifiers for targeting.")]
    public List<string> VisitorGroups { get; set; } = [];

    /// <summary>
    /// URL to edit this campaign in the Commerce admin interface. Display as a clickable link.
    /// </summary>
    [Description("URL to edit this campaign in the Commerce admin interface. Display as a clickable link.")]
    public string EditLinkUrl { get; set; } = string.Empty;

    /// <summary>
    /// The unique content GUID. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("The unique content GUID. Only included when IncludeAdditionalDetails is true.")]
    public Guid? ContentGuid { get; set; }

    /// <summary>
    /// When the campaign was created. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("When the campaign was created. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Created { get; set; }

    /// <summary>
    /// When the campaign was last modified. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("When the campaign was last modified. Only included when IncludeAdditionalDetails is true.")]
    public DateTime? Changed { get; set; }

    /// <summary>
    /// Username who created the campaign. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("Username who created the campaign. Only included when IncludeAdditionalDetails is true.")]
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Username who last modified the campaign. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("Username who last modified the campaign. Only included when IncludeAdditionalDetails is true.")]
    public string? ChangedBy { get; set; }

    /// <summary>
    /// List of promotions in this campaign. Only included when IncludeAdditionalDetails is true.
    /// </summary>
    [Description("List of promotions in this campaign. Only included when IncludeAdditionalDetails is true.")]
    public List<CampaignPromotionInfo>? Promotions { get; set; }

    /// <summary>
    /// How many promotions in this campaign were withheld because the signed-in user
    /// does not have read access to them. Zero means nothing was hidden. Only meaningful
    /// when IncludeAdditionalDetails is true.
    /// </summary>
    [Description(
        "How many promotions in this campaign were withheld because the signed-in user does not have " +
        "read access to them. Zero means nothing was hidden. Only meaningful when " +
        "IncludeAdditionalDetails is true.")]
    public int PromotionsWithheldCount { get; set; }

    /// <summary>
    /// What the signed-in user may do with this campaign (view/create/edit/delete/publish).
    /// Changing a campaign requires BOTH edit and publish, because every campaign save
    /// publishes. Check this before offering an edit.
    /// </summary>
    [Description(
        "What the signed-in user may do with this campaign (view/create/edit/delete/publish). Changing a campaign " +
        "requires BOTH edit and publish, because every campaign save publishes. Check this before offering an edit.")]
    public CommerceAccessRights AccessRights { get; set; }
}
