/*
 * Stand-in for the Dalnonix Graph content-search service: its index of the catalog content and its
 * HTTP endpoint. The index is read from the host stand-in's catalog content at each query, so it is
 * always current; GraphSchema searches it. The site serves the service at POST /graph, taking
 * {"query": ...} and answering with the GraphQL result ({"data": ...} or {"errors": [...]}).
 */
using System.Globalization;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using GraphQL;
using GraphQL.SystemTextJson;
using GraphQL.Transport;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;

namespace Dalnonix.Stubs.Site.Graph;

internal sealed record GraphLink(int Id, string? ProviderName);

internal sealed record GraphLanguage(string Name, string DisplayName);

internal sealed record GraphPrice(string Currency, string MarketId, decimal Price);

internal sealed record GraphFacetValue(string Name, int Count);

internal sealed record GraphSearchResult(int Total, IReadOnlyList<GraphItem> Items, IReadOnlyList<GraphFacetValue> ContentTypeFacet);

/// <summary>One indexed catalog item. Type is the name of its GraphQL object type.</summary>
internal sealed record GraphItem
{
    public const string CatalogType = "CatalogContent";
    public const string VariationType = "VariationContent";
    public static readonly string[] TypeNames = [CatalogType, "NodeContent", "ProductContent", VariationType, "BundleContent", "PackageContent"];

    public required string Type { get; init; }
    public required IReadOnlyList<string> ContentType { get; init; }
    public required string Name { get; init; }
    public required GraphLink ContentLink { get; init; }
    public required GraphLink ParentLink { get; init; }
    public required GraphLanguage Language { get; init; }
    public DateTime Created { get; init; }
    public DateTime Changed { get; init; }
    public string? Status { get; init; }
    public bool IsAvailable { get; init; }
    public string? Code { get; init; }
    public string? DisplayName { get; init; }
    public string? SeoUri { get; init; }
    public string? DefaultCurrency { get; init; }
    public string? DefaultLanguage { get; init; }
    public string? WeightBase { get; init; }
    public string? LengthBase { get; init; }
    public IReadOnlyList<GraphPrice> PricePerMarket { get; init; } = [];

    /// <summary>The texts a fulltext search looks in.</summary>
    public IEnumerable<string> Searchable => new[] { Name, DisplayName, Code }.OfType<string>().Distinct();

    /// <summary>The searchable texts that matched the fulltext search that found this item.</summary>
    public IReadOnlyList<string> Fulltext { get; init; } = [];
}

internal static class GraphIndex
{
    public const string Path = "/graph";

    public static IServiceCollection AddGraphStandIn(this IServiceCollection services) => services
        .AddSingleton<GraphSchema>()
        .AddSingleton<IDocumentExecuter, DocumentExecuter>()
        .AddSingleton<IGraphQLTextSerializer, GraphQLSerializer>();

    public static IEndpointRouteBuilder MapGraphStandIn(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapPost(Path, async (HttpContext http, GraphSchema schema, IDocumentExecuter executer, IGraphQLTextSerializer serializer) =>
        {
            var request = await serializer.ReadAsync<GraphQLRequest>(http.Request.Body, http.RequestAborted);
            var result = await executer.ExecuteAsync(options =>
            {
                options.Schema = schema;
                options.Query = request?.Query;
                options.Variables = request?.Variables;
                options.RequestServices = http.RequestServices;
                options.CancellationToken = http.RequestAborted;
            });
            http.Response.ContentType = "application/json";
            await serializer.WriteAsync(http.Response.Body, result, http.RequestAborted);
        });
        return endpoints;
    }

    /// <summary>Every catalog item below the catalog root, once for each language it exists in.</summary>
    public static IEnumerable<GraphItem> Build(IServiceProvider services)
    {
        var loader = services.GetRequiredService<IContentLoader>();
        var prices = services.GetRequiredService<IPriceService>();
        var markets = services.GetRequiredService<IMarketService>().GetAllMarkets().ToList();
        foreach (var link in loader.GetDescendents(services.GetRequiredService<ReferenceConverter>().GetRootLink()))
        {
            if (!loader.TryGet(link, out CatalogContentBase master))
            {
                continue;
            }

            foreach (var language in master.ExistingLanguages)
            {
                if (loader.TryGet(link, new LoaderOptions { LanguageLoaderOption.Specific(language) }, out CatalogContentBase content))
                {
                    yield return content is VariationContent variation
                        ? Item(content) with { PricePerMarket = [.. markets.SelectMany(m => PricesIn(m, variation, prices))] }
                        : Item(content);
                }
            }
        }
    }

