/*
 * Stand-in for the host's thumbnail URLs (EPiServer.Commerce.Catalog.ThumbnailUrlResolver): the absolute
 * URL of a catalog entry's image in a named size. The stand-in serves an entry's images below the entry's
 * own URL, so the thumbnail is "{site}{entry URL}{size}".
 */
using EPiServer.Applications;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.Web.Routing;

namespace EPiServer.Commerce.Catalog;

public class ThumbnailUrlResolver(IContentLoader contentLoader, UrlResolver urlResolver, IApplicationResolver applicationResolver)
{
    /// <summary>Throws ContentNotFoundException for an unknown item and ArgumentException for one that is no entry.</summary>
    public virtual string GetAbsoluteThumbnailUrl(ContentReference contentLink, string thumbnailName)
    {
        if (contentLoader.Get<IContent>(contentLink) is not EntryContentBase)
        {
            throw new ArgumentException($"Content {contentLink} is not a catalog entry, so it has no thumbnail.", nameof(contentLink));
        }

        var site = applicationResolver.GetByContent(contentLink, true) is IRoutableApplication { Url: { } url }
            ? url.ToString().TrimEnd('/')
            : "";
        return site + urlResolver.GetUrl(contentLink) + thumbnailName;
    }
}
