/*
 * Carries the promotion ID and the optional fields that the promotion update tool forwards to the
 * service.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

[Description("Parameters required to update a marketing promotion, including name, description, isActive, priority, excludedItems, excludedCatalogItems")]
internal class UpdatePromotionParameters
{
    [Required]
    [Description("The promotion link id.")]
    public required string Id { get; set; }

    [Description("The promotion name.")]
    public string? Name { get; set; }

    [Description("The promotion description. This is optional.")]
    public string? Description { get; set; }

    /// <summary>
    /// These are nullable so that leaving out a flag or priority can be told apart from false or
    /// zero.
    /// </summary>
    [Description("Whether the promotion is active.")]
    public bool? IsActive { get; set; }

    [Description("The priority of the promotion. Lower numbers have higher priority.")]
    public int? Priority { get; set; }
}
