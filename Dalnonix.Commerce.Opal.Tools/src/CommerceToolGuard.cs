/*
 * The access guard every commerce tool calls first. A tool class declares its scope with
 * [CommerceToolPermission] or opts out of the role check with [NoCommercePermission]; a class with
 * neither, or with both, is refused (fail closed). An anonymous caller is refused with 401, a caller
 * without a role of the scope (or an admin role) with 403. On success the caller also becomes the
 * host's current principal, so per-item access checks judge the same user.
 */
using System.Reflection;
using System.Security.Claims;
using Dalnonix.Commerce.Opal.Core.Security;
using EPiServer.Logging;
using EPiServer.Security;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Commerce.Opal.Tools;

[AttributeUsage(AttributeTargets.Class)]
internal sealed class CommerceToolPermissionAttribute(CommerceToolScope scope) : Attribute
{
    public CommerceToolScope Scope { get; } = scope;
}

[AttributeUsage(AttributeTargets.Class)]
internal sealed class NoCommercePermissionAttribute(string reason) : Attribute
{
    public string Reason { get; } = reason;
}

/// <summary>A refusal, written as a problem with its status code when it is a tool's reply.</summary>
internal sealed class CommerceToolRefusal(int statusCode, string title, string detail) : IResult
{
    public int StatusCode { get; } = statusCode;

    public string? Title { get; } = title;

    public string? Detail { get; } = detail;

    public Task ExecuteAsync(HttpContext httpContext) =>
        Results.Problem(Detail, statusCode: StatusCode, title: Title).ExecuteAsync(httpContext);
}

/// <summary>The guard's answer: the caller, and a refusal when the caller may not use the tool.</summary>
internal readonly record struct CommerceToolAuthorization(ClaimsPrincipal Principal, CommerceToolRefusal? Refusal);

internal sealed class CommerceToolGuard
{
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CommerceToolGuard));

    public Task<CommerceToolAuthorization> AuthorizeAsync<TTool>(OpalToolContext context)
    {
        var principal = context.User;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return Refuse(principal, StatusCodes.Status401Unauthorized, "Unauthorized", "Sign in to use this tool.");
        }

        var (kind, scope) = ReadDeclaration(typeof(TTool));
        if (kind == CommerceToolDeclarationKind.Undeclared)
        {
            _logger.Error($"Tool '{typeof(TTool).Name}' declares no commerce permission, or both kinds; refused.");
            return Refuse(principal, StatusCodes.Status403Forbidden, "Access denied", "This tool declares no commerce permission.");
        }

        if (kind == CommerceToolDeclarationKind.Gated)
        {
            var roles = scope switch
            {
                CommerceToolScope.Catalog => CommerceRoleName.CatalogRoles,
                CommerceToolScope.Marketing => CommerceRoleName.MarketingRoles,
                _ => CommerceRoleName.OrderRoles
            };
            if (!principal.CanManage(roles.Concat(CommerceRoleName.AdminRoles)))
            {
                return Refuse(principal, StatusCodes.Status403Forbidden, "Access denied",
                    $"The {scope} tools need one of the roles: {string.Join(", ", roles.Concat(CommerceRoleName.AdminRoles))}.");
            }
        }

        PrincipalInfo.CurrentPrincipal = principal;
        return Task.FromResult(new CommerceToolAuthorization(principal, null));
    }

    private static (CommerceToolDeclarationKind, CommerceToolScope) ReadDeclaration(Type tool)
    {
        var gated = tool.GetCustomAttribute<CommerceToolPermissionAttribute>();
        var exempt = tool.GetCustomAttribute<NoCommercePermissionAttribute>() is not null;
        return (gated, exempt) switch
        {
            ({ } permission, false) => (CommerceToolDeclarationKind.Gated, permission.Scope),
            (null, true) => (CommerceToolDeclarationKind.Exempt, default),
            _ => (CommerceToolDeclarationKind.Undeclared, default)
        };
    }

    private static Task<CommerceToolAuthorization> Refuse(ClaimsPrincipal? principal, int statusCode, string title, string detail) =>
        Task.FromResult(new CommerceToolAuthorization(principal ?? new ClaimsPrincipal(), new CommerceToolRefusal(statusCode, title, detail)));
}
