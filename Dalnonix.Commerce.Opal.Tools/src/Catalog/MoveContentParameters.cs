/*
 * Carries the input for the first tool call as two identifier pairs, one for the item and one for
 * the destination. Each pair needs a non-blank code or a non-empty link; when both are given, the
 * code is used and the link is ignored.
 */
using System.ComponentModel;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Parameters for moving catalog content between parents.
///
/// <para>
/// Both the content to move and the content to move it under are identified the same way: by code, or by content
/// link. The two may be mixed.
/// </para>
/// </summary>
[Description(
    "Parameters for moving catalog content. Name the item with Code OR ContentLink, and the destination with " +
    "NewParentCode OR NewParentLink. " +
    "WORKFLOW: if the user gives a name rather than a code or a link, call 'catalog_content_detail' with Name " +
    "first and use the ContentLink it returns.")]
internal class MoveContentParameters
{
    /// <summary>
    /// Whitespace-only counts as not given; when non-blank, this is looked up instead of
    /// ContentLink.
    /// </summary>
    [Description(
        "OPTIONAL: The unique catalog code of the content to move (e.g. 'P-36127195'). " +
        "Either this OR ContentLink must be provided.")]
    public string? Code { get; set; }

    /// <summary>
    /// Used only when Code is blank; an empty reference counts as not given.
    /// </summary>
    [Description(
        "OPTIONAL: The content reference of the content to move (e.g. '123__CatalogContent'). " +
        "Get it from 'catalog_content_detail' if the user only provided a name. " +
        "Either this OR Code must be provided.")]
    public ContentReference? ContentLink { get; set; }

    /// <summary>
    /// Takes precedence over NewParentLink whenever it is non-blank.
    /// </summary>
    [Description(
        "OPTIONAL: The unique catalog code of the catalog or category to move the content INTO (e.g. 'CAT-5'). " +
        "Either this OR NewParentLink must be provided.")]
    public string? NewParentCode { get; set; }

    /// <summary>
    /// Used only when NewParentCode is blank; it is echoed in the 404 message if nothing matches.
    /// </summary>
    [Description(
        "OPTIONAL: The content reference of the catalog or category to move the content INTO (e.g. '45__CatalogContent'). " +
        "Get it from 'catalog_content_detail' if the user only provided a name. " +
        "Either this OR NewParentCode must be provided.")]
    public ContentReference? NewParentLink { get; set; }
}
