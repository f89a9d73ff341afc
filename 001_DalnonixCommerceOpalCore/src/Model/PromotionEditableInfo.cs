/*
 * One promotion as the dynamic update sees it: who it is, its type, and every editable property
 * path with the value it holds now.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class PromotionEditableInfo
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>The short type name, such as BuyQuantityGetFreeItems.</summary>
    public string PromotionType { get; set; } = string.Empty;

    public string FullTypeName { get; set; } = string.Empty;

    public string? CampaignId { get; set; }

    public bool IsActive { get; set; }

    public List<PromotionEditableProperty> Properties { get; set; } = [];
}

public class PromotionEditableProperty
{
    public string Path { get; set; } = string.Empty;

    public string TypeName { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public bool IsRequired { get; set; }

    public bool IsCollection { get; set; }

    public object? CurrentValue { get; set; }
}
