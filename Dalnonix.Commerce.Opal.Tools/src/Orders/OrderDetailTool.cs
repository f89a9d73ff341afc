/*
 * Returns the full record of one order, looked up by its display order number. ExecuteAsync
 * authorizes through the guard, passes the number to the order service and returns the service's
 * model unchanged. A missing order becomes a 404 problem and any exception a 500.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>Opal tool that returns the complete details of one specific order</summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderDetailTool(CommerceToolGuard guard, IOrderService orderService)
{
    private readonly CommerceToolGuard _guard = guard;
    private readonly IOrderService _orderService = orderService;

    [OpalTool(Name = "order_detail")]
    [Description(
        "Gets the COMPLETE details of ONE specific order, identified by its order number (e.g. 'PO-2024-001'). " +
        "USE THIS TOOL when you already know which order you want and need its contents — for questions like: " +
        "'what products are in order PO-2024-001?', 'show the shipment tracking for this order', 'what did the customer pay and how?', " +
        "or 'how much tax and discount was on this order?'. " +
        "Returns the full order: order forms, all line items (product, quantity, price, item total), all shipments (status, tracking, address), payments, total excluding shipping and tax, tax, shipping, handling total, order total, and applied promotions/discounts, except the custom properties. " +
        "You need the order number first — if you only have a customer or email, use 'order_filter' to find the order (and its order number), then call this tool.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(OrderDetailParameters parameters, OpalToolContext context)
    {
        // The refusal goes back untouched and the service is not called; the principal is
        // discarded because a read records no requester.
        var (_, refusal) = await _guard.AuthorizeAsync<OrderDetailTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            // The number is passed exactly as given, with no trimming, so how it matches is up to
            // the service.
            var result = await _orderService.GetOrderDetailAsync(parameters.OrderNumber);

            if (result is null)
            {
                // Null is the only case treated as not found; the number is quoted back so the
                // assistant can spot a mistyped value.
                return Results.Problem(
                    detail: $"No order found with order number '{parameters.OrderNumber}'.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Order not found");
            }

            // The service's model is returned as is, so its shape is the tool's output.
            return result;
        }
        catch (Exception ex)
        {
            // Exceptions become a 500 problem with the exception message as detail.
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Order detail retrieval failed");
        }
    }
}

/// <summary>Parameters for retrieving a single order's full details.</summary>
[Description("Parameters for retrieving a single order's full details.")]
internal class OrderDetailParameters
{
    [Description("Required. The order number of the order to retrieve (e.g., 'PO-2024-001'). This is the 'orderNumber' value returned by the order_filter tool.")]
    [Required]
    public string OrderNumber { get; set; } = string.Empty;
}
