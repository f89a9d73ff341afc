/*
 * Holds what the confirmation card posts back. The two links arrive as strings and are parsed by
 * ConfirmMoveContent, which rejects an empty or unparsable value with 400.
 */
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Request model for confirming the move of content under a different parent.
/// </summary>
[Description("Request model for confirming the content move.")]
internal class MoveContentCallbackRequest
{
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    /// <summary>
    /// Defaults to an empty string, which fails parsing and is reported as not a content link.
    /// </summary>
    [Description("The content reference of the content to move.")]
    public string ContentLink { get; set; } = string.Empty;

    [Description("The content reference of the catalog or category to move the content into.")]
    public string NewParentLink { get; set; } = string.Empty;
}
