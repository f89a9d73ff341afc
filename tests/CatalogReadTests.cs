/*
 * Checks the read-only catalog tools against seeded data: the type list, detail lookups, the edit
 * link, and search with its filters, rights and validation. Each call goes through the fixture's
 * CallAsync, and the helpers at the end pull contentDetail or the item codes out of its JSON.
 */
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

public class CatalogReadTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Names are compared in order, so the built-in types must come before the fashion types.
    /// </summary>
    [Theory]
    [InlineData("Catalog", "CatalogContent")]
    [InlineData("Node", "NodeContent,FashionNode")]
    [InlineData("Entry", "BundleContent,PackageContent,ProductContent,VariationContent,FashionProduct,FashionVariant")]
    public async Task Types_list_offers_the_types_of_each_base_type(string baseType, string expected)
    {
        var reply = await site.CallAsync("catalog_content_types_list", new { baseType }, "catalog-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        Assert.Equal(expected.Split(','), reply.Json.GetProperty("types").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Detail_returns_a_seeded_item_by_code_by_content_link_and_by_name()
    {
        var byCode = Detail(await site.CallAsync("catalog_content_detail", new { code = "P-OXFORD" }));
        var link = byCode.GetProperty("contentLink").GetString();
        var byLink = Detail(await site.CallAsync("catalog_content_detail", new { contentLink = link, language = "sv" }));
        // On its own, the name oxford matches several items, as the search rows show. contentType
        // product narrows it to one, so matchCount is 1 and the link is the same as the one found
        // by code.
        var byName = await site.CallAsync("catalog_content_detail", new { name = "oxford", contentType = "product" });

        Assert.Equal(("Classic Oxford Shirt", "Northwind"), (byCode.GetProperty("name").GetString(), byCode.GetProperty("additionalProperties").GetProperty("Brand").GetString()));
        Assert.Equal("Klassisk oxfordskjorta", byLink.GetProperty("name").GetString());
        Assert.False(byCode.TryGetProperty("saved", out _));
        Assert.Equal(link, Detail(byName).GetProperty("contentLink").GetString());
        Assert.Equal(1, byName.Json.GetProperty("matchCount").GetInt32());
    }

    /// <summary>
    /// Both rows expect 404: an unknown code even for admin, and P-PARKA read with catalog-token,
    /// which may not read its catalog. An unreadable item therefore looks the same as a missing
    /// one.
    /// </summary>
    [Theory]
    [InlineData("NO-SUCH-CODE", "admin-token", HttpStatusCode.NotFound)]
    [InlineData("P-PARKA", "catalog-token", HttpStatusCode.NotFound)]
    public async Task Detail_answers_404_for_an_unknown_code_or_an_item_of_a_catalog_the_caller_may_not_read(string code, string token, HttpStatusCode expected)
    {
        var reply = await site.CallAsync("catalog_content_detail", new { code }, token);

        Assert.Equal(expected, reply.Status);
    }

    [Fact]
    public async Task Link_returns_the_items_catalog_ui_edit_link()
    {
        var reply = await site.CallAsync("catalog_content_link", new { code = "V-DERBY-BROWN-42" }, "catalog-token");

        var link = reply.Json.GetProperty("content").GetProperty("contentLink").GetString();
        // The link is a numeric id followed by __CatalogContent.
        Assert.Matches(@"^\d+__CatalogContent$", link);
        Assert.Equal($"http://localhost/EPiServer/Commerce/Catalog#context=epi.cms.contentdata:///{link}", reply.Json.GetProperty("linkUrl").GetString());
    }

    /// <summary>
    /// For example, the Graph tests read the blue oxford at 499 SEK in SE, inside the 400 to 600
    /// range.
    /// </summary>
    [Theory]
    [InlineData("""{"query":"oxford"}""", "P-OXFORD,V-OXFORD-BLUE-M,V-OXFORD-WHITE-L,B-OXFORD-PAIR")]
    [InlineData("""{"contentType":"Node","query":"shirt"}""", "mens-shirts")]
    [InlineData("""{"minPrice":400,"maxPrice":600,"marketId":"se"}""", "V-OXFORD-BLUE-M,V-OXFORD-WHITE-L,V-SCARF-RED")]
    [InlineData("""{"inventoryStatus":"OutOfStock"}""", "V-OXFORD-WHITE-L,V-SCARF-RED")]
    public async Task Search_finds_seeded_items_by_text_kind_price_in_a_market_and_stock(string parameters, string expected)
    {
        var reply = await site.CallAsync("catalog_content_search", JsonDocument.Parse(parameters).RootElement, "catalog-token");

        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        Assert.Equal(expected.Split(','), Codes(reply));
    }

    [Fact]
    public async Task Search_withholds_and_counts_items_the_caller_may_not_read()
    {
        // The editor's search returns neither jacket item and counts both in withheldCount. The
        // call without a token argument is expected to see both with nothing withheld.
        var editor = await site.CallAsync("catalog_content_search", new { query = "jacket" }, "catalog-token");
        var admin = await site.CallAsync("catalog_content_search", new { query = "jacket" });

        Assert.Equal((0, 2), (Codes(editor).Length, editor.Json.GetProperty("withheldCount").GetInt32()));
        Assert.Equal(["P-PROTO", "V-PROTO-BLACK-M"], Codes(admin));
        Assert.Equal(0, admin.Json.GetProperty("withheldCount").GetInt32());
    }

    /// <summary>
    /// A market alone is not a search criterion, and market and status values are checked against
    /// known ones. The last row only needs the message to name the field.
    /// </summary>
    [Theory]
    [InlineData("""{"minPrice":50,"maxPrice":10}""", "MinPrice (50) is greater than MaxPrice (10)")]
    [InlineData("""{"marketId":"US"}""", "Supply at least one search criterion")]
    [InlineData("""{"maxPrice":-1}""", "MaxPrice cannot be negative")]
    [InlineData("""{"statusFilter":"archived"}""", "Unknown status filter 'archived'")]
    [InlineData("""{"query":"shirt","marketId":"XX"}""", "Unknown market 'XX'")]
    [InlineData("""{"inventoryStatus":"Sometimes"}""", "InventoryStatus")]
    public async Task Search_rejects_invalid_criteria_with_400(string parameters, string message)
    {
        var reply = await site.CallAsync("catalog_content_search", JsonDocument.Parse(parameters).RootElement, "catalog-token");

        Assert.Equal(400, reply.Json.GetProperty("statusCode").GetInt32());
        Assert.Contains(message, reply.Json.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Catalog_tools_refuse_a_caller_without_the_catalog_role_with_403()
    {
        // orders-token is expected to lack the catalog role, which gives 403, unlike the 404 for
        // an item in an unreadable catalog.
        var reply = await site.CallAsync("catalog_content_detail", new { code = "P-OXFORD" }, "orders-token");

        Assert.Equal(HttpStatusCode.Forbidden, reply.Status);
    }

    private static JsonElement Detail(ToolReply reply)
    {
        Assert.Equal(HttpStatusCode.OK, reply.Status);
        return reply.Json.GetProperty("contentDetail");
    }

    /// <summary>
    /// Codes keeps the reply's order, so search rows compare against an ordered list.
    /// </summary>
    private static string[] Codes(ToolReply reply) =>
        [.. reply.Json.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("code").GetString()!)];
}
