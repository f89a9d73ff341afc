using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Opal.Tools;
using EPiServer.Logging;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogQueryTool(GraphApiClient graphApiClient, CommerceToolGuard guard)
{
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogQueryTool));

    private readonly GraphApiClient _graphApiClient = graphApiClient;
    private readonly CommerceToolGuard _guard = guard;

    /// <summary>
    /// Queries Commerce catalog content (catalogs, categories, products, variants).
    /// Supports filtering by content type, name, code, and retrieving catalog items with their metadata
    /// </summary>
    [OpalTool(Name = "catalog_query")]
    [Description("Queries Commerce catalog content using GraphQL. Supports filtering by content type " +
                "(Catalog, NodeContent, ProductContent, VariationContent), name, code, and other " +
                "catalog-specific properties. Returns catalog items with their details. ContentLink's format is ID__ProviderName. " +
                "ACCESS NOTE: results come from the Content Graph index and are gated by the Catalog management-area role only - they are NOT " +
                "filtered by per-item access rights, and no AccessRights are reported. A user may therefore see an item here that they cannot open, " +
                "change, or delete. Use 'catalog_content_detail' or 'catalog_content_search' when per-item rights matter.")]
    [OpalAuthorization("OptiID", "default", true)]
    public async Task<object> ExecuteAsync(
        CatalogQueryParameters parameters,
        OpalToolContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogQueryTool>(context);
        if (refusal is not null)
        {
            return CommerceAccessRefusal.ForCatalog(refusal);
        }

        _logger.Invoked(CatalogToolName, parameters);
        try
        {
            var query = BuildQuery(parameters);
            _logger.ContentProperties(CatalogToolName, "queried with", new { Query = query });


            var result = await _graphApiClient.ExecuteGraphQueryAsync(query, context.CancellationToken);

            if (result is null)
            {
                _logger.Rejected(CatalogToolName, StatusCodes.Status404NotFound, "No catalog content was returned");
                return Results.Problem(
                    detail: "No catalog content was returned",
                    statusCode: StatusCodes.Status404NotFound
                );
            }

            _logger.Succeeded(CatalogToolName, "Content Graph returned a result");

            return result;
        }
        catch (Exception ex)
        {
            _logger.Failed(CatalogToolName, ex);

            return Results.Problem(
                detail: ex.Message,
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Graph API search for catalog failed"
            );
        }
    }

    /// <summary>
    /// Builds a GraphQL query based on search parameters
    /// </summary>
    private static string BuildQuery(CatalogQueryParameters parameters)
    {
        var filters = new List<string>();

        // Add content type filter
        if (!string.IsNullOrWhiteSpace(parameters.ContentType))
            filters.Add($"ContentType: {{ in: \"{Escape(parameters.ContentType)}\" }}");


        // Add name filter
        if (!string.IsNullOrWhiteSpace(parameters.Name))
            filters.Add($"Name: {{ like: \"%{Escape(parameters.Name)}%\" }}");

        // Add code filter (for NodeContent, ProductContent, VariationContent)
        if (!string.IsNullOrWhiteSpace(parameters.Code))
            filters.Add($"Code: {{ like: \"%{Escape(parameters.Code)}%\" }}");


        // Add parent filter
        if (!string.IsNullOrWhiteSpace(parameters.ParentId))
        {
            var parentId = int.TryParse(parameters.ParentId, out var id)
                ? id.ToString()
                : "\"" + Escape(parameters.ParentId) + "\"";
            filters.Add($"ParentLink: {{ Id: {{ eq: {parentId} }} }}");
        }

        // Add availability filter
        if (parameters.IsAvailable.HasValue)
            filters.Add($"IsAvailable: {{ eq: {parameters.IsAvailable.Value.ToString().ToLower()} }}");

        // Build the where clause
        var whereClause = filters.Count > 0
            ? $"(where: {{ {string.Join(" ", filters)} }}, limit: {parameters.Limit})"
            : $"(limit: {parameters.Limit})";

        return $$"""

                     query CatalogQuery {
                         Content {{whereClause}} {
                             total
                             items {
                                 Name
                                 ContentType
                                 ContentLink {
                                     Id
                                     ProviderName
                                 }
                                 ParentLink {
                                     Id
                                     ProviderName
                                 }
                                 ... on CatalogContent {
                                     DefaultCurrency
                                     DefaultLanguage
                                     WeightBase
                                     LengthBase
                                 }
                                 ... on NodeContent {
                                     Code
                                     DisplayName
                                     SeoUri
                                 }
                                 ... on ProductContent {
                                     Code
                                     DisplayName
                                     SeoUri
                                 }
                                 ... on VariationContent {
                                     Code
                                     DisplayName
                                     SeoUri
                                     PricePerMarket {
                                         Currency
                                         MarketId
                                         Price
                                     }
                                 }
                                 Created
                                 Changed
                                 Language {
                                     Name
                                     DisplayName
                                 }
                             }
                         }
                     }
     """;
    }

    /// <summary>
    /// Escapes a value for use inside a GraphQL string literal.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

    private const string CatalogToolName = "catalog_query";

}

/// <summary>
/// Parameters for querying Commerce catalog content. All filters are optional.
/// </summary>
[Description("Parameters for querying Commerce catalog content. All filters are optional.")]
internal class CatalogQueryParameters
{
    [Description("Optional. Filter by content type. Valid values: CatalogContent, NodeContent, ProductContent, VariationContent. Leave empty for all types.")]
    public string? ContentType { get; set; }

    [Description("Optional. Filter by name (partial match). Example: 'Fashion' will match 'Fashion Catalog', 'Women Fashion', etc.")]
    public string? Name { get; set; }

    [Description("Optional. Filter by catalog code (partial match). Example: 'SKU-' will match 'SKU-001', 'SKU-002', etc.")]
    public string? Code { get; set; }

    [Description("Optional. Filter by parent content ID. Use to get children of a specific catalog or category.")]
    public string? ParentId { get; set; }

    [Description("Optional. Filter by availability status (for products/variants). True = available, False = not available, null = all.")]
    public bool? IsAvailable { get; set; }

    [Description("Optional. Maximum number of results to return. Default is 50.")]
    public int Limit { get; set; } = 50;
}
