/*
 * Holds the inputs of the link tool. Name, Code and ContentLink are alternatives that the tool
 * tries in that order, and Language only selects the culture used to find the item.
 */
using System.ComponentModel;
using EPiServer.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Parameters for generating a Catalog UI link.
/// </summary>
[Description("Parameters for generating a Catalog UI link. REQUIRED: Must provide at least one of Name, Code or ContentLink.")]
internal class ContentLinkParameters
{
    [Description("The name (or partial name) of the content to link to. Can match several items, in which case one link per match is returned. Takes precedence over Code and ContentLink.")]
    public string Name { get; set; } = string.Empty;

    [Description("The code of the catalog entry or node to link to. Identifies exactly one item.")]
    public string Code { get; set; } = string.Empty;

    [Description("The content link of the item to link to. Format: ID__ProviderName.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    [Description("Optional language code (e.g., 'en', 'sv') used to find the content. The returned URL opens the item itself, so this does not change the address.")]
    public string Language { get; set; } = string.Empty;
}
