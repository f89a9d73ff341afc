/*
 * How catalog content is loaded for a read: in the requested language, falling back to the item's master
 * language; with no language asked for, in the master language.
 */
using System.Globalization;
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Core.Internal;

internal static class CatalogLoaderOptions
{
    public static LoaderOptions For(CultureInfo language) => [LanguageLoaderOption.FallbackWithMaster(language)];
}
