/*
 * Describes a successful link answer in one of two shapes chosen by the lookup used. A Code or
 * ContentLink lookup fills LinkUrl and Content, and a Name search fills Links and WithheldCount.
 * Exactly one shape is populated, and the other fields stay null or zero.
 */
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Response for generating a content link for Dalnonix Commerce content.
/// </summary>
[Description("A Catalog UI address for the content. LinkUrl and Content are populated for a Code or ContentLink lookup; Links is populated for a Name search. Check both.")]
internal class ContentLinkResponse
{
    [Description("The HTTP status code. 200 = success, 400 = bad request or no address could be built, 404 = no such content, 500 = server error.")]
    public int StatusCode { get; set; }

    [Description("The URL that opens the content in the Catalog UI (populated for a Code or ContentLink lookup). Null when searching by Name - use Links instead.")]
    public string? LinkUrl { get; set; }

    [Description("The name, code and content link of the item LinkUrl opens, so the user can be told what they are being sent to. Null when searching by Name.")]
    public ContentEditLinkInfo? Content { get; set; }

    [Description("One link per item found by Name, each carrying that item's Name, Code and ContentLink. Null for a Code or ContentLink lookup - that answer uses LinkUrl and Content instead.")]
    public List<ContentEditLinkInfo>? Links { get; set; }

    [Description("How many matching items were withheld because the signed-in user does not have read access to them. Zero means nothing was hidden. The withheld items are not identified.")]
    public int WithheldCount { get; set; }

    [Description("A message describing the result. For a single item it ends with the URL as a markdown link - show it to the user as-is.")]
    public string Message { get; set; } = string.Empty;
}