    /// <summary>The variation's prices valid now in the market, in any currency.</summary>
    private static IEnumerable<GraphPrice> PricesIn(IMarket market, VariationContent variation, IPriceService prices) =>
        prices.GetPrices(market.MarketId, DateTime.UtcNow, [new CatalogKey(variation.Code)], new PriceFilter())
            .Select(p => new GraphPrice(p.UnitPrice.Currency.CurrencyCode, market.MarketId.Value, p.UnitPrice.Amount));

    private static GraphItem Item(CatalogContentBase content)
    {
        // The class's name and its bases' up to the first one the schema has a type for.
        var names = new List<string>();
        for (var type = content.GetOriginalType(); type is not null && !names.Any(GraphItem.TypeNames.Contains); type = type.BaseType)
        {
            names.Add(type.Name);
        }

        var (code, displayName, seoUri) = content switch
        {
            NodeContent node => (node.Code, node.DisplayName, node.SeoUri),
            EntryContentBase entry => (entry.Code, entry.DisplayName, entry.SeoUri),
            _ => (null, null, null)
        };
        var catalog = content as CatalogContent;
        var now = DateTime.UtcNow;
        return new GraphItem
        {
            Type = names[^1],
            ContentType = names,
            Name = content.Name,
            ContentLink = new GraphLink(content.ContentLink.ID, content.ContentLink.ProviderName),
            ParentLink = new GraphLink(content.ParentLink.ID, content.ParentLink.ProviderName),
            Language = new GraphLanguage(content.Language.Name, content.Language.DisplayName),
            Created = content.Created,
            Changed = content.Changed,
            Status = content.Status.ToString(),
            IsAvailable = content.Status == VersionStatus.Published
                          && (content.StartPublish ?? DateTime.MinValue) <= now && (content.StopPublish ?? DateTime.MaxValue) > now,
            Code = code,
            DisplayName = displayName,
            SeoUri = seoUri,
            DefaultCurrency = catalog?.DefaultCurrency,
            DefaultLanguage = catalog?.DefaultLanguage,
            WeightBase = catalog?.WeightBase,
            LengthBase = catalog?.LengthBase
        };
    }

    /// <summary>True when every filter of the where input holds for the item.</summary>
    public static bool Matches(GraphItem item, IDictionary<string, object?> where) =>
        where.All(field => field.Value is not IDictionary<string, object?> filter || field.Key switch
        {
            "_fulltext" => TextMatches(item.Searchable, filter),
            "Name" => TextMatches([item.Name], filter),
            "Code" => TextMatches([item.Code], filter),
            "ContentType" => TextMatches(item.ContentType, filter),
            "ParentLink" => !filter.TryGetValue("Id", out var id) || id is not IDictionary<string, object?> operators
                            || TextMatches([item.ParentLink.Id, $"{item.ParentLink.Id}__{item.ParentLink.ProviderName}"], operators),
            "IsAvailable" => TextMatches([item.IsAvailable], filter),
            _ => true
        });

    public static string[] Words(string? phrase) =>
        phrase?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) ?? [];

    /// <summary>Values are compared as invariant text, so one rule serves strings, numbers and booleans.</summary>
    private static bool TextMatches(IEnumerable<object?> values, IDictionary<string, object?> operators)
    {
        var texts = values.Select(Text).OfType<string>().ToList();
        return operators.All(op => op.Value is null || op.Key switch
        {
            "eq" => texts.Contains(Text(op.Value)!),
            "in" => op.Value is IEnumerable<object?> any && any.Select(Text).Any(v => v is not null && texts.Contains(v)),
            "like" => texts.Any(LikePattern(Text(op.Value)!).IsMatch),
            "match" => Words(Text(op.Value)).All(w => texts.Any(t => t.Contains(w, StringComparison.OrdinalIgnoreCase))),
            _ => true
        });
    }

    private static string? Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture);

    private static Regex LikePattern(string pattern) =>
        new("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
}
