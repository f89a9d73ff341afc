/*
 * Stand-in for the host's commerce basics (Mediachase.Commerce): currencies, money, market ids and
 * markets, and the in-memory market service the site seeds from its data file.
 */
using System.Globalization;

namespace Mediachase.Commerce
{
    public readonly record struct Currency(string CurrencyCode)
    {
        public override string ToString() => CurrencyCode;
    }

    public readonly record struct Money(decimal Amount, Currency Currency)
    {
        /// <summary>
        /// This always rounds to two decimal places, away from zero; the public Money rounds by its
        /// currency's own number of decimal digits.
        /// </summary>
        public Money Round() => this with { Amount = Math.Round(Amount, 2, MidpointRounding.AwayFromZero) };

        /// <summary>
        /// The right side's currency is ignored and the sum keeps the left's currency; the public
        /// Money throws when the two currencies differ.
        /// </summary>
        public static Money operator +(Money left, Money right) => left with { Amount = left.Amount + right.Amount };
    }

    public readonly record struct MarketId(string Value)
    {
        public override string ToString() => Value;
    }

    public interface IMarket
    {
        MarketId MarketId { get; }
        string MarketName { get; }
        string? MarketDescription { get; }
        bool IsEnabled { get; }
        Currency DefaultCurrency { get; }
        CultureInfo DefaultLanguage { get; }
        IEnumerable<CultureInfo> Languages { get; }
        IEnumerable<string> Countries { get; }
        bool PricesIncludeTax { get; }
    }

    public class MarketImpl : IMarket
    {
        public MarketId MarketId { get; set; }
        public string MarketName { get; set; } = "";
        public string? MarketDescription { get; set; }
        public bool IsEnabled { get; set; } = true;
        public Currency DefaultCurrency { get; set; }
        public CultureInfo DefaultLanguage { get; set; } = CultureInfo.InvariantCulture;
        public IEnumerable<CultureInfo> Languages { get; set; } = [];
        public IEnumerable<string> Countries { get; set; } = [];
        public bool PricesIncludeTax { get; set; }
    }
}

namespace Mediachase.Commerce.Markets
{
    public interface IMarketService
    {
        IEnumerable<IMarket> GetAllMarkets();

        IMarket GetMarket(MarketId marketId);
    }

    /// <summary>The markets the site seeded; GetMarket answers null for an unknown id.</summary>
    public class MarketService(IEnumerable<IMarket> markets) : IMarketService
    {
        private readonly List<IMarket> _markets = [.. markets];

        public IEnumerable<IMarket> GetAllMarkets() => _markets;

        public IMarket GetMarket(MarketId marketId) =>
            _markets.FirstOrDefault(m => string.Equals(m.MarketId.Value, marketId.Value, StringComparison.OrdinalIgnoreCase));
    }
}
