/*
 * Stand-in for the sign-in service: a bearer token listed in the site's settings (SignIn:Tokens) signs the
 * caller in with that entry's name (as name identifier) and roles. No token, or an unknown one, leaves the
 * caller anonymous.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Dalnonix.Stubs.Site;

internal sealed class TokenSignInHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IConfiguration configuration) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var entry = configuration.GetSection("SignIn:Tokens").GetChildren()
            .FirstOrDefault(t => t.Key == header["Bearer ".Length..].Trim());
        if (entry is null)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var name = entry["Name"] ?? entry.Key;
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, name), new(ClaimTypes.Name, name) };
        claims.AddRange(entry.GetSection("Roles").GetChildren().Select(r => new Claim(ClaimTypes.Role, r.Value ?? "")));
        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName)));
    }
}
