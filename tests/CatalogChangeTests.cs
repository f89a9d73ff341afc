/*
 * Drives the catalog change tools end to end against the shared site. Change asks a tool for its
 * card with a bearer token, asserts that the answer is 200, and hands the card to the fixture's
 * ConfirmAsync, whose reply carries the outcome. Detail then reads the item back through
 * catalog_content_detail to check what was saved. catalog-token is the default caller, and
 * admin-token reaches items and rights that the default lacks. The tests check refusals in two
 * separate ways: a statusCode and message inside the reply's JSON, or the HTTP status of the
 * confirmed reply itself.
 */
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

/// <summary>
/// The catalog changes: each tool answers with a card, and posting the card to its callback makes the change, which a
/// later catalog_content_detail shows. Each test that changes content has items of its own, so the tests do not depend
/// on their order.
/// </summary>
public class CatalogChangeTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Create_makes_a_node_and_a_product_under_seeded_parents()
    {
        // Parents are looked up by code first because create takes a content link as parentLink,
        // not a code.
        var mens = await Detail("mens");
        var shoes = await Detail("mens-shoes");

        var node = Created(await Change("catalog_content_create", new { parentLink = Link(mens), contentType = "NodeContent", name = "Knitwear" }));
        // The type is given by its full type name here and by the short name FashionProduct
        // elsewhere, yet the detail is expected to report the short name either way.
        var product = Created(await Change("catalog_content_create", new { parentLink = Link(shoes), contentType = "Dalnonix.Stubs.Site.Models.FashionProduct", name = "Suede Loafer" }));

        // Each tuple pairs a created item with its expected parent, name and short type name, so
        // both checks share one loop.
        foreach (var (created, parent, name, type) in new[] { (node, mens, "Knitwear", "NodeContent"), (product, shoes, "Suede Loafer", "FashionProduct") })
        {
            Assert.True(created.GetProperty("published").GetBoolean());
            var detail = await Detail(created.GetProperty("code").GetString()!);
            // Create sets both name and displayName from the single name given, which is why the
            // name appears twice in the expected tuple.
            Assert.Equal((name, name, type, Link(parent)), (Text(detail, "name"), Text(detail, "displayName"), Text(detail, "contentTypeName"), Text(detail, "parentLink")));
            Assert.Equal("Published", Text(detail, "status"));
        }
    }

    [Fact]
    public async Task Update_replaces_names_seo_fields_and_an_additional_property()
    {
        // Replace mode overwrites each field sent. The SEO fields are read back under
        // additionalProperties.SeoInformation as Title, Description and Keywords, while seoUri is
        // read at the top level.
        var done = await Change("catalog_content_update", new
        {
            code = "P-COAT", mode = "Replace", name = "Wool Coat", displayName = "The Wool Coat", seoUri = "wool-coat",
            seoTitle = "Wool coat", seoDescription = "A warm coat", seoKeywords = "coat, wool", additionalProperties = Properties(("Brand", "Contoso"))
        });

        // Every propertyResults entry must say Updated, so a field the type rejected would fail
        // here.
        Assert.All(done.Json.GetProperty("propertyResults").EnumerateArray(), r => Assert.Equal("Updated", Text(r, "outcome")));
        var detail = await Detail("P-COAT");
        var seo = detail.GetProperty("additionalProperties").GetProperty("SeoInformation");
        Assert.Equal(("Wool Coat", "The Wool Coat", "wool-coat"), (Text(detail, "name"), Text(detail, "displayName"), Text(detail, "seoUri")));
        Assert.Equal(("Wool coat", "A warm coat", "coat, wool"), (Text(seo, "Title"), Text(seo, "Description"), Text(seo, "Keywords")));
        Assert.Equal("Contoso", Text(detail.GetProperty("additionalProperties"), "Brand"));
    }

    [Fact]
    public async Task Update_in_append_mode_adds_to_the_text_already_there()
    {
        // Append mode joins the new value straight onto the old one with no separator, so the
        // leading spaces supply the gap: Linen Summer Shirt plus " Classic" gives Linen Summer
        // Shirt Classic, and Linen plus " blend" gives Linen blend.
        await Change("catalog_content_update", new
        {
            code = "P-LINEN", mode = "Append", name = " Classic", seoKeywords = "linen",
            additionalProperties = Properties(("Description", "<p>Machine washable.</p>"), ("Material", " blend"))
        });

        var detail = await Detail("P-LINEN");
        var properties = detail.GetProperty("additionalProperties");
        // Keywords end up as just linen, so the seeded item is expected to have none before the
        // append.
        Assert.Equal(("Linen Summer Shirt Classic", "linen"), (Text(detail, "name"), Text(properties.GetProperty("SeoInformation"), "Keywords")));
        Assert.Equal(("<p>A light linen shirt for warm days.</p><p>Machine washable.</p>", "Linen blend"), (Text(properties, "Description"), Text(properties, "Material")));
    }

    [Theory]
    [InlineData("""{"code":"P-OXFORD","applyTo":"Children","mode":"Replace","additionalProperties":{"Color":"Navy"}}""", "V-OXFORD-BLUE-M,V-OXFORD-WHITE-L")]
    [InlineData("""{"applyTo":"List","items":["V-DERBY-BROWN-42","V-COAT-GREY-S"],"mode":"Replace","additionalProperties":{"Color":"Navy"}}""", "V-DERBY-BROWN-42,V-COAT-GREY-S")]
    public async Task Update_writes_one_change_to_a_products_variants_or_to_a_list_of_items(string parameters, string codes)
    {
        // Raw JSON keeps applyTo, items and the nested additionalProperties object as written.
        // Children targets the variants below code, and List targets the codes in items.
        var done = await Change("catalog_content_update", JsonDocument.Parse(parameters).RootElement);

        // Only succeeded items are compared, and in order, so the reply must list the changed
        // codes in the expected order.
        Assert.Equal(codes.Split(','), done.Json.GetProperty("itemResults").EnumerateArray().Where(i => i.GetProperty("succeeded").GetBoolean()).Select(i => Text(i, "code")));
        foreach (var code in codes.Split(','))
        {
            Assert.Equal("Navy", Text((await Detail(code)).GetProperty("additionalProperties"), "Color"));
        }
    }

    [Fact]
    public async Task Update_reports_a_property_the_type_lacks_as_not_found_and_saves_the_rest()
    {
        // The bundle type has no Brand property, so that field is reported as NotFound while
        // DisplayName is still written.
        var done = await Change("catalog_content_update", new { code = "B-OXFORD-PAIR", mode = "Replace", displayName = "Two Oxfords", additionalProperties = Properties(("Brand", "Northwind")) });

        var outcomes = done.Json.GetProperty("propertyResults").EnumerateArray().ToDictionary(r => Text(r, "name"), r => Text(r, "outcome"));
        // Comparing whole dictionaries also proves that fields not sent produce no result entries.
        Assert.Equal(new Dictionary<string, string> { ["DisplayName"] = "Updated", ["Brand"] = "NotFound" }, outcomes);
        Assert.Equal("Two Oxfords", Text(await Detail("B-OXFORD-PAIR"), "displayName"));
    }

    [Fact]
    public async Task Update_writes_only_the_named_language_and_refuses_one_the_item_lacks()
    {
        await Change("catalog_content_update", new { code = "mens-shirts", langCode = "sv", mode = "Replace", name = "Skjortor och blusar" });
        // The item has only the en and sv branches, so the de update must be refused rather than
        // create a branch.
        var missing = await Change("catalog_content_update", new { code = "mens-shirts", langCode = "de", mode = "Replace", name = "Hemden" });

        Assert.Equal("Skjortor och blusar", Text(await Detail("mens-shirts", "sv"), "name"));
        // A read without a language returns the default branch, which must still hold the seeded
        // English name.
        Assert.Equal("Shirts", Text(await Detail("mens-shirts"), "name"));
        // This refusal arrives as statusCode inside the confirmed reply's JSON, after the card
        // itself was accepted.
        Assert.Equal(400, missing.Json.GetProperty("statusCode").GetInt32());
        Assert.Contains("Existing branches: en, sv", Text(missing.Json, "message"));
    }

    [Fact]
    public async Task Move_puts_a_product_under_another_node()
    {
        var womens = await Detail("womens");

        var done = await Change("catalog_content_move", new { code = "P-DERBY", newParentCode = "womens" });

        Assert.Equal(Link(womens), Text(done.Json, "newParentLink"));
        Assert.Equal(Link(womens), Text(await Detail("P-DERBY"), "parentLink"));
    }

    /// <summary>
    /// One row moves a node below its own child, the other moves a variant under a product; each is
    /// refused with that rule's message.
    /// </summary>
    [Theory]
    [InlineData("mens", "mens-shirts", "cannot be moved below itself")]
    [InlineData("V-OXFORD-WHITE-L", "P-OXFORD", "Entries (Products/Variants) can only be moved to Catalog/Nodes.")]
    public async Task Move_refuses_a_destination_that_cannot_hold_the_item_with_400(string code, string newParentCode, string message)
    {
        var done = await Change("catalog_content_move", new { code, newParentCode });

        Assert.Equal(400, done.Json.GetProperty("statusCode").GetInt32());
        Assert.Contains(message, Text(done.Json, "message"));
    }

    [Fact]
    public async Task Remove_archives_an_entry_so_it_no_longer_reads()
    {
        var link = Link(await Detail("V-SCARF-RED"));

        var done = await Change("catalog_content_remove", new { code = "V-SCARF-RED" });

        // Removing an entry archives it rather than deleting it, yet it is afterwards found
        // neither by code nor by link.
        Assert.False(done.Json.GetProperty("isPermanentDelete").GetBoolean());
        // These reads call the fixture directly because Detail would fail on its 200 assertion.
        Assert.Equal(HttpStatusCode.NotFound, (await site.CallAsync("catalog_content_detail", new { code = "V-SCARF-RED" }, "catalog-token")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await site.CallAsync("catalog_content_detail", new { contentLink = link }, "catalog-token")).Status);
    }

    [Fact]
    public async Task A_created_catalog_goes_below_the_root_and_is_deleted_for_good()
    {
        // parentLink 0 names the root.
        var created = Created(await Change("catalog_content_create", new { parentLink = "0", contentType = "CatalogContent", name = "Spring" }));
        var link = Text(created, "contentLink");
        Assert.Equal("Spring", Text((await site.CallAsync("catalog_content_detail", new { contentLink = link }, "catalog-token")).Json.GetProperty("contentDetail"), "name"));

        var done = await Change("catalog_content_remove", new { contentLink = link });

        // Unlike an entry, a catalog is deleted permanently.
        Assert.True(done.Json.GetProperty("isPermanentDelete").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await site.CallAsync("catalog_content_detail", new { contentLink = link }, "catalog-token")).Status);
    }

    [Theory]
    [InlineData("NoSuchType", "mens", "Content type 'NoSuchType' could not be found.")]
    [InlineData("FashionVariant", "P-OXFORD", "EntryContentBase can only be created under NodeContent or CatalogContent.")]
    public async Task Create_refuses_an_unknown_type_or_a_parent_that_cannot_hold_it_with_400(string contentType, string parent, string message)
    {
        // The FashionVariant row is refused for its parent, not its type: an entry may sit only
        // under a node or a catalog.
        var done = await Change("catalog_content_create", new { parentLink = Link(await Detail(parent)), contentType, name = "Anything" });

        Assert.Equal(400, done.Json.GetProperty("statusCode").GetInt32());
        Assert.Contains(message, Text(done.Json, "message"));
    }

    [Fact]
    public async Task A_caller_who_may_create_but_not_publish_gets_an_unpublished_draft()
    {
        // catalog-token is expected to hold create but not publish rights under new-arrivals,
        // which keeps the new item a draft.
        var parent = Link(await Detail("new-arrivals"));

        var created = Created(await Change("catalog_content_create", new { parentLink = parent, contentType = "FashionProduct", name = "Pique Polo" }));

        Assert.False(created.GetProperty("published").GetBoolean());
        Assert.Equal("Checked Out", Text(await Detail(Text(created, "code")), "status"));
    }

    [Fact]
    public async Task An_update_the_caller_may_not_publish_stays_a_draft_that_the_next_update_continues()
    {
        // The first update only saves a draft, so the published name stays New Arrivals.
        await Change("catalog_content_update", new { code = "new-arrivals", mode = "Replace", name = "Just In" });
        Assert.Equal("New Arrivals", Text(await Detail("new-arrivals"), "name"));

        // The admin update sends only displayName, yet the result keeps the draft's Just In and
        // publishes both, so the second update builds on the saved draft rather than the published
        // version.
        await Change("catalog_content_update", new { code = "new-arrivals", mode = "Replace", displayName = "Just in this week" }, "admin-token");

        var detail = await Detail("new-arrivals");
        Assert.Equal(("Just In", "Just in this week", "Published"), (Text(detail, "name"), Text(detail, "displayName"), Text(detail, "status")));
    }

    [Theory]
    [InlineData("catalog_content_update", """{"code":"P-PROTO","mode":"Replace","name":"Jacket"}""", "Edit")]
    [InlineData("catalog_content_move", """{"code":"P-PROTO","newParentCode":"mens"}""", "Edit")]
    [InlineData("catalog_content_remove", """{"code":"P-PROTO"}""", "Delete")]
    [InlineData("catalog_content_create", """{"parentLink":"private-label","contentType":"FashionProduct","name":"Jacket"}""", "Create")]
    public async Task A_caller_without_the_right_on_the_item_is_refused_with_403(string tool, string parameters, string right)
    {
        // private-label is not readable with catalog-token, so its link is fetched with
        // admin-token and written into the JSON text before parsing.
        if (tool == "catalog_content_create")
        {
            parameters = parameters.Replace("\"private-label\"", $"\"{Link(await Detail("private-label", token: "admin-token"))}\"");
        }

        var done = await Change(tool, JsonDocument.Parse(parameters).RootElement);

        // Here the refusal is the confirmed reply's HTTP 403, and its message names the missing
        // right for that tool.
        Assert.Equal(HttpStatusCode.Forbidden, done.Status);
        Assert.StartsWith($"You do not have {right} access", Text(done.Json, "message"));
        // Reading the jacket as admin afterwards proves that no refused call changed it.
        Assert.Equal("Prototype Jacket", Text(await Detail("P-PROTO", token: "admin-token"), "name"));
    }

    /// <summary>Calls the tool for its card, then posts the card to its callback.</summary>
    private async Task<ToolReply> Change(string tool, object parameters, string token = "catalog-token")
    {
        // A card that is not 200 stops the test here, so it never reaches ConfirmAsync.
        var card = await site.CallAsync(tool, parameters, token);
        Assert.Equal(HttpStatusCode.OK, card.Status);
        return await site.ConfirmAsync(card, token);
    }

    private async Task<JsonElement> Detail(string code, string? language = null, string token = "catalog-token")
    {
        var reply = await site.CallAsync("catalog_content_detail", new { code, language }, token);
        Assert.Equal(HttpStatusCode.OK, reply.Status);
        return reply.Json.GetProperty("contentDetail");
    }

    private static JsonElement Created(ToolReply reply)
    {
        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        // Only the first created item is returned, since each create here makes one.
        return reply.Json.GetProperty("contents")[0];
    }

    /// <summary>Additional properties keep their names' case (an anonymous object's would be sent camelCase).</summary>
    private static Dictionary<string, string> Properties(params (string Name, string Value)[] properties) =>
        properties.ToDictionary(p => p.Name, p => p.Value);

    private static string Link(JsonElement detail) => Text(detail, "contentLink");

    /// <summary>
    /// GetProperty throws when the field is missing, so a reply without the named field fails the
    /// test at once.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString()!;
}
