/*
 * Sets up the host's catalog stand-in from the "catalog" section of the site's data file: the catalog
 * root and archive, the catalogs with their nodes and entries (in the master language and any
 * translations, with their access rights), the entry relations, prices and stock, and the catalog
 * services that read them.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using EPiServer;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Pricing;

namespace Dalnonix.Stubs.Site;

internal static class CatalogStandIn
{
    public static IServiceCollection AddCatalogStandIn(this IServiceCollection services, JsonElement catalog)
    {
        var seed = catalog.Deserialize<SectionSeed>(HostStandIn.SeedJson)!;
        var loader = new SeedLoader(services.GetContentStore(), services.GetContentTypes());
        var root = loader.Folder("Catalog Root", seed.Access);
        var archive = loader.Folder("Catalog Archive", seed.Access);
        foreach (var catalogSeed in seed.Catalogs)
        {
            loader.Catalog(root, catalogSeed);
        }

        services.AddSingleton(sp => new ReferenceConverter(sp.GetRequiredService<IContentLoader>(), root));
        services.AddSingleton<IRelationRepository>(new InMemoryRelationRepository(loader.Relations()));
        services.AddSingleton<ICatalogArchive>(sp => new CatalogArchive(sp.GetRequiredService<IContentRepository>(), archive));
        services.AddSingleton<IPriceService>(new InMemoryPriceService(loader.Prices));
        services.AddSingleton<IInventoryService>(new InMemoryInventoryService(loader.Stock));
        services.AddSingleton<ICurrentMarket, CurrentMarket>();
        services.AddSingleton<IContentLanguageAccessor>(new ContentLanguageAccessor(CultureInfo.GetCultureInfo(seed.Language)));
        services.AddSingleton<IContentFactory, ContentFactory>();
        return services;
    }

    private sealed class SeedLoader(InMemoryContentStore store, IContentTypeRepository contentTypes)
    {
        private static readonly DateTime DefaultStart = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly Dictionary<string, ContentReference> _links = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<(ContentReference Parent, ItemSeed Item, bool IsBundle, bool IsPackage)> _related = [];

        public List<PriceValue> Prices { get; } = [];

        public List<InventoryRecord> Stock { get; } = [];

        public ContentReference Folder(string name, Dictionary<string, string> access) =>
            Save(new ContentFolder { Name = name, ParentLink = ContentReference.RootPage, ContentLink = new ContentReference(0, CatalogContentProvider.Name) }, true, access);

        public void Catalog(ContentReference root, CatalogSeed seed)
        {
            var language = CultureInfo.GetCultureInfo(seed.DefaultLanguage);
            var catalog = new CatalogContent
            {
                Name = seed.Name, ParentLink = root, Language = language, RouteSegment = seed.RouteSegment,
                DefaultCurrency = seed.DefaultCurrency, DefaultLanguage = seed.DefaultLanguage, CatalogLanguages = seed.Languages,
                IsPrimary = seed.IsPrimary, Owner = seed.Owner, WeightBase = seed.WeightBase, LengthBase = seed.LengthBase,
                Sites = seed.Sites, StartPublish = DefaultStart
            };
            var link = Save(catalog, true, seed.Access);
            foreach (var item in seed.Items)
            {
                Item(link, link.ID, language, item);
            }
        }

        /// <summary>The entry relations, once every item is saved and each code has its link.</summary>
        public IEnumerable<Relation> Relations() => _related.SelectMany(r => r.Item.Entries.Select<string, Relation>(code =>
            r.IsBundle ? new BundleEntry { Parent = r.Parent, Child = _links[code] }
            : r.IsPackage ? new PackageEntry { Parent = r.Parent, Child = _links[code] }
            : new ProductVariation { Parent = r.Parent, Child = _links[code] }));

        private void Item(ContentReference parent, int catalogId, CultureInfo language, ItemSeed seed)
        {
            var type = contentTypes.Load(seed.Type) ?? throw new InvalidOperationException($"Seeded content type '{seed.Type}' is unknown.");
            var content = (CatalogContentBase)Activator.CreateInstance(type.ModelType)!;
            content.Name = seed.Name;
            content.ParentLink = parent;
            content.CatalogId = catalogId;
            content.Language = language;
            content.RouteSegment = seed.Code.ToLowerInvariant();
            content.StartPublish = DefaultStart;
            content.StopPublish = seed.StopPublish;
            SetCodeAndDisplayName(content, seed.Code, seed.Name);
            foreach (var (name, value) in seed.Properties)
            {
                var property = type.ModelType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                               ?? throw new InvalidOperationException($"{seed.Type} has no property '{name}'.");
                property.SetValue(content, property.PropertyType == typeof(XhtmlString)
                    ? new XhtmlString(value.GetString() ?? "")
                    : value.Deserialize(property.PropertyType, HostStandIn.SeedJson));
            }

            var link = Save(content, !seed.Draft, seed.Access);
            _links[seed.Code] = link;
            foreach (var (translated, text) in seed.Translations)
            {
                var branch = (CatalogContentBase)store.Get<CatalogContentBase>(link).CreateWritableClone();
                branch.Language = CultureInfo.GetCultureInfo(translated);
                branch.Name = text.Name;
                SetCodeAndDisplayName(branch, seed.Code, text.Name);
                store.Save(branch, SaveAction.Publish, AccessLevel.NoAccess);
            }

            if (seed.Entries.Count > 0)
            {
                _related.Add((link, seed, content is BundleContent, content is PackageContent));
            }

            Prices.AddRange(seed.Prices.Select(p => new PriceValue
            {
                CatalogKey = new CatalogKey(seed.Code), MarketId = new MarketId(p.Market),
                UnitPrice = new Money(p.Amount, new Currency(p.Currency))
            }));
            Stock.AddRange(seed.Inventory.Select(s => new InventoryRecord
            {
                CatalogEntryCode = seed.Code, WarehouseCode = s.Warehouse, PurchaseAvailableQuantity = s.Purchase,
                BackorderAvailableQuantity = s.Backorder, PreorderAvailableQuantity = s.Preorder
            }));
            foreach (var child in seed.Items)
            {
                Item(link, catalogId, language, child);
            }
        }

        private static void SetCodeAndDisplayName(CatalogContentBase content, string code, string displayName)
        {
            switch (content)
            {
                case NodeContent node:
                    (node.Code, node.DisplayName) = (code, displayName);
                    break;
                case EntryContentBase entry:
                    (entry.Code, entry.DisplayName) = (code, displayName);
                    break;
            }
        }

        private ContentReference Save(IContent content, bool publish, Dictionary<string, string>? access)
        {
            var link = store.Save(content, publish ? SaveAction.Publish : SaveAction.Save, AccessLevel.NoAccess).ToReferenceWithoutVersion();
            if (access is not null)
            {
                store.SetAccessControlList(link, new AccessControlList(access.ToDictionary(a => a.Key, a => Enum.Parse<AccessLevel>(a.Value))));
            }

            return link;
        }
    }

    /// <summary>The content language, the access rights on the catalog root (inherited by every catalog without its own), the catalogs.</summary>
    private sealed record SectionSeed(string Language, Dictionary<string, string> Access, List<CatalogSeed> Catalogs);

    private sealed record CatalogSeed(
        string Name, string RouteSegment, string DefaultCurrency, string DefaultLanguage, List<string> Languages, bool IsPrimary,
        string Owner, string WeightBase, string LengthBase, List<string> Sites, Dictionary<string, string>? Access, List<ItemSeed> Items);

    /// <summary>
    /// A node or entry, shown by its name and routed by its lower-cased code; Entries are a product's variants, or a
    /// bundle's or package's entries, by code.
    /// </summary>
    private sealed record ItemSeed(string Type, string Code, string Name, bool Draft, DateTime? StopPublish, Dictionary<string, string>? Access)
    {
        public Dictionary<string, JsonElement> Properties { get; init; } = [];
        public Dictionary<string, TranslationSeed> Translations { get; init; } = [];
        public List<string> Entries { get; init; } = [];
        public List<PriceSeed> Prices { get; init; } = [];
        public List<StockSeed> Inventory { get; init; } = [];
        public List<ItemSeed> Items { get; init; } = [];
    }

    private sealed record TranslationSeed(string Name);

    private sealed record PriceSeed(string Market, string Currency, decimal Amount);

    private sealed record StockSeed(string Warehouse, decimal Purchase, decimal Backorder, decimal Preorder);
}
