/*
 * Stand-in for the host's applications (EPiServer.Applications): the web application that owns a content
 * item and its public URL. The stand-in host serves one application: the site answering the current
 * request, so outside a request no application (and no URL) is found.
 */
using EPiServer.Core;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Applications;

public abstract class Application
{
}

public interface IRoutableApplication
{
    Uri Url { get; }
}

public interface IApplicationResolver
{
    Application GetByContent(ContentReference contentLink, bool fallbackToDefault);
}

public class RequestApplicationResolver(IHttpContextAccessor httpContextAccessor) : IApplicationResolver
{
    public Application GetByContent(ContentReference contentLink, bool fallbackToDefault) =>
        httpContextAccessor.HttpContext?.Request is { } request
            ? new SiteApplication { Url = new Uri($"{request.Scheme}://{request.Host}{request.PathBase}/") }
            : null;

    private sealed class SiteApplication : Application, IRoutableApplication
    {
        public Uri Url { get; init; }
    }
}
