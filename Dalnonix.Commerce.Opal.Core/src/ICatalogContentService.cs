/*
 * Declares the catalog operations: creating, reading, updating, moving and removing catalog
 * content, and finding it by link, code, name or search criteria. Reads take an optional culture,
 * and writes return result objects instead of the content itself.
 */
using EPiServer.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using System.Collections.Generic;
using System.Globalization;

namespace Dalnonix.Commerce.Opal.Core;

internal interface ICatalogContentService
{
    ContentSaveResult CreateContent(ContentReference parentLink, string contentName, string contentType);

    string GenerateContentEditLink(ContentReference contentLink);

    RemoveContentResult RemoveContent(ContentReference contentReference);

    FilteredResult<CatalogDetails> GetAllCatalogs();

    /// <summary>
    /// Returns an untyped object, so callers must inspect its runtime type before using it.
    /// </summary>
    object GetContentDetails(ContentReference contentLink, CultureInfo language = null);

    object GetContentByCode(string code, CultureInfo language = null);

    /// <summary>
    /// A name can match several items, so they come back as a FilteredResult. GetFirstContentByName
    /// also narrows the match by content type and returns a single match.
    /// </summary>
    FilteredResult<object> GetContentByName(string name, CultureInfo language = null);

    CatalogContentNameMatch GetFirstContentByName(string name, string contentType, CultureInfo language = null);

    ContentSaveResult UpdateContent(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo language = null);

    ContentMoveResult MoveContent(ContentReference contentLink, ContentReference newParentLink);

    IReadOnlyList<CatalogChild> GetChildren(ContentReference parentLink);

    CatalogContentSearchOutcome SearchCatalogContent(CatalogContentSearchCriteria criteria);
}
