/*
 * Stand-in for the host's media and its public addresses (EPiServer.Core.ImageData,
 * EPiServer.Web.Routing.IUrlResolver): an image stored as content (a promotion's banner, for one), and the
 * resolver that gives a content item's full URL: the address of the site that serves it and the item's path.
 */
using EPiServer.Applications;
using EPiServer.Core;

namespace EPiServer.Core
{
    /// <summary>An image file stored as content; its route segment is its file name.</summary>
    public class ImageData : BasicContent
    {
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink);
    }

    /// <summary>The site's address joined with the item's path; the bare path when no site serves the request.</summary>
    public class SiteUrlResolver(UrlResolver paths, IApplicationResolver applications) : IUrlResolver
    {
        public string GetUrl(ContentReference contentLink)
        {
            var path = paths.GetUrl(contentLink);
            return (applications.GetByContent(contentLink, true) as IRoutableApplication)?.Url is { } site
                ? new Uri(site, path).ToString()
                : path;
        }
    }
}
