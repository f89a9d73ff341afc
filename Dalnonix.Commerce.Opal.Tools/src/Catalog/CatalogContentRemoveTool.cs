/*
 * Removes catalog content in two steps. ExecuteAsync checks access, looks the item up by content
 * link or by code, and returns a confirmation island that shows its name, type and planned action.
 * The island's confirm action carries the hidden content link back to ConfirmRemoveContent. That
 * callback checks access again, parses the link and calls RemoveContent on the catalog service,
 * which decides between deleting and archiving. Every exception in the callback becomes a
 * status-coded response, so callers always get a result object.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using EPiServer.Logging;
using EPiServer.Core;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Tool for removing catalog content from the Dalnonix Commerce catalog.
/// Every removal is confirmed in two steps; Catalogs are deleted permanently, other content is archived.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentRemoveTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
{
    /// <summary>
    /// A single static logger serves every instance, and every log call passes the same tool name
    /// so the entries can be grouped.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentRemoveTool));

    /// <summary>
    /// This is the base text of the hidden "key" field; ConfirmationTitleFor appends the item code
    /// when there is one.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Content Removal";
    /// <summary>
    /// Shown only when the island classifies the content as a catalog; for other content the
    /// warning field is empty and hidden.
    /// </summary>
    private const string WarningMessage = "⚠\uFE0F WARNING: This action cannot be undone for Catalogs!";

    private readonly ICatalogContentService _catalogContentService = catalogContentService;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Executes the tool to remove content. Returns a confirmation island.
    /// </summary>
    [OpalTool(Name = "catalog_content_remove")]
    [Description("Removes catalog content from the Commerce catalog. USE THIS TOOL WHEN user wants to delete or remove catalog content. \n" +
        "BEHAVIOR (IMPORTANT): - Catalogs (CatalogContent): PERMANENTLY DELETED (force delete, cannot undo) - Products/Variants (Entries): ARCHIVED (soft delete, moved to the catalog archive, restorable) - Categories/Nodes: ARCHIVED (soft delete, moved to the catalog archive, restorable) \n" +
        "REQUIRED PARAMETERS: Either 'ContentLink' (ContentReference format '123__CatalogContent') OR 'Code' (unique identifier). \n" +
        "CRITICAL WORKFLOW - FOLLOW THESE STEPS: 1. If user provides content as NAME or CODE (not ContentReference):    - MUST call 'catalog_content_detail' tool first with Name or Code parameter    - Verify content exists and check content type    - Extract ContentLink from response \n" +
        "2. Before removing, verify content details:    - Confirm it's the correct content    - Check if it's a Catalog (permanent delete) or Entry/Node (archive)    - Warn user if it's a Catalog \n" +
        "3. Call this tool with ContentLink or Code \n" +
        "4. User sees confirmation dialog:    - Catalogs: Shows '⚠\uFE0F WARNING: This action cannot be undone!'    - Entries/Nodes: Shows 'ARCHIVE' action \n" +
        "EXAMPLES: - Remove product by name: First catalog_content_detail → {Name: 'Blue Shirt'}, then this tool → {ContentLink: '...'} - Remove by code: {Code: 'PROD-001'} - Remove catalog: catalog_content_detail → confirm type, then {ContentLink: '...'} (user sees warning)")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(RemoveContentParameters parameters, OpalToolContext context)
    {
        // Access is checked before anything is logged or looked up; the first tuple element is
        // discarded because only the refusal matters here.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentRemoveTool>(context);

        if (refusal != null)
        {
            // A refusal ends the call at once, so no lookup is made and no island is built.
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        // Logged only after authorization passes, so refused calls never appear as invocations.
        CatalogToolLog.Invoked(_logger, "catalog_content_remove", parameters);

        // Stays null when neither identifier is given or the lookup throws; the island is then
        // built with empty fields.
        object? contentDetails = null;

        try
        {
            // ContentLink wins when both identifiers are set, and an EmptyReference counts as
            // missing, so Code is used only as a fallback.
            if (parameters.ContentLink != null && parameters.ContentLink != ContentReference.EmptyReference)
            {
                contentDetails = _catalogContentService.GetContentDetails(parameters.ContentLink);
            }
            else if (!string.IsNullOrEmpty(parameters.Code))
            {
                contentDetails = _catalogContentService.GetContentByCode(parameters.Code);
            }
        }
        catch (Exception ex)
        {
            // Lookup errors are logged and swallowed on purpose, so the user still gets a
            // confirmation island, just without details. Its hidden link is then empty, and
            // ConfirmRemoveContent rejects an empty link with 400.
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
        }

        // Logs whatever was found, including null, so the log shows exactly what was offered for
        // removal.
        CatalogToolLog.ContentProperties(_logger, "catalog_content_remove", "offered to remove", contentDetails);

        // Nothing has been removed at this point; the removal happens only when the island's
        // confirm action calls ConfirmRemoveContent.
        return CreateConfirmationIsland(parameters, contentDetails);
    }

    /// <summary>
    /// Callback endpoint to confirm content removal.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmRemoveContent(RemoveContentCallbackRequest parameters, OpalCallbackContext context)
    {
        // The callback is a separate entry point, so it repeats the same access check instead of
        // relying on the one done in ExecuteAsync.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentRemoveTool>(context);

        if (refusal != null)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        CatalogToolLog.Invoked(_logger, "catalog_content_remove", parameters);

        try
        {
            // Only rejects a null or empty string; whether the text is a valid link is checked
            // after parsing below.
            var errorResponse = ValidateParameters(parameters);
            if (errorResponse != null)
            {
                CatalogToolLog.Rejected(_logger, "catalog_content_remove", errorResponse.StatusCode, errorResponse.Message);
                return errorResponse;
            }

            // The boolean result of TryParse is ignored; the null and EmptyReference check that
            // follows decides whether the parsed link can be used.
            ContentReference.TryParse(parameters.ContentLink, out var contentLink);

            if (contentLink == null || contentLink == ContentReference.EmptyReference)
            {
                // The log records the bad input string, while the caller gets the same
                // "ContentLink is required" text as for a missing value.
                CatalogToolLog.Rejected(_logger, "catalog_content_remove", 400, $"'{parameters.ContentLink}' is not a content link");
                return CreateErrorResponse("ContentLink is required", 400);
            }

            // The service, not the island's type guess, decides whether the content is deleted or
            // archived; the result reports which one happened through IsPermanentDelete.
            var result = _catalogContentService.RemoveContent(contentLink);

            // Produces messages such as "archived 5__CatalogContent (code 'PROD-001')", or
            // "permanently deleted …" when the service reports a permanent delete.
            CatalogToolLog.Succeeded(_logger, "catalog_content_remove",
                $"{(result.IsPermanentDelete ? "permanently deleted" : "archived")} {result.ContentLink.ToFormattedString()} (code '{result.Code}')");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_remove", "removed", result);

            // Copies the service result into the response unchanged, including its Message and
            // IsPermanentDelete flag.
            return new RemoveContentResponse
            {
                StatusCode = 200,
                Message = result.Message,
                ContentLink = result.ContentLink,
                Code = result.Code,
                IsPermanentDelete = result.IsPermanentDelete
            };
        }
        catch (CommerceAccessDeniedException accessDenied)
        {
            // An access failure raised inside the service returns the same refusal shape as a
            // guard refusal, and is not logged as a failure.
            return CommerceAccessRefusal.ForCatalog(accessDenied);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException subtypes such as ArgumentNullException also land here, so bad
            // input from the service becomes a 400.
            CatalogToolLog.Rejected(_logger, "catalog_content_remove", 400, ex.Message);
            return CreateErrorResponse($"Invalid parameters: {ex.Message}", 400);
        }
        catch (InvalidOperationException ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            // Returns 500 with only the exception message, without the stack detail that the
            // general handler below adds.
            return CreateErrorResponse($"Content removal failed: {ex.Message}", 500);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_remove", ex);
            // The last fallback puts the full exception text in Error; the specific catches above
            // must stay before it or they would never run.
            return CreateErrorResponse($"Error removing content: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Pattern-matches the details against the three known detail types to get the name, code and
    /// link. Any other type leaves these three empty, but contentType still holds its runtime type
    /// name.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(RemoveContentParameters parameters, object? contentDetails)
    {
        string contentName = string.Empty;
        string contentType = string.Empty;
        string code = string.Empty;
        ContentReference? contentLink = null;

        if (contentDetails != null)
        {
            // The CLR type name is used as the shown content type, for example "CatalogDetails",
            // "NodeDetails" or "EntryDetails".
            contentType = contentDetails.GetType().Name;

            if (contentDetails is Dalnonix.Commerce.Opal.Core.Model.CatalogDetails catalog)
            {
                contentName = catalog.Name ?? "";
                code = catalog.Code ?? "";
                contentLink = catalog.ContentLink;
            }
            else if (contentDetails is Dalnonix.Commerce.Opal.Core.Model.NodeDetails node)
            {
                contentName = node.Name ?? "";
                code = node.Code ?? "";
                contentLink = node.ContentLink;
            }
            else if (contentDetails is Dalnonix.Commerce.Opal.Core.Model.EntryDetails entry)
            {
                contentName = entry.Name ?? "";
                code = entry.Code ?? "";
                contentLink = entry.ContentLink;
            }
        }

        // A substring test on the type name: "CatalogDetails" gives "PERMANENTLY DELETE", while
        // "NodeDetails", "EntryDetails" or missing details give "ARCHIVE". This only changes what
        // the user sees; the real action is decided in RemoveContent.
        bool isCatalog = contentType.Contains("Catalog");
        string action = isCatalog ? "PERMANENTLY DELETE" : "ARCHIVE";

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
            [
                new Island
                {
                    // The hidden fields (key, contentLink) carry data for the callback, and the
                    // visible ones describe the item to the user.
                    Fields =
                    [
                        new IslandField
                        {
                            // The key field holds the title built from the code, which
                            // RemoveContentCallbackRequest.Key receives back.
                            Name = "key",
                            Label = "Title",
                            Type = "string",
                            Value = ConfirmationTitleFor(code),
                            Hidden = true
                        },
                        new IslandField
                        {
                            Name = "warning",
                            Label = "Warning",
                            Type = "string",
                            Value = isCatalog ? WarningMessage : "",
                            Hidden = !isCatalog
                        },
                        new IslandField
                        {
                            Name = "contentName",
                            Label = "Content Name",
                            Type = "string",
                            Value = contentName
                        },
                        new IslandField
                        {
                            Name = "contentType",
                            Label = "Content Type",
                            Type = "string",
                            Value = contentType
                        },
                        new IslandField
                        {
                            Name = "actionType",
                            Label = "Action",
                            Type = "string",
                            Value = action
                        },
                        new IslandField
                        {
                            Name = "contentLink",
                            Label = "Content Link",
                            Type = "string",
                            Value = contentLink?.ToFormattedString() ?? "",
                            Hidden = true
                        }
                    ],
                    Actions =
                    [
                        new IslandAction
                        {
                            // The endpoint is the callback method's name, so renaming
                            // ConfirmRemoveContent changes it here too through nameof.
                            Name = "confirm",
                            Label = $"Confirm {action}",
                            Operation = "delete",
                            Endpoint = nameof(ConfirmRemoveContent)
                        }
                    ]
                }
            ]
            }
        };
    }

    /// <summary>
    /// For code "PROD-001" this gives "Confirm Content Removal: PROD-001"; an empty or
    /// whitespace-only code gives just the base title.
    /// </summary>
    private static string ConfirmationTitleFor(string code)
        => string.IsNullOrWhiteSpace(code) ? ConfirmationTitle : $"{ConfirmationTitle}: {code}";

    /// <summary>
    /// Returns null when the request may continue. Whitespace-only links pass this check and are
    /// caught by the parse check in ConfirmRemoveContent.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(RemoveContentCallbackRequest parameters)
    {
        if (string.IsNullOrEmpty(parameters.ContentLink))
        {
            return CreateErrorResponse("ContentLink is required", 400);
        }
        return null;
    }

    /// <summary>
    /// Error is optional detail and is filled only for unexpected exceptions; the other error paths
    /// leave it null.
    /// </summary>
    private static ToolErrorResponse CreateErrorResponse(string message, int statusCode, string? error = null)
    {
        return new ToolErrorResponse
        {
            Message = message,
            StatusCode = statusCode,
            Error = error
        };
    }
}

/// <summary>
/// Parameters for removing catalog content.
/// </summary>
[Description("Parameters for removing catalog content. Provide either ContentLink OR Code (not both).")]
internal class RemoveContentParameters
{
    /// <summary>
    /// The ContentReference of the content to remove (e.g., "5__CatalogContent" or as ContentReference).
    /// </summary>
    [Description("The ContentReference of the content to remove in format ID__Provider (e.g., '5__CatalogContent'). Either this OR Code must be provided.")]
    public ContentReference? ContentLink { get; set; }

    /// <summary>
    /// The unique code identifier of the content to remove (alternative to ContentLink).
    /// </summary>
    [Description("The unique code identifier of the content to remove (e.g., 'BLUE-TSHIRT-001'). Either this OR ContentLink must be provided.")]
    public string? Code { get; set; }
}

/// <summary>
/// Response model for successful content removals.
/// </summary>
[Description("Response returned after removing catalog content.")]
internal class RemoveContentResponse
{
    /// <summary>
    /// HTTP status code (200 for success).
    /// </summary>
    [Description("HTTP status code. 200 means the content was removed successfully.")]
    public int StatusCode { get; set; }

    /// <summary>
    /// Success/status message describing the outcome.
    /// </summary>
    [Description("A human-readable message describing the outcome.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// The ContentReference in standard format (ID__Provider).
    /// </summary>
    [Description("The content reference link of the removed content.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    /// <summary>
    /// The unique code identifier of the content.
    /// </summary>
    [Description("The unique content code identifier (if applicable).")]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// True if the content was permanently deleted (Catalogs). False if archived (Nodes/Entries).
    /// </summary>
    [Description("True if the content was permanently deleted (Catalog), False if it was archived (Node/Entry).")]
    public bool IsPermanentDelete { get; set; }
}

/// <summary>
/// Request model for confirming the content removal.
/// </summary>
[Description("Request model for confirming the content removal.")]
internal class RemoveContentCallbackRequest
{
    /// <summary>
    /// The hidden key field of the island title.
    /// </summary>
    [Description("The island title key (hidden field).")]
    public string? Key { get; set; }

    /// <summary>
    /// The ContentReference of the content to remove.
    /// </summary>
    [Description("The content reference of the content to remove.")]
    public required string ContentLink { get; set; }
}
