using System.ComponentModel;
using Dalnonix.Commerce.Opal.Core.Model.Security;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

/// <summary>
/// Basic information about a promotion within a campaign.
/// </summary>
[Description("Basic information about a promotion within a campaign.")]
internal class CampaignPromotionInfo
{
    /// <summary>
    /// The promotion ID in ContentReference format.
    /// </summary>
    [Description("The promotion ID in ContentReference format.")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The promotion display name.
    /// </summary>
    [Description("The promotion display name.")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The type of promotion (e.g., "BuyQuantityGetFreeItems").
    /// </summary>
    [Description("The type of promotion (e.g., 'BuyQuantityGetFreeItems').")]
    public string PromotionType { get; set; } = string.Empty;

    /// <summary>
    /// Whether the promotion is currently active.
    /// </summary>
    [Description("Whether the promotion is currently active.")]
    public bool IsActive { get; set; }

    /// <summary>
    /// What the signed-in user may do with this promotion (view/create/edit/delete/publish).
    /// Changing a promotion requires BOTH edit and publish, because every promotion save
    /// publishes.
    /// </summary>
    [Description(
        "What the signed-in user may do with this promotion (view/create/edit/delete/publish). Changing a " +
        "promotion requires BOTH edit and publish, because every promotion save publishes.")]
    public CommerceAccessRights AccessRights { get; set; }
}
