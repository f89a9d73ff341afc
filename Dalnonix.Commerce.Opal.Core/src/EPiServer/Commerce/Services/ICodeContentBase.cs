/*
 * Contract for content that exposes a Code string, so that items identified by code can be handled
 * through one interface.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Core;
using Mediachase.Commerce.Catalog;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;

namespace EPiServer.Commerce.Services;

internal interface ICodeContentBase
{
    string Code { get; }
}
