/*
 * Splits a catalog move into two calls. ExecuteAsync checks access, requires a code or link for
 * both the item and its new parent, and looks both up through the catalog content service. If both
 * exist, it returns a confirmation card instead of moving anything. The card's hidden fields carry
 * both content links, and its button calls ConfirmMoveContent, which checks access again, parses
 * the links and performs the move through the same service. Every failure becomes a
 * ToolErrorResponse with a status code, while a successful move returns a MoveContentResponse.
 */
using System.ComponentModel;
using EPiServer.Core;
using EPiServer.Logging;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Moves catalog content (Node/Category, Product or Variant) under a different parent.
///
/// <para>
/// This is a destructive operation, so it does not move anything in the tool call itself. It returns a confirmation
/// card and the move happens only when the user presses the button on it - see <see cref="ConfirmMoveContent"/>.
/// </para>
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentMoveTool
{
    /// <summary>
    /// Prefix of the card title; ConfirmationTitleFor appends the item's code or a generic noun to
    /// it.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Move";
    /// <summary>
    /// Text of the markdown link that Answer appends to the success message when an edit URL was
    /// generated.
    /// </summary>
    private const string EditContentLinkText = "Click here to edit content";

    // A move is not a draft: the relocation is live at once, in every language.
    private const string ImmediateEffect =
        "The content is moved immediately, in every language. There is no draft to publish.";

    private readonly ICatalogContentService _catalogContentService;
    private readonly CommerceToolGuard _guard;
    /// <summary>
    /// Static, so one logger is shared by every instance; the static helpers Reject and
    /// MoveErrorResponse can use it without an instance.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentMoveTool));

    /// <summary>
    /// Both dependencies are used by both entry points: the guard gates each call, and the service
    /// both resolves content and performs the move.
    /// </summary>
    public CatalogContentMoveTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
    }

    /// <summary>
    /// The content to move and the content to move it under, each identified by its code or by its content link.
    /// Either handle is enough, and the two may be mixed.
    /// </summary>
    [OpalTool(Name = "catalog_content_move")]
    [Description("""
            Moves existing catalog content (Node/Category, Product or Variant) under a different parent.
            The move takes effect IMMEDIATELY and in EVERY language - there is no draft to publish.

            USE WHEN the user wants to relocate content in the catalog tree, in words like:
              'move P-1 into the Shirts category' | 'put this product under Accessories'
              'move the Shoes category to the Fashion catalog' | 'reorganise X under Y'
            DO NOT USE to change any property of the content - name, description, dates, SEO and everything
            else belong to catalog_content_update, which has no ParentLink parameter.

            === 1. WHICH ITEM TO MOVE? -> Code or ContentLink (one is REQUIRED) ===
            The user gives a CODE      -> Code = that code.        e.g. 'P-36127195', 'SKU P-123'
            The user gives a LINK      -> ContentLink = that link. e.g. '123__CatalogContent'
            The user gives only a NAME -> STOP. Call catalog_content_detail with Name first, read ContentLink
                                          from its response, then call this tool with that ContentLink.

            === 2. WHERE TO? -> NewParentCode or NewParentLink (one is REQUIRED) ===
            The destination is identified exactly like the item: by its code, or by its content link.
            A destination named only by NAME needs catalog_content_detail first, the same way.

            === 3. IS THE MOVE ALLOWED? ===
              Catalogs           -> CANNOT be moved. There is nothing above a catalog to move it under.
              Nodes/Categories   -> into a Catalog or another Node
              Products/Variants  -> into a Catalog or a Node
            A destination that cannot hold the item is rejected with 400 and NOTHING is moved; the message
            names the kinds of parent that would have worked.

            === WORKED EXAMPLES (user prompt -> call) ===
            'Move product P-100 to the category with code CAT-5'
              -> {Code: 'P-100', NewParentCode: 'CAT-5'}
            'Move "Blue T-Shirt" into Shirts'
              -> catalog_content_detail(Name: 'Blue T-Shirt') and catalog_content_detail(Name: 'Shirts') first,
                 then {ContentLink: '<item>', NewParentLink: '<destination>'}

            === WHAT HAPPENS, AND WHAT TO TELL THE USER ===
            The user sees a confirmation dialog naming the item and its destination before anything is written.
            There is NO language parameter: an item lives in one place regardless of the language it is read in,
            and its drafts and translations are untouched by the move.
            Returns StatusCode 200, Message, ContentLink, Code, NewParentLink and LinkUrl to view the content.
            Unlike catalog_content_update, the change is LIVE - do NOT tell the user to publish anything.
            If no such content or destination exists, returns 404 and the Message repeats the identifiers it
            looked up - read them back to the user rather than retrying with the same values.
            """)]
    [OpalAuthorization("OptiID", "default", required: true)]
    public async Task<object> ExecuteAsync(MoveContentParameters parameters, OpalToolContext context)
    {
        // The guard's answer carries a refusal when access is denied; a non-null value ends the
        // call before anything is logged or read.
        if ((await _guard.AuthorizeAsync<CatalogContentMoveTool>(context)).Refusal is { } refusal)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        // Logged only after authorization, so refused calls never appear as invocations.
        CatalogToolLog.Invoked(_logger, "catalog_content_move", parameters);

        // Checks only that each side names something; whether the content exists is decided later
        // by Resolve.
        if (ValidateParameters(parameters) is { } validationError)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_move", validationError.StatusCode, validationError.Message);
            return validationError;
        }

        // Declared outside the try so both values stay usable after it; they are only read once
        // NotFoundMessage has confirmed neither is null.
        ResolvedContent? item, destination;
        try
        {
            // The item is resolved first, so an exception while reading it skips the destination
            // lookup entirely.
            item = Resolve(parameters.Code, parameters.ContentLink);
            destination = Resolve(parameters.NewParentCode, parameters.NewParentLink);
        }
        catch (CommerceAccessDeniedException denied)
        {
            // Caught before the general handler so a permission failure during lookup is reported
            // as a refusal, not as a 500.
            return CommerceAccessRefusal.ForCatalog(denied);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_move", ex);
            // Any other lookup failure becomes a 500, with the full exception text in the Error
            // field for diagnosis.
            return MoveErrorResponse("Error retrieving catalog content: " + ex.Message, 500, ex.ToString());
        }

        // A null from Resolve means either no match or a match without a usable content link; both
        // are reported here as 404.
        if (NotFoundMessage(parameters, item, destination) is { } notFound)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_move", 404, notFound);
            return MoveErrorResponse(notFound, 404);
        }

        // The null-forgiving operators hold because NotFoundMessage returned null only when both
        // item and destination were resolved.
        CatalogToolLog.Succeeded(_logger, "catalog_content_move",
            $"offered a move of '{item!.Code}' to '{destination!.Code}' for confirmation");
        CatalogToolLog.ContentProperties(_logger, "catalog_content_move", "read", item);
        // Nothing is written yet; the move happens only if the user presses the card's button.
        return CreateConfirmationIsland(item, destination);
    }

    /// <summary>
    /// Moves the content once the user has approved it on the confirmation card.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmMoveContent(
        MoveContentCallbackRequest parameters,
        OpalCallbackContext context)
    {
        // The callback is a separate entry point, so access is checked again at the moment of
        // writing rather than relying on the earlier check.
        if ((await _guard.AuthorizeAsync<CatalogContentMoveTool>(context)).Refusal is { } refusal)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        // The logged parameters are the raw strings posted back from the card.
        CatalogToolLog.Invoked(_logger, "catalog_content_move", parameters);

        // The try covers parsing, moving and logging, so any exception thrown by the service is
        // mapped to a status code below.
        try
        {
            // The links come back from the card as strings; an unparsable value or an empty
            // reference is rejected with 400 before the service is called.
            if (!ContentReference.TryParse(parameters.ContentLink, out var link) || ContentReference.IsNullOrEmpty(link))
            {
                return Reject($"'{parameters.ContentLink}' is not a content link.", 400);
            }

            if (!ContentReference.TryParse(parameters.NewParentLink, out var newParentLink)
                || ContentReference.IsNullOrEmpty(newParentLink))
            {
                return Reject($"'{parameters.NewParentLink}' is not a content link.", 400);
            }

            // Uses only the two links from the card and does not repeat ExecuteAsync's lookups, so
            // existence and placement rules are enforced through the exceptions caught below.
            var result = _catalogContentService.MoveContent(link, newParentLink);

            CatalogToolLog.Succeeded(_logger, "catalog_content_move",
                $"moved {result.ContentLink.ToFormattedString()} (code '{result.Code}') " +
                $"under {result.NewParentLink.ToFormattedString()}");
            CatalogToolLog.ContentProperties(_logger, "catalog_content_move", "moved", result);

            return Answer(result);
        }
        catch (CommerceAccessDeniedException denied)
        {
            // Caught ahead of the broader handlers so a permission failure is reported as a
            // refusal rather than a 400 or 500.
            return CommerceAccessRefusal.ForCatalog(denied);
        }
        catch (ContentNotFoundException notFoundEx)
        {
            // Reached when a link posted from the card does not resolve when the move is
            // attempted.
            return Reject(notFoundEx.Message, 404);
        }
        catch (InvalidOperationException invalidEx)
        {
            // An item that cannot be moved and a destination that cannot hold it are both reported here.
            return Reject(invalidEx.Message, 400);
        }
        catch (ArgumentException argEx)
        {
            // Any other argument problem the service raises is treated as bad input, not as a
            // server failure.
            return Reject(argEx.Message, 400);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_move", ex);
            // The move outcome is unknown here, so the response reports a 500 with the exception
            // text rather than success.
            return MoveErrorResponse("Error moving catalog content: " + ex.Message, 500, ex.ToString());
        }
    }

    /// <summary>
    /// Checks that the caller has identified both the content to move and the content to move it under.
    /// </summary>
    /// <param name="parameters">The parameters supplied by the caller.</param>
    /// <returns>A ready-made <c>400</c> response when either side is missing, or <c>null</c> when the shape is valid.</returns>
    private static ToolErrorResponse? ValidateParameters(MoveContentParameters parameters)
    {
        // The item is checked first, so when both sides are missing only the item error is
        // returned.
        if (!Identifies(parameters.Code, parameters.ContentLink))
        {
            return MoveErrorResponse(
                "Either ContentLink or Code is required to say which content to move.", 400);
        }

        if (!Identifies(parameters.NewParentCode, parameters.NewParentLink))
        {
            return MoveErrorResponse(
                "Either NewParentLink or NewParentCode is required to say where to move the content to.", 400);
        }

        return null;
    }

    /// <summary>
    /// A whitespace-only code counts as missing; for example, Code "  " with no ContentLink fails,
    /// while Code "  " with a non-empty link passes.
    /// </summary>
    private static bool Identifies(string? code, ContentReference? link)
        => !string.IsNullOrWhiteSpace(code) || !ContentReference.IsNullOrEmpty(link);

    /// <summary>
    /// Looks up a code when one was given, and otherwise falls back to the content link.
    /// </summary>
    /// <param name="code">The unique catalog code, possibly empty.</param>
    /// <param name="link">The content link, possibly empty.</param>
    /// <returns>The content that was found, or <c>null</c> when neither handle matched anything.</returns>
    private ResolvedContent? Resolve(string? code, ContentReference? link)
    {
        // The code wins whenever it is non-blank: given Code 'P-100' and a ContentLink, only
        // 'P-100' is looked up. Validation guarantees that a non-empty link is present when the
        // code is blank.
        object? details = string.IsNullOrWhiteSpace(code)
            ? _catalogContentService.GetContentDetails(link)
            : _catalogContentService.GetContentByCode(code);

        // The service returns an untyped object; any type other than these three gives null and is
        // reported as not found.
        return details switch
        {
            CatalogDetails catalog => Build(catalog.Name, catalog.Code, catalog.ContentLink, "CatalogDetails"),
            NodeDetails node => Build(node.Name, node.Code, node.ContentLink, "NodeDetails"),
            EntryDetails entry => Build(entry.Name, entry.Code, entry.ContentLink, "EntryDetails"),
            _ => null,
        };
    }

    /// <summary>
    /// A match whose content link is null or empty is treated as not found, because the link is
    /// what the card must carry to the callback; a missing name or code becomes an empty string.
    /// </summary>
    private static ResolvedContent? Build(string? name, string? code, ContentReference? link, string typeName)
        => link is null || ContentReference.IsNullOrEmpty(link)
            ? null
            : new ResolvedContent(name ?? string.Empty, code ?? string.Empty, link, typeName);

    /// <summary>
    /// The two resolved ends of a proposed move: the item that would be relocated and the content it would be
    /// relocated under.
    /// </summary>
    /// <param name="Name">The content name.</param>
    /// <param name="Code">The unique catalog code, empty for a Catalog.</param>
    /// <param name="Link">The content reference.</param>
    /// <param name="TypeName">The content details type, used to tell the user what kind of content was found.</param>
    private sealed record ResolvedContent(string Name, string Code, ContentReference Link, string TypeName);

    /// <summary>
    /// Builds the confirmation card the user is asked to approve before anything is moved.
    ///
    /// <para>
    /// The hidden <c>contentLink</c> and <c>newParentLink</c> fields carry the content and the destination as content
    /// links for the callback. The card names the destination as well as the subject, so that the user can see where
    /// the content is about to land before anything is written.
    /// </para>
    /// </summary>
    /// <param name="item">The content that would be moved, already resolved so that its link can be shown next to its name.</param>
    /// <param name="destination">The content that would be moved under, resolved in the same way as the item.</param>
    /// <returns>An island response containing a single action island named <c>confirm</c>.</returns>
    private static IslandResponse CreateConfirmationIsland(ResolvedContent item, ResolvedContent destination)
    {
        // Builds one island with eight fields, three of them hidden, and one action.
        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        Fields =
                        [
                            new IslandField
                            {
                                // Hidden title key, for example "Confirm Move P-100", or "Confirm
                                // Move Catalog Content" when the item has no code.
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = ConfirmationTitleFor(item.Code),
                                Hidden = true,
                            },
                            new IslandField
                            {
                                Name = "contentName",
                                Label = "Content Name",
                                Type = "string",
                                Value = item.Name,
                            },
                            new IslandField
                            {
                                Name = "contentType",
                                Label = "Content Type",
                                Type = "string",
                                Value = item.TypeName,
                            },
                            new IslandField
                            {
                                Name = "currentCode",
                                Label = "Current Code",
                                Type = "string",
                                Value = item.Code,
                            },
                            new IslandField
                            {
                                Name = "newParent",
                                Label = "New Parent",
                                Type = "string",
                                Value = DescribeDestination(destination),
                            },
                            new IslandField
                            {
                                Name = "effect",
                                Label = "Effect",
                                Type = "string",
                                Value = ImmediateEffect,
                            },
                            new IslandField
                            {
                                Name = "contentLink",
                                Label = "ContentLink",
                                Type = "string",
                                Value = item.Link.ToFormattedString(),
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "newParentLink",
                                Label = "NewParentLink",
                                Type = "string",
                                Value = destination.Link.ToFormattedString(),
                                Hidden = true
                            }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint uses nameof, so renaming ConfirmMoveContent keeps the
                                // card pointing at the callback.
                                Name = "confirm",
                                Label = "Move Content",
                                Operation = "update",
                                Endpoint = nameof(ConfirmMoveContent),
                            },
                        ],
                    },
                ],
            },
        };
    }

    /// <summary>
    /// Example: code 'P-100' gives "Confirm Move P-100"; a blank code gives "Confirm Move Catalog
    /// Content".
    /// </summary>
    private static string ConfirmationTitleFor(string? code)
        => string.IsNullOrWhiteSpace(code) ? $"{ConfirmationTitle} Catalog Content" : $"{ConfirmationTitle} {code}";

    /// <summary>
    /// How the destination is shown to the user: its name, and its code when there is one.
    /// </summary>
    /// <param name="destination">The resolved destination content.</param>
    /// <returns>The name, followed by the code in parentheses when the destination has one.</returns>
    private static string DescribeDestination(ResolvedContent destination)
        => string.IsNullOrWhiteSpace(destination.Code)
            ? destination.Name
            : destination.Name + " (" + destination.Code + ")";

    /// <summary>
    /// Builds the result of a move that actually went ahead, with the edit URL for the moved content when one
    /// can be generated.
    /// </summary>
    /// <param name="result">The completed move, identifying the content that moved and the content it moved under.</param>
    private MoveContentResponse Answer(ContentMoveResult result)
    {
        // Stays null when generation throws, so no link is added to the message and LinkUrl is
        // null.
        string? editUrl = null;
        try
        {
            // A failure here is only logged, because the move has already happened and reporting
            // an error would misstate the outcome.
            editUrl = _catalogContentService.GenerateContentEditLink(result.ContentLink);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_move", ex);
        }

        // Example: name 'Blue T-Shirt' with code 'P-100' gives "'Blue T-Shirt' (P-100)"; a blank
        // code leaves only the quoted name.
        var who = string.IsNullOrWhiteSpace(result.Code)
            ? $"'{result.Name}'"
            : $"'{result.Name}' ({result.Code})";

        var message = $"Moved {who} to '{result.NewParentName}'. " +
                      "The move is live in every language; there is no draft to publish.";

        // The success message gains a blank line and a markdown link only when editUrl is
        // non-empty.
        return new MoveContentResponse
        {
            StatusCode = 200,
            Message = string.IsNullOrEmpty(editUrl)
                ? message
                : $"{message}\n\n[{EditContentLinkText}]({editUrl})",
            ContentLink = result.ContentLink,
            Code = result.Code,
            NewParentLink = result.NewParentLink,
            LinkUrl = editUrl,
        };
    }

    /// <summary>
    /// Reports which side of the move could not be found, by echoing the identifiers the caller passed.
    ///
    /// <para>
    /// Without this the model has only a bare "not found" and does not know which code or link it has to correct.
    /// </para>
    /// </summary>
    /// <param name="parameters">The parameters the caller supplied, which may be a code, a link, or both.</param>
    /// <param name="item">The resolved item, or <c>null</c> when the item could not be found.</param>
    /// <param name="destination">The resolved destination, or <c>null</c> when the destination could not be found.</param>
    private static string? NotFoundMessage(
        MoveContentParameters parameters,
        ResolvedContent? item,
        ResolvedContent? destination)
    {
        // The item is checked first, so when both sides are missing only the item is reported.
        if (item is null)
        {
            // Example: Code unset and ContentLink 123__CatalogContent gives "Code = (not set),
            // ContentLink = '123__CatalogContent'".
            return "No catalog content exists to move for the parameters given: Code = " +
                   Describe(parameters.Code) + ", ContentLink = " + Describe(Format(parameters.ContentLink)) +
                   ". Verify the identifier and try again.";
        }

        if (destination is null)
        {
            return "No catalog content exists to move it to, for the parameters given: NewParentCode = " +
                   Describe(parameters.NewParentCode) + ", NewParentLink = " +
                   Describe(Format(parameters.NewParentLink)) + ". Verify the destination and try again.";
        }

        return null;
    }

    /// <summary>
    /// Maps a null or empty reference to null so that Describe prints it as "(not set)".
    /// </summary>
    private static string? Format(ContentReference? link)
        => link is null || ContentReference.IsNullOrEmpty(link) ? null : link.ToFormattedString();

    /// <summary>
    /// Quotes a value so that surrounding spaces stay visible in the message; a null or empty value
    /// becomes "(not set)".
    /// </summary>
    private static string Describe(string? value)
        => string.IsNullOrEmpty(value) ? "(not set)" : $"'{value}'";

    /// <summary>
    /// Logs a validation or move failure and returns the corresponding error response.
    /// </summary>
    /// <param name="message">The error message returned to the caller.</param>
    /// <param name="statusCode">The HTTP-style status code to report.</param>
    private static ToolErrorResponse Reject(string message, int statusCode)
    {
        // Logs before building the response, so every rejection from the callback leaves a log
        // entry with its status code.
        CatalogToolLog.Rejected(_logger, "catalog_content_move", statusCode, message);
        return MoveErrorResponse(message, statusCode);
    }

    /// <summary>
    /// Builds a consistent failure response for the move tool.
    /// </summary>
    /// <param name="message">The user-facing error message.</param>
    /// <param name="statusCode">The HTTP-style status code that describes the failure.</param>
    /// <param name="error">Optional diagnostic details.</param>
    /// <returns>A filled <see cref="ToolErrorResponse"/> instance.</returns>
    private static ToolErrorResponse MoveErrorResponse(string message, int statusCode, string? error = null)
    {
        // Error stays null unless diagnostic details are passed, which here happens only for the
        // 500 responses.
        return new ToolErrorResponse
        {
            Message = message,
            StatusCode = statusCode,
            Error = error,
        };
    }
}
