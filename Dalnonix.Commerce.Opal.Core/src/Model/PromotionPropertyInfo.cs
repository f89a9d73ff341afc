/*
 * Describes one editable property of a promotion type: its path (nested members joined by
 * underscores, as the dynamic update takes them), its type, and what its attributes say about
 * display, validation and defaults.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class PromotionPropertyInfo
{
    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    /// <summary>Friendly type name, such as Int32 or IList&lt;ContentReference&gt;.</summary>
    public string TypeName { get; set; } = string.Empty;

    public string FullTypeName { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public string? GroupName { get; set; }

    public int? Order { get; set; }

    public string? Prompt { get; set; }

    public bool IsRequired { get; set; }

    public bool IsCollection { get; set; }

    /// <summary>True when the path goes through a complex parent, as in Condition_RequiredQuantity.</summary>
    public bool IsNestedType { get; set; }

    public object? MinValue { get; set; }

    public object? MaxValue { get; set; }

    public int? MaxLength { get; set; }

    public object? DefaultValue { get; set; }

    public string? UIHint { get; set; }

    /// <summary>Names of the attributes on the property, without the "Attribute" suffix.</summary>
    public List<string> Attributes { get; set; } = [];
}
