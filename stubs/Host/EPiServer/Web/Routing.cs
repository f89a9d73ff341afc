/*
 * Stand-in for the host's URL resolver (EPiServer.Web.Routing.UrlResolver): the public URL of a content
 * item, made of the route segments of its ancestors and itself ("/fashion/shirts/classic-oxford/"); a
 * media file's URL ends with its file name ("/globalassets/summer-banner.jpg").
 */
using EPiServer.Core;

namespace EPiServer.Web.Routing;

public abstract class UrlResolver
{
    public abstract string GetUrl(ContentReference contentLink);
}

public class HierarchicalUrlResolver(IContentLoader contentLoader) : UrlResolver
{
    /// <summary>Throws ContentNotFoundException for an unknown item; items without a route segment (roots) add none.</summary>
    public override string GetUrl(ContentReference contentLink)
    {
        var content = contentLoader.Get<IContent>(contentLink);
        var segments = contentLoader.GetAncestors(contentLink).Reverse().Append(content)
            .Select(c => (c as IRoutable)?.RouteSegment)
            .Where(s => !string.IsNullOrEmpty(s));
        var path = "/" + string.Concat(segments.Select(s => s + "/"));
        return content is ImageData ? path.TrimEnd('/') : path;
    }
}
