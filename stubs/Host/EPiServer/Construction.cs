/*
 * Stand-in for the host's content construction (EPiServer.Construction): the factory that makes a new,
 * unsaved instance of a content type below a parent, in a language.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction;

public class BuildingContext(ContentType contentType)
{
    public ContentType ContentType { get; } = contentType;

    public IContent Parent { get; set; }

    public LanguageSelector LanguageSelector { get; set; }

    /// <summary>Whether the model's default property values are applied (the stand-in's models set theirs in code).</summary>
    public bool SetPropertyValues { get; set; }
}

public interface IContentFactory
{
    IContent CreateContent(ContentType contentType, BuildingContext context);
}

/// <summary>
/// Makes an instance of the type's model class in the selector's language below the parent; catalog items join the
/// parent's catalog, and a new node or entry gets a unique code of its own.
/// </summary>
public class ContentFactory : IContentFactory
{
    public IContent CreateContent(ContentType contentType, BuildingContext context)
    {
        if (Activator.CreateInstance(contentType.ModelType) is not IContent content)
        {
            return null;
        }

        content.ParentLink = context.Parent?.ContentLink?.ToReferenceWithoutVersion() ?? ContentReference.EmptyReference;
        content.ContentLink = new ContentReference(0, context.Parent?.ContentLink?.ProviderName);
        if (content is ILocalizable localizable && context.LanguageSelector?.Language is { } language)
        {
            localizable.Language = language;
        }

        if (content is CatalogContentBase item && context.Parent is CatalogContentBase parent)
        {
            item.CatalogId = parent.CatalogId;
        }

        var code = $"{contentType.Name}_{Guid.NewGuid().ToString("N")[..8]}";
        switch (content)
        {
            case NodeContent node:
                node.Code = code;
                break;
            case EntryContentBase entry:
                entry.Code = code;
                break;
        }

        return content;
    }
}
