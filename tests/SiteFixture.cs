// The site started in process, and calls to its tools made the way the assistant makes them.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Dalnonix.Commerce.Opal.Tests;

public sealed class SiteFixture : WebApplicationFactory<Program>
{
    public async Task<ToolReply> CallAsync(string tool, object? parameters, string? token = "admin-token") =>
        await PostAsync($"/tools/{tool}", parameters, token);

    /// <summary>Posts a card's field values to the URL of the card's action.</summary>
    public async Task<ToolReply> ConfirmAsync(ToolReply card, string? token = "admin-token", IDictionary<string, string>? changes = null)
    {
        var island = card.Json.GetProperty("configuration").GetProperty("islands")[0];
        var fields = island.GetProperty("fields").EnumerateArray()
            .ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("value").GetString());
        foreach (var (name, value) in changes ?? new Dictionary<string, string>())
        {
            fields[name] = value;
        }

        return await PostAsync(island.GetProperty("actions")[0].GetProperty("endpoint").GetString()!, fields, token);
    }

    public async Task<ToolReply> PostAsync(string url, object? parameters, string? token)
    {
        var client = CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(new { parameters }) };
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        var response = await client.SendAsync(request);
        return new ToolReply(response.StatusCode, await response.Content.ReadAsStringAsync());
    }
}

public sealed record ToolReply(HttpStatusCode Status, string Body)
{
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}
