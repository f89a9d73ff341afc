/*
 * Declares the shapes that tools return. A content type listing carries a status code, a message
 * and the matching types, each as a short and a fully qualified name. The public error shape must
 * have its message and status code set when it is built.
 */
using System.ComponentModel;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

[Description("Response containing the filtered list of catalog content types.")]
internal class ListContentTypesResponse
{
    [Description("HTTP status code. 200 means types were retrieved successfully.")]
    public int StatusCode { get; set; }

    [Description("A human-readable message describing the outcome.")]
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so it is never null when no types match.
    /// </summary>
    [Description("List of content types matching the requested base type.")]
    public List<ContentTypeInfo> Types { get; set; } = [];
}

[Description("Details of a single content type.")]
internal class ContentTypeInfo
{
    [Description("The short display name of the content type. Example: 'FashionProduct'")]
    public string Name { get; set; } = string.Empty;

    [Description("The fully qualified type name including namespace. Example: 'MyStore.Models.FashionProduct'")]
    public string FullName { get; set; } = string.Empty;
}

public class ToolErrorResponse
{
    /// <summary>
    /// With required and init, an object initializer must set it, and it cannot change afterwards.
    /// </summary>
    public required string Message { get; init; }

    public required int StatusCode { get; init; }

    /// <summary>
    /// Optional detail, which stays null unless the caller sets it.
    /// </summary>
    public string? Error { get; init; }
}
