/*
 * Whether a property write replaces the value or appends to it, serialized by name.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Commerce.Opal.Core.Model;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PropertyWriteMode
{
    Replace,
    Append,
}
