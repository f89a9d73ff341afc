/*
 * Turns a numeric order group ID into an Order Management link for recording a refund; the tool
 * itself performs no refund and only asks the order service for a link. It runs the shared
 * permission guard first and returns its refusal unchanged. The service result is then mapped onto
 * an HTTP-style outcome: no result becomes 404, a result without a URL becomes 400 carrying the
 * service's message, a full result becomes a small anonymous object, and any exception becomes 500
 * with the exception text.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>
/// Parameters for generating an Order Management refund link.
/// </summary>
[Description("Parameters for generating an Order Management UI refund link.")]
internal class OrderReturnLinkParameters
{
    /// <summary>
    /// A non-nullable int, so a value left out by the caller reaches the service as 0.
    /// </summary>
    [Description("Required. The unique numeric order group ID of the order that needs a refund (e.g., 12345). This is the 'orderGroupId' value returned by the order_filter tool, not the display order number.")]
    [Required]
    public int OrderGroupId { get; set; }
}

/// <summary>
/// Returns an Order Management (Commerce Manager) deep link the operator uses to record a return.
/// </summary>
/// <remarks>
/// <para>
/// The tool never performs the refund: it hands back an Order Management link and stops. The
/// operator opens that screen and completes the refund manually, which keeps card handling out of
/// the tool for PCI compliance.
/// </para>
/// </remarks>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderReturnLinkTool
{
    private readonly CommerceToolGuard _guard;
    private readonly IOrderService _orderService;

    public OrderReturnLinkTool(CommerceToolGuard guard, IOrderService orderService)
    {
        _guard = guard;
        _orderService = orderService;
    }

    [OpalTool(Name = "order_return_link")]
    [Description("USE THIS TOOL ONLY when a customer requests a refund or money back. Generates a direct link to the order's refund page in Order Management UI. This tool does NOT process the refund — it returns a URL for the operator to open in Order Management and complete the refund manually, satisfying PCI compliance requirements. Returns a returnUrl the operator must open, plus a guidance message. You need the numeric order group ID — use order_filter first if you only have an order number.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        OrderReturnLinkParameters parameters,
        OpalToolContext context)
    {
        // The guard is keyed on this tool's type; a non-null Refusal is returned as-is, so the
        // model sees the refusal instead of a link and the service is never called.
        var refusal = (await _guard.AuthorizeAsync<OrderReturnLinkTool>(context)).Refusal;
        if (refusal is not null) return refusal;

        try
        {
            var result = await _orderService.GenerateReturnLinkAsync(parameters.OrderGroupId);
            // Null is read as the order not existing, which is kept apart from the case below
            // where a result arrives but carries no URL.
            if (result == null)
                return Results.Problem(
                    detail: $"No order found with ID {parameters.OrderGroupId}.",
                    statusCode: StatusCodes.Status404NotFound,
                    title: "Order not found");

            // Here the order was found but no link could be built; the service's message, when it
            // gives one, is passed through as the problem detail so the operator learns why.
            if (result.ReturnUrl is null)
                return Results.Problem(
                    detail: result.Message ?? "Cannot generate a return link for this order.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Return link unavailable");

            // The anonymous object's property names (orderGroupId, orderNumber, returnUrl,
            // message) are what the model reads, so renaming them changes the tool's output.
            return new { orderGroupId = result.OrderGroupId, orderNumber = result.OrderNumber, returnUrl = result.ReturnUrl, message = result.Message };
        }
        catch (Exception ex)
        {
            // Any exception raised inside the try is reported as a 500 with its raw message
            // instead of propagating to the host.
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Return link generation failed");
        }
    }
}
