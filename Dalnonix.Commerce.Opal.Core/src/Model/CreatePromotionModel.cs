/*
 * What a new promotion is created with: its name, description and the promotion type, given by
 * full, short or assembly-qualified type name.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class CreatePromotionModel
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string PromotionType { get; set; } = string.Empty;
}
