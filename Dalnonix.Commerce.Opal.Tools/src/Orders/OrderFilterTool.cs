/*
 * Searches orders for the assistant and returns whatever page of summaries the order service
 * produces. ExecuteAsync authorizes through the guard and hands the filter model straight to the
 * service. The long description teaches the assistant how to use the result: count with
 * totalCount, page by repeating the same filters with startIndex set to nextStartIndex, and pass
 * dates as yyyy-MM-dd.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model.Orders;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Orders;

/// <summary>Opal tool that searches orders using optional filters</summary>
[CommerceToolPermission(CommerceToolScope.Orders)]
internal class OrderFilterTool(CommerceToolGuard guard, IOrderService orderService)
{
    private readonly CommerceToolGuard _guard = guard;
    private readonly IOrderService _orderService = orderService;

    /// <summary>
    /// The description is the assistant's only guide to paging and counting. The page size and the
    /// response fields it names come from the service's result, so the text must stay in step with
    /// that result.
    /// </summary>
    [OpalTool(Name = "order_filter")]
    [Description(
        "Searches for and lists orders (customer purchase orders). " +
        "USE THIS TOOL to find orders or answer questions such as: 'show me recent orders', 'look up order PO-2024-001', " +
        "'find orders for customer John Doe', 'find orders for john@example.com', 'which orders are on hold?', " +
        "'orders placed in the last 30 days', or 'what is this customer's order history?'. " +
        "You can search by order number, customer name, or customer email, and narrow with status, date range, market, site, or customer ID. " +
        "Returns ONE PAGE of lightweight order summaries (order number, status, total, currency, market, customer name, created date) in 'orders', " +
        "alongside 'totalCount' (how many orders matched in TOTAL), 'returnedCount', 'startIndex', 'hasMore' and 'nextStartIndex'. " +
        "COUNTING: to answer 'how many orders ...?', use 'totalCount' — it counts every match, not just the ones on this page. " +
        "NEVER count the entries in 'orders' and report that as the total; one page holds at most 10. " +
        "PAGING: report only the orders on this page, and when 'hasMore' is true say how many remain and offer to show the next batch. " +
        "If the user then asks for more (e.g. 'next page', 'show the rest'), call this tool AGAIN with the SAME filters plus 'startIndex' set to the previous " +
        "response's 'nextStartIndex'. Stop when 'hasMore' is false. " +
        "All filters are OPTIONAL and are combined with AND; call with no filters to list recent orders. " +
        "Filtering by customer also returns that customer's order history. " +
        "DATE HANDLING: always convert any date the user mentions into the ISO format 'yyyy-MM-dd' before passing it as 'startDate' (created on/after) or 'endDate' (created on/before). " +
        "Examples: 'orders created from/after July 16, 2026' -> startDate='2026-07-16'; 'orders before 31 December 2026' -> endDate='2026-12-31'; " +
        "'orders between June 1 and June 30, 2026' -> startDate='2026-06-01', endDate='2026-06-30'; " +
        "'orders in the last 30 days' -> startDate = (today's date minus 30 days) in 'yyyy-MM-dd'. " +
        "DO NOT use this to read the full contents of one order — once you have an order's ID, call 'order_detail' for its line items, shipments, payments, tax, and discounts.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(OrderFilterModel parameters, OpalToolContext context)
    {
        // A refusal is returned before any search runs.
        var (_, refusal) = await _guard.AuthorizeAsync<OrderFilterTool>(context);
        if (refusal is not null)
        {
            return refusal;
        }

        try
        {
            // A null model is replaced by an empty OrderFilterModel, which the description
            // presents as listing recent orders with no filter applied.
            return await _orderService.FilterOrdersAsync(parameters ?? new OrderFilterModel());
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 problem whose detail is the exception message, so no
            // partial result is returned.
            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Order search failed");
        }
    }
}
