/*
 * Changes an order's status in two calls, so nothing is modified until a person confirms.
 * ExecuteAsync checks permission and answers with a dialog whose fields hold the order number, the
 * proposed status and an optional note, and whose single action names ConfirmUpdateAsync as its
 * endpoint. When the action fires, the field values come back as a new OrderStatusUpdateModel, the
 * permission check runs again, the confirming user is set on the model, and the order service
 * validates and applies the change. Failures and successes alike are reported as a
 * ToolCallbackResponse message, with a link attached when the service supplies one.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;


/// <summary>
/// Updates an order group's status via Dalnonix Commerce, gated through an Island confirmation dialog.
/// </summary>
/// <remarks>
/// <para>
/// ExecuteAsync returns an Island response containing original order scope fields, a new status field, an optional note field, and the Confirm action.
/// Nothing is changed when the Island is returned. When the user clicks the action,
/// the submitted parameters are posted to ConfirmUpdateAsync, which re-runs the permission
/// check and then applies valid status transition.
/// </para>
/// <para>
/// This tool only supports two operations: set OnHold (newStatus OnHold) and Resume (newStatus InProgress or PartiallyShipped, the pre-hold status).
/// Completed and Cancelled are terminal Commerce states and cannot be set here; cancel uses the dedicated
/// order_cancel tool. The audit note entered in the dialog is recorded on the order's Notes/History.
/// </para>
/// </remarks>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderStatusUpdateTool
{
    /// <summary>
    /// Consulted in both calls, because the confirmation reaches this class as its own call with
    /// its own context.
    /// </summary>
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;

    public OrderStatusUpdateTool(CommerceToolGuard guard, IOrderService orderService)
    {
        _guard = guard;
        _orderService = orderService;
    }

    /// <summary>
    /// Opal tool entry point. Validates permission, then returns an
    /// Island confirmation response. No order data is modified at this point.
    /// </summary>
    [OpalTool(Name = "order_status_update")]
    [Description("Updates an order's status by its order number. USE THIS TOOL for requests like 'put order PO12345 on hold' or 'resume order PO12345'. This tool supports two operations only: Hold — set newStatus to 'OnHold' to place an InProgress or PartiallyShipped order on hold; and Resume — set newStatus to the exact status the order should return to (its pre-hold status: 'InProgress' or 'PartiallyShipped') to resume a held order. This tool does NOT update immediately: it returns a confirmation dialog (Island) with a 'Confirm status change' button, and the status is only changed after the user clicks confirm. Validation (applied on confirm): an order that is already Completed or Cancelled is in a terminal state and cannot change status; an OnHold order cannot be moved to Completed (order completion happens automatically when all shipments ship); Hold is only valid from InProgress or PartiallyShipped, and Resume only from OnHold (resuming to the order's recorded pre-hold status). Cancelling an order is a separate tool (order_cancel). An optional note can be entered in the dialog and is recorded in the order's audit trail. On confirmation it returns the previous and new order status.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        OrderStatusUpdateModel parameters,
        OpalToolContext context)
    {
        // Only the refusal is needed here; the principal is used later, on confirm.
        var refusal = (await _guard.AuthorizeAsync<OrderStatusUpdateTool>(context)).Refusal;
        if (refusal is not null) return refusal;

        // The order is not read or changed here, and no transition rule is checked yet, so even a
        // request the service will later refuse still produces a dialog.
        return BuildConfirmationIsland(parameters);
    }

    /// <summary>
    /// Action endpoint invoked via Island actions when user clicks the 'Confirm status change' button
    /// in the Island dialog. Performs the actual status mutation after re-checking permission.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmUpdateAsync(
       OrderStatusUpdateModel parameters,
        OpalCallbackContext context)
    {
        // Re-checked because the action reaches this method independently of ExecuteAsync, with a
        // callback context rather than a tool context, so the earlier check does not carry over.
        var (principal, refusal) = await _guard.AuthorizeAsync<OrderStatusUpdateTool>(context);
        // A callback has to answer with a ToolCallbackResponse rather than a problem result, so
        // the refusal's Detail text becomes the message.
        if (refusal is not null) return new ToolCallbackResponse { Message = refusal.Detail! };

        try
        {
            // The null-forgiving operator relies on the guard returning a principal whenever it
            // returns no refusal; the user read from it is put on the model so the service knows
            // who confirmed the change.
            parameters.RequestedBy = principal!.GetUser();

            // newStatus and note are the dialog's non-hidden fields, so the values arriving here
            // are what the dialog held at confirm time, which need not match the original request.
            var result = await _orderService.UpdateOrderStatusAsync(parameters);

            // A refused change still reports the service's message, falling back to a fixed text
            // when the service gives none.
            if (!result.Success)
            {
                var refused = new ToolCallbackResponse
                {
                    Message = result.Message ?? "Order status could not be updated."
                };
                // The link is attached only when the service supplied a non-empty address, on
                // refusal as well as success.
                if (!string.IsNullOrEmpty(result.AddressUrl))
                    refused.Link = result.AddressUrl;
                return refused;
            }

            // Uses the service's own previous and new values rather than the requested status; for
            // example, holding order PO-1 from InProgress reads "Order PO-1 status changed
            // InProgress → OnHold."
            var response = new ToolCallbackResponse
            {
                Message = $"Order {result.OrderNumber} status changed {result.PreviousStatus} → {result.NewStatus}.",
            };
            if (!string.IsNullOrEmpty(result.AddressUrl))
                response.Link = result.AddressUrl;
            return response;
        }
        catch (Exception ex)
        {
            // Exceptions end as a message rather than propagating, so the dialog always gets a
            // callback response.
            return new ToolCallbackResponse
            {
                Message = $"Order status update failed: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Builds the Island confirmation response carrying the proposed operation in its fields and a
    /// single action whose endpoint points back at ConfirmUpdateAsync.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(OrderStatusUpdateModel parameters)
    {
        // Built fresh from the parameters on every call; hidden fields exist only so their values
        // come back with the action.
        return new IslandResponse
        {
            Configuration =
            {
                Islands = new List<Island>
                {
                    new Island
                    {
                        // The field Name values are what return in the confirm payload, so they
                        // have to line up with OrderStatusUpdateModel's properties for
                        // ConfirmUpdateAsync to receive them.
                        Fields = new List<IslandField>
                        {
                            // Hidden title field for the dialog.
                            new IslandField
                            {
                                // Its value names the order, so the dialog title says which order
                                // is being confirmed.
                                Name = "key",
                                Label = "Title",
                                Type = "string",
                                Value = $"Confirm update order {parameters.OrderNumber} status",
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
                            new IslandField
                            {
                                Name = "newStatus",
                                Label = "New status ('OnHold' to hold; 'InProgress' or 'PartiallyShipped' to resume)",
                                Type = "string",
                                Value = parameters.NewStatus
                            },
                            new IslandField
                            {
                                Name = "note",
                                Label = "Status change note (optional)",
                                Type = "string",
                                Value = parameters.Note ?? string.Empty
                            }
                        },
                        Actions = new List<IslandAction>
                        {
                            new IslandAction
                            {
                                // nameof keeps the action pointed at ConfirmUpdateAsync if that
                                // method is renamed; the label is fixed from the requested status
                                // when the dialog is built.
                                Name = "confirm",
                                Label = $"Confirm status change to {parameters.NewStatus}",
                                Operation = "create",
                                Endpoint = nameof(ConfirmUpdateAsync)
                            }
                        }
                    }
                }
            }
        };
    }
}
