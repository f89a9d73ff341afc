/*
 * Stand-in for the host's content construction (EPiServer.Construction): the factory that makes a new,
 * unsaved instance of a content type below a parent, in a language.
 */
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
