/*
 * Shapes a reply that shows the user an instruction text followed by clickable promotion types,
 * each pairing a short title with the full type name used to create a promotion.
 */
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Promotion;

[Description("Response containing clickable promotion type suggestions.")]
internal class PromotionTypesResponse
{
    [Description("The instruction text to display to the user before the suggestions.")]
    public string Text { get; set; } = string.Empty;

    [Description("The list of clickable promotion type suggestions.")]
    public List<PromotionTypeSuggestion> Suggestions { get; set; } = [];
}

/// <summary>
/// Both properties default to empty strings, never null.
/// </summary>
[Description("A clickable suggestion representing a promotion type.")]
internal class PromotionTypeSuggestion
{
    [Description("The display title for the promotion type (e.g., 'BuyQuantityGetFreeItems').")]
    public string Title { get; set; } = string.Empty;

    [Description("The full type name to use when creating a promotion (e.g., 'EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems').")]
    public string Value { get; set; } = string.Empty;
}
