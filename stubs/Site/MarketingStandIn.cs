/*
 * Seeds the host stand-in's marketing part from the data file's "marketing" section: the campaign folder,
 * the campaigns under it and their promotions (each a content item in the one content store, with its own
 * access rights where the data gives them), the banner images, and the orders placed with each promotion,
 * which the marketing statistics repository answers. The data names catalog items as "catalog:CODE", which
 * becomes the item's id. Also registers the resolver of full content URLs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Marketing;
using EPiServer.Commerce.Marketing.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web.Routing;

namespace Dalnonix.Stubs.Site;

internal static class MarketingStandIn
{
    public static IServiceCollection AddMarketingStandIn(this IServiceCollection services, JsonElement marketing)
    {
        var store = services.GetContentStore();
        var types = services.GetContentTypes();
        var catalogCodes = store.GetDescendents(ContentReference.RootPage)
            .Select(link => store.Get<IContent>(link))
            .Select(c => (Code: (c as NodeContent)?.Code ?? (c as EntryContentBase)?.Code, Id: c.ContentLink.ID))
            .Where(c => c.Code is not null)
            .ToDictionary(c => c.Code!, c => c.Id);
        ContentReference Seed(Type type, JsonElement item, ContentReference parent)
        {
            var json = Regex.Replace(item.GetRawText(), "\"catalog:([^\"]+)\"", m => $"\"{catalogCodes[m.Groups[1].Value]}\"");
            var content = (IContent)JsonSerializer.Deserialize(json, type, HostStandIn.SeedJson)!;
            content.ContentLink = new ContentReference(item.GetProperty("id").GetInt32());
            content.ParentLink = parent;
            var link = store.Save(content, SaveAction.Publish, AccessLevel.NoAccess).ToReferenceWithoutVersion();
            if (item.TryGetProperty("access", out var access))
            {
                store.SetAccessControlList(link, ToAccessControlList(access));
            }

            return link;
        }

        SalesCampaignFolder.CampaignRoot = Seed(typeof(SalesCampaignFolder), marketing.GetProperty("campaignRoot"), ContentReference.RootPage);
        var assets = Seed(typeof(ContentFolder), marketing.GetProperty("assetsFolder"), ContentReference.RootPage);
        foreach (var banner in marketing.GetProperty("banners").EnumerateArray())
        {
            Seed(typeof(ImageData), banner, assets);
        }

        var ordersPlaced = new Dictionary<int, long>();
        foreach (var campaign in marketing.GetProperty("campaigns").EnumerateArray())
        {
            var campaignLink = Seed(typeof(SalesCampaign), campaign, SalesCampaignFolder.CampaignRoot);
            foreach (var promotion in campaign.GetProperty("promotions").EnumerateArray())
            {
                var type = types.Load(promotion.GetProperty("type").GetString())!.ModelType;
                var link = Seed(type, promotion, campaignLink);
                ordersPlaced[link.ID] = promotion.GetProperty("ordersPlaced").GetInt64();
            }
        }

        services.AddSingleton(new MarketingStatisticRepository(ordersPlaced));
        services.AddSingleton<IUrlResolver, SiteUrlResolver>();
        return services;
    }

    /// <summary>Role (or user) names to access levels written as flag names: "Read, Edit" or "FullAccess".</summary>
    private static AccessControlList ToAccessControlList(JsonElement access) =>
        new(access.EnumerateObject().ToDictionary(e => e.Name, e => Enum.Parse<AccessLevel>(e.Value.GetString()!)));
}
