/*
 * Checks the site's start-up surface: the discovery document, the commerce_list_market tool and
 * its filters, the bearer-token guard, and the example_tool card round trip. Tool calls go through
 * SiteFixture, which posts parameters to /tools/{name}, while discovery is fetched with a plain
 * GET. Markets are compared as arrays of ids in reply order.
 */
using System.Net;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Tests;

public class StartTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Discovery_lists_tools_with_descriptions_and_parameters()
    {
        // Discovery is read without a token; functions are keyed by name, so a duplicate tool name
        // would make ToDictionary throw.
        var body = await site.CreateClient().GetStringAsync("/discovery");
        var tools = JsonDocument.Parse(body).RootElement.GetProperty("functions").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!);

        var markets = tools["commerce_list_market"];
        Assert.StartsWith("Lists all available markets", markets.GetProperty("description").GetString());
        // Single demands exactly one parameter named currency, which must be an optional string.
        var currency = markets.GetProperty("parameters").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "currency");
        Assert.Equal("string", currency.GetProperty("type").GetString());
        Assert.False(currency.GetProperty("required").GetBoolean());
        Assert.Equal("Test Commerce UI interactions.", tools["example_tool"].GetProperty("description").GetString());
    }

    [Fact]
    public async Task List_market_returns_seeded_markets_and_narrows_them()
    {
        var all = await site.CallAsync("commerce_list_market", new { }, "reader-token");
        Assert.Equal(HttpStatusCode.OK, all.Status);
        Assert.Equal(new[] { "US", "SE", "DE" }, MarketIds(all));

        // Each filter ignores case, since sek, EN and de still match, and isEnabledOnly drops DE.
        Assert.Equal(new string[] { "SE" }, MarketIds(await site.CallAsync("commerce_list_market", new { currency = "sek" }, "reader-token")));
        Assert.Equal(new string[] { "US", "SE" }, MarketIds(await site.CallAsync("commerce_list_market", new { language = "EN" }, "reader-token")));
        Assert.Equal(new string[] { "DE" }, MarketIds(await site.CallAsync("commerce_list_market", new { marketId = "de" }, "reader-token")));
        Assert.Equal(new string[] { "US", "SE" }, MarketIds(await site.CallAsync("commerce_list_market", new { isEnabledOnly = true }, "reader-token")));
    }

    [Fact]
    public async Task List_market_answers_404_problem_when_nothing_matches()
    {
        // An id matching no market gives 404 with a problem body rather than an empty list.
        var reply = await site.CallAsync("commerce_list_market", new { marketId = "XX" }, "reader-token");

        Assert.Equal(HttpStatusCode.NotFound, reply.Status);
        Assert.Equal("No markets found matching the criteria", reply.Json.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Guard_refuses_anonymous_caller_with_401()
    {
        // A null token sends no Authorization header at all; the 401 problem body repeats the
        // status code.
        var reply = await site.CallAsync("commerce_list_market", new { }, null);

        Assert.Equal(HttpStatusCode.Unauthorized, reply.Status);
        Assert.Equal(401, reply.Json.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Example_tool_card_posts_location_to_its_callback()
    {
        var card = await site.CallAsync("example_tool", new { }, null);
        Assert.Equal(HttpStatusCode.OK, card.Status);

        // ConfirmAsync takes the card's first island, replaces its location field with Oslo and
        // posts the fields to the first action's endpoint, without a token; the reply is plain
        // text, not JSON.
        var reply = await site.ConfirmAsync(card, null, new Dictionary<string, string> { ["location"] = "Oslo" });

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        Assert.Equal("The weather in Oslo is 22 degrees Celsius", reply.Body);
    }

    /// <summary>
    /// Collects marketId values in reply order, so the assertions above check order as well.
    /// </summary>
    private static string[] MarketIds(ToolReply reply) =>
        [.. reply.Json.GetProperty("markets").EnumerateArray().Select(m => m.GetProperty("marketId").GetString()!)];
}
