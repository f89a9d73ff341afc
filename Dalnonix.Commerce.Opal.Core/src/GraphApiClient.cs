/*
 * Sends a GraphQL query to the Dalnonix Graph service and hands back the service's answer as text.
 * The service's address is read from the setting Dalnonix:Graph:Address; the query is posted as
 * {"query": ...}. A failed call (transport error or a non-success status) throws, and the Graph
 * tools turn that into a 500 problem. An empty answer comes back as null.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;

namespace Dalnonix.Commerce.Opal.Core;

internal class GraphApiClient(HttpClient httpClient, IConfiguration configuration)
{
    public const string AddressSetting = "Dalnonix:Graph:Address";

    public async Task<string?> ExecuteGraphQueryAsync(string query, CancellationToken cancellationToken)
    {
        var address = configuration[AddressSetting]
            ?? throw new InvalidOperationException($"The setting {AddressSetting} is missing.");

        using var response = await httpClient.PostAsJsonAsync(address, new { query }, cancellationToken);
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        return body.Length == 0 ? null : body;
    }
}
