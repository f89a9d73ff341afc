/*
 * The promotion fields an update may change. A null value keeps the promotion's own.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class UpdatePromotionModel
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public bool? IsActive { get; set; }

    public int? Priority { get; set; }
}
