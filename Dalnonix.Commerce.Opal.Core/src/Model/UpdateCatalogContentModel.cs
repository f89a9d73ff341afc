/*
 * The changes one update asks for: the named fields, any further properties by name, and whether each
 * value replaces the stored one or is appended to it.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class UpdateCatalogContentModel
{
    public PropertyWriteMode Mode { get; set; }

    /// <summary>Per-property modes that override Mode, by property name ignoring case.</summary>
    public Dictionary<string, PropertyWriteMode> PropertyModes { get; set; }

    public string Name { get; set; }
    public string DisplayName { get; set; }
    public DateTime? StartPublish { get; set; }
    public DateTime? StopPublish { get; set; }
    public string SeoUri { get; set; }
    public string SeoTitle { get; set; }
    public string SeoDescription { get; set; }
    public string SeoKeywords { get; set; }
    public string RouteSegment { get; set; }
    public string DefaultCurrency { get; set; }
    public bool? IsPrimary { get; set; }
    public string WeightBase { get; set; }
    public string LengthBase { get; set; }

    /// <summary>Further properties by name; values arrive as JSON elements.</summary>
    public Dictionary<string, object> AdditionalProperties { get; set; }

    public PropertyWriteMode ModeFor(string propertyName) =>
        PropertyModes?.FirstOrDefault(pair => string.Equals(pair.Key, propertyName, StringComparison.OrdinalIgnoreCase)) is { Key: not null } pair
            ? pair.Value
            : Mode;
}
