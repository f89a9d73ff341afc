/*
 * Gives the assistant a link to an order's detail page in Order Management, where staff make
 * changes such as a new delivery address by hand. ExecuteAsync authorizes the caller through the
 * guard and asks the order service for a link by numeric order group id. It turns the outcome into
 * either a small result object or a problem response with status 404, 400 or 500. Nothing on the
 * order is changed here.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>Generates an Order Management UI link to a single order's related-data window (Order Detail)</summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderDetailLinkTool(CommerceToolGuard guard, IOrderService orderService)
{
    private readonly CommerceToolGuard _guard = guard;
    private readonly IOrderService _orderService = orderService;

    /// <summary>
    /// The description and parameter text are what the assistant reads when choosing this tool, so
    /// they are what steers it to fetch the numeric id through order_filter first.
    /// </summary>
    [OpalTool(Name = "order_detail_link")]
    [Description(
        "USE THIS TOOL for any request to change, update, or modify a delivery address or shipping address on an order. " +
        "Trigger phrases: 'Add line item', 'update line item', 'delete line item', 'add payment', 'add promotion', 'change address', " +
        "'update address', 'modify address', 'wrong address', 'new address', 'different address'. " +
        "Generates a direct link to the order's detail page in Order Management UI, where the operator can open the address-change popup. " +
        "This tool does NOT modify the address — it returns a URL for the operator to open in Order Management and complete the address change manually, because address changes affect delivery charges. NOTE: This is NOT the same as 'order_detail' (which retrieves order data) or 'order_return_link' (which is for refunds only). " +
        "Returns an addressUrl the operator must open, plus a delivery-charge guidance message. " +
        "This tool requires the numeric orderGroupId. If the user provides an order number like 'PO0499', first call order_filter with that order number to retrieve the numeric orderGroupId, then call this tool.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(OrderDetailLinkParameters parameters, OpalToolContext context)
    {
        // A non-null refusal is returned as it is, and the order service is never called.
        var (_, refusal) = await _guard.AuthorizeAsync<OrderDetailLinkTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            var result = await _orderService.GenerateOrderDetailLinkAsync(parameters.OrderGroupId);

            if (result is null)
            {
                // A null result is reported as 404, with the id echoed back in the detail.
                return Results.Problem(
                    detail: $"No order found with ID {parameters.OrderGroupId}.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Order not found");
            }

            if (result.ReturnUrl is null)
            {
                // An order that exists but yields no ReturnUrl gets 400, reusing the service's
                // Message when there is one.
                return Results.Problem(
                    detail: result.Message ?? "Cannot generate an order-detail link for this order.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Order detail link unavailable");
            }

            // The service's ReturnUrl is exposed as addressUrl, the name the tool description
            // tells the assistant to open.
            return new
            {
                orderGroupId = result.OrderGroupId,
                orderNumber = result.OrderNumber,
                addressUrl = result.ReturnUrl,
                message = result.Message
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 problem whose detail is the exception message.
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Order detail link generation failed");
        }
    }
}

/// <summary>Parameters for generating an Order Management UI order-detail link.</summary>
[Description("Parameters for generating an Order Management UI order-detail link.")]
internal class OrderDetailLinkParameters
{
    [Description("Required. The unique numeric order group ID (e.g., 12345) — NOT the display order number (e.g., 'PO0499'). If you only have the display order number, call order_filter first with that number to get the numeric orderGroupId.")]
    [Required]
    public int OrderGroupId { get; set; }
}
