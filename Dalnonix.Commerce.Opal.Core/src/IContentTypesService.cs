/*
 * Exposes content types in narrowing sets: all types, catalog types, custom catalog types, and
 * node and entry types.
 */
using EPiServer.DataAbstraction;
using System.Collections.Generic;

namespace Dalnonix.Commerce.Opal.Core;

internal interface IContentTypesService
{
    IEnumerable<ContentType> GetAllTypes();

    IEnumerable<ContentType> GetAllCatalogTypes();

    IEnumerable<ContentType> GetCustomCatalogTypes();

    IEnumerable<ContentType> GetAllNodeTypes();

    IEnumerable<ContentType> GetAllEntryTypes();
}
