/*
 * Looks up the site definition that owns the content start page and returns that site's URL as a
 * string without trailing slashes, or null. It is registered as a transient implementation of
 * ISiteUrlResolver.
 */
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Dalnonix.Commerce.Opal.Core.Internal
{
    [ServiceConfiguration(typeof(ISiteUrlResolver), Lifecycle = ServiceInstanceScope.Transient)]
    internal class SiteDefinitionSiteUrlResolver : ISiteUrlResolver
    {
        private readonly ISiteDefinitionResolver _siteDefinitionResolver;

        public SiteDefinitionSiteUrlResolver(ISiteDefinitionResolver siteDefinitionResolver)
        {
            _siteDefinitionResolver = siteDefinitionResolver;
        }

        public string GetSiteUrl()
        {
            var siteDefinition = _siteDefinitionResolver.GetByContent(EPiServer.Core.ContentReference.StartPage, false);
            // A missing site definition and a definition without a SiteUrl both return null.
            if (siteDefinition?.SiteUrl != null)
            {
                // TrimEnd removes every trailing slash, so callers can append "/path" without
                // producing a double slash.
                return siteDefinition.SiteUrl.ToString().TrimEnd('/');
            }

            return null;
        }
    }
}
