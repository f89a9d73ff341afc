/*
 * Exercises the Graph-backed tools through the shared site: catalog_query with its filters, the
 * two tools that run a hand-written query, the schema tool, role refusal, and what happens when
 * the Graph address is unreachable. Replies carry GraphQL-shaped JSON under data, which Items and
 * Fields unpack. The failure test builds its own host from the fixture with another Graph address
 * and sends the request itself.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalnonix.Commerce.Opal.Core;
using Microsoft.AspNetCore.Hosting;

namespace Dalnonix.Commerce.Opal.Tests;

public class GraphTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Catalog_query_returns_variants_with_their_prices_per_market()
    {
        var items = Items(await site.CallAsync("catalog_query", new { contentType = "VariationContent", name = "oxford" }, "catalog-token"));

        // The name filter matches part of a name, returning both oxford variants in this order.
        Assert.Equal(["V-OXFORD-BLUE-M", "V-OXFORD-WHITE-L"], items.Select(i => i.GetProperty("Code").GetString()));
        var prices = items[0].GetProperty("PricePerMarket").EnumerateArray()
            .Select(p => $"{p.GetProperty("MarketId").GetString()} {p.GetProperty("Price").GetDouble()} {p.GetProperty("Currency").GetString()}");
        // Each variant lists one price per market, US first, with the amount read as a number and
        // the currency beside it.
        Assert.Equal(["US 49 USD", "SE 499 SEK"], prices);
    }

    [Theory]
    [InlineData("ProductContent", "shirt", null, null, "P-OXFORD P-LINEN")]
    [InlineData(null, null, "V-DERBY", null, "V-DERBY-BROWN-42")]
    [InlineData("VariationContent", null, null, "womens", "V-COAT-GREY-S V-SCARF-RED")]
    public async Task Catalog_query_filters_by_type_name_code_and_parent(string? contentType, string? name, string? code, string? parentCode, string expected)
    {
        // The parent is passed as a numeric id, so the parent is first fetched by code and its
        // ContentLink.Id is turned into a string.
        var parentId = parentCode is null ? null : Items(await site.CallAsync("catalog_query", new { code = parentCode }, "catalog-token"))[0]
            .GetProperty("ContentLink").GetProperty("Id").GetInt32().ToString();

        var items = Items(await site.CallAsync("catalog_query", new { contentType, name, code, parentId }, "catalog-token"));

        // Distinct collapses repeated codes, so each expected code appears once even if the reply
        // repeats an item.
        Assert.Equal(expected, string.Join(" ", items.Select(i => i.GetProperty("Code").GetString()).Distinct()));
    }

    /// <summary>
    /// Both tools take the same query text under different parameter names, hence the dictionary
    /// keyed by the row's parameter.
    /// </summary>
    [Theory]
    [InlineData("com_graph_query_executor", "graphQLQuery")]
    [InlineData("commerce_search_graph", "query")]
    public async Task Hand_written_fulltext_search_returns_the_matches(string tool, string parameter)
    {
        // limit 1 caps items at one, while total with all true still counts both matches, and item
        // returns the first match.
        const string query = """
            { _Content(where: { _fulltext: { match: "leather derby" } }, limit: 1) {
                total(all: true)
                items { Name _fulltext ContentLink { Id ProviderName } } item { Name } } }
            """;

        var reply = await site.CallAsync(tool, new Dictionary<string, string> { [parameter] = query }, "catalog-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        var found = reply.Json.GetProperty("data").GetProperty("_Content");
        Assert.Equal(2, found.GetProperty("total").GetInt32());
        var item = Assert.Single(found.GetProperty("items").EnumerateArray());
        Assert.Equal("Leather Derby Shoe", item.GetProperty("Name").GetString());
        Assert.Equal("Leather Derby Shoe", item.GetProperty("_fulltext")[0].GetString());
        Assert.Equal("CatalogContent", item.GetProperty("ContentLink").GetProperty("ProviderName").GetString());
        Assert.Equal("Leather Derby Shoe", found.GetProperty("item").GetProperty("Name").GetString());
    }

    [Fact]
    public async Task Graph_schema_returns_the_types_queries_are_written_against()
    {
        var reply = await site.CallAsync("com_graph_schema", new { }, "catalog-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        var types = reply.Json.GetProperty("data").GetProperty("__schema").GetProperty("types").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!);
        // Query must offer exactly the Content and _Content fields, in that order.
        Assert.Equal(["Content", "_Content"], Fields(types["Query"]));
        Assert.Contains("PricePerMarket", Fields(types["VariationContent"]));
        Assert.Equal("INTERFACE", types["IContent"].GetProperty("kind").GetString());
    }

    [Fact]
    public async Task Caller_without_the_catalog_role_is_refused()
    {
        // Even a bare __typename query is refused for a caller without the catalog role.
        var reply = await site.CallAsync("com_graph_query_executor", new { graphQLQuery = "{ __typename }" }, "marketing-token");

        Assert.Equal(HttpStatusCode.Forbidden, reply.Status);
    }

    [Theory]
    [InlineData("catalog_query", "Graph API search for catalog failed")]
    [InlineData("commerce_search_graph", "Graph API search failed")]
    [InlineData("com_graph_query_executor", "Graph API search failed")]
    [InlineData("com_graph_schema", "Graph API search failed")]
    public async Task Failed_graph_call_becomes_a_500_problem(string tool, string title)
    {
        // The same site with the Graph address pointing at a path nothing serves.
        await using var broken = site.WithWebHostBuilder(b => b.UseSetting(GraphApiClient.AddressSetting, "http://127.0.0.1:5080/no-graph"));
        // The body carries both query and graphQLQuery, so the same request suits each tool
        // whichever name it reads.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/tools/{tool}")
        {
            Content = JsonContent.Create(new { parameters = new { query = "{ __typename }", graphQLQuery = "{ __typename }" } }),
            Headers = { Authorization = new("Bearer", "catalog-token") }
        };
        var response = await broken.CreateClient().SendAsync(request);
        var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        // Each tool turns the failed call into a 500 problem whose title names the search. Its
        // detail must mention 404, the answer from the unserved path.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(title, problem.GetProperty("title").GetString());
        Assert.Contains("404", problem.GetProperty("detail").GetString());
    }

    private static List<JsonElement> Items(ToolReply reply)
    {
        // A refused or failed call fails here on its status before any JSON is read.
        Assert.Equal(HttpStatusCode.OK, reply.Status);
        return [.. reply.Json.GetProperty("data").GetProperty("Content").GetProperty("items").EnumerateArray()];
    }

    private static List<string> Fields(JsonElement type) =>
        [.. type.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()!)];
}
