/*
 * Cancels an order in two steps. ExecuteAsync only checks access and returns a confirmation dialog
 * holding the order number and an editable reason; nothing changes until the user presses the
 * confirm action, which calls ConfirmCancelAsync. That callback checks access again, records the
 * current user as the requester and asks the order service to cancel. It turns each outcome,
 * exceptions included, into a plain message with an optional link.
 */
using System.ComponentModel;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderCancelTool(CommerceToolGuard guard, IOrderService orderService)
{
    [OpalTool(name: "order_cancel")]
    [Description("Starts cancelling an order by its order number. USE THIS TOOL for requests like "
                 + "'cancel order PO12345' or 'cancel this order'. This tool does NOT cancel immediately: "
                 + "it returns a confirmation dialog (Island) with a 'Confirm cancel' button, and the order "
                 + "is only cancelled after the user clicks confirm. On confirmation it sets the order status to "
                 + "Cancelled and releases inventory. Validation (applied on confirm): an order that is "
                 + "already Completed or Cancelled cannot be cancelled, and an order with any already-Shipped "
                 + "shipment cannot be cancelled (suggest a return instead). An exchange order created from "
                 + "a return CAN be cancelled once it reaches InProgress; while it is still AwaitingExchange "
                 + "it cannot, and the return on the original order has to be cancelled instead. An optional cancellation reason can be entered "
                 + "in the dialog and is recorded in the order's audit trail.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(OrderCancelModel parameters, OpalToolContext context)
    {
        (_, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<OrderCancelTool>(context);
        if (refusal is not null)
        {
            // The refusal object itself is the reply to the tool call.
            return refusal;
        }

        return BuildConfirmationIsland(parameters);
    }

    /// <summary>
    /// The callback runs with its own context, so the guard is applied again before anything is
    /// changed.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmCancelAsync(OrderCancelModel parameters, OpalCallbackContext context)
    {
        (ClaimsPrincipal principal, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<OrderCancelTool>(context);
        if (refusal is not null)
        {
            return new ToolCallbackResponse
            {
                Message = refusal.Detail
            };
        }

        try
        {
            // The requester is taken from the authorized principal, overwriting any value in the
            // submitted parameters.
            parameters.RequestedBy = principal.GetUser();

            var result = await orderService.CancelOrderAsync(parameters);
            // A null result means the order number matched no order.
            if (result is null)
            {
                return new ToolCallbackResponse
                {
                    Message = $"Order {parameters.OrderNumber} was not found."
                };
            }

            // A refused cancellation shows the service's message, or a default when it gives none,
            // plus its link when one exists.
            if (!result.Success)
            {
                var failedResponse = new ToolCallbackResponse
                {
                    Message = result.Message ?? "Order cannot be cancelled."
                };
                if (!string.IsNullOrEmpty(result.AddressUrl))
                {
                    failedResponse.Link = result.AddressUrl;
                }
                return failedResponse;
            }

            // On success, the message reports the order number and the new status that the service
            // returned.
            var response = new ToolCallbackResponse
            {
                Message = $"Order {result.OrderNumber} cancelled successfully (status: {result.NewStatus})."
            };
            if (!string.IsNullOrEmpty(result.AddressUrl))
            {
                response.Link = result.AddressUrl;
            }
            return response;
        }
        catch (Exception ex)
        {
            // Any exception becomes a message for the user instead of propagating out of the
            // callback.
            return new ToolCallbackResponse
            {
                Message = $"Order cancellation failed: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Builds a single island in which the key and order number are hidden fields and only the
    /// reason is shown for editing, pre-filled from the request or left empty.
    /// </summary>
    private static IslandResponse BuildConfirmationIsland(OrderCancelModel parameters)
    {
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
                            new IslandField { Name = "key", Label = "Title", Type = "string", Value = $"Confirm cancel order {parameters.OrderNumber}", Hidden = true },
                            new IslandField { Name = "orderNumber", Label = "Order Number", Type = "string", Value = parameters.OrderNumber, Hidden = true },
                            new IslandField { Name = "reason", Label = "Cancellation reason (optional)", Type = "string", Value = parameters.Reason ?? string.Empty }
                        ],
                        Actions =
                        [
                            new IslandAction
                            {
                                // The endpoint is the callback method's name taken via nameof, so
                                // renaming ConfirmCancelAsync keeps the action pointed at it.
                                Name = "confirm",
                                Label = $"Confirm cancel order {parameters.OrderNumber}",
                                Operation = "create",
                                Endpoint = nameof(ConfirmCancelAsync)
                            }
                        ]
                    }
                ]
            }
        };
    }
}
