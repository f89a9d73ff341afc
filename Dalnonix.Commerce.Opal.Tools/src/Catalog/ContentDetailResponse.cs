/*
 * Carries the result of a single catalog item lookup back to the assistant as one serializable
 * object. The tool fills StatusCode and Message, puts the item into ContentDetail and adds a match
 * count and a Catalog UI address. The Description attributes are the text the assistant reads to
 * interpret each field.
 */
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Response for generating catalog content detail by either content link, code, or name
/// </summary>
[Description("Response carrying ONE content item with ALL properties, unoptimized, in ContentDetail. Its runtime type is CatalogDetails, NodeDetails or EntryDetails, with the full type-specific property set. For a Name search, MatchCount says how many items matched even though only the first is returned.")]
class ContentDetailResponse
{
    [Description("The HTTP status code. 200 = success, 400 = bad request, 404 = not found, 500 = server error.")]
    public int StatusCode { get; set; }
    /// <summary>
    /// The property is typed object, so System.Text.Json writes the properties of whatever runtime
    /// type is stored here rather than an empty object. That is how one response shape can carry
    /// catalogs, nodes or entries.
    /// </summary>
    [Description("The content item, with ALL properties and no optimization. Its runtime type is CatalogDetails, NodeDetails, or EntryDetails, with the full type-specific properties. Null when nothing was found.")]
    public object? ContentDetail { get; set; }
    /// <summary>
    /// Defaults to 0 when nothing sets it, which is also the value for a single-item lookup.
    /// </summary>
    [Description("How many items matched the Name and ContentType, even though only the first is returned in ContentDetail. 1 means the answer is unambiguous. Above 1, tell the user other items matched and offer 'catalog_content_search' to list them. 0 for a Code or ContentLink lookup, which names one item and does not count.")]
    public int MatchCount { get; set; }
    [Description("The URL to open the returned content in the Catalog UI. The same URL is appended to Message as a markdown link. Null when the site URL could not be resolved.")]
    public string? LinkUrl { get; set; }
    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;
}
