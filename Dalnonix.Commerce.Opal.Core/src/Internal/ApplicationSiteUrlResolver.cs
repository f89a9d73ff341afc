/*
 * Finds the application that owns the site's start page and returns that application's URL as the
 * site's base address. The class is registered as the ISiteUrlResolver service.
 */
using EPiServer.Applications;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Dalnonix.Commerce.Opal.Core.Internal;

[ServiceConfiguration(typeof(ISiteUrlResolver))]
internal class ApplicationSiteUrlResolver : ISiteUrlResolver
{
    private readonly IApplicationResolver _applicationResolver;

    public ApplicationSiteUrlResolver(IApplicationResolver applicationResolver)
    {
        _applicationResolver = applicationResolver;
    }

    public string GetSiteUrl()
    {
        var application = _applicationResolver.GetByContent(ContentReference.StartPage, false) as IRoutableApplication;
        // The result is null when the application is not an IRoutableApplication or has no URL.
        // Otherwise any trailing slashes are trimmed, so callers can append paths that start with
        // '/'.
        return application?.Url?.ToString().TrimEnd('/');
    }
}
