/*
 * What the catalog operations answer: a name match, one child of an item, the result of a save, a
 * removal and a move, and the outcome of writing one property.
 */
using EPiServer.Core;

namespace Dalnonix.Commerce.Opal.Core.Model;

/// <summary>The details of the first item matching a name (null when none did), and how many matched.</summary>
public record CatalogContentNameMatch(object Content, int MatchCount);

public record CatalogChild(ContentReference ContentLink, string Code, string Name, string ContentType);

public class ContentSaveResult(ContentReference link, bool published = false, IReadOnlyList<PropertyUpdateResult> outcomes = null)
{
    public ContentReference Link { get; } = link;

    public bool Published { get; } = published;

    /// <summary>One outcome per property an update asked for; empty for a create.</summary>
    public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; } = outcomes ?? [];
}

public class RemoveContentResult
{
    public ContentReference ContentLink { get; set; }
    public string Code { get; set; }
    public string Message { get; set; }
    public bool IsPermanentDelete { get; set; }
}

public record ContentMoveResult(
    ContentReference ContentLink, string Code, string Name, string ContentType, ContentReference NewParentLink, string NewParentName);

public class PropertyUpdateResult
{
    public string Name { get; init; }

    public PropertyUpdateOutcome Outcome { get; init; }

    public string Message { get; init; }

    public static PropertyUpdateResult Updated(string name) =>
        new() { Name = name, Outcome = PropertyUpdateOutcome.Updated, Message = $"'{name}' was updated." };

    public static PropertyUpdateResult NotApplicable(string name, string contentTypeName, string appliesTo) =>
        new()
        {
            Name = name,
            Outcome = PropertyUpdateOutcome.NotApplicable,
            Message = $"'{name}' does not apply to {contentTypeName}; it applies to {appliesTo}."
        };

    public static PropertyUpdateResult NotFound(string name, string contentTypeName) =>
        new()
        {
            Name = name,
            Outcome = PropertyUpdateOutcome.NotFound,
            Message = $"{contentTypeName} has no writable property '{name}'."
        };

    public static PropertyUpdateResult Failed(string name, string reason) =>
        new() { Name = name, Outcome = PropertyUpdateOutcome.Failed, Message = reason };
}

/// <summary>Thrown by an update asking for a language branch the item does not have.</summary>
public class ContentLanguageNotAvailableException(string requested, List<string> existing, string master)
    : Exception($"The content has no '{requested}' language branch. Existing branches: {string.Join(", ", existing)}; master language: {master}.");
