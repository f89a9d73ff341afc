/*
 * Stand-in for the host's content reference (EPiServer.Core.ContentReference): an item id, an optional
 * version (work id) and an optional content provider name, written "5", "5_12", "5__CatalogContent" or
 * "5_12__CatalogContent". A JSON converter reads and writes that string form, so tool parameters bind from it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

[JsonConverter(typeof(ContentReferenceJsonConverter))]
public class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference EmptyReference = new(0);

    /// <summary>The root of all content; the host seeds it first.</summary>
    public static ContentReference RootPage { get; } = new(1);

    /// <summary>The site's start page; the stand-in site seeds none, so it stays empty.</summary>
    public static ContentReference StartPage { get; } = EmptyReference;

    public ContentReference(int contentId) : this(contentId, 0, null)
    {
    }

    public ContentReference(int contentId, string? providerName) : this(contentId, 0, providerName)
    {
    }

    public ContentReference(int contentId, int versionId, string? providerName = null)
    {
        ID = contentId;
        WorkID = versionId;
        ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
    }

    /// <summary>Parses the string form; a string that does not parse throws an ArgumentException.</summary>
    public ContentReference(string complexReference)
    {
        if (!TryParseParts(complexReference, out var id, out var workId, out var provider))
        {
            throw new ArgumentException($"'{complexReference}' is not a valid content reference.");
        }

        (ID, WorkID, ProviderName) = (id, workId, provider);
    }

    public int ID { get; }

    public int WorkID { get; }

    public string? ProviderName { get; }

    public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;

    public static bool TryParse(string? complexReference, out ContentReference result)
    {
        if (TryParseParts(complexReference, out var id, out var workId, out var provider))
        {
            result = new ContentReference(id, workId, provider);
            return true;
        }

        result = EmptyReference;
        return false;
    }

    public ContentReference ToReferenceWithoutVersion() =>
        WorkID == 0 ? this : new ContentReference(ID, 0, ProviderName);

    public string ToFormattedString() => ToString();

    public override string ToString()
    {
        var text = ID.ToString(CultureInfo.InvariantCulture);
        if (WorkID != 0)
        {
            text += "_" + WorkID.ToString(CultureInfo.InvariantCulture);
        }

        return ProviderName is null ? text : text + "__" + ProviderName;
    }

    public bool Equals(ContentReference? other) =>
        other is not null && other.ID == ID && other.WorkID == WorkID && other.ProviderName == ProviderName;

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);

    public static bool operator ==(ContentReference? left, ContentReference? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);

    private static bool TryParseParts(string? text, out int id, out int workId, out string? provider)
    {
        (id, workId, provider) = (0, 0, null);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var providerAt = value.IndexOf("__", StringComparison.Ordinal);
        if (providerAt >= 0)
        {
            provider = value[(providerAt + 2)..];
            value = value[..providerAt];
            if (provider.Length == 0)
            {
                return false;
            }
        }

        var parts = value.Split('_');
        if (parts.Length > 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out id)
            || (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId)))
        {
            (id, workId, provider) = (0, 0, null);
            return false;
        }

        return true;
    }
}

/// <summary>Reads a reference from its string form (or a bare number) and writes it as that string.</summary>
public sealed class ContentReferenceJsonConverter : JsonConverter<ContentReference>
{
    public override ContentReference? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return null;
            case JsonTokenType.Number:
                return new ContentReference(reader.GetInt32());
            case JsonTokenType.String:
                var text = reader.GetString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return ContentReference.EmptyReference;
                }

                return ContentReference.TryParse(text, out var reference)
                    ? reference
                    : throw new JsonException($"'{text}' is not a valid content reference.");
            default:
                throw new JsonException("A content reference is written as a string such as \"5\" or \"5__CatalogContent\".");
        }
    }

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
