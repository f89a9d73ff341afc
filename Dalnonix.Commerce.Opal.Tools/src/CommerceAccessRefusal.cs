/*
 * The shared refusal shapes: the catalog tools' error object (ToolErrorResponse), or a problem, each
 * sent with the refusal's own status code (401 unsigned, 403 lacking access).
 */
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Commerce.Opal.Tools.Catalog;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Commerce.Opal.Tools;

internal static class CommerceAccessRefusal
{
    private const string AccessDenied = "Access denied";

    /// <summary>The guard's refusal in the catalog tools' error shape.</summary>
    public static object ForCatalog(CommerceToolRefusal refusal) =>
        Catalog(refusal.StatusCode, refusal.Detail ?? AccessDenied, refusal.Title);

    /// <summary>A refusal met inside a catalog operation, in the catalog tools' error shape.</summary>
    public static object ForCatalog(CommerceAccessDeniedException denied) =>
        Catalog(StatusCodes.Status403Forbidden, denied.Message, AccessDenied);

    /// <summary>A refusal met inside an operation, as a problem.</summary>
    public static object ForProblem(CommerceAccessDeniedException denied) =>
        Results.Problem(denied.Message, statusCode: StatusCodes.Status403Forbidden, title: AccessDenied);

    private static IResult Catalog(int statusCode, string message, string? error) =>
        Results.Json(new ToolErrorResponse { StatusCode = statusCode, Message = message, Error = error }, statusCode: statusCode);
}
