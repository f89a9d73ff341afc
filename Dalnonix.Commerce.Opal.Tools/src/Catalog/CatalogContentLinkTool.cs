/*
 * Turns a catalog item request into Catalog UI addresses. The entry point first runs the
 * permission guard and logs the call. It then checks the optional language and picks one lookup in
 * the order Name, Code, ContentLink. A Code or ContentLink lookup goes through LinkToOne and
 * returns one link. A Name search goes through LinksByName and returns a list of links plus a
 * count of hidden matches. EditLink builds each link from the catalog service, and every failure
 * becomes a problem result with a status code instead of a ContentLinkResponse.
 */
using System.ComponentModel;
using System.Globalization;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// One Catalog UI link.
/// </summary>
[Description("A Catalog UI link for one returned item.")]
class ContentEditLinkInfo
{
    [Description("The name of the item, for use as the link text.")]
    public string? Name { get; set; }
    [Description("The code of the item. Null for catalogs, which have no code.")]
    public string? Code { get; set; }
    [Description("The content link of the item this URL opens, in ID__ProviderName format.")]
    public string ContentLink { get; set; } = string.Empty;
    [Description("The URL to open this item in the Catalog UI.")]
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Generates Catalog UI links to catalog content.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentLinkTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
{
    /// <summary>
    /// Link text for the markdown link appended to the single-item Message.
    /// </summary>
    private const string EditContentLinkText = "Click here to edit content";

    /// <summary>
    /// One static logger shared by every instance, including the static helpers TryResolveLanguage
    /// and Reject.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentLinkTool));

    [OpalTool(null, Name = "catalog_content_link")]
    [Description(@"USE THIS TOOL when the user asks for a LINK or URL to a catalog item rather than for its data. Trigger phrases: 'give me the link to', 'send me a URL for', 'where can I see/open/edit', 'link to the product page', 'take me to that category'. Returns the Catalog UI address that opens the item's detail page, and nothing else - it reads no properties and changes nothing. REQUIRED: provide at least one of Name, Code or ContentLink (format: ID__ProviderName). When more than one is given, Name wins, then Code, then ContentLink - the same order catalog_content_detail uses. A Code or ContentLink lookup identifies one item and returns LinkUrl, with Content naming what the link opens; the Message ends with the same URL as a markdown link. A Name search can match several items and returns Links instead, one entry per match with its Name, Code, ContentLink and Url - list them and let the user pick. Items the user has no read access to are omitted and counted in WithheldCount. Use catalog_content_detail instead when the user wants the item's properties; it returns the same link alongside them.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(ContentLinkParameters parameters, OpalToolContext context)
    {
        // The first tuple element is discarded. A non-null refusal ends the call before anything
        // is logged as invoked, so denied calls never reach CatalogToolLog.Invoked.
        var (_, refusal) = await guard.AuthorizeAsync<CatalogContentLinkTool>(context);
        if (refusal is not null)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        // Logging happens before validation, so calls with invalid parameters are still recorded
        // as invocations.
        CatalogToolLog.Invoked(_logger, "catalog_content_link", parameters);

        try
        {

            // The language is checked before the lookup fields are. A bad Language therefore
            // returns the unknown-language 400 even when Name, Code and ContentLink are all blank.
            if (!TryResolveLanguage(parameters.Language, out var language, out var error))
            {
                // When TryResolveLanguage returns false it has always set error, so the
                // null-forgiving operator holds.
                return error!;
            }

            // Name first, then Code, then ContentLink - same precedence as catalog_content_detail.
            if (!string.IsNullOrWhiteSpace(parameters.Name))
            {
                // A whitespace-only Name counts as absent and falls through to Code.
                return LinksByName(parameters.Name, language);
            }

            if (!string.IsNullOrWhiteSpace(parameters.Code))
            {
                // The service result is passed on untyped. LinkToOne treats anything that is not a
                // CatalogContentDetailsBase as not found.
                return LinkToOne(catalogContentService.GetContentByCode(parameters.Code, language));
            }

            // IsNullOrEmpty is true for the default EmptyReference, so an omitted ContentLink is
            // skipped here.
            if (!ContentReference.IsNullOrEmpty(parameters.ContentLink))
            {
                return LinkToOne(catalogContentService.GetContentDetails(parameters.ContentLink, language));
            }

            return Reject(StatusCodes.Status400BadRequest,
                "Either ContentLink, Code, or Name must be provided.",
                "Invalid parameters");
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (Exception ex)
        {
            // Any other exception is logged, and its message becomes the problem detail of a 500.
            CatalogToolLog.Failed(_logger, "catalog_content_link", ex);
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to generate the content link");
        }
    }

    /// <summary>
    /// A null or any other non-details result gives a 404. This path logs directly and uses no
    /// title, unlike Reject.
    /// </summary>
    private object LinkToOne(object result)
    {
        if (result is not CatalogContentDetailsBase content)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_link", StatusCodes.Status404NotFound, "Content not found");
            return Results.Problem("Content not found", statusCode: StatusCodes.Status404NotFound);
        }

        // EditLink returns null when the item has no content link or the service returns an empty
        // URL. The item did exist, so this is a 400, not a 404.
        var link = EditLink(content);
        if (link is null)
        {
            return Reject(StatusCodes.Status400BadRequest,
                $"'{content.Name}' was found, but its Catalog UI address could not be built because the site URL could not be resolved. Open the item from the Catalog tree in the CMS instead.",
                "Content link unavailable");
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_link", $"returned one link to {link.ContentLink}");
        // The single-item shape sets LinkUrl and Content, leaves Links null, and leaves
        // WithheldCount at 0.
        return new ContentLinkResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = $"{content.Name} can be opened in the Catalog UI.\n\n[{EditContentLinkText}]({link.Url})",
            LinkUrl = link.Url,
            Content = link
        };
    }

    /// <summary>
    /// The service returns both the readable matches (Items) and the number of matches it hid
    /// (WithheldCount).
    /// </summary>
    private object LinksByName(string name, CultureInfo? language)
    {
        var found = catalogContentService.GetContentByName(name, language);

        // An empty Items list returns 404 whatever WithheldCount holds.
        if (found.Items.Count == 0)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_link", StatusCodes.Status404NotFound,
                $"No content found matching name '{name}'");
            return Results.Problem("No content found matching the specified name", statusCode: StatusCodes.Status404NotFound);
        }

        // Items that are not CatalogContentDetailsBase are dropped, and the null results of
        // EditLink are filtered out by OfType. For example, three matches where one has an empty
        // URL give two links, and the message reports 2.
        var links = found.Items
            .OfType<CatalogContentDetailsBase>()
            .Select(EditLink)
            .OfType<ContentEditLinkInfo>()
            .ToList();

        // This is reached only when every match failed to produce an address. The message counts
        // all found items, not the links.
        if (links.Count == 0)
        {
            return Reject(StatusCodes.Status400BadRequest,
                $"{found.Items.Count} item(s) match '{name}', but no Catalog UI address could be built " +
                "for any of them because the site URL could not be resolved. Open them from the Catalog tree in the CMS instead.",
                "Content link unavailable");
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_link",
            $"returned {links.Count} link(s) matching name '{name}', {found.WithheldCount} withheld");
        // The name-search shape sets Links and WithheldCount and leaves LinkUrl and Content null.
        return new ContentLinkResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = found.WithheldCount > 0
                ? $"Found {links.Count} content item(s) matching '{name}'. {found.WithheldCount} further " +
                  $"match(es) were withheld because you do not have read access to them."
                : $"Found {links.Count} content item(s) matching '{name}'.",
            Links = links,
            WithheldCount = found.WithheldCount
        };
    }

