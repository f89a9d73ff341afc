/*
 * Holds the fields of a promotion confirmation callback: a key, the promotion ID and the optional
 * values to update.
 */
namespace Dalnonix.Commerce.Opal.Tools.Promotion;

using System.ComponentModel;
using System.Text.Json.Serialization;

[Description("Request model for the promotion confirmation callback.")]
internal class UpdatePromotionCallbackRequest
{
    [Description("The title.")]
    public string? Key { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null when the callback omits it.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The promotion description.")]
    public string? Description { get; set; }

    [Description("Whether the promotion is active.")]
    public bool? IsActive { get; set; }

    [Description("The priority of the promotion.")]
    public int? Priority { get; set; }
}
