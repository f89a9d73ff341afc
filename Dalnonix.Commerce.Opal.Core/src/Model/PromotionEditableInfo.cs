/*
 * One promotion as the dynamic update sees it: its name, its type, and every editable property
 * path with the value it holds now.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class PromotionEditableInfo
{
    public string Name { get; set; } = string.Empty;

    /// <summary>The short type name, such as BuyQuantityGetFreeItems.</summary>
    public string PromotionType { get; set; } = string.Empty;

    public List<PromotionEditableProperty> Properties { get; set; } = [];
}

public class PromotionEditableProperty
{
    public string Path { get; set; } = string.Empty;

    public string TypeName { get; set; } = string.Empty;

    public object? CurrentValue { get; set; }
}
