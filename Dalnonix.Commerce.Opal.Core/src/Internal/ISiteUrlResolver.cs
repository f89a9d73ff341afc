/*
 * Supplies the site's base address as a string, which may be null.
 */
namespace Dalnonix.Commerce.Opal.Core.Internal;

internal interface ISiteUrlResolver
{
    string GetSiteUrl();
}
