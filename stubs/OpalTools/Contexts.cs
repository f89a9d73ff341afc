/*
 * Stand-in for the tool SDK's call contexts (Dalnonix.Opal.Tools): who calls, over which request, and
 * the request's cancellation. A callback's context is a tool context of its own type.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Opal.Tools;

public class OpalToolContext
{
    public required HttpContext HttpContext { get; init; }

    public ClaimsPrincipal User => HttpContext.User;

    public CancellationToken CancellationToken => HttpContext.RequestAborted;
}

public class OpalCallbackContext : OpalToolContext
{
}
