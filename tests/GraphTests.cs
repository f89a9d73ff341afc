using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalnonix.Commerce.Opal.Core;
using Microsoft.AspNetCore.Hosting;

namespace Dalnonix.Commerce.Opal.Tests;

public class GraphTests(SiteFixture site) : IClassFixture<SiteFixture>
{
    [Fact]
    public async Task Graph_schema_returns_the_types_queries_are_written_against()
    {
        var reply = await site.CallAsync("com_graph_schema", new { }, "catalog-token");

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        var types = reply.Json.GetProperty("data").GetProperty("__schema").GetProperty("types").EnumerateArray()
            .ToDictionary(t => t.GetProperty("name").GetString()!);
        Assert.Equal(["Content", "_Content"], Fields(types["Query"]));
        Assert.Contains("PricePerMarket", Fields(types["VariationContent"]));
        Assert.Equal("INTERFACE", types["IContent"].GetProperty("kind").GetString());
    }

    [Theory]
    // CQ     [InlineData("catalog_query")]
    [InlineData("commerce_search_graph")]
    [InlineData("com_graph_query_executor")]
    [InlineData("com_graph_schema")]
    public async Task Caller_without_the_catalog_role_is_refused(string tool)
    {
        var reply = await site.CallAsync(tool, new { query = "{ __typename }", graphQLQuery = "{ __typename }" }, "marketing-token");

        Assert.Equal(HttpStatusCode.Forbidden, reply.Status);
    }

    [Theory]
    // CQ     [InlineData("catalog_query", "Graph API search for catalog failed")]
    [InlineData("commerce_search_graph", "Graph API search failed")]
    [InlineData("com_graph_query_executor", "Graph API search failed")]
    [InlineData("com_graph_schema", "Graph API search failed")]
    public async Task Failed_graph_call_becomes_a_500_problem(string tool, string title)
    {
        // The same site with the Graph address pointing at a path nothing serves.
        await using var broken = site.WithWebHostBuilder(b => b.UseSetting(GraphApiClient.AddressSetting, "http://127.0.0.1:5080/no-graph"));
        var request = new HttpRequestMessage(HttpMethod.Post, $"/tools/{tool}")
        {
            Content = JsonContent.Create(new { parameters = new { query = "{ __typename }", graphQLQuery = "{ __typename }" } }),
            Headers = { Authorization = new("Bearer", "catalog-token") }
        };
        var response = await broken.CreateClient().SendAsync(request);
        var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(title, problem.GetProperty("title").GetString());
        Assert.Contains("404", problem.GetProperty("detail").GetString());
    }

    private static List<string> Fields(JsonElement type) =>
        [.. type.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()!)];
}
