/*
 * Exercises cancel, status update, shipment update and return init by confirming their cards and
 * reading the order back through order_detail. Refusals are checked to leave the order or its
 * shipments unchanged, and results are compared by their message text, exactly or by prefix. A
 * confirmation can override card fields with a dictionary, which lets one card be corrected and
 * confirmed again. Some return refusals come straight from the tool call as plain text, before any
 * card exists.
 */
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

/// <summary>
/// The order changes: each tool answers with a card, and posting the card to its callback makes the change. Each test
/// that changes an order has an order of its own, so the tests do not depend on their order.
/// </summary>
public class OrderChangeTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Confirmed_cancel_makes_an_in_progress_order_cancelled()
    {
        var card = await site.CallAsync("order_cancel", new { orderNumber = "PO-2026-0010", reason = "Customer changed their mind" }, "orders-token");
        // Getting the card changes nothing: the order is still InProgress until the card is
        // confirmed.
        Assert.Equal("InProgress", await StatusOf("PO-2026-0010"));

        var done = await site.ConfirmAsync(card, "orders-token");

        Assert.Equal("Order PO-2026-0010 cancelled successfully (status: Cancelled).", Message(done));
        // The link reaches the order's details tab by a numeric id, not by the order number.
        Assert.EndsWith("#/orders/1010?tab=details", done.Json.GetProperty("link").GetString());
        var order = await Detail("PO-2026-0010");
        Assert.Equal("Cancelled", order.GetProperty("status").GetString());
        // Cancelling the order also cancels its shipment.
        Assert.Equal("Cancelled", order.GetProperty("shipments")[0].GetProperty("status").GetString());
    }

    /// <summary>
    /// Rows: an order with a shipped shipment, an already cancelled order, an exchange order whose
    /// message points to the return on the original, and an unknown number, which is refused as a
    /// missing order group id.
    /// </summary>
    [Theory]
    [InlineData("PO-2026-0001", "Cannot cancel: shipment 3001 is already Shipped.")]
    [InlineData("PO-2026-0006", "Order is already Cancelled and cannot be cancelled.")]
    [InlineData("PO-2026-0008", "Order is already AwaitingExchange and cannot be cancelled. This is an exchange order created from a return on another order, so cancel that return on the original order instead.")]
    [InlineData("PO-2026-9999", "Order group ID is missing; cannot cancel.")]
    public async Task Cancel_is_refused_with_its_reason(string orderNumber, string reason)
    {
        // The refusal arrives as the message of the confirmation reply.
        var done = await site.ConfirmAsync(await site.CallAsync("order_cancel", new { orderNumber }, "orders-token"), "orders-token");

        Assert.Equal(reason, Message(done));
        if (orderNumber == "PO-2026-0008")
        {
            // An exchange order links to the order it was made from.
            Assert.EndsWith("#/orders/1001?tab=details", done.Json.GetProperty("link").GetString());
        }
    }

    [Fact]
    public async Task Hold_then_resume_returns_the_order_to_its_pre_hold_status()
    {
        var hold = await site.CallAsync("order_status_update", new { orderNumber = "PO-2026-0005", newStatus = "OnHold" }, "orders-token");
        // The card's first action posts to the status update callback.
        Assert.Equal("/tools/order_status_update/callbacks/ConfirmUpdateAsync", Endpoint(hold));
        Assert.Equal("Order PO-2026-0005 status changed PartiallyShipped → OnHold.", Message(await site.ConfirmAsync(hold, "orders-token")));

        var resume = await site.CallAsync("order_status_update", new { orderNumber = "PO-2026-0005", newStatus = "InProgress" }, "orders-token");
        Assert.Equal(
            "Cannot resume to InProgress: this order was placed OnHold from PartiallyShipped, so it must be resumed to PartiallyShipped.",
            Message(await site.ConfirmAsync(resume, "orders-token")));
        // The same card is confirmed again with its newStatus overridden, resuming to the status
        // the order held before the hold.
        Assert.Equal(
            "Order PO-2026-0005 status changed OnHold → PartiallyShipped.",
            Message(await site.ConfirmAsync(resume, "orders-token", new Dictionary<string, string> { ["newStatus"] = "PartiallyShipped" })));
        Assert.Equal("PartiallyShipped", await StatusOf("PO-2026-0005"));
    }

    /// <summary>
    /// Rows: Completed is never offered by hand, Cancelled belongs to order_cancel, Shipped is not
    /// an order status, InProgress needs an order on hold, and a completed order cannot change.
    /// </summary>
    [Theory]
    [InlineData("PO-2026-0002", "Completed", "Cannot transition from InProgress to Completed: an order cannot be moved to Completed")]
    [InlineData("PO-2026-0002", "Cancelled", "Unsupported target status 'Cancelled'.")]
    [InlineData("PO-2026-0002", "Shipped", "Unknown status 'Shipped'.")]
    [InlineData("PO-2026-0002", "InProgress", "Cannot transition from InProgress to InProgress: an order can only be resumed from OnHold.")]
    [InlineData("PO-2026-0001", "OnHold", "Order is in terminal state Completed and cannot change status.")]
    public async Task Status_update_refuses_targets_it_does_not_offer(string orderNumber, string newStatus, string reason)
    {
        // Status is read before and after so each refusal is shown to leave the order as it was.
        var before = await StatusOf(orderNumber);
        var card = await site.CallAsync("order_status_update", new { orderNumber, newStatus }, "orders-token");

        Assert.StartsWith(reason, Message(await site.ConfirmAsync(card, "orders-token")));
        Assert.Equal(before, await StatusOf(orderNumber));
    }

    [Fact]
    public async Task Shipments_move_released_packing_shipped_and_the_order_completes_with_them()
    {
        // Shipment 3003 is moved one target at a time; each message names the status it left.
        foreach (var (target, from) in new[] { ("Released", "InventoryAssigned"), ("Packing", "Released") })
        {
            var step = await ShipmentUpdate("PO-2026-0003", "3003", target);
            Assert.Equal($"Shipment 3003 moved {from} → {target}.", Message(step));
        }

        var shipped = await ShipmentUpdate("PO-2026-0003", "3003", "Shipped");
        // Shipping one of two shipments moves the order to PartiallyShipped, and the message
        // counts shipped shipments.
        Assert.Equal("Shipment 3003 moved Packing → Shipped. 1 of 2 shipment(s) in order PO-2026-0003 have shipped, so the order was moved to PartiallyShipped.", Message(shipped));
        Assert.Equal("PartiallyShipped", await StatusOf("PO-2026-0003"));

        // A target further ahead is reached one step at a time.
        var last = await ShipmentUpdate("PO-2026-0003", "3004", "Shipped");
        // Shipping the last shipment completes the order.
        Assert.Equal("Shipment 3004 moved InventoryAssigned → Shipped. All 2 shipment(s) in order PO-2026-0003 have shipped, so the order was auto-completed to Completed.", Message(last));
        var order = await Detail("PO-2026-0003");
        Assert.Equal("Completed", order.GetProperty("status").GetString());
        // Each shipment's pickListId reads 0 after both have shipped.
        Assert.Equal([0, 0], order.GetProperty("shipments").EnumerateArray().Select(s => s.GetProperty("pickListId").GetInt32()));
    }

    [Fact]
    public async Task A_cancelled_shipment_leaves_the_order_and_its_other_shipment_alone()
    {
        var card = await site.CallAsync("order_shipment_update", new { orderNumber = "PO-2026-0011", shipmentIds = "3013", newStatus = "Cancelled" }, "orders-token");
        Assert.Equal("/tools/order_shipment_update/callbacks/ConfirmUpdateAsync", Endpoint(card));

        Assert.Equal("Shipment 3013 moved InventoryAssigned → Cancelled.", Message(await site.ConfirmAsync(card, "orders-token")));
        var order = await Detail("PO-2026-0011");
        Assert.Equal("InProgress", order.GetProperty("status").GetString());
        // Shipments are listed in order, so the first is untouched and the second cancelled.
        Assert.Equal(["InventoryAssigned", "Cancelled"], order.GetProperty("shipments").EnumerateArray().Select(s => s.GetProperty("status").GetString()));
    }

    /// <summary>
    /// Rows cover a handoff shipping method, an unpaid order, missing inventory, cancelling a
    /// shipped shipment, moving backwards, a non-numeric id, an id list with one unknown id, and an
    /// unsupported target.
    /// </summary>
    [Theory]
    [InlineData("PO-2026-0011", "3012", "Released", "Shipment 3012 uses the handoff shipping method 'StorePickup', which is collected in store")]
    [InlineData("PO-2026-0004", "3005", "Released", "Shipment 3005 cannot be released because order PO-2026-0004 is not fully paid.")]
    [InlineData("PO-2026-0012", "3014", "Released", "Shipment 3014 cannot be released because there is not enough inventory for V-OXFORD-WHITE-L.")]
    [InlineData("PO-2026-0001", "3001", "Cancelled", "Shipment 3001 is 'Shipped' and cannot be cancelled.")]
    [InlineData("PO-2026-0005", "3006", "Packing", "Shipment 3006 is 'Shipped' and cannot move backwards to 'Packing'.")]
    [InlineData("PO-2026-0002", "abc", "Shipped", "'abc' is not a shipment identifier.")]
    [InlineData("PO-2026-0002", "3002,999", "Shipped", "Shipment 999 was not found in order PO-2026-0002. Nothing was changed.")]
    [InlineData("PO-2026-0002", "3002", "InventoryAssigned", "Unknown or unsupported target status 'InventoryAssigned'.")]
    public async Task Shipment_update_is_refused_with_its_reason(string orderNumber, string shipmentIds, string newStatus, string reason)
    {
        var before = await Detail(orderNumber);

        Assert.StartsWith(reason, Message(await ShipmentUpdate(orderNumber, shipmentIds, newStatus)));
        // The whole shipments array is compared as JSON text, so a refusal may change no field of
        // any shipment, not even when one of the listed ids was valid.
        Assert.Equal(before.GetProperty("shipments").ToString(), (await Detail(orderNumber)).GetProperty("shipments").ToString());
    }

    [Fact]
    public async Task Returns_of_one_code_then_of_the_whole_order_count_off_the_returned_quantities()
    {
        // The code matches regardless of case: it is sent in lower case and reported in upper
        // case.
        var one = await site.CallAsync("order_return_init", new { orderNumber = "PO-2026-0001", lineItemCodes = new[] { "v-oxford-white-l" }, returnReason = "wrong size" }, "orders-token");
        Assert.Equal(
            "Return initialized for order PO-2026-0001 with status New. Returned V-OXFORD-WHITE-L x 1.",
            Message(await site.ConfirmAsync(one, "orders-token")));
        // Returnable quantities read 2 and 0 in line order once the single unit of the returned
        // code is gone.
        Assert.Equal([2m, 0m], ReturnableQuantities(await Detail("PO-2026-0001")));

        // With no codes or reason, the card is prefilled with the items still returnable and a
        // reason from the configured list.
        var rest = await site.CallAsync("order_return_init", new { orderNumber = "PO-2026-0001" }, "orders-token");
        Assert.Equal("V-OXFORD-BLUE-M x 2", Field(rest, "itemsSummary"));
        Assert.Equal("Damaged on arrival", Field(rest, "returnReason"));
        // Listing the same code twice in an overriding lineItemsJson is refused as already fully
        // returned, and nothing is returned: the next plain confirmation of the card still returns
        // both units.
        var twice = JsonSerializer.Serialize(new[] { new { LineItemCode = "V-OXFORD-BLUE-M" }, new { LineItemCode = "V-OXFORD-BLUE-M" } });
        Assert.Equal(
            "Line item 'V-OXFORD-BLUE-M' has already been fully returned in order PO-2026-0001 and cannot be returned again.",
            Message(await site.ConfirmAsync(rest, "orders-token", new Dictionary<string, string> { ["lineItemsJson"] = twice })));
        Assert.Equal(
            "Return initialized for order PO-2026-0001 with status New. Returned all returnable items in the order (V-OXFORD-BLUE-M x 2).",
            Message(await site.ConfirmAsync(rest, "orders-token")));
        Assert.Equal([0m, 0m], ReturnableQuantities(await Detail("PO-2026-0001")));

        var none = await site.CallAsync("order_return_init", new { orderNumber = "PO-2026-0001" }, "orders-token");
        // Once nothing is left, the tool call itself answers with plain text instead of a card, so
        // Body is compared.
        Assert.Equal("All line items in order PO-2026-0001 have already been returned and cannot be returned again.", none.Body);
    }

    /// <summary>
    /// Rows: a code not in the order, with the codes still returnable listed; a reason outside the
    /// configured list; and an order that is not Completed.
    /// </summary>
    [Theory]
    [InlineData("PO-2026-0007", "SKU-NOPE", "", "'SKU-NOPE' cannot be returned from order PO-2026-0007 — not in the order, or already fully returned. Nothing was changed. The items that can still be returned are: V-COAT-GREY-S, V-SCARF-RED.")]
    [InlineData("PO-2026-0007", null, "Too late", "'Too late' is not a valid return reason. Choose one of the configured return reasons and try again: Damaged on arrival, Wrong size, Not as described, Changed my mind.")]
    [InlineData("PO-2026-0002", null, "", "Order PO-2026-0002 is InProgress and cannot be returned. Only Completed orders can be returned.")]
    public async Task Return_init_refuses_what_it_cannot_return(string orderNumber, string? code, string returnReason, string reason)
    {
        var reply = await site.CallAsync("order_return_init", new { orderNumber, lineItemCodes = code is null ? null : new[] { code }, returnReason }, "orders-token");

        Assert.Equal(reason, reply.Body);
    }

    [Fact]
    public async Task A_confirmation_is_checked_again_against_the_confirming_caller()
    {
        // A card issued to the orders caller is confirmed with a token lacking the Orders roles;
        // the roles are checked again and the order stays InProgress.
        var card = await site.CallAsync("order_cancel", new { orderNumber = "PO-2026-0002" }, "orders-token");

        var refused = await site.ConfirmAsync(card, "reader-token");

        Assert.StartsWith("The Orders tools need one of the roles", Message(refused));
        Assert.Equal("InProgress", await StatusOf("PO-2026-0002"));
    }

    /// <summary>
    /// Asks for a shipment update card and confirms it as the orders caller, returning the
    /// confirmation reply.
    /// </summary>
    private async Task<ToolReply> ShipmentUpdate(string orderNumber, string shipmentIds, string newStatus) =>
        await site.ConfirmAsync(await site.CallAsync("order_shipment_update", new { orderNumber, shipmentIds, newStatus }, "orders-token"), "orders-token");

    /// <summary>
    /// The order_detail reply is read as the order object itself.
    /// </summary>
    private async Task<JsonElement> Detail(string orderNumber) =>
        (await site.CallAsync("order_detail", new { orderNumber }, "orders-token")).Json;

    private async Task<string?> StatusOf(string orderNumber) => (await Detail(orderNumber)).GetProperty("status").GetString();

    private static IEnumerable<decimal> ReturnableQuantities(JsonElement order) =>
        order.GetProperty("lineItems").EnumerateArray().Select(l => l.GetProperty("returnableQuantity").GetDecimal());

    private static string? Message(ToolReply reply) => reply.Json.GetProperty("message").GetString();

    /// <summary>
    /// The endpoint of the first action on the card's first island.
    /// </summary>
    private static string? Endpoint(ToolReply card) =>
        card.Json.GetProperty("configuration").GetProperty("islands")[0].GetProperty("actions")[0].GetProperty("endpoint").GetString();

    /// <summary>
    /// The value of the one field with this name on the first island; Single throws if it is absent
    /// or repeated.
    /// </summary>
    private static string? Field(ToolReply card, string name) =>
        card.Json.GetProperty("configuration").GetProperty("islands")[0].GetProperty("fields").EnumerateArray()
            .Single(f => f.GetProperty("name").GetString() == name).GetProperty("value").GetString();
}
