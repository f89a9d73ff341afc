/*
 * A promotion update by property path: each key is a path such as 'Condition_RequiredQuantity'
 * (nested members joined by underscores) and each value the new value, often still a JsonElement.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class DynamicPromotionUpdateModel
{
    public Dictionary<string, object> Properties { get; set; } = new();
}
