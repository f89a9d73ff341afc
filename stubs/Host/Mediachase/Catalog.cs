/*
 * Stand-in for the host's catalog references (Mediachase.Commerce.Catalog): the kind of a catalog content
 * item, and the converter between catalog codes and content links, read from the content store.
 */
using EPiServer;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;

namespace Mediachase.Commerce.Catalog;

public enum CatalogContentType
{
    Root,
    Catalog,
    CatalogNode,
    CatalogEntry
}

/// <summary>The catalog content provider's name, carried by every catalog content link.</summary>
public static class CatalogContentProvider
{
    public const string Name = "CatalogContent";
}

public class ReferenceConverter(IContentLoader contentLoader, ContentReference rootLink)
{
    /// <summary>The root every catalog sits below.</summary>
    public virtual ContentReference GetRootLink() => rootLink;

    /// <summary>The item with that code: an entry first, else a node; EmptyReference when none (or no code).</summary>
    public virtual ContentReference GetContentLink(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return ContentReference.EmptyReference;
        }

        var items = contentLoader.GetDescendents(rootLink)
            .Select(link => contentLoader.TryGet(link, out CatalogContentBase content) ? content : null)
            .ToList();
        return items.OfType<EntryContentBase>().FirstOrDefault(e => string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase))?.ContentLink
               ?? items.OfType<NodeContent>().FirstOrDefault(n => string.Equals(n.Code, code, StringComparison.OrdinalIgnoreCase))?.ContentLink
               ?? ContentReference.EmptyReference;
    }

    /// <summary>The kind of a catalog item; Root for the catalog root and for anything that is not catalog content.</summary>
    public virtual CatalogContentType GetContentType(ContentReference contentLink) =>
        contentLoader.TryGet(contentLink, out CatalogContentBase content) ? content.ContentType : CatalogContentType.Root;
}
