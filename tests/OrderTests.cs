/*
 * Drives the four order tools through SiteFixture.CallAsync, which posts each call's parameters to
 * /tools/{name} with a bearer token, and checks status codes and JSON fields against the seeded
 * orders. All tests share one started site through the class fixture, and every call shown only
 * reads. Expected order-number lists are compared as joined strings, so list order is part of each
 * assertion. Most calls use "orders-token"; the last test uses "catalog-token" to check that
 * callers without an orders role are refused.
 */
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

/// <summary>The order reads: order_filter, order_detail, order_detail_link and order_return_link, over the seeded orders.</summary>
public class OrderTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Order_filter_lists_every_seeded_order_newest_first_with_its_total_count()
    {
        // An empty object sends no filters, so the reply covers all twelve seeded orders, and
        // totalCount equals returnedCount because twelve fits within the default page size checked
        // further down.
        var reply = await site.CallAsync("order_filter", new { }, "orders-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        Assert.Equal(12, reply.Json.GetProperty("totalCount").GetInt32());
        Assert.Equal(12, reply.Json.GetProperty("returnedCount").GetInt32());
        Assert.False(reply.Json.GetProperty("hasMore").GetBoolean());
        // Index 0 is the newest order, PO-2026-0011 and not the highest number PO-2026-0012, so
        // the list is not sorted by order number.
        var newest = reply.Json.GetProperty("orders")[0];
        Assert.Equal("PO-2026-0011", newest.GetProperty("orderNumber").GetString());
        Assert.Equal(2590.00m, newest.GetProperty("total").GetDecimal());
        // The link carries the order group id 1011 rather than the order number, followed by the
        // details tab.
        Assert.EndsWith("/EPiServer/Commerce/OrderManagement#/orders/1011?tab=details", newest.GetProperty("addressUrl").GetString());
    }

    /// <summary>
    /// Paging trace: startIndex 4 with maxResults 4 returns positions 4 to 7 and nextStartIndex 8;
    /// startIndex 8 returns the last four of twelve, so there is no next page; startIndex -5
    /// behaves like 0, giving the two newest orders and nextStartIndex 2.
    /// </summary>
    [Theory]
    [InlineData(4, 4, "PO-2026-0002,PO-2026-0004,PO-2026-0005,PO-2026-0008", 8)]
    [InlineData(8, 4, "PO-2026-0001,PO-2026-0006,PO-2026-0007,PO-2026-0012", null)]
    [InlineData(-5, 2, "PO-2026-0011,PO-2026-0009", 2)]
    public async Task Order_filter_pages_with_startIndex_and_maxResults(int startIndex, int maxResults, string page, int? nextStartIndex)
    {
        var reply = await site.CallAsync("order_filter", new { startIndex, maxResults }, "orders-token");

        Assert.Equal(page, OrderNumbers(reply));
        Assert.Equal(12, reply.Json.GetProperty("totalCount").GetInt32());
        // hasMore and nextStartIndex must agree: a next index is given exactly when another page
        // exists.
        Assert.Equal(nextStartIndex is not null, reply.Json.GetProperty("hasMore").GetBoolean());
        // On the last page nextStartIndex must be present as JSON null, since GetProperty throws
        // on a missing property and Deserialize<int?> turns null into a null int?.
        Assert.Equal(nextStartIndex, reply.Json.GetProperty("nextStartIndex").Deserialize<int?>());
    }

    /// <summary>
    /// A maxResults of 0 falls back to a page size of 50 and 500 is capped at 100; in both cases
    /// all twelve orders still fit on one page.
    /// </summary>
    [Theory]
    [InlineData("""{"maxResults":0}""", 50)]
    [InlineData("""{"maxResults":500}""", 100)]
    public async Task Order_filter_keeps_the_page_size_within_its_limits(string parameters, int pageSize)
    {
        // Passing a parsed JsonElement sends the raw JSON with exactly these property names inside
        // the fixture's parameters wrapper.
        var reply = await site.CallAsync("order_filter", JsonDocument.Parse(parameters).RootElement, "orders-token");

        Assert.Equal(pageSize, reply.Json.GetProperty("pageSize").GetInt32());
        Assert.Equal(12, reply.Json.GetProperty("returnedCount").GetInt32());
    }

    /// <summary>
    /// Each row pairs a filter with the orders it should return, newest first; customerName matches
    /// the lowercase fragment "garcia" of "Maria Garcia", orderNumber matches the fragment "0002",
    /// and the two dates bound the range from both sides.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"onhold"}""", "PO-2026-0004")]
    [InlineData("""{"marketId":"SE"}""", "PO-2026-0011,PO-2026-0004,PO-2026-0006,PO-2026-0007")]
    [InlineData("""{"startDate":"2026-12-01","endDate":"2026-12-05"}""", "PO-2026-0010,PO-2026-0003")]
    [InlineData("""{"customerName":"garcia"}""", "PO-2026-0010,PO-2026-0002,PO-2026-0005")]
    [InlineData("""{"orderNumber":"0002","customerName":"Doe"}""", "PO-2026-0002")]
    [InlineData("""{"customerId":"6f1d2c3b-000c-4e5f-8a9b-000000000001","endDate":"2026-09-30"}""", "PO-2026-0008,PO-2026-0001,PO-2026-0012")]
    [InlineData("""{"siteId":"de-store"}""", "PO-2026-0009")]
    [InlineData("""{"status":"Lost","marketId":"DE"}""", "PO-2026-0009")]
    public async Task Order_filter_narrows_by_each_filter(string parameters, string expected)
    {
        var reply = await site.CallAsync("order_filter", JsonDocument.Parse(parameters).RootElement, "orders-token");

        Assert.Equal(expected, OrderNumbers(reply));
        // totalCount counts the filtered matches, not all twelve orders, so it equals the number
        // of expected order numbers.
        Assert.Equal(expected.Split(',').Length, reply.Json.GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Order_detail_returns_forms_shipments_line_items_payments_and_totals()
    {
        // The number is sent in lower case and the reply carries PO-2026-0005, so the lookup
        // ignores case.
        var reply = await site.CallAsync("order_detail", new { orderNumber = "po-2026-0005" }, "orders-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        var order = reply.Json;
        Assert.Equal(("PO-2026-0005", "PartiallyShipped"), (order.GetProperty("orderNumber").GetString(), order.GetProperty("status").GetString()));
        Assert.Equal("Maria Garcia", order.GetProperty("customerName").GetString());
        Assert.Equal("US (price excludes tax).", order.GetProperty("market").GetString());
        // The four totals add up: 147.00 + 20.00 + 13.36 = 180.36, which the captured payment
        // total and the single payment below also equal.
        Assert.Equal(
            (147.00m, 20.00m, 13.36m, 180.36m),
            (order.GetProperty("totalExcludingShippingAndTax").GetDecimal(), order.GetProperty("shippingTotal").GetDecimal(),
             order.GetProperty("taxTotal").GetDecimal(), order.GetProperty("orderTotal").GetDecimal()));

        var form = Assert.Single(order.GetProperty("orderForms").EnumerateArray());
        Assert.Equal(180.36m, form.GetProperty("capturedPaymentTotal").GetDecimal());
        var shipments = order.GetProperty("shipments").EnumerateArray().ToList();
        // Shipments come back shipped first, then packing, so indexes 0 and 1 below refer to these
        // two.
        Assert.Equal(["Shipped", "Packing"], shipments.Select(s => s.GetProperty("status").GetString()));
        Assert.Equal("Ground (3-5 business days)", shipments[0].GetProperty("shippingMethodName").GetString());
        // The expected shipmentTotal of the packing shipment is written as a sum of three amounts,
        // 108.80 in all.
        Assert.Equal(98.00m + 10.00m + 0.80m, shipments[1].GetProperty("shipmentTotal").GetDecimal());

        // Only what has shipped can be returned.
        var lines = order.GetProperty("lineItems").EnumerateArray().ToList();
        Assert.Equal(["V-OXFORD-BLUE-M", "V-OXFORD-WHITE-L"], lines.Select(l => l.GetProperty("code").GetString()));
        Assert.Equal([1m, 0m], lines.Select(l => l.GetProperty("returnableQuantity").GetDecimal()));
        Assert.True(lines[0].GetProperty("isEntryAvailable").GetBoolean());
        Assert.Equal("http://localhost/fashion/mens/mens-shirts/v-oxford-blue-m/thumbnail", lines[0].GetProperty("thumbnailUrl").GetString());
        var payment = Assert.Single(order.GetProperty("payments").EnumerateArray());
        Assert.Equal(("Capture", 180.36m), (payment.GetProperty("transactionType").GetString(), payment.GetProperty("amount").GetDecimal()));
    }

    [Fact]
    public async Task Order_detail_reads_discounts_coupons_and_tax_included_prices()
    {
        var manual = (await site.CallAsync("order_detail", new { orderNumber = "PO-2026-0001" }, "orders-token")).Json;
        var discounted = manual.GetProperty("lineItems")[0];
        // The first line of PO-2026-0001 reports itemTotal 88.20 alongside a manual discount read
        // back as type Percentage with value 10.
        Assert.Equal(88.20m, discounted.GetProperty("itemTotal").GetDecimal());
        Assert.Equal(("Percentage", 10m), (discounted.GetProperty("manualDiscount").GetProperty("discountType").GetString(),
            discounted.GetProperty("manualDiscount").GetProperty("discountValue").GetDecimal()));

        var nordic = (await site.CallAsync("order_detail", new { orderNumber = "PO-2026-0007" }, "orders-token")).Json;
        // The market text states whether prices include tax; here it is the SE market with tax
        // included, in contrast to the US order above.
        Assert.Equal("SE (price includes tax).", nordic.GetProperty("market").GetString());
        Assert.Equal((3052.00m, 610.40m), (nordic.GetProperty("orderTotal").GetDecimal(), nordic.GetProperty("taxTotal").GetDecimal()));
        // Coupons are keyed by code, so a repeated code would make ToDictionary throw; SUMMER5
        // comes back with applied false, so coupons that did not apply are still listed.
        var coupons = nordic.GetProperty("orderForms")[0].GetProperty("coupons").EnumerateArray()
            .ToDictionary(c => c.GetProperty("code").GetString()!, c => c.GetProperty("applied").GetBoolean());
        Assert.Equal(new Dictionary<string, bool> { ["WINTER10"] = true, ["SUMMER5"] = false }, coupons);
    }

    /// <summary>
    /// PO-2026-000 is a prefix of real order numbers yet gets 404: order_detail needs the whole
    /// number, unlike order_filter's fragment match, and the detail message echoes the number as
    /// sent.
    /// </summary>
    [Theory]
    [InlineData("PO-2026-9999")]
    [InlineData("PO-2026-000")]
    public async Task Order_detail_answers_404_unless_the_number_matches_exactly(string orderNumber)
    {
        var reply = await site.CallAsync("order_detail", new { orderNumber }, "orders-token");

        Assert.Equal(HttpStatusCode.NotFound, reply.Status);
        Assert.Equal($"No order found with order number '{orderNumber}'.", reply.Json.GetProperty("detail").GetString());
    }

    /// <summary>
    /// Both link tools take order group id 1002, resolve it to PO-2026-0002, and differ only in the
    /// field name and the tab at the end of the URL.
    /// </summary>
    [Theory]
    [InlineData("order_detail_link", "addressUrl", "details")]
    [InlineData("order_return_link", "returnUrl", "return")]
    public async Task Order_links_point_into_order_management(string tool, string urlField, string tab)
    {
        var reply = await site.CallAsync(tool, new { orderGroupId = 1002 }, "orders-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        Assert.Equal("PO-2026-0002", reply.Json.GetProperty("orderNumber").GetString());
        Assert.Equal($"http://localhost/EPiServer/Commerce/OrderManagement#/orders/1002?tab={tab}", reply.Json.GetProperty(urlField).GetString());
    }

    [Theory]
    [InlineData("order_detail_link")]
    [InlineData("order_return_link")]
    public async Task Order_links_answer_404_for_an_unknown_id(string tool)
    {
        // 4242 matches no seeded order; the problem detail names the id that was asked for.
        var reply = await site.CallAsync(tool, new { orderGroupId = 4242 }, "orders-token");

        Assert.Equal(HttpStatusCode.NotFound, reply.Status);
        Assert.Equal("No order found with ID 4242.", reply.Json.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Return_link_answers_400_for_an_order_without_forms()
    {
        var refund = await site.CallAsync("order_return_link", new { orderGroupId = 1009 }, "orders-token");
        var details = await site.CallAsync("order_detail_link", new { orderGroupId = 1009 }, "orders-token");

        // The forms check belongs to order_return_link only: for the same order 1009 the detail
        // link still answers 200.
        Assert.Equal(HttpStatusCode.BadRequest, refund.Status);
        Assert.Equal("This order has no order forms. A refund link cannot be generated.", refund.Json.GetProperty("detail").GetString());
        Assert.Equal(HttpStatusCode.OK, details.Status);
    }

    [Fact]
    public async Task Order_reads_refuse_callers_without_an_orders_role()
    {
        // catalog-token is recognised but lacks an orders role, so the reply is 403 rather than
        // 401, and the body must not contain the requested order number.
        var reply = await site.CallAsync("order_detail", new { orderNumber = "PO-2026-0001" }, "catalog-token");

        Assert.Equal(HttpStatusCode.Forbidden, reply.Status);
        Assert.DoesNotContain("PO-2026-0001", reply.Body);
    }

    /// <summary>
    /// Joins the order numbers in the order the reply lists them, so comparisons check order as
    /// well as membership.
    /// </summary>
    private static string OrderNumbers(ToolReply reply) =>
        string.Join(",", reply.Json.GetProperty("orders").EnumerateArray().Select(o => o.GetProperty("orderNumber").GetString()));
}
