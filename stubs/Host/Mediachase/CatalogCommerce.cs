/*
 * Stand-in for the host's catalog prices, stock and current market (Mediachase.Commerce, .Catalog,
 * .Pricing and .InventoryService): entry keys, the seeded price list per market and currency, the seeded
 * stock per warehouse, and the market a storefront visitor is in.
 */
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Markets;

namespace Mediachase.Commerce
{
    public interface ICurrentMarket
    {
        IMarket GetCurrentMarket();
    }

    /// <summary>A visitor with no market chosen is in the first enabled market.</summary>
    public class CurrentMarket(IMarketService marketService) : ICurrentMarket
    {
        public IMarket GetCurrentMarket() =>
            marketService.GetAllMarkets().FirstOrDefault(m => m.IsEnabled) ?? marketService.GetAllMarkets().First();
    }
}

namespace Mediachase.Commerce.Catalog
{
    public record CatalogKey(string CatalogEntryCode);
}

namespace Mediachase.Commerce.Pricing
{
    public interface IPriceValue
    {
        CatalogKey CatalogKey { get; }
        Money UnitPrice { get; }
    }

    /// <summary>A seeded price of an entry in a market; seeded prices have no validity dates.</summary>
    public class PriceValue : IPriceValue
    {
        public CatalogKey CatalogKey { get; init; }
        public MarketId MarketId { get; init; }
        public Money UnitPrice { get; init; }
    }

    public class PriceFilter
    {
        /// <summary>Only prices in these currencies; null or empty means any.</summary>
        public IEnumerable<Currency> Currencies { get; set; }
    }

    public interface IPriceService
    {
        IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter);
    }

    public class InMemoryPriceService(IEnumerable<PriceValue> prices) : IPriceService
    {
        private readonly List<PriceValue> _prices = [.. prices];

        /// <summary>The prices of those entries in that market, in the filter's currencies; every seeded price is valid at any time.</summary>
        public IEnumerable<IPriceValue> GetPrices(MarketId market, DateTime validOn, IEnumerable<CatalogKey> catalogKeys, PriceFilter filter)
        {
            var codes = catalogKeys.Select(k => k.CatalogEntryCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var currencies = filter?.Currencies?.ToList();
            return _prices.Where(p => codes.Contains(p.CatalogKey.CatalogEntryCode)
                    && string.Equals(p.MarketId.Value, market.Value, StringComparison.OrdinalIgnoreCase)
                    && (currencies is not { Count: > 0 } || currencies.Contains(p.UnitPrice.Currency)))
                .ToList();
        }
    }
}

namespace Mediachase.Commerce.InventoryService
{
    public class InventoryRecord
    {
        public string CatalogEntryCode { get; init; }
        public string WarehouseCode { get; init; }
        public decimal PurchaseAvailableQuantity { get; init; }
        public decimal BackorderAvailableQuantity { get; init; }
        public decimal PreorderAvailableQuantity { get; init; }

        /// <summary>What can be promised beyond purchase stock: the backorder quantity.</summary>
        public decimal AdditionalQuantity => BackorderAvailableQuantity;
    }

    public interface IInventoryService
    {
        /// <summary>Every warehouse's record for each of the entries.</summary>
        IList<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes);

        /// <summary>The entry's record in that warehouse, or null.</summary>
        InventoryRecord Get(string catalogEntryCode, string warehouseCode);
    }

    public class InMemoryInventoryService(IEnumerable<InventoryRecord> records) : IInventoryService
    {
        private readonly List<InventoryRecord> _records = [.. records];

        public IList<InventoryRecord> QueryByEntry(IEnumerable<string> catalogEntryCodes)
        {
            var codes = catalogEntryCodes.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return _records.Where(r => codes.Contains(r.CatalogEntryCode)).ToList();
        }

        public InventoryRecord Get(string catalogEntryCode, string warehouseCode) =>
            _records.FirstOrDefault(r => string.Equals(r.CatalogEntryCode, catalogEntryCode, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.WarehouseCode, warehouseCode, StringComparison.OrdinalIgnoreCase));
    }
}
