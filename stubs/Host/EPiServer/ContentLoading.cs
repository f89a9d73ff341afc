/*
 * Stand-in for the host's content access API (EPiServer root namespace): the loader that reads content,
 * the repository that also writes it, GetOriginalType and the content language of the request.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer;

public interface IContentLoader
{
    /// <summary>The item in its master language; throws ContentNotFoundException when missing or not a T.</summary>
    T Get<T>(ContentReference contentLink) where T : IContentData;

    /// <summary>The item in exactly that language; throws ContentNotFoundException when missing or not a T.</summary>
    T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;

    /// <summary>False, never an exception, when the item is missing or not a T.</summary>
    bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;

    bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData;

    /// <summary>The children that are a T, in the order they were created.</summary>
    IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;

    IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData;

    /// <summary>Every item below, at all depths, parents before their children.</summary>
    IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);

    /// <summary>The parent, its parent and so on up to the root.</summary>
    IEnumerable<IContent> GetAncestors(ContentReference contentLink);
}

public interface IContentRepository : IContentLoader
{
    /// <summary>Saves a new version (a new item when its ContentLink is empty) and returns the version's link.</summary>
    ContentReference Save(IContent content, SaveAction action, AccessLevel access);

    ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);

    void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access);
}

public static class TypeExtensions
{
    /// <summary>The content model class of an instance (the host would see through its runtime proxies).</summary>
    public static Type GetOriginalType(this object instance) => instance.GetType();
}

/// <summary>The language content is created and read in for the current request.</summary>
public interface IContentLanguageAccessor
{
    CultureInfo Language { get; }
}

/// <summary>The stand-in host serves one content language.</summary>
public class ContentLanguageAccessor(CultureInfo language) : IContentLanguageAccessor
{
    public CultureInfo Language { get; } = language;
}
