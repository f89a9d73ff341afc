// Marketing tools over HTTP against the seeded campaigns: Summer Sale (active, US and SE), Black Friday
// (inactive, SE and DE, read-only for marketing) and Executive Preview (admins only), with their promotions.
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

/// <summary>
/// Read-only calls made as the marketing caller. xunit builds one SiteFixture for this class and
/// shares it among its tests, so every expectation here rests on the seeded data described above.
/// </summary>
public class MarketingReadTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    /// <summary>
    /// Token sent with each call in this class; the last test swaps in the orders token to show
    /// that these tools need the marketing role.
    /// </summary>
    private const string Marketer = "marketing-token";

    [Fact]
    public async Task Campaign_types_list_names_the_campaign_type()
    {
        var reply = await site.CallAsync("campaign_types_list", new { }, Marketer);

        // Assert.Single requires exactly one campaign type in the list, so a second type would
        // fail this test.
        var type = Assert.Single(reply.Json.GetProperty("types").EnumerateArray());
        Assert.Equal("EPiServer.Commerce.Marketing.SalesCampaign", type.GetProperty("fullName").GetString());
    }

    [Fact]
    public async Task Promotion_types_list_offers_each_promotion_type_by_full_name()
    {
        var reply = await site.CallAsync("promotion_types_list", new { }, Marketer);

        // Each suggestion carries a full type name in value; Contains only checks that these three
        // are among them, so more types may be offered.
        var values = reply.Json.GetProperty("suggestions").EnumerateArray().Select(s => s.GetProperty("value").GetString()).ToList();
        Assert.Contains("EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems", values);
        Assert.Contains("EPiServer.Commerce.Marketing.Promotions.SpendAmountGetPercentageDiscount", values);
        Assert.Contains("EPiServer.Commerce.Marketing.Promotions.SpendAmountGetShippingDiscount", values);
    }

    /// <summary>
    /// Each row gives a tool, a JSON filter, the expected comma-joined names in reply order and how
    /// many matches the marketer cannot read. An empty campaign filter returns the two readable
    /// campaigns and withholds one, the admins-only Executive Preview; 'de' matches the DE market
    /// of Black Friday regardless of case. The last row shows a short type name is enough for
    /// contentType, and that an unreadable promotion of that type is counted rather than listed.
    /// </summary>
    [Theory]
    [InlineData("campaign_filter", "{}", "Summer Sale,Black Friday", 1)]
    [InlineData("campaign_filter", """{"isActive":true}""", "Summer Sale", 1)]
    [InlineData("campaign_filter", """{"markets":["de"]}""", "Black Friday", 0)]
    [InlineData("campaign_filter", """{"validFrom":"2025-06-01","validUntil":"2025-09-01"}""", "Summer Sale", 0)]
    [InlineData("promotion_filter", """{"name":"Shipping"}""", "Free Shipping Over 50", 0)]
    [InlineData("promotion_filter", """{"isActive":false}""", "Free Shipping Over 50,Twenty Percent Off Shoes", 0)]
    [InlineData("promotion_filter", """{"markets":["DE"]}""", "Twenty Percent Off Shoes", 0)]
    [InlineData("promotion_filter", """{"validFrom":"2025-11-01"}""", "Twenty Percent Off Shoes", 0)]
    [InlineData("promotion_filter", """{"contentType":"BuyFromCategoryGetItemDiscount"}""", "Twenty Percent Off Shoes", 1)]
    public async Task Filter_narrows_and_counts_unreadable_matches(string tool, string filter, string names, int withheld)
    {
        var reply = await site.CallAsync(tool, JsonDocument.Parse(filter).RootElement, Marketer);

        // Names are compared as one joined string, so the order in which the tool returns items is
        // checked too; campaign_filter answers under campaigns and promotion_filter under
        // promotions.
        Assert.Equal(names, Names(reply.Json.GetProperty(tool == "campaign_filter" ? "campaigns" : "promotions"), "name"));
        Assert.Equal(withheld, reply.Json.GetProperty("withheldCount").GetInt32());
    }

    [Fact]
    public async Task Campaign_detail_finds_by_id_and_by_name_and_lists_readable_promotions()
    {
        // The first call finds the campaign by its id. The second passes a padded lower-case name,
        // so name lookup trims and ignores case; that call also asks for additional details and is
        // the one checked for promotions and access rights.
        var byId = await site.CallAsync("campaign_detail", new { identifier = "510" }, Marketer);
        Assert.Equal("Summer Sale", byId.Json.GetProperty("campaign").GetProperty("name").GetString());

        var byName = await site.CallAsync("campaign_detail", new { identifier = " summer sale ", includeAdditionalDetails = true }, Marketer);
        var campaign = byName.Json.GetProperty("campaign");
        Assert.Equal("510", campaign.GetProperty("id").GetString());
        // Three readable promotions of the campaign come back in this order, and one more in it is
        // only counted as withheld.
        Assert.Equal("Buy 3 Shirts Get 1 Free,Spend 100 Save 10 Percent,Free Shipping Over 50", Names(campaign.GetProperty("promotions"), "name"));
        Assert.Equal(1, campaign.GetProperty("promotionsWithheldCount").GetInt32());
        Assert.True(campaign.GetProperty("accessRights").GetProperty("canEdit").GetBoolean());
    }

    /// <summary>
    /// Executive Preview exists but is admins-only, yet it answers with the same 404 as names that
    /// match nothing; '514' is looked up as an id.
    /// </summary>
    [Theory]
    [InlineData("campaign_detail", "No Such Campaign")]
    [InlineData("campaign_detail", "Executive Preview")]
    [InlineData("promotion_detail", "No Such Promotion")]
    [InlineData("promotion_detail", "514")]
    public async Task Detail_answers_404_for_an_unknown_or_unreadable_item(string tool, string identifier)
    {
        var reply = await site.CallAsync(tool, new { identifier }, Marketer);

        // The 404 is read from statusCode in the reply body, not from the HTTP status, unlike the
        // 403 check at the end of this class.
        Assert.Equal(404, reply.Json.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task Promotion_detail_finds_by_name_ignoring_case_with_banner_and_properties()
    {
        // The upper-case name shows promotion lookup ignores case. The banner is checked by its
        // suffix and an http prefix, so it must come back as an absolute URL whatever the host is.
        var reply = await site.CallAsync("promotion_detail", new { identifier = "BUY 3 SHIRTS GET 1 FREE", includeAdditionalDetails = true }, Marketer);

        var promotion = reply.Json.GetProperty("promotion");
        Assert.Equal("511", promotion.GetProperty("id").GetString());
        Assert.Equal("BuyQuantityGetFreeItems", promotion.GetProperty("promotionType").GetString());
        Assert.Equal("510", promotion.GetProperty("campaignId").GetString());
        Assert.EndsWith("/globalassets/summer-banner.jpg", promotion.GetProperty("banner").GetString());
        Assert.StartsWith("http", promotion.GetProperty("banner").GetString());
        // Properties are listed by underscore-joined paths; promotion_properties reports this one
        // as nested.
        Assert.Contains("Condition_RequiredQuantity", Names(promotion.GetProperty("properties"), "path"));

        var byId = await site.CallAsync("promotion_detail", new { identifier = "512" }, Marketer);
        Assert.Equal("SAVE10", byId.Json.GetProperty("promotion").GetProperty("couponCode").GetString());
        // Promotion 512 is fetched by id to check its coupon code and that it reports a schedule.
        Assert.True(byId.Json.GetProperty("promotion").GetProperty("isScheduled").GetBoolean());
    }

    /// <summary>
    /// With no market, all four readable promotions are ranked and one is withheld; the de market
    /// leaves only Twenty Percent Off Shoes and withholds nothing. The expected string fixes the
    /// ranking order.
    /// </summary>
    [Theory]
    [InlineData(null, "Spend 100 Save 10 Percent,Buy 3 Shirts Get 1 Free,Free Shipping Over 50,Twenty Percent Off Shoes", 1)]
    [InlineData("de", "Twenty Percent Off Shoes", 0)]
    public async Task Promotion_list_by_sales_ranks_readable_promotions_by_orders(string? marketId, string names, int withheld)
    {
        var reply = await site.CallAsync("promotion_list_by_sales", new { marketId }, Marketer);

        Assert.Equal(names, Names(reply.Json.GetProperty("promotions"), "promotionName"));
        Assert.Equal(withheld, reply.Json.GetProperty("withheldCount").GetInt32());
    }

    [Fact]
    public async Task Promotion_properties_lists_editable_paths_with_their_rules()
    {
        // The type is given in lower case and without its namespace, so the tool resolves a short
        // name regardless of case.
        var reply = await site.CallAsync("promotion_properties", new { promotionType = "buyquantitygetfreeitems" }, Marketer);

        // ToDictionary throws on a duplicate key, so this also requires the tool to list each path
        // once.
        var properties = reply.Json.GetProperty("properties").EnumerateArray().ToDictionary(p => p.GetProperty("propertyPath").GetString()!);
        var quantity = properties["Condition_RequiredQuantity"];
        Assert.Equal("Int32", quantity.GetProperty("propertyType").GetString());
        Assert.True(quantity.GetProperty("isRequired").GetBoolean());
        Assert.True(quantity.GetProperty("isNested").GetBoolean());
        Assert.Equal(1000, quantity.GetProperty("maxValue").GetInt32());
        // Collection properties are reported with their generic type written out, here a list of
        // content references.
        Assert.Equal("IList<ContentReference>", properties["Condition_Items"].GetProperty("propertyType").GetString());
        // ContentLink must not appear among the editable paths.
        Assert.DoesNotContain("ContentLink", properties.Keys);
    }

    /// <summary>
    /// Campaign types are accepted here as well as promotion types; each row lists the required
    /// property names as one comma-separated string.
    /// </summary>
    [Theory]
    [InlineData("EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems", "Name,Condition,FreeItem")]
    [InlineData("EPiServer.Commerce.Marketing.SalesCampaign", "Name,ValidFrom,ValidUntil")]
    public async Task Get_validator_properties_lists_required_properties(string type, string names)
    {
        var reply = await site.CallAsync("get_validator_properties", new { promotionType = type }, Marketer);

        // Both sides are sorted before comparing, so only the set of required names matters, not
        // the order the tool gives them in.
        Assert.Equal(names.Split(',').Order(), reply.Json.GetProperty("properties").EnumerateArray().Select(p => p.GetString()).Order());
    }

    [Theory]
    [InlineData("promotion_properties")]
    [InlineData("get_validator_properties")]
    public async Task Unknown_promotion_type_answers_404(string tool)
    {
        // Both type-based tools answer an unknown type with 404 in the reply body.
        var reply = await site.CallAsync(tool, new { promotionType = "NoSuchPromotion" }, Marketer);

        Assert.Equal(404, reply.Json.GetProperty("statusCode").GetInt32());
    }

    [Fact]
    public async Task Caller_without_the_marketing_role_is_refused_with_403()
    {
        var reply = await site.CallAsync("campaign_filter", new { }, "orders-token");

        // This refusal is checked on the HTTP status of the reply, not on a statusCode in its
        // body.
        Assert.Equal(HttpStatusCode.Forbidden, reply.Status);
    }

    /// <summary>
    /// Joins one string property of each array item with commas and no spaces, the form the
    /// expected names are written in; a null value becomes an empty segment.
    /// </summary>
    private static string Names(JsonElement items, string property) =>
        string.Join(",", items.EnumerateArray().Select(i => i.GetProperty(property).GetString()));
}

/// <summary>
/// Tests that create or change campaigns and promotions, then read the result back through the read
/// tools. CreateCampaignAsync gives a test a fresh campaign; the other tests act on seeded
/// promotions or on copies of them.
/// </summary>
public class MarketingChangeTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    private const string Marketer = "marketing-token";

    [Fact]
    public async Task Campaign_create_card_confirms_into_a_campaign_the_filter_lists()
    {
        // The new campaign gets description Seasonal and fixed dates from CreateCampaignAsync.
        var id = await CreateCampaignAsync("Autumn Offers");

        var listed = await site.CallAsync("campaign_filter", new { }, Marketer);
        // LinkedId returns the id as a string, but the filter lists ids as JSON numbers, hence
        // GetInt32().ToString() for the match.
        var campaign = listed.Json.GetProperty("campaigns").EnumerateArray().Single(c => c.GetProperty("id").GetInt32().ToString() == id);
        Assert.Equal("Autumn Offers", campaign.GetProperty("name").GetString());
        Assert.Equal(new DateTime(2026, 9, 1), campaign.GetProperty("validFrom").GetDateTime());
    }

    [Fact]
    public async Task Campaign_create_refuses_an_end_before_the_start()
    {
        var card = await site.CallAsync("campaign_create", new { name = "Backwards", validFrom = "2026-09-30", validUntil = "2026-09-01" }, Marketer);

        // The 400 and its message are asserted on the confirmation reply, not on the card.
        var reply = await site.ConfirmAsync(card, Marketer);

        Assert.Equal(400, reply.Json.GetProperty("statusCode").GetInt32());
        Assert.Equal("End date must be after start date", reply.Json.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Campaign_update_renames_and_keeps_the_description_when_none_is_given()
    {
        var id = await CreateCampaignAsync("Winter Offers");

        // campaign_update answers with statusCode 200 straight away, with no card to confirm; only
        // a name is passed, and the description set by CreateCampaignAsync is expected to survive.
        var reply = await site.CallAsync("campaign_update", new { id, name = "Winter Deals" }, Marketer);

        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        var campaign = (await site.CallAsync("campaign_detail", new { identifier = id }, Marketer)).Json.GetProperty("campaign");
        Assert.Equal("Winter Deals", campaign.GetProperty("name").GetString());
        Assert.Equal("Seasonal", campaign.GetProperty("description").GetString());
    }

    /// <summary>
    /// The first row passes a campaign id and a short type name. The second passes a lower-case
    /// campaign name and a full type name with the admin token, since Black Friday is read-only for
    /// marketing.
    /// </summary>
    [Theory]
    [InlineData("510", "SpendAmountGetShippingDiscount", Marketer)]
    [InlineData("black friday", "EPiServer.Commerce.Marketing.Promotions.BuyQuantityGetFreeItems", "admin-token")]
    public async Task Promotion_create_makes_a_promotion_of_the_type_in_the_campaign(string campaign, string type, string token)
    {
        var card = await site.CallAsync("promotion_create", new { name = "New " + type, campaign, promotionType = type }, token);

        var created = await site.ConfirmAsync(card, token);

        var promotion = (await site.CallAsync("promotion_detail", new { identifier = LinkedId(created) }, token)).Json.GetProperty("promotion");
        Assert.Equal("New " + type, promotion.GetProperty("name").GetString());
        // Checks that the requested type ends with the reported promotionType, so a short type
        // name in the reply fits both the short and the full names passed in.
        Assert.EndsWith(promotion.GetProperty("promotionType").GetString()!, type);
    }

    /// <summary>
    /// An unknown type fails at confirmation with 500 and a message naming promotion_types_list; an
    /// unknown campaign fails with 400 and a not found message.
    /// </summary>
    [Theory]
    [InlineData("510", "NoSuchPromotion", 500, "promotion_types_list")]
    [InlineData("No Such Campaign", "BuyQuantityGetFreeItems", 400, "not found")]
    public async Task Promotion_create_refuses_an_unknown_type_or_campaign(string campaign, string type, int status, string message)
    {
        var card = await site.CallAsync("promotion_create", new { name = "Never", campaign, promotionType = type }, Marketer);

        var reply = await site.ConfirmAsync(card, Marketer);

        Assert.Equal(status, reply.Json.GetProperty("statusCode").GetInt32());
        Assert.Contains(message, reply.Json.GetProperty("message").GetString());
    }

    /// <summary>
    /// An empty campaignId puts the copy in the source's own campaign, 510; 530 places it in that
    /// campaign instead. Both rows use the admin token.
    /// </summary>
    [Theory]
    [InlineData("", "510")]
    [InlineData("530", "530")]
    public async Task Promotion_clone_copies_into_the_same_or_another_campaign(string campaignId, string expectedCampaign)
    {
        var card = await site.CallAsync("promotion_clone", new { promotionId = "513", campaignId }, "admin-token");

        var cloned = await site.ConfirmAsync(card, "admin-token");

        var copy = (await site.CallAsync("promotion_detail", new { identifier = LinkedId(cloned), includeAdditionalDetails = true }, "admin-token")).Json.GetProperty("promotion");
        Assert.NotEqual("513", copy.GetProperty("id").GetString());
        Assert.Equal("Free Shipping Over 50", copy.GetProperty("name").GetString());
        Assert.Equal(expectedCampaign, copy.GetProperty("campaignId").GetString());
        Assert.Equal("SpendAmountGetShippingDiscount", copy.GetProperty("promotionType").GetString());
        // Calling promotion_dynamic_update with only an id lists current values without changing
        // anything, which is how the copied condition amount is read.
        var editable = await site.CallAsync("promotion_dynamic_update", new { id = LinkedId(cloned) }, "admin-token");
        Assert.Equal(50m, CurrentValue(editable, "Condition_Amount").GetDecimal());
    }

    /// <summary>
    /// A copy of 511 has no schedule, no redemption limits and a null validFrom; a copy of 512 has
    /// both, and its start time is serialized without an offset.
    /// </summary>
    [Theory]
    [InlineData("511", false, null)]
    [InlineData("512", true, "2025-07-01T00:00:00")]
    public async Task Promotion_clone_carries_a_schedule_and_limits_only_where_the_source_has_them(string promotionId, bool has, string? validFrom)
    {
        var cloned = await site.ConfirmAsync(await site.CallAsync("promotion_clone", new { promotionId }, Marketer), Marketer);

        var copy = (await site.CallAsync("promotion_detail", new { identifier = LinkedId(cloned) }, Marketer)).Json.GetProperty("promotion");
        Assert.Equal(has, copy.GetProperty("isScheduled").GetBoolean());
        Assert.Equal(has, copy.GetProperty("hasRedemptionLimits").GetBoolean());
        Assert.Equal(validFrom, copy.GetProperty("validFrom").GetString());
    }

    [Fact]
    public async Task Names_find_the_callers_own_item_before_an_unreadable_one_of_that_name()
    {
        // The marketer creates a second campaign named like the admins-only one, so the name now
        // matches one readable and one unreadable campaign.
        var campaignId = await CreateCampaignAsync("Executive Preview");
        var campaign = await site.CallAsync("campaign_detail", new { identifier = "Executive Preview" }, Marketer);
        Assert.Equal(campaignId, campaign.Json.GetProperty("campaign").GetProperty("id").GetString());

        // The campaign argument of promotion_create is resolved by name the same way, so the
        // promotion lands in the new campaign, not the seeded one.
        var card = await site.CallAsync("promotion_create",
            new { name = "Staff Pick Discount", campaign = "Executive Preview", promotionType = "SpendAmountGetShippingDiscount" }, Marketer);
        var created = await site.ConfirmAsync(card, Marketer);

        var promotion = (await site.CallAsync("promotion_detail", new { identifier = "Staff Pick Discount" }, Marketer)).Json.GetProperty("promotion");
        Assert.Equal(LinkedId(created), promotion.GetProperty("id").GetString());
        Assert.Equal(campaignId, promotion.GetProperty("campaignId").GetString());
    }

    [Fact]
    public async Task Promotion_update_changes_name_state_and_priority()
    {
        // The update applies at once with statusCode 200; fields left out, such as description,
        // keep their seeded values.
        var reply = await site.CallAsync("promotion_update", new { id = "512", name = "Spend 100 Save More", isActive = false, priority = 3 }, Marketer);

        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        var promotion = (await site.CallAsync("promotion_detail", new { identifier = "512" }, Marketer)).Json.GetProperty("promotion");
        Assert.Equal("Spend 100 Save More", promotion.GetProperty("name").GetString());
        Assert.False(promotion.GetProperty("isActive").GetBoolean());
        Assert.Equal(3, promotion.GetProperty("priority").GetInt32());
        Assert.Equal("Ten percent off orders over 100", promotion.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Promotion_dynamic_update_lists_current_values_then_changes_paths()
    {
        // A call with only an id reads current values; the next call passes properties and applies
        // them.
        var before = await site.CallAsync("promotion_dynamic_update", new { id = "511" }, Marketer);
        Assert.Equal(3, CurrentValue(before, "Condition_RequiredQuantity").GetInt32());

        // Keys match paths regardless of case, as condition_requiredQuantity shows; list paths
        // take id strings, and Coupon_Code sets the couponCode that promotion_detail reports.
        var reply = await site.CallAsync("promotion_dynamic_update",
            new { id = "511", properties = new Dictionary<string, object> { ["condition_requiredQuantity"] = 5, ["Condition_Items"] = new[] { "590" }, ["Coupon_Code"] = "SHIRTS" } }, Marketer);

        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        var detail = await site.CallAsync("promotion_detail", new { identifier = "511" }, Marketer);
        Assert.Equal("SHIRTS", detail.Json.GetProperty("promotion").GetProperty("couponCode").GetString());
        var after = await site.CallAsync("promotion_dynamic_update", new { id = "511" }, Marketer);
        Assert.Equal(5, CurrentValue(after, "Condition_RequiredQuantity").GetInt32());
        // Content references read back as id strings.
        Assert.Equal("590", CurrentValue(after, "Condition_Items")[0].GetString());
    }

    [Fact]
    public async Task Confirm_dynamic_update_applies_the_same_change()
    {
        // Posting straight to the confirm callback, with no card fetched first, also applies a
        // change; the double 12.5 reads back as the decimal 12.5.
        var reply = await site.PostAsync("/tools/promotion_dynamic_update/callbacks/ConfirmDynamicUpdate",
            new { id = "512", properties = new Dictionary<string, object> { ["Discount_Percentage"] = 12.5 } }, Marketer);

        Assert.Equal(200, reply.Json.GetProperty("statusCode").GetInt32());
        var after = await site.CallAsync("promotion_dynamic_update", new { id = "512" }, Marketer);
        Assert.Equal(12.5m, CurrentValue(after, "Discount_Percentage").GetDecimal());
    }

    /// <summary>
    /// Rows: a path the type lacks, text for an Int32 path, a non-numeric id, and promotion 521,
    /// which the marketer may not edit and which answers 403 rather than 400.
    /// </summary>
    [Theory]
    [InlineData("511", "Condition_NoSuchThing", 400)]
    [InlineData("511", "Condition_RequiredQuantity", 400)]
    [InlineData("abc", "Priority", 400)]
    [InlineData("521", "Priority", 403)]
    public async Task Confirm_dynamic_update_refuses_bad_ids_paths_values_and_callers_without_rights(string id, string path, int status)
    {
        // Priority gets a valid integer, so the abc and 521 rows fail on their id and on rights
        // alone; every other path gets the text many.
        object value = path == "Priority" ? 1 : "many";
        var reply = await site.PostAsync("/tools/promotion_dynamic_update/callbacks/ConfirmDynamicUpdate",
            new { id, properties = new Dictionary<string, object> { [path] = value } }, Marketer);

        Assert.Equal(status, reply.Json.GetProperty("statusCode").GetInt32());
    }

    [Theory]
    [InlineData("promotion_update")]
    [InlineData("campaign_update")]
    public async Task Update_without_edit_rights_is_refused_with_403(string tool)
    {
        // The campaign and promotion used here are ones the marketer is refused edit rights on.
        var id = tool == "campaign_update" ? "520" : "521";

        var reply = await site.CallAsync(tool, new { id, name = "Taken over" }, Marketer);

        Assert.Equal(403, reply.Json.GetProperty("statusCode").GetInt32());
    }

    /// <summary>
    /// Creates a campaign through its card and confirmation, asserts the 200, and returns the new
    /// id taken from the edit link.
    /// </summary>
    private async Task<string> CreateCampaignAsync(string name)
    {
        var card = await site.CallAsync("campaign_create",
            new { name, description = "Seasonal", validFrom = "2026-09-01", validUntil = "2026-11-30" }, Marketer);
        var created = await site.ConfirmAsync(card, Marketer);
        Assert.Equal(200, created.Json.GetProperty("statusCode").GetInt32());
        return LinkedId(created);
    }

    /// <summary>The id at the end of a reply's edit link.</summary>
    private static string LinkedId(ToolReply reply) =>
        reply.Json.GetProperty("linkUrl").GetString()!.Split(":///")[1];

    /// <summary>
    /// Returns currentValue of the one property whose path matches exactly, in case too, unlike the
    /// tool's own path matching; Single throws if the path is missing or listed twice.
    /// </summary>
    private static JsonElement CurrentValue(ToolReply editable, string path) =>
        editable.Json.GetProperty("promotion").GetProperty("properties").EnumerateArray()
            .Single(p => p.GetProperty("path").GetString() == path).GetProperty("currentValue");
}
