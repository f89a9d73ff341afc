/*
 * Describes a completed move. Only Answer in CatalogContentMoveTool builds it, always with
 * StatusCode 200, while failures are returned as ToolErrorResponse instead. The content links
 * default to the empty reference rather than null.
 */
using System.ComponentModel;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// The response returned after moving catalog content.
///
/// <para>
/// A move is immediate and live, so the response reports the move itself.
/// </para>
/// </summary>
[Description("Response returned after moving catalog content.")]
internal class MoveContentResponse
{
    [Description(
        "HTTP status code. 200 means the content was moved successfully.")]
    public int StatusCode { get; set; }

    [Description(
        "A human-readable message describing the outcome. The move is live immediately, " +
        "so do not tell the user to publish anything.")]
    public string? Message { get; set; }

    /// <summary>
    /// Null when no edit URL could be generated.
    /// </summary>
    [Description("The URL that opens the moved content in the Catalog UI.")]
    public string? LinkUrl { get; set; }

    [Description("The content reference of the content that was moved.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    /// <summary>
    /// Copied from the move result; an empty value is also why the success message shows only the
    /// name.
    /// </summary>
    [Description("The unique catalog code of the content that was moved (empty for a Catalog).")]
    public string Code { get; set; } = string.Empty;

    [Description("The content reference of the parent the content now lives under.")]
    public ContentReference NewParentLink { get; set; } = ContentReference.EmptyReference;
}
