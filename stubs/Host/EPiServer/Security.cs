/*
 * Stand-in for the host's current-principal access (EPiServer.Security.PrincipalInfo): the caller of the
 * current request, read from and written to the request's HttpContext.
 */
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Security;

public static class PrincipalInfo
{
    private static readonly HttpContextAccessor Accessor = new();

    public static IPrincipal CurrentPrincipal
    {
        get => Accessor.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());
        set
        {
            if (Accessor.HttpContext is { } context && value is ClaimsPrincipal principal)
            {
                context.User = principal;
            }
        }
    }
}
