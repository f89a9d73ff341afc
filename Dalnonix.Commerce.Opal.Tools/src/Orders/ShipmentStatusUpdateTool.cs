/*
 * Moves one, several or all shipments of an order to a new status, using the same two-step
 * confirmation as the order status tool. ExecuteAsync checks permission, reads the order only to
 * describe the affected shipments in words, and returns a dialog whose hidden fields carry the
 * order number and the raw shipment id string. ConfirmUpdateAsync re-checks permission, sets the
 * confirming user on the model and hands the whole request to the order service, which applies the
 * transitions. The id parsing and naming helpers serve only the dialog text; the service receives
 * the id string exactly as first requested.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>
/// Progresses an order's shipments through the forward fulfillment workflow
/// (InventoryAssigned → Released → Packing → Shipped), or cancels them, gated through
/// an Island confirmation dialog.
/// </summary>
/// <remarks>
/// <para>
/// Shipment ids are a comma-separated list, so a request naming no shipments can
/// update every shipment of the order — 'complete order PO-2024-001' — and one naming
/// several can update them all in a single call.
/// </para>
/// <para>
/// ExecuteAsync checks permission and returns an Island response. No order data is
/// modified at that point: the proposed operation travels back to the model in the
/// Island's fields and is replayed afterwards by ConfirmUpdateAsync, which
/// re-checks permission before applying anything.
/// </para>
/// <para>
/// The order's own status then follows its shipments: Completed when every live
/// (non-cancelled) shipment has shipped, PartiallyShipped when only some have. An order
/// that is OnHold, Cancelled or already Completed is left alone.
/// </para>
/// </remarks>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class ShipmentStatusUpdateTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;

    public ShipmentStatusUpdateTool(CommerceToolGuard guard, IOrderService orderService)
    {
        _guard = guard;
        _orderService = orderService;
    }

    /// <summary>
    /// Opal tool entry point. Validates permission, then returns an
    /// Island confirmation response. No order data is modified at this point.
    /// </summary>
    [OpalTool(Name = "order_shipment_update")]
    [Description("Progresses shipments through the fulfillment workflow, or cancels them. USE THIS TOOL for requests like 'complete order PO-2024-001', 'complete shipment 5', 'release shipment 5', 'mark shipment 5 as packing', 'mark shipment 5 as shipped', or 'cancel shipment 5'. An order can have MULTIPLE shipments, and shipmentIds names the ones to update: '12' for ONE, '12,13' for SEVERAL; OMIT it to update EVERY shipment in the order — that is what a request naming only the order (e.g. 'complete order PO-2024-001') means. CALL THIS TOOL ONCE for the whole request, never once per shipment: one call produces one confirmation dialog, so calling it per shipment would make the user confirm the same instruction over and over. If the user names several shipments, put them all in shipmentIds in a SINGLE call. Status moves FORWARD only, in the sequence InventoryAssigned → Released → Packing → Shipped; set newStatus to 'Cancelled' to cancel instead. A target further ahead than the shipment's current status is applied one step at a time through every intermediate status, so 'ship shipment 5' works on a shipment that has not been released yet. Each shipment is checked against Commerce's own rules for the requested transition, and shipments that cannot make it are reported individually while the rest still change. The ORDER status then follows its shipments: it is automatically completed when every live (non-cancelled) shipment has shipped, and set to PartiallyShipped when only some have. An order that is OnHold, Cancelled or already Completed is left alone. This tool does NOT update immediately: it returns a confirmation dialog (Island) with a 'Confirm shipment update' button, and the shipments are only updated after the user clicks confirm. Identify the order by its orderNumber (e.g. 'PO-2024-001'); the shipment identifiers are returned by the 'order_detail' tool. This tool ONLY changes shipment status: it CANNOT change a shipment's address (address changes affect delivery charges and must be done in Order Management — use 'order_detail_link' to get the link). Cancelling every shipment does not cancel the order; use 'order_cancel' for that. On confirmation it returns one outcome per shipment plus an 'orderAutoCompleted' flag and the order's new status when it moved.A shipment belongs to a parent order — you MUST specify the parent order's orderNumber (e.g. 'PO-2024-001') along with the shipment identifiers. First call 'order_detail' with the orderNumber to retrieve the order's shipments and their identifiers, then make ONE call to this tool with the orderNumber and every target shipment in shipmentIds. If user provide shipment name then use it to identify the shipment by first of containing it.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        ShipmentStatusUpdateModel parameters,
        OpalToolContext context)
    {
        // Only the refusal matters before the dialog; no shipment is touched in this call.
        var refusal = (await _guard.AuthorizeAsync<ShipmentStatusUpdateTool>(context)).Refusal;
        if (refusal is not null) return refusal;

        // Awaited because building the dialog reads the order from the service.
        return await BuildConfirmationIslandAsync(parameters);
    }


    /// <summary>
    /// Action endpoint invoked via Island actions when the user clicks the 'Confirm shipment update' button
    /// in the Island dialog. Performs the actual status update after re-checking permission.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmUpdateAsync(
        ShipmentStatusUpdateModel parameters,
        OpalCallbackContext context)
    {
        // Checked again on confirm, since the callback arrives on its own with a callback context;
        // a refusal's Detail text becomes the callback message.
        var (principal, refusal) = await _guard.AuthorizeAsync<ShipmentStatusUpdateTool>(context);
        if (refusal is not null) return new ToolCallbackResponse { Message = refusal.Detail! };

        try
        {
            // Relies on the guard returning a principal whenever there is no refusal.
            parameters.RequestedBy = principal!.GetUser();

            // The model still holds the raw shipmentIds string from the hidden field, so the
            // service, not ResolveShipmentLabel, decides which shipments are affected and what an
            // empty list means.
            var result = await _orderService.UpdateShipmentStatusAsync(parameters);

            // Only Success and Message are read from the result; a failure without a message gets
            // a fixed text.
            if (!result.Success)
            {
                return new ToolCallbackResponse
                {
                    Message = result.Message ?? "Shipment status could not be updated."
                };
            }

            // The service's message is preferred; the fallback names only the requested status,
            // for example "Shipment status changed to Shipped."
            return new ToolCallbackResponse
            {
                Message = result.Message ?? $"Shipment status changed to {parameters.NewStatus}.",
            };
        }
        catch (Exception ex)
        {
            // Exceptions are folded into the message, so the dialog always gets a callback
            // response.
            return new ToolCallbackResponse
            {
                Message = $"Shipment status update failed: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Caps how many shipment names the dialog lists before summarising the rest as "and N more".
    /// </summary>
    private const int MaxNamedShipmentsShown = 5;

    /// <summary>
    /// Commerce's own name for the terminal failure state; the one transition that does not
    /// step forward and does not go through the workflow chain.
    /// </summary>
    private const string CancelledStatusName = "Cancelled";

    /// <summary>
    /// Builds the Island confirmation response carrying the proposed operation in its
    /// fields and a single action whose endpoint points back at ConfirmUpdateAsync.
    /// </summary>
    private async Task<IslandResponse> BuildConfirmationIslandAsync(ShipmentStatusUpdateModel parameters)
    {
        // The order is fetched only for wording; a null result is accepted, and the helpers then
        // fall back to numeric ids and a zero count.
        var order = await _orderService.GetOrderDetailAsync(parameters.OrderNumber);
        // The same scope text appears in the title, a visible field and the button label, so all
        // three describe the same shipments.
        var scope = ResolveShipmentLabel(order, parameters);
        // Cancellation changes the wording because it is not a forward step; the check ignores
        // case and surrounding spaces.
        var cancelling = IsCancellation(parameters.NewStatus);
        var verb = cancelling ? "cancel" : "update";
        // For example, with shipment 12 addressed to "Home", cancelling "12" gives "Confirm
        // cancellation of shipment Home", while shipping it gives "Confirm update of shipment Home
        // to Shipped".
        var action = cancelling ? $"Confirm cancellation of {scope}"
                                : $"Confirm update of {scope} to {parameters.NewStatus}";

        return new IslandResponse
        {
            Configuration =
            {
                Islands = new List<Island>
                {
                    new Island
                    {
                        // Field Names return in the confirm payload and have to line up with
                        // ShipmentStatusUpdateModel's properties; shipmentScope is there for the
                        // user to read.
                        Fields = new List<IslandField>
                        {
                            // Hidden title field for the dialog.
                            new IslandField
                            {
                                // For example, two named shipments on order PO-2024-001 give
                                // "Confirm update 2 shipments (Home, 13) (order PO-2024-001)".
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = $"Confirm {verb} {scope} (order {parameters.OrderNumber})",
                                Hidden = true
                            },
                            new IslandField
                            {
                                Name = "orderNumber",
                                Label = "Order Number",
                                Type = "string",
                                Value = parameters.OrderNumber,
                                Hidden = true
                            },
                            // Kept hidden and unchanged so the confirmation replay still carries the request as given.
                            new IslandField
                            {

                                Name = "shipmentIds",
                                Label = "Shipment IDs",
                                Type = "string",
                                Value = parameters.ShipmentIds ?? string.Empty,
                                Hidden = true
                            },
                            // The user sees how many shipments this confirms; the request itself is unchanged.
                            new IslandField
                            {
                                Name = "shipmentScope",
                                Label = "Shipments affected",
                                Type = "string",
                                Value = scope
                            },
                            new IslandField
                            {
                                Name = "newStatus",
                                Label = "New status (InventoryAssigned → Released → Packing → Shipped, or Cancelled)",
                                Type = "string",
                                Value = parameters.NewStatus
                            }
                        },
                        Actions = new List<IslandAction>
                        {
                            new IslandAction
                            {
                                // nameof keeps the action pointed at ConfirmUpdateAsync if that
                                // method is renamed.
                                Name = "confirm",
                                Label = action,
                                Operation = "create",
                                Endpoint = nameof(ConfirmUpdateAsync)
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Describes which shipments a confirmation will act on, resolved only to make the
    /// dialog concrete: nothing about the update changes with how many shipments
    /// there are.
    /// </summary>
    internal static string ResolveShipmentLabel(
        OrderDetailModel? order,
        ShipmentStatusUpdateModel parameters)
    {
        // Unparseable entries are dropped, so a string such as "abc" yields an empty list and the
        // label says all shipments, even though the request named something.
        var requestedIds = ParseShipmentIds(parameters);
        if (requestedIds.Count == 0)
        {
            // A null order or null shipment list counts as 0, giving "all 0 shipments in the
            // order".
            var total = order?.Shipments?.Count ?? 0;
            // Singular wording is used only for exactly one shipment; 0 and two or more take the
            // plural form.
            return total == 1
                ? "the order's 1 shipment"
                : $"all {total} shipments in the order";
        }

        // Keeps the requested order after de-duplication and turns each id into an address name
        // where one is known.
        var named = requestedIds.Select(id => DescribeShipment(order, id)).ToList();
        if (named.Count == 1)
            return $"shipment {named[0]}";

        // For example, seven ids list the first five names and extra = 7 − 5 = 2, giving "7
        // shipments (a, b, c, d, e and 2 more)".
        var listed = named.Take(MaxNamedShipmentsShown).ToList();
        var extra = named.Count - listed.Count;
        var names = string.Join(", ", listed);
        var more = extra > 0 ? $" and {extra} more" : string.Empty;
        return $"{named.Count} shipments ({names}{more})";
    }

    /// <summary>
    /// Names a shipment the way the operator recognises it, falling back to its
    /// identifier when the shipment is not on the resolved order.
    /// </summary>
    private static string DescribeShipment(OrderDetailModel? order, int shipmentId)
    {
        // Matches on ShipmentId and takes the first match; an id not on the order, or a null
        // order, leaves shipment null.
        var shipment = order?.Shipments?.FirstOrDefault(s => s.ShipmentId == shipmentId);
        // A null, empty or whitespace name falls back to the numeric id, so "Home" is shown when
        // set and "12" otherwise.
        return string.IsNullOrWhiteSpace(shipment?.ShippingAddressName)
            ? shipmentId.ToString()
            : shipment!.ShippingAddressName!;
    }

    /// <summary>
    /// Turns the comma-separated id string into distinct integers in first-seen order.
    /// </summary>
    private static IList<int> ParseShipmentIds(ShipmentStatusUpdateModel parameters)
    {
        // Null, empty or whitespace means no shipments were named, which the label reads as every
        // shipment.
        if (string.IsNullOrWhiteSpace(parameters.ShipmentIds))
            return new List<int>();

        // For example, "12, 12 ,x,,13" splits to 12, 12, x, 13 (the empty entry removed, spaces
        // trimmed), x fails to parse and is dropped, and Distinct leaves 12, 13.
        return parameters.ShipmentIds
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => int.TryParse(entry, out var id) ? id : (int?)null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// For example, " cancelled " matches while "Cancel" does not; null gives false.
    /// </summary>
    private static bool IsCancellation(string? newStatus)
        => string.Equals(newStatus?.Trim(), CancelledStatusName, StringComparison.OrdinalIgnoreCase);
}
