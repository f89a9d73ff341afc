/*
 * Extension methods on ILogger that give every catalog tool the same one-line messages for a call
 * being invoked, succeeding, being rejected, skipping a property or failing. Parameter and content
 * objects are flattened by reflection into 'Name=value' pairs. Unset values are dropped and
 * dictionaries are opened entry by entry. Strings longer than 200 characters and collections with
 * more than 10 items are cut down. Describe catches its own exceptions, so writing a log line
 * never makes a tool call fail.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.Logging;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Logging for catalog tools. Long values and collections are shortened
/// before they are written.
/// </summary>
internal static class CatalogToolLog
{
    /// <summary>
    /// Longest property value written verbatim. Beyond this only the first 200 characters and a
    /// count of the rest are recorded; HTML bodies and long summaries would otherwise flood the log.
    /// </summary>
    private const int MaxValueLength = 200;

    /// <summary>
    /// How many collection entries are rendered; the remainder are counted
    /// rather than written.
    /// </summary>
    private const int MaxCollectionItems = 10;

    /// <summary>
    /// Written for a missing object, a missing reason, or an object with nothing set.
    /// </summary>
    private const string NoValues = "(none)";
    /// <summary>
    /// Written only for a null value inside a dictionary or collection; null top-level properties
    /// are dropped rather than rendered.
    /// </summary>
    private const string NullValue = "(null)";

    /// <summary>
    /// Records an inbound tool call and the request parameters it was made with.
    /// </summary>
    public static void Invoked(this ILogger logger, string toolName, object? parameters) =>
        logger.Information($"Catalog tool '{toolName}' invoked with {Describe(parameters)}");

    /// <summary>
    /// RAW content before or after a write. Debug only, because it carries every
    /// property value - enable it deliberately when reproducing a problem.
    /// </summary>
    public static void ContentProperties(this ILogger logger, string toolName, string what, object? content)
    {
        // Checked first so the reflection walk in Describe is skipped entirely when debug output
        // is off.
        if (!logger.IsDebugEnabled())
        {
            return;
        }

        // Falls back to NoValues when the content is null, so the message still reads '... (none):
        // (none)'.
        var kind = content?.GetType().Name ?? NoValues;
        logger.Debug($"Catalog tool '{toolName}' {what} {kind}: {Describe(content)}");
    }

    /// <summary>
    /// Records a call that completed and what it achieved.
    /// </summary>
    public static void Succeeded(this ILogger logger, string toolName, string outcome) =>
        logger.Information($"Catalog tool '{toolName}' succeeded: {outcome}");

    /// <summary>
    /// Records a call refused up the front, before anything was read or written.
    /// </summary>
    public static void Rejected(this ILogger logger, string toolName, int statusCode, string reason) =>
        logger.Warning($"Catalog tool '{toolName}' returned {statusCode}: {reason}");

    /// <summary>
    /// Records a property the tool did not change, and why.
    /// </summary>
    public static void PropertyNotApplied(
        this ILogger logger, string toolName, string propertyName, string outcome, string? reason) =>
        logger.Warning(
            $"Catalog tool '{toolName}' did not update property '{propertyName}' " +
            $"({outcome}): {reason ?? NoValues}");

    /// <summary>
    /// Records a failure. The exception goes with the message so the failure
    /// can be diagnosed from the log.
    /// </summary>
    public static void Failed(this ILogger logger, string toolName, Exception exception) =>
        logger.Error($"Catalog tool '{toolName}' failed: {exception.Message}", exception);

    /// <summary>
    /// Describes an arbitrary object as "Name=value" pairs. Dictionary values
    /// are opened rather than written as type names, so AdditionalProperties
    /// shows what was asked for instead of "Dictionary<String, Object>".
    /// </summary>
    private static string Describe(object? source)
    {
        if (source is null)
        {
            return NoValues;
        }

        try
        {
            var pairs = new List<string>();

            // Only public instance properties are read, so fields and private state never appear
            // in the log.
            foreach (var property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers are skipped because GetValue without index arguments would throw for
                // them.
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                var value = property.GetValue(source);
                // Dictionaries are opened even when empty; an empty one simply adds no pairs.
                if (value is IDictionary bag)
                {
                    AppendEntries(pairs, property.Name, bag);
                }
                else if (!HasNoValue(value))
                {
                    // HasNoValue drops nulls, blank strings and empty references, so unset
                    // optional parameters do not clutter the line.
                    pairs.Add($"{property.Name}={Render(value)}");
                }
            }

            // An object with every property unset reads as '(none)' rather than an empty string.
            return pairs.Count > 0 ? string.Join(", ", pairs) : NoValues;
        }
        catch (Exception ex)
        {
            // A property getter that throws turns the description into this note instead of
            // escaping to the tool.
            return $"(could not be read: {ex.Message})";
        }
    }

    private static void AppendEntries(List<string> pairs, string bagName, IDictionary bag)
    {
        foreach (DictionaryEntry entry in bag)
        {
            // Each entry becomes, for example, 'AdditionalProperties[Brand]=Nike'.
            pairs.Add($"{bagName}[{entry.Key}]={Render(entry.Value)}");
        }
    }

    private static bool HasNoValue(object? value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        ContentReference link => ContentReference.IsNullOrEmpty(link),
        _ => false
    };

    /// <summary>
    /// Order matters: string and JsonElement are matched before IEnumerable, so text is never split
    /// into characters; nested collections recurse through RenderItems.
    /// </summary>
    private static string Render(object? value) => value switch
    {
        null => NullValue,
        string text => Truncate(text),
        ContentReference link => link.ToFormattedString(),
        bool flag => flag ? "true" : "false",
        JsonElement json => Truncate(json.ValueKind == JsonValueKind.String ? json.GetString() ?? "" : json.ToString()),
        IEnumerable items => RenderItems(items),
        _ => Truncate(value.ToString() ?? "")
    };

    private static string RenderItems(IEnumerable items)
    {
        var rendered = new List<string>();
        var overflow = 0;

        foreach (var item in items)
        {
            // Once ten items are rendered, the rest are only counted, though the whole sequence is
            // still enumerated.
            if (rendered.Count == MaxCollectionItems)
            {
                overflow++;
            }
            else
            {
                rendered.Add(Render(item));
            }
        }

        var list = "[" + string.Join(", ", rendered);
        // For 13 items the result is the first ten followed by ', +3 more]'.
        return overflow > 0 ? $"{list}, +{overflow} more]" : list + "]";
    }

    /// <summary>
    /// A 250-character value keeps its first 200 characters followed by '… (+50 chars)'.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= MaxValueLength ? text : $"{text[..MaxValueLength]}… (+{text.Length - MaxValueLength} chars)";
}
