/*
 * Stand-in for the host's site definitions (EPiServer.Web): the site that owns a content item and its
 * URL. The stand-in host serves one site, whose URL is that of its one application (see Applications.cs).
 */
using EPiServer.Applications;
using EPiServer.Core;

namespace EPiServer.Web;

public class SiteDefinition
{
    public Uri SiteUrl { get; init; }
}

public interface ISiteDefinitionResolver
{
    SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToDefault);
}

public class ApplicationSiteDefinitionResolver(IApplicationResolver applications) : ISiteDefinitionResolver
{
    public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToDefault) =>
        applications.GetByContent(contentLink, fallbackToDefault) is IRoutableApplication application
            ? new SiteDefinition { SiteUrl = application.Url }
            : null;
}
