/*
 * Lists the configured Commerce markets, optionally narrowed by enabled state, default currency,
 * language or market ID, and maps each one to a flat MarketInfo. The guard still runs even though
 * the tool reads no permission-scoped data. An empty result is reported as a 404 problem rather
 * than as an empty list.
 */
using System.ComponentModel;
using Mediachase.Commerce.Markets;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Others;

[NoCommercePermission("Lists configured markets; reads no access-controlled Commerce data.")]
internal class GetMarketsTool(IMarketService marketService, CommerceToolGuard guard)
{
    [OpalTool(name: "commerce_list_market")]

    [Description("Lists all available markets in Commerce Connect. Returns market details including: ID, name, description, default currency, enabled status, default language, countries, and supported languages. Use market IDs from this tool when filtering campaigns or promotions by market.")]
    [OpalAuthorization]
    public async Task<object> ExecuteAsync(MarketFilterParameters parameters, OpalToolContext context)
    {
        (_, CommerceToolRefusal? refusal) = await guard.AuthorizeAsync<GetMarketsTool>(context);
        if (refusal is not null)
        {
            // The refusal object itself is the reply, unlike the promotion tools, which wrap it in
            // their error shape.
            return refusal;
        }

        // Filters are chained lazily and combine with AND, and nothing runs until ToList. For
        // example, IsEnabledOnly true with Currency "eur" keeps only the enabled markets whose
        // default currency code is EUR.
        var markets = marketService.GetAllMarkets().AsEnumerable();

        // Apply filters from parameters
        if (parameters.IsEnabledOnly)
        {
            markets = markets.Where(m => m.IsEnabled);
        }

        // Blank or whitespace filters are ignored rather than matching nothing.
        if (!string.IsNullOrWhiteSpace(parameters.Currency))
        {
            // The comparison ignores case, so "usd" matches USD.
            markets = markets.Where(m => m.DefaultCurrency.CurrencyCode.Equals(parameters.Currency, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(parameters.Language))
        {
            // A market passes if any of its languages has this culture name, not just its default
            // language.
            markets = markets.Where(m => m.Languages.Any(l => l.Name.Equals(parameters.Language, StringComparison.OrdinalIgnoreCase)));
        }

        if (!string.IsNullOrWhiteSpace(parameters.MarketId))
        {
            // The market ID match also ignores case.
            markets = markets.Where(m => m.MarketId.Value.Equals(parameters.MarketId, StringComparison.OrdinalIgnoreCase));
        }

        // Countries and language names are copied into new lists built for the response.
        var marketList = markets.Select(market => new MarketInfo
        {
            MarketId = market.MarketId.Value,
            MarketName = market.MarketName,
            MarketDescription = market.MarketDescription,
            DefaultCurrency = market.DefaultCurrency.CurrencyCode,
            IsEnabled = market.IsEnabled,
            DefaultLanguage = market.DefaultLanguage.Name,
            Countries = [.. market.Countries],
            Languages = [.. market.Languages.Select(l => l.Name)]
        }).ToList();

        // Zero matches return an ASP.NET Core problem result with status 404 instead of a
        // MarketsResponse, so a MarketsResponse is only ever built here with status 200.
        if (marketList.Count == 0)
        {
            return Results.Problem(
                detail: "No markets found matching the criteria",
                statusCode: 404);
        }

        return new MarketsResponse
        {
            StatusCode = 200,
            Message = $"Found {marketList.Count} market(s).",
            Markets = marketList
        };
    }
}

[Description("Optional filter parameters for markets. All filters are optional and can be combined.")]
internal class MarketFilterParameters
{
    /// <summary>
    /// False by default, so disabled markets are included unless the caller asks otherwise.
    /// </summary>
    [Description("Optional. Set to true to return only enabled markets. Default is false (returns all markets).")]
    public bool IsEnabledOnly { get; set; } = false;

    [Description("Optional. Filter by default currency code (e.g., 'USD', 'EUR', 'SEK').")]
    public string? Currency { get; set; }

    [Description("Optional. Filter by supported language (e.g., 'en', 'sv', 'de').")]
    public string? Language { get; set; }

    [Description("Optional. Filter by specific market identifier (e.g., 'US', 'DEFAULT').")]
    public string? MarketId { get; set; }
}

[Description("Response containing the list of markets matching the filter criteria.")]
internal class MarketsResponse
{
    [Description("The HTTP status code. 200 = success, 404 = no markets found.")]
    public int StatusCode { get; set; }

    [Description("A message describing the result of the operation.")]
    public string Message { get; set; } = string.Empty;

    [Description("The list of markets matching the filter criteria.")]
    public List<MarketInfo> Markets { get; set; } = [];
}

[Description("Detailed information about a Commerce market including currencies, languages, and countries.")]
internal class MarketInfo
{
    [Description("The unique market identifier (e.g., 'US', 'DEFAULT'). Use this when filtering campaigns/promotions.")]
    public string MarketId { get; set; } = string.Empty;

    [Description("The display name of the market.")]
    public string MarketName { get; set; } = string.Empty;

    [Description("The description of the market.")]
    public string? MarketDescription { get; set; }

    [Description("The default currency code for the market (e.g., 'USD', 'EUR').")]
    public string DefaultCurrency { get; set; } = string.Empty;

    [Description("Whether the market is currently enabled and active.")]
    public bool IsEnabled { get; set; }

    [Description("The default language for the market (e.g., 'en', 'sv').")]
    public string DefaultLanguage { get; set; } = string.Empty;

    [Description("The list of country codes associated with the market (e.g., 'US', 'CA').")]
    public List<string> Countries { get; set; } = [];

    [Description("The list of language codes supported by the market (e.g., 'en', 'es').")]
    public List<string> Languages { get; set; } = [];
}
