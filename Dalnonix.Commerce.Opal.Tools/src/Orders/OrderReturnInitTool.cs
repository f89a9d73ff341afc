/*
 * Prepares a product return in two rounds. ExecuteAsync checks the caller, fetches the order's
 * returnable items and configured reasons, and picks the items through SelectReturnItems. It then
 * validates the reason and answers with a confirmation card instead of changing anything. The card
 * carries the order number, the reason and the chosen items as JSON in its fields. When the
 * operator presses confirm, ConfirmReturnAsync re-authorizes, rebuilds the request from those
 * fields and only then asks the order service to create the return. Refusals on the way come back
 * as plain text for the assistant to relay.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>Initializes a product return (AwaitingStockReturn) for a completed order</summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderReturnInitTool(CommerceToolGuard guard, IOrderService orderService)
{
    /// <summary>How many items are spelled out before the summary switches to a count.</summary>
    private const int MaxListedCodes = 5;

    private readonly CommerceToolGuard _guard = guard;
    private readonly IOrderService _orderService = orderService;

    [OpalTool(Name = "order_return_init")]
    [Description(
        "Starts initializing a product return for a completed order. " +
        "USE THIS TOOL for requests like 'return item SKU-001 from order PO-2024-001', 'start a return for these items', or 'return order PO-2024-001'. " +
        "Identify the source order by its orderNumber (e.g. 'PO-2024-001') and optionally list the catalog entry codes to return in " +
        "lineItemCodes (e.g. ['SKU-001', 'SKU-002']). " +
        "EVERY named item is returned at its FULL remaining returnable quantity: this tool CANNOT return part of an item's quantity. " +
        "If the user asks to return only SOME of an item (e.g. '2 of the 5 shirts'), do NOT call this tool — call 'order_return_link' " +
        "and give the user that link to enter the quantities in Order Management. " +
        "If lineItemCodes is omitted, ALL returnable items are returned; if no returnReason is supplied, the first configured return reason is used as the default. " +
        "This tool does NOT create the return immediately: it returns a confirmation dialog (Island) with a 'Confirm return' button, " +
        "and the return order is only created after the user clicks confirm. " +
        "On confirmation it creates a return order with status 'AwaitingStockReturn' and returns the new return order id. " +
        "Validation: the source order must be in Completed status, and every code in lineItemCodes must name an item of " +
        "that order that has not already been fully returned. " +
        "This tool only initializes the return (creates the return order); processing refunds or exchanges is a separate, human step.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(OrderReturnInitParameters parameters, OpalToolContext context)
    {
        // Authorization comes before the order lookup; the principal is unused here because only
        // the confirmation step records who asked.
        var (_, refusal) = await _guard.AuthorizeAsync<OrderReturnInitTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        // Resolve the order's returnable items so the dialog can show real codes and remaining quantities.
        var returnable = await _orderService.GetReturnableItemsAsync(parameters.OrderNumber);
        if (!returnable.Success)
        {
            // Nothing is returnable — reply conversationally.
            return returnable.Message ?? "This order has no line items that can be returned.";
        }

        // Exactly one of two outcomes comes back: either a non-null refusal text with an empty
        // list, or a list plus whether it covers every returnable item. returnAll later picks the
        // card title.
        var (lineItems, returnAll, couldNotMatch) = SelectReturnItems(returnable.Items, parameters.LineItemCodes, parameters.OrderNumber);

        // One or more codes could not be returned — nothing is returned at all.
        if (couldNotMatch is not null)
        {
            return couldNotMatch;
        }

        // Resolve the return reason: honour what the user gave, else fall back to the first
        // configured reason.
        var requestedReason = string.IsNullOrWhiteSpace(parameters.ReturnReason)
            ? returnable.ReturnReasons.FirstOrDefault() ?? string.Empty
            : parameters.ReturnReason!;

        // If the site has reasons configured, only those may be saved. Refuse, and show the valid ones.
        if (returnable.ReturnReasons.Count > 0
            && !returnable.ReturnReasons.Any(r => string.Equals(r, requestedReason.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // The match trims the request and ignores case, so 'damaged ' passes against a
            // configured 'Damaged'. With no reasons configured the check is skipped and any reason
            // goes through. The refusal quotes the user's text as given.
            var valid = string.Join(", ", returnable.ReturnReasons);
            return $"'{parameters.ReturnReason}' is not a valid return reason. " +
                   $"Choose one of the configured return reasons and try again: {valid}.";
        }

        // The preview carries no RequestedBy and is never saved. It only feeds the card, and the
        // callback works from the values the card sends back.
        var preview = new ReturnInitModel
        {
            OrderNumber = parameters.OrderNumber,
            ReturnReason = requestedReason,
            LineItems = lineItems
        };

        // returnAll is true only when no usable code was given, which switches the card title to
        // the whole-order wording.
        return BuildConfirmationIsland(preview, returnable.ReturnReasons, coversWholeOrder: returnAll);
    }

    /// <summary>
    /// Decides which items a request covers, and whether that is all of them.
    /// <para>
    /// <b>Fails loudly.</b> If a requested code cannot be returned — typed wrong, or naming an
    /// item already fully returned — <i>nothing</i> is returned: the whole request is refused
    /// and the items that <i>can</i> still be returned are listed. <b>Never a silent partial.</b>
    /// </para>
    /// </summary>
    internal static (List<ReturnLineItemModel> Items, bool CoversWholeOrder, string? CouldNotMatch) SelectReturnItems(
        IReadOnlyList<ReturnableItemModel> returnable, IReadOnlyList<string>? requestedCodes, string? orderNumber)
    {
        // What was requested, tidied: stray whitespace from the agent's prose is not a mismatch.
        var requested = (requestedCodes ?? Array.Empty<string>())
            .Select(code => code?.Trim() ?? string.Empty)
            .Where(code => code.Length > 0)
            .ToList();

        // Nothing singled out means the whole order — exactly as though no codes were passed.
        if (requested.Count == 0)
        {
            // Each remaining item is returned at its full ReturnableQuantity. A list that is empty
            // after trimming, such as ['  ', null], also lands here and counts as the whole order.
            return (returnable.Select(FullReturnOf).ToList(), true, null);
        }

        // Every requested item is returned whole, by its own exact code — no aliasing.
        var selected = new List<ReturnLineItemModel>();
        // taken holds one entry per matched item, so 'sku-1' and 'SKU-1' in one request add the
        // item only once. missing collects codes that match nothing.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();

        foreach (var code in requested)
        {
            // The match ignores case but is otherwise exact, and the first returnable item with
            // that code wins.
            var item = returnable.FirstOrDefault(item =>
                string.Equals(item.LineItemCode, code, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                // A code asked for twice is reported once.
                if (!missing.Contains(code, StringComparer.OrdinalIgnoreCase))
                {
                    missing.Add(code);
                }

                continue;
            }

            // HashSet.Add returns false for a repeat, which drops duplicates while keeping the
            // order of first mention.
            if (taken.Add(item.LineItemCode))
            {
                selected.Add(FullReturnOf(item));
            }
        }

        // Example: returnable A (3) and B (2), request [' a ', 'A', 'C', 'c']. Trimming gives a,
        // A, C, c. 'a' selects A at 3 and the second A is skipped. 'C' goes to missing, and 'c' is
        // dropped as a repeat. The request is refused, naming 'C' and listing A, B.
        if (missing.Count > 0)
        {
            // Nothing is returned — the whole request is refused, never a silent partial.
            var asked = string.Join(", ", missing.Select(code => $"'{code}'"));
            var available = string.Join(", ", returnable.Select(item => item.LineItemCode));
            return (new List<ReturnLineItemModel>(), false,
                $"{asked} cannot be returned from order {orderNumber} — not in the order, or already fully returned. " +
                $"Nothing was changed. The items that can still be returned are: {available}.");
        }

        // CoversWholeOrder stays false even when every returnable item was named one by one; only
        // an empty request counts as whole-order.
        return (selected, false, null);
    }

    /// <summary>Returns every remaining unit of an item — the only way an item is returned.</summary>
    private static ReturnLineItemModel FullReturnOf(ReturnableItemModel item) => new()
    {
        LineItemCode = item.LineItemCode,
        Quantity = item.ReturnableQuantity
    };

    /// <summary>
    /// Callback invoked when the user clicks the confirm button on the return confirmation island.
    /// Creates the return order (AwaitingStockReturn) from the reviewed items.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmReturnAsync(OrderReturnInitConfirmModel parameters, OpalCallbackContext context)
    {
        // The guard re-checks the same scope before anything is changed.
        var (principal, refusal) = await _guard.AuthorizeAsync<OrderReturnInitTool>(context);
        if (refusal is not null)
        {
            // Callbacks answer with a ToolCallbackResponse, so the refusal's Detail text becomes
            // the message shown to the operator.
            return new ToolCallbackResponse { Message = refusal.Detail };
        }

        try
        {
            // The request is rebuilt only from what the card sent back, with the confirming user
            // added as RequestedBy. Missing or unreadable JSON yields an empty item list rather
            // than an exception.
            var input = new ReturnInitModel
            {
                OrderNumber = parameters.OrderNumber,
                ReturnReason = parameters.ReturnReason,
                LineItems = DeserializeLineItems(parameters.LineItemsJson),
                RequestedBy = principal.GetUser()
            };

            // Creation happens only here, after the operator's click. The result's Success,
            // Message, ReturnOrderId, Status and AddressUrl decide the reply.
            var result = await _orderService.InitializeReturnAsync(input);
            if (!result.Success)
            {
                // A failure uses the service's own message when it has one, otherwise a fixed
                // sentence.
                var failure = new ToolCallbackResponse { Message = result.Message ?? "The return could not be initialized." };
                // Pass on the link when the service supplies one.
                if (!string.IsNullOrEmpty(result.AddressUrl))
                {
                    failure.Link = result.AddressUrl;
                }

                return failure;
            }

            // When the service gives no message, the default text names the new return order id
            // and its status.
            var response = new ToolCallbackResponse
            {
                Message = result.Message ?? $"Return {result.ReturnOrderId} initialized with status {result.Status}."
            };
            // Pass on the link when the service supplies one.
            if (!string.IsNullOrEmpty(result.AddressUrl))
            {
                response.Link = result.AddressUrl;
            }

            return response;
        }
        catch (Exception ex)
        {
            // Exceptions from building the request or from the service are caught and reported as
            // a message, in the same response type as every other outcome.
            return new ToolCallbackResponse { Message = $"Return initialization failed: {ex.Message}" };
        }
    }

    /// <summary>
    /// Builds the Island (UI card) response: a review of the return with a 'Confirm return' button.
    /// The button triggers a callback that creates the return order after user confirmation.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(ReturnInitModel parameters, IReadOnlyList<string> availableReasons, bool coversWholeOrder)
    {
        // A null item list is treated as empty, which gives the '(none)' summary and '[]' as the
        // hidden JSON.
        var items = parameters.LineItems ?? new List<ReturnLineItemModel>();

        // Each entry reads code x quantity, for example 'SKU-001 x 3'; a null quantity shows as
        // 'full'.
        var itemsSummary = string.Join(", ", items.Select(li =>
            $"{li.LineItemCode} x {(li.Quantity.HasValue ? li.Quantity.Value.ToString() : "full")}"));

        // Tell the operator which reasons are actually allowed, so a free type-over is less likely.
        var reasonLabel = availableReasons.Count > 0
            ? $"Return reason (one of: {string.Join(", ", availableReasons)})"
            : "Return reason";

        return new IslandResponse
        {
            Configuration =
            {
                Islands =
                [
                    new Island
                    {
                        // The field names orderNumber, returnReason and lineItemsJson line up with
                        // the properties ConfirmReturnAsync reads from its model. returnReason is
                        // not hidden, so the operator can change it before confirming.
                        Fields =
                        [
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = ConfirmationTitleFor(parameters, coversWholeOrder), Hidden = true },
                            new IslandField { Name = "orderNumber", Label = "Order Number", Type = "string", Value = parameters.OrderNumber, Hidden = true },
                            new IslandField { Name = "itemsSummary", Label = "Items to return (full remaining quantity each)", Type = "string", Value = string.IsNullOrEmpty(itemsSummary) ? "(none)" : itemsSummary },
                            new IslandField { Name = "returnReason", Label = reasonLabel, Type = "string", Value = parameters.ReturnReason ?? string.Empty },
                            // Hidden payload round-tripped to ConfirmReturnAsync.
                            new IslandField { Name = "lineItemsJson", Label = "Line items", Type = "string", Value = JsonSerializer.Serialize(items), Hidden = true }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // Endpoint matches the callback method's name, so the two must
                                // change together.
                                Name = "confirm",
                                Label = $"Confirm return for order {parameters.OrderNumber}",
                                Operation = "create",
                                Endpoint = "ConfirmReturnAsync"
                            }
                        ]
                    }
                ]
            }
        };
    }

    /// <summary>
    /// The title of the confirmation card. When the request covers every item, it says so
    /// plainly; otherwise it names up to <see cref="MaxListedCodes"/> items and counts the rest.
    /// </summary>
    internal static string ConfirmationTitleFor(ReturnInitModel parameters, bool coversWholeOrder)
    {
        // Whole-order requests get a fixed title that names no codes, however many items there
        // are.
        if (coversWholeOrder)
        {
            return $"Confirm return of all returnable items in order {parameters.OrderNumber}";
        }

        // Blank codes are dropped before counting, so they neither appear in the title nor add to
        // 'and N more'.
        var codes = (parameters.LineItems ?? new List<ReturnLineItemModel>())
            .Select(li => li.LineItemCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToList();

        // With no usable codes left, the title falls back to the order number alone.
        if (codes.Count == 0)
        {
            return $"Confirm return for order {parameters.OrderNumber}";
        }

        // Example: seven codes A to G give listed 'A, B, C, D, E' and remaining 7 - 5 = 2, so the
        // title reads 'A, B, C, D, E and 2 more'. Three codes give remaining 3 - 3 = 0, and the
        // title shows just the list.
        var listed = string.Join(", ", codes.Take(MaxListedCodes));
        var remaining = codes.Count - Math.Min(codes.Count, MaxListedCodes);
        var itemDescription = remaining > 0 ? $"{listed} and {remaining} more" : listed;
        return $"Confirm return of {itemDescription} in order {parameters.OrderNumber}";
    }

    /// <summary>
    /// Deserializes the JSON-serialized line items carried as a hidden Island field.
    /// </summary>
    private static List<ReturnLineItemModel> DeserializeLineItems(string? json)
    {
        // Missing or blank JSON yields an empty list without attempting a parse.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<ReturnLineItemModel>();
        }

        try
        {
            // Case-insensitive names let the PascalCase output of the default serializer in
            // BuildConfirmationIsland read back, as well as camelCase. A literal JSON null
            // deserializes to null and becomes an empty list.
            return JsonSerializer.Deserialize<List<ReturnLineItemModel>>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<ReturnLineItemModel>();
        }
        catch (JsonException)
        {
            // Malformed JSON is handled the same way, so ConfirmReturnAsync always hands the
            // service a list, possibly an empty one.
            return new List<ReturnLineItemModel>();
        }
    }
}
