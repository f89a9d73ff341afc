/*
 * Result of updating one property, written to JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Commerce.Opal.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PropertyUpdateOutcome
{
    Updated,
    NotApplicable,
    NotFound,
    Failed,
}
