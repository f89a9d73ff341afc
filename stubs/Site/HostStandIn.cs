/*
 * Sets up the host stand-in (stubs/Host) for the site: the host's services, seeded from the site's data
 * file. Each part of the host adds its own call here.
 */
using System.Globalization;
using System.Text.Json;
using Dalnonix.Stubs.Site.Graph;
using EPiServer;
using Mediachase.Commerce;
using Mediachase.Commerce.Markets;

namespace Dalnonix.Stubs.Site;

internal static class HostStandIn
{
    public static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web);

    public static IServiceCollection AddCommerceHostStandIn(this IServiceCollection services, JsonElement seed)
    {
        services.AddHttpContextAccessor();
        services.AddContentStandIn(typeof(HostStandIn).Assembly);
        services.AddMarketStandIn(seed.GetProperty("markets"));
        services.AddCatalogStandIn(seed.GetProperty("catalog"));
        services.AddOrderStandIn(seed.GetProperty("orders"));
        services.AddMarketingStandIn(seed.GetProperty("marketing"));
        services.AddGraphStandIn();
        return services;
    }

    private static void AddMarketStandIn(this IServiceCollection services, JsonElement markets)
    {
        var seeded = markets.Deserialize<List<MarketSeed>>(SeedJson)!.Select(m => (IMarket)new MarketImpl
        {
            MarketId = new MarketId(m.Id),
            MarketName = m.Name,
            MarketDescription = m.Description,
            IsEnabled = m.Enabled,
            DefaultCurrency = new Currency(m.Currency),
            DefaultLanguage = CultureInfo.GetCultureInfo(m.DefaultLanguage),
            Languages = [.. m.Languages.Select(CultureInfo.GetCultureInfo)],
            Countries = m.Countries,
            PricesIncludeTax = m.PricesIncludeTax
        });
        services.AddSingleton<IMarketService>(new MarketService(seeded));
    }

    private sealed record MarketSeed(
        string Id, string Name, string? Description, string Currency,
        string DefaultLanguage, List<string> Languages, List<string> Countries, bool Enabled, bool PricesIncludeTax);
}
