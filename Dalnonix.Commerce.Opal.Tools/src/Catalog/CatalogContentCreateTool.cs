/*
 * Creates catalog content in two steps driven by an assistant. ExecuteAsync checks access and
 * returns a confirmation island that echoes the requested name, type and parent; nothing is
 * written at that point. When the user presses the island's confirm action, ConfirmCreateContent
 * gets the field values back as strings and checks access again. It then validates, asks
 * ICatalogContentService to create the item, re-reads the item for its code, and returns a
 * response whose message ends with an edit link. Inside the callback every failure is returned as
 * an object with a status code rather than thrown.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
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

/// <summary>
/// Both entry points pass this type to CommerceToolGuard.AuthorizeAsync and return its refusal
/// unchanged, so each of the two calls that make up one creation is checked on its own.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentCreateTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
{
    private static readonly EPiServer.Logging.ILogger _logger = LogManager.GetLogger(typeof(CatalogContentCreateTool));

    /// <summary>
    /// Sent as the hidden 'key' field of the island, so it comes back in
    /// CreateContentCallbackRequest.Key; the callback does not read it.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Content Creation";
    private const string SuccessMessage = "Content created successfully";
    /// <summary>
    /// Link text of the markdown link that FormatSuccessMessage appends to a successful message.
    /// </summary>
    private const string EditContentLinkText = "Click here to edit content";

    private readonly ICatalogContentService _catalogContentService = catalogContentService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// First step of creation: it only builds the confirmation island and creates nothing.
    /// ParentLink arrives here already bound as a ContentReference, while the callback receives it
    /// back as a string.
    /// </summary>
    [OpalTool(Name = "catalog_content_create")]
    [OpalAuthorization("OptiID", "default", true)]
    [Description("Creates new catalog content (Catalog, Node/Category, Product, or Variant). USE THIS TOOL WHEN user wants to create new catalog content. \nREQUIRED PARAMETERS: - Name: Display name for new content - ContentType: Fully qualified type name (e.g., 'EPiServer.Reference.Commerce.Site.Features.Product.Models.FashionProduct') - ParentLink: ContentReference of parent catalog or category node. ALWAYS REQUIRED. When creating a Catalog the value is IGNORED - a catalog always goes at the catalog root - so do NOT look one up for a catalog, pass '0' and it will be replaced with the root. \nCRITICAL WORKFLOW - FOLLOW THESE STEPS: 1. If user provides parent as NAME or CODE (not ContentReference):    - MUST call 'catalog_content_detail' tool first with Name or Code parameter    - Extract ContentLink from response    - Use that ContentLink as ParentLink parameter \n2. If you don't know which content types are available:    - MUST call 'catalog_content_types_list' tool with appropriate BaseType:      * 'Catalog' for catalogs      * 'Node' for categories/nodes      * 'Entry' for products/variants    - Show list to user to select from    - Use FullName from response as ContentType parameter \n3. Only after you have ParentLink (ContentReference format) and ContentType (full name), call this tool \n4. User will see confirmation dialog before content is created \nAFTER CREATION the response message ends with a markdown link to the new content in the Catalog UI, and the same URL is in the link field. Show that link to the user as-is. \nEXAMPLES: - User: 'Create product Blue Shirt in Summer Collection' → First find Summer Collection via catalog_content_detail, get types via content_types_list, then create - User provides ContentLink directly → Use it as-is")]
    public async Task<object> ExecuteAsync(
        CreateContentParameters parameters,
        OpalToolContext context)
    {
        // A refusal is returned before anything is logged or built, so a caller without access
        // never sees the island.
        var refusal = (await _guard.AuthorizeAsync<CatalogContentCreateTool>(context)).Refusal;
        if (refusal != null) return CommerceAccessRefusal.ForCatalog(refusal);
        CatalogToolLog.Invoked(_logger, "catalog_content_create", parameters);
        return CreateConfirmationIsland(parameters);
    }

    /// <summary>
    /// Second step, reached through the island's confirm action. It runs the guard again because it
    /// is a separate entry point and can be called without the first step having run.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmCreateContent(
        CreateContentCallbackRequest parameters,
        OpalCallbackContext context)
    {
        var refusal = (await _guard.AuthorizeAsync<CatalogContentCreateTool>(context)).Refusal;
        if (refusal != null) return CommerceAccessRefusal.ForCatalog(refusal);
        CatalogToolLog.Invoked(_logger, "catalog_content_create", parameters);
        // Any exception not handled by the inner catches ends in the outer catch as a 500
        // response, so nothing raised after the guard escapes this method.
        try
        {
            // Only Name and ContentType are checked, and only for null or empty, so a name made
            // only of spaces passes on to the service.
            if (ValidateParameters(parameters) is { } validationError)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_create", validationError.StatusCode, validationError.Message);
                return validationError;
            }

            // Declared outside the try so the values outlive it; every catch below returns, so
            // after the try they always hold what CreateContent reported.
            var contentLink = ContentReference.EmptyReference;
            var published = false;
            try
            {
                // ParentLink comes back from the hidden island field as the string that
                // ToFormattedString wrote, so it is parsed back into a ContentReference before the
                // service call.
                ContentReference.TryParse(parameters.ParentLink, out var parent);
                // The service reports both the new link and whether the item went live. Published
                // false means it was saved but not published, which changes the message below.
                var saved = _catalogContentService.CreateContent(parent, parameters.Name, parameters.ContentType);
                contentLink = saved.Link;
                published = saved.Published;
            }
            catch (CommerceAccessDeniedException denied)
            {
                // Handled before the broader exception types so that a permission failure inside
                // the service gets the same CommerceAccessRefusal.ForCatalog shape as a guard
                // refusal, not a 400 or 500.
                return CommerceAccessRefusal.ForCatalog(denied);
            }
            catch (ArgumentException argumentEx)
            {
                // ArgumentException and its subclasses, such as ArgumentNullException, become a
                // 400 carrying the service's message; InvalidOperationException becomes a 500; any
                // other type falls through to the outer catch.
                CatalogToolLog.Rejected(_logger, "catalog_content_create", 400, argumentEx.Message);
                return CreateErrorResponse("Invalid parameters: " + argumentEx.Message, 400);
            }
            catch (InvalidOperationException operationEx)
            {
                CatalogToolLog.Failed(_logger, "catalog_content_create", operationEx);
                return CreateErrorResponse("Content creation failed: " + operationEx.Message, 500);
            }

            // Covers a service call that returned without throwing but gave no link; the raw
            // ParentLink goes into the log so the failing request can be traced.
            if (contentLink == ContentReference.EmptyReference)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_create", 500,
                    $"Content creation returned no link for parent '{parameters.ParentLink}'");
                return CreateErrorResponse("Content creation failed", 500);
            }

            // Re-reads the saved item only to learn its code, which the create call does not
            // return. Catalogs, nodes and entries each carry Code on their own details type, and
            // any other shape gives an empty code.
            var details = _catalogContentService.GetContentDetails(contentLink);
            var code = details switch
            {
                CatalogDetails catalog => catalog.Code,
                NodeDetails node => node.Code,
                EntryDetails entry => entry.Code,
                _ => string.Empty
            };

            CatalogToolLog.Succeeded(_logger, "catalog_content_create",
                $"created {parameters.ContentType} '{parameters.Name}' as {contentLink.ToFormattedString()} " +
                $"(code '{code}', published: {published})");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_create", "created", details);

            // Published chooses the message: true gives the plain success text, false a longer
            // text explaining that the item is an unpublished draft because the caller lacks
            // publish access.
            var response = new CreateContentResponse
            {
                StatusCode = 200,
                Message = published
                    ? SuccessMessage
                    : "Content created successfully It was saved as an unpublished draft because you do not have publish access, so it is not visible on the site yet.",
                Link = EditContentLink(contentLink),
                Contents =
                [
                    new CreateContentInfoResponse
                    {
                        // Contents always holds exactly this one entry. Name echoes the request
                        // rather than the saved item, and a null code from the details becomes an
                        // empty string.
                        Name = parameters.Name,
                        ContentLink = contentLink,
                        Code = code ?? string.Empty,
                        Published = published
                    }
                ]
            };

            // Has to run after Link is set, because it appends only when StatusCode is 200 and
            // Link is non-empty; with a null link the message goes out without a link.
            FormatSuccessMessage(response);

            return response;
        }
        catch (Exception ex)
        {
            // Only this path passes an error text, ex.ToString(), so only here does Error carry
            // the exception type and stack trace along with the message.
            CatalogToolLog.Failed(_logger, "catalog_content_create", ex);
            return CreateErrorResponse("Error creating content: " + ex.Message, 500, ex.ToString());
        }
    }

    /// <summary>
    /// Appends the edit link to the message so the caller can find the new content.
    /// </summary>
    private static void FormatSuccessMessage(CreateContentResponse response)
    {
        // For example, a message 'Content created successfully' and a link L become that message,
        // a blank line, then '[Click here to edit content](L)'.
        if (response.StatusCode == 200 && !string.IsNullOrEmpty(response.Link))
        {
            response.Message = $"{response.Message}\n\n[{EditContentLinkText}]({response.Link})";
        }
    }

    /// <summary>
    /// Runs after the content is already saved, so a failure here is logged and becomes null rather
    /// than failing a creation that has already happened.
    /// </summary>
    private string? EditContentLink(ContentReference contentLink)
    {
        try
        {
            return _catalogContentService.GenerateContentEditLink(contentLink);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_create", ex);
            return null;
        }
    }

    /// <summary>
    /// Builds the island the user confirms. Its field names match the CreateContentCallbackRequest
    /// properties that carry the values back to ConfirmCreateContent, so keep the two in step when
    /// renaming.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(CreateContentParameters parameters)
    {
        // Island values are strings, so the reference is formatted here and parsed again in the
        // callback; a null ParentLink becomes an empty string.
        var parentLinkStr = parameters.ParentLink?.ToFormattedString() ?? string.Empty;
        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        // The key and parentLink fields are hidden, so the user sees and confirms
                        // only the name and the content type.
                        Fields =
                        [
                            new IslandField
                            {
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitle,
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "name",
                                Label = "Content Name",
                                Type = "string",
                                Value = parameters.Name
                            },
                            new IslandField
                            {
                                Name = "contentType",
                                Label = "Content Type",
                                Type = "string",
                                Value = parameters.ContentType
                            },
                            new IslandField
                            {
                                Name = "parentLink",
                                Label = "Parent Link",
                                Type = "string",
                                Value = parentLinkStr,
                                Hidden = true
                            }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // nameof keeps the endpoint pointing at ConfirmCreateContent if
                                // that method is renamed.
                                Name = "confirm",
                                Label = "Confirm Create Content",
                                Operation = "create",
                                Endpoint = nameof(ConfirmCreateContent)
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// Returns null when both values are present, which lets the caller's pattern match go on to
    /// creation. Name is tested first, so when both are missing the error is about the name.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(CreateContentCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.Name))
            return CreateErrorResponse("Content name is required", 400);

        if (string.IsNullOrEmpty(parameters.ContentType))
            return CreateErrorResponse("Content type is required", 400);

        return null;
    }

    private static ToolErrorResponse CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return new ToolErrorResponse { Message = message, StatusCode = statusCode, Error = error };
    }
}

/// <summary>
/// Bound from the assistant's first call. The Description texts are what the assistant reads about
/// each parameter, so they double as its instructions.
/// </summary>
[Description("Parameters for creating catalog content (Catalog/Node/Product/Variant).")]
internal class CreateContentParameters
{
    [Description(
        "The parent ContentReference of the catalog or category node in format ID__Provider (e.g., '5__CatalogContent'). Required. When creating a Catalog the value is IGNORED — a catalog always goes at the catalog root — so do not look one up for a catalog, pass '0'. If user provides Name or Code instead, use 'catalog_content_detail' tool first to get the ContentLink.")]
    [Required]
    public ContentReference ParentLink { get; set; }

    [Description(
        "The fully qualified type name of the content to create. Examples: 'EPiServer.Commerce.Catalog.ContentTypes.CatalogContent', 'EPiServer.Commerce.Catalog.ContentTypes.NodeContent', 'FashionProduct', 'FashionVariant'")]
    [Required]
    public required string ContentType { get; set; }

    [Description(
        "The display name for the new content. Example: 'Blue T-Shirt', 'Summer Collection', 'Men''s Shoes'")]
    [Required]
    public string Name { get; set; } = string.Empty;
}

/// <summary>
/// Built only on success, so StatusCode is always 200 in the code shown; failures come back as
/// ToolErrorResponse or a CommerceAccessRefusal, and callers need to check the returned object's
/// type.
/// </summary>
[Description("Response returned after creating catalog content.")]
internal class CreateContentResponse
{
    [Description("HTTP status code. 200 means the content was created successfully.")]
    public int StatusCode { get; set; }

    [Description("A human-readable message describing the outcome.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Serialized under the lower-case key 'link'. It is null when GenerateContentEditLink threw or
    /// itself returned null.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("link")]
    [Description("The URL to open the newly created content in the Catalog UI, also appended to Message as a markdown link. Null when the site URL could not be resolved.")]
    public string? Link { get; set; }

    [Description("List of content items that were created.")]
    public List<CreateContentInfoResponse> Contents { get; set; } = [];
}

[Description("Details of a single created catalog content item.")]
internal class CreateContentInfoResponse
{
    [Description("The display name of the created content.")]
    public string Name { get; set; } = string.Empty;

    [Description("The content reference link of the created content.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    [Description("The unique content code identifier (for catalog entries).")]
    public string Code { get; set; } = string.Empty;

    [Description("Whether the content went live. False means the caller may create but not publish, so the content was saved as an unpublished draft and is not visible on the site until someone with publish access publishes it.")]
    public bool Published { get; set; }
}

/// <summary>
/// Every property is a nullable string because the values come back from island fields rather than
/// the typed first-call parameters; this is why ParentLink has to be parsed again.
/// </summary>
[Description("Request model for confirming the content creation.")]
internal class CreateContentCallbackRequest
{
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    [Description("The display name for the new content.")]
    public string? Name { get; set; }

    [Description("The fully qualified type name of the content to create.")]
    public string? ContentType { get; set; }

    [Description("The parent ContentReference. Ignored when the content being created is a catalog, which always goes at the catalog root.")]
    public string? ParentLink { get; set; }
}
