/*
 * Stand-in for the host's site definitions (EPiServer.Web): the site that owns a content item and its
 * URL. As with the applications, the stand-in host serves one site: the one answering the current
 * request, so outside a request no site is found.
 */
using EPiServer.Core;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Web;

public class SiteDefinition
{
    public Uri SiteUrl { get; init; }
}

public interface ISiteDefinitionResolver
{
    SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToDefault);
}

public class RequestSiteDefinitionResolver(IHttpContextAccessor httpContextAccessor) : ISiteDefinitionResolver
{
    public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToDefault) =>
        httpContextAccessor.HttpContext?.Request is { } request
            ? new SiteDefinition { SiteUrl = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}/") }
            : null;
}
