/*
 * Stand-in for the host's content types (EPiServer.DataAbstraction): a content type per content model
 * class, and the repository that lists them and loads one by name (or by the model's full name).
 */
using System.Text.Json.Serialization;

namespace EPiServer.DataAbstraction;

public class ContentType
{
    public int ID { get; init; }

    public string Name { get; init; } = "";

    /// <summary>The model class's full name, which callers may pass to Load in place of the name.</summary>
    public string FullName => ModelType?.FullName;

    /// <summary>Not written out: a types list returned as it is shows ID, Name and FullName.</summary>
    [JsonIgnore]
    public Type ModelType { get; init; }
}

public interface IContentTypeRepository
{
    IEnumerable<ContentType> List();

    /// <summary>The type with that name or model full name (ignoring case), or null.</summary>
    ContentType Load(string name);
}

/// <summary>The content types of the model classes the host was started with, numbered in that order.</summary>
public class ContentTypeRepository(IEnumerable<Type> modelTypes) : IContentTypeRepository
{
    private readonly List<ContentType> _types =
        [.. modelTypes.Select((type, index) => new ContentType { ID = index + 1, Name = type.Name, ModelType = type })];

    public IEnumerable<ContentType> List() => _types;

    public ContentType Load(string name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : _types.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? _types.FirstOrDefault(t => string.Equals(t.FullName, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