    /// <summary>
    /// Builds one link from a details object, or returns null when no usable address exists. Both
    /// callers depend on that null.
    /// </summary>
    private ContentEditLinkInfo? EditLink(CatalogContentDetailsBase details)
    {
        if (ContentReference.IsNullOrEmpty(details.ContentLink))
        {
            return null;
        }

        var url = catalogContentService.GenerateContentEditLink(details.ContentLink);
        return string.IsNullOrEmpty(url)
            ? null
            : new ContentEditLinkInfo
            {
                ContentLink = details.ContentLink.ToFormattedString(),
                Name = details.Name,
                Code = details.Code,
                Url = url
            };
    }

    /// <summary>
    /// A blank request is not an error. It returns true with a null language, so the lookups
    /// receive no culture.
    /// </summary>
    private static bool TryResolveLanguage(string? requested, out CultureInfo? language, out object? error)
    {
        language = null;
        error = null;

        if (string.IsNullOrWhiteSpace(requested))
        {
            return true;
        }

        try
        {
            // Unknown culture names throw CultureNotFoundException, which the catch below turns
            // into a 400.
            language = CultureInfo.GetCultureInfo(requested);
            return true;
        }
        catch (CultureNotFoundException)
        {
            // A typo here must not be silently ignored - the answer would come back in the wrong language.
            var reason = $"Unknown language code '{requested}'.";
            CatalogToolLog.Rejected(_logger, "catalog_content_link", StatusCodes.Status400BadRequest, reason);
            error = Results.Problem(reason, statusCode: StatusCodes.Status400BadRequest, title: "Invalid parameters");
            return false;
        }
    }

    /// <summary>
    /// Shared failure path: it logs the rejection under this tool's name, then returns a problem
    /// result with the given status, detail and title.
    /// </summary>
    private static object Reject(int statusCode, string reason, string title)
    {
        CatalogToolLog.Rejected(_logger, "catalog_content_link", statusCode, reason);
        return Results.Problem(reason, statusCode: statusCode, title: title);
    }
}
