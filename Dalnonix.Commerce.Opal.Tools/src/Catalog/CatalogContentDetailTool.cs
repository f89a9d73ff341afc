/*
 * Returns one catalog item with all its properties, found by ContentLink, Code or Name.
 * ExecuteAsync checks access, resolves the optional language, and then dispatches in a fixed
 * order: a non-blank Name goes to SearchByName and wins over the other two, then Code, then
 * ContentLink. Each success is wrapped in a ContentDetailResponse whose LinkUrl comes from
 * EditLink, and FormatSuccessMessage appends that link to the message. Errors raised in
 * ExecuteAsync come back as problem results, while SearchByName reports its 400 and 404 as
 * ContentDetailResponse, so callers see two error shapes.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Claims;
using EPiServer.Core;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentDetailTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
{
    private static readonly EPiServer.Logging.ILogger _logger = LogManager.GetLogger(typeof(CatalogContentDetailTool));

    private readonly ICatalogContentService _catalogContentService = catalogContentService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Same link text as the create tool uses; read only by FormatSuccessMessage.
    /// </summary>
    private const string EditContentLinkText = "Click here to edit content";

    /// <summary>
    /// Written to the log and, prefixed with 'Invalid parameters: ', used as the 400 message that
    /// SearchByName returns when ContentType is blank.
    /// </summary>
    private const string ContentTypeRequiredMessage =
        "ContentType is required when searching by Name, because a name is not unique - the same word " +
        "names a category, a product and its variants. Do not guess: call the " +
        "'catalog_content_types_list' tool (BaseType 'Catalog', 'Node' or 'Entry') to list the content " +
        "types this site defines, show them to the user, ask which one they mean, and pass their answer " +
        "as ContentType. The words 'catalog', 'product' and 'category' (or 'node') are accepted as well as " +
        "any type name from that list.";

    /// <summary>
    /// The only entry point. Its Description is what the assistant reads, so any change to the
    /// lookup order or to the Name rule below has to be reflected there too.
    /// </summary>
    [OpalTool(Name = "catalog_content_detail")]
    [OpalAuthorization("OptiID", "default", true)]
    [Description(
        "Gets detailed information about ONE catalog content item (Catalog, Node, Product, or Variation) with ALL " +
        "properties - no optimization or filtering applied. REQUIRED: Must provide at least one of: ContentLink " +
        "(format: ID__ProviderName), Code, or Name to identify the content. SEARCHING BY NAME REQUIRES " +
        "ContentType. A name is not unique - the same word names a category, a product and its variants - so a " +
        "Name search without ContentType is rejected with 400. If the user has not said what kind of content they " +
        "mean, DO NOT GUESS: call the 'catalog_content_types_list' tool (BaseType 'Catalog', 'Node' or 'Entry'), " +
        "show the user the content types this site defines, ask them to pick one, and pass their answer as " +
        "ContentType. The words 'catalog', 'product' and 'category' (or 'node') work too. THIS TOOL RETURNS ONE ITEM. Whichever way the " +
        "content is identified, the single item comes back in ContentDetail. A Name search returns the FIRST " +
        "match and sets MatchCount to how many matched in total - when MatchCount is above 1, tell the user " +
        "others matched and offer the 'catalog_content_search' tool to list them, or ask for a Code. Every " +
        "returned item carries an AccessRights object saying what the signed-in user may do with it " +
        "(read/create/edit/delete/publish) - check it before offering an edit, delete, or publish. Content the user has " +
        "no read access to is not returned, and is indistinguishable from content that does not exist. PROPERTIES: beyond the named fields, " +
        "every item carries an AdditionalProperties map " +
        "holding THE FULL PROPERTY SET OF ITS OWN CONTENT TYPE - CatalogContent, NodeContent, ProductContent, " +
        "VariationContent, PackageContent, DynamicPackageContent or BundleContent - so the fields Commerce declares " +
        "on it (Weight, TrackInventory, ShippingDimensions, VariantsReference, BundleReference, PackageReference, " +
        "SeoInformation, ClassTypeId, MetaClassId) come back alongside the ones the site modelled (Color, Size, " +
        "Material). Block-shaped values are nested maps of their own fields, e.g. " +
        "AdditionalProperties['SeoInformation']['Title']. A property the item does not set is absent from the map " +
        "rather than present with a null. " +
        "CATALOG UI LINK: LinkUrl opens the returned item in the " +
        "Catalog UI, and the Message ends with the same address as a markdown link. Show it to the user as-is. " +
        "IMPORTANT: Returns full raw data provided by the tool.")]
    public async Task<object> ExecuteAsync(
        ContentDetailParameters parameters,
        OpalToolContext context)
    {
        // As in the create tool, a refusal is returned before anything is logged.
        var refusal = (await _guard.AuthorizeAsync<CatalogContentDetailTool>(context)).Refusal;
        if (refusal != null) return CommerceAccessRefusal.ForCatalog(refusal);
        CatalogToolLog.Invoked(_logger, "catalog_content_detail", parameters);

        try
        {
            // Null means no language was given, and it is passed to the service as null. A blank
            // Language also stays null. GetCultureInfo throws CultureNotFoundException for a name
            // it does not recognise, and that becomes a 400 here.
            CultureInfo? language = null;
            if (!string.IsNullOrWhiteSpace(parameters.Language))
            {
                try
                {
                    language = CultureInfo.GetCultureInfo(parameters.Language);
                }
                catch (CultureNotFoundException)
                {
                    CatalogToolLog.Rejected(_logger, "catalog_content_detail", StatusCodes.Status400BadRequest,
                        "Unknown language code '" + parameters.Language + "'.");
                    return Results.Problem(
                        "Unknown language code '" + parameters.Language + "'.",
                        statusCode: StatusCodes.Status400BadRequest,
                        title: "Invalid parameters");
                }
            }

            // Name is tested first. When a request sets both Name and Code, the Code is ignored
            // and the Name search runs, including its ContentType requirement.
            if (!string.IsNullOrWhiteSpace(parameters.Name))
            {
                return SearchByName(parameters, language);
            }

            object? content;
            // Code outranks ContentLink. ContentLink is used only when Name and Code are both
            // blank and it is not empty; its default EmptyReference counts as empty.
            if (!string.IsNullOrWhiteSpace(parameters.Code))
            {
                content = _catalogContentService.GetContentByCode(parameters.Code, language);
            }
            else if (!ContentReference.IsNullOrEmpty(parameters.ContentLink))
            {
                content = _catalogContentService.GetContentDetails(parameters.ContentLink, language);
            }
            else
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_detail", StatusCodes.Status400BadRequest,
                    "Either ContentLink, Code, or Name must be provided.");
                return Results.Problem(
                    "Either ContentLink, Code, or Name must be provided.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Invalid parameters");
            }

            // A null from either lookup becomes a 404; the reason the service returned null is not
            // distinguished here.
            if (content is null)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_detail", StatusCodes.Status404NotFound, "Content not found");
                return Results.Problem("Content not found", statusCode: StatusCodes.Status404NotFound);
            }

            CatalogToolLog.Succeeded(_logger, "catalog_content_detail", $"returned one {content.GetType().Name}");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_detail", "read", content);
            // Message is taken from the content only when the service itself returned a
            // ContentDetailResponse; any other type gets the default text. LinkUrl is computed
            // only for a CatalogContentDetailsBase; otherwise EditLink receives null and returns
            // null.
            var response = new ContentDetailResponse
            {
                StatusCode = StatusCodes.Status200OK,
                Message = (content as ContentDetailResponse)?.Message ?? "Content retrieved successfully.",
                ContentDetail = content,
                LinkUrl = EditLink((content as CatalogContentDetailsBase)?.ContentLink)
            };

            // Adds the markdown link only when LinkUrl is non-empty.
            FormatSuccessMessage(response);

            return response;
        }
        catch (CommerceAccessDeniedException denied)
        {
            // Handled before the general catch so that a permission failure from the service
            // becomes a refusal rather than a 500.
            return CommerceAccessRefusal.ForCatalog(denied);
        }
        catch (Exception ex)
        {
            // Any other exception becomes a 500 problem carrying the exception message, including
            // one thrown inside SearchByName, since that call also runs inside this try.
            CatalogToolLog.Failed(_logger, "catalog_content_detail", ex);
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError,
                title: "Failed to retrieve content details");
        }
    }

    /// <summary>
    /// A 200 response with a link gets a blank line and the markdown link added. The 400 and 404
    /// responses from SearchByName have no LinkUrl, so they are left unchanged.
    /// </summary>
    private static void FormatSuccessMessage(ContentDetailResponse response)
    {
        if (response.StatusCode == StatusCodes.Status200OK && !string.IsNullOrEmpty(response.LinkUrl))
        {
            response.Message = $"{response.Message}\n\n[{EditContentLinkText}]({response.LinkUrl})";
        }
    }

    /// <summary>
    /// Returns the ONE item the caller asked for. Names are not unique, so the first match is what comes back.
    /// </summary>
    private ContentDetailResponse SearchByName(ContentDetailParameters parameters, CultureInfo? language)
    {
        // Checked here rather than in ExecuteAsync, so the rule applies only to Name searches. The
        // resulting 400 is a ContentDetailResponse, not a problem result.
        if (string.IsNullOrWhiteSpace(parameters.ContentType))
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_detail", StatusCodes.Status400BadRequest,
                ContentTypeRequiredMessage);
            return new ContentDetailResponse
            {
                StatusCode = StatusCodes.Status400BadRequest,
                Message = "Invalid parameters: " + ContentTypeRequiredMessage
            };
        }

        // The service returns the first match in Content and the total number of matches in
        // MatchCount; both are passed on to the caller.
        var match = _catalogContentService.GetFirstContentByName(parameters.Name, parameters.ContentType, language);
        // The message names both the type and the name searched for, because a wrong ContentType
        // and a misspelt name give the same empty result.
        if (match.Content is null)
        {
            var nothingFound = $"No '{parameters.ContentType}' content found matching the name " +
                $"'{parameters.Name}'. Check the spelling of the name, and check the content type " +
                "with the 'catalog_content_types_list' tool.";
            CatalogToolLog.Rejected(_logger, "catalog_content_detail", StatusCodes.Status404NotFound, nothingFound);
            return new ContentDetailResponse
            {
                StatusCode = StatusCodes.Status404NotFound,
                Message = "Content not found: " + nothingFound
            };
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_detail",
            $"returned the first of {match.MatchCount} '{parameters.ContentType}' item(s) matching " +
            $"name '{parameters.Name}'");
        CatalogToolLog.ContentProperties(_logger, "catalog_content_detail", "read", match.Content);

        // MatchCount is set only on this path; Code and ContentLink lookups leave it at its
        // default.
        var response = new ContentDetailResponse
        {
            StatusCode = StatusCodes.Status200OK,
            Message = NameMatchMessage(parameters, match),
            ContentDetail = match.Content,
            MatchCount = match.MatchCount,
            LinkUrl = EditLink((match.Content as CatalogContentDetailsBase)?.ContentLink)
        };

        FormatSuccessMessage(response);

        return response;
    }

    /// <summary>
    /// Builds the success text. A single match gets a one-line message; several matches also get
    /// the name of the item returned and a pointer to the search tool.
    /// </summary>
    private static string? NameMatchMessage(ContentDetailParameters parameters, CatalogContentNameMatch match)
    {
        var message = $"Found 1 '{parameters.ContentType}' content item matching '{parameters.Name}'.";
        // A count of one or less keeps the short message.
        if (match.MatchCount <= 1)
        {
            return message;
        }

        // The item's name is added only when the content is a CatalogContentDetailsBase with a
        // non-empty Name. For example, MatchCount 3, Name 'shirt', ContentType 'product' and a
        // first match named 'Blue Shirt' give "Found 3 'product' content items matching 'shirt'.
        // Returning the first one, 'Blue Shirt'." followed by the search hint.
        var returned = (match.Content as CatalogContentDetailsBase)?.Name;
        return $"Found {match.MatchCount} '{parameters.ContentType}' content items matching " +
            $"'{parameters.Name}'. Returning the first one" +
            $"{(string.IsNullOrEmpty(returned) ? string.Empty : $", '{returned}'")}. " +
            "Use the 'catalog_content_search' tool to list them all, or pass a " +
            "Code or ContentLink to get a specific one.";
    }
    
    /// <summary>
    /// A missing link is reported as absent to the caller - the read already succeeded, so the
    /// link is a convenience rather than part of what was asked for and must never block it.
    /// </summary>
    private string? EditLink(ContentReference? contentLink)
    {
        // A null or empty reference returns null without calling the service.
        if (contentLink is null || ContentReference.IsNullOrEmpty(contentLink)) return null;
        try
        {
            // Any exception from link generation is logged and reported as no link, so the content
            // read still reaches the caller.
            return _catalogContentService.GenerateContentEditLink(contentLink);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_detail", ex);
            return null;
        }
    }
}

/// <summary>
/// Every property defaults to an empty value, so an omitted parameter looks the same as a blank one
/// to the IsNullOrWhiteSpace and IsNullOrEmpty checks in ExecuteAsync.
/// </summary>
[Description("Parameters for retrieving content details. REQUIRED: Must provide at least one of ContentLink, Code, or Name. ContentType is additionally required whenever Name is used.")]
internal class ContentDetailParameters
{
    [Description(
        "The content link of the item to retrieve. Format: ID__ProviderName.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    [Description("The code of the catalog entry or node to retrieve. Alternative to ContentLink.")]
    public string Code { get; set; } = string.Empty;

    [Description("The name (or partial name) of the content to search for. Alternative to ContentLink and Code. REQUIRES ContentType. Returns only the FIRST match; MatchCount says how many there were.")]
    public string Name { get; set; } = string.Empty;

    [Description(
        "REQUIRED WHEN Name IS USED, ignored otherwise (a Code or a ContentLink already names one item). " +
        "Which kind of content the name belongs to. Accepts the words 'catalog', 'product' and 'category' " +
        "(or 'node'), or the name of any content type this site defines, e.g. 'FashionProduct'. If the " +
        "user named content without saying what kind it is, STOP: call the 'catalog_content_types_list' tool with BaseType 'Catalog', " +
        "'Node' or 'Entry', show the returned type names to the user, ask which one they mean, and pass their " +
        "answer here. Do not guess - a name matches a category, a product and its variants alike, and picking " +
        "one silently returns an item the user did not ask about.")]
    public string ContentType { get; set; } = string.Empty;

    /// <summary>
    /// Parsed with CultureInfo.GetCultureInfo in ExecuteAsync; a blank value means no language is
    /// passed to the service.
    /// </summary>
    [Description("Optional language code (e.g., 'en', 'sv') to retrieve localized content.")]
    public string Language { get; set; } = string.Empty;
}
