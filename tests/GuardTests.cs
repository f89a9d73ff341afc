using System.Security.Claims;
using Dalnonix.Commerce.Opal.Tools;
using Dalnonix.Opal.Tools;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Commerce.Opal.Tests;

public class GuardTests
{
    [CommerceToolPermission(CommerceToolScope.Catalog)]
    private sealed class CatalogTool;

    private sealed class UndeclaredTool;

    [Theory]
    [InlineData("CatalogManagers", null)]
    [InlineData(" commerceadmins ", null)]
    [InlineData("OrderManagers", 403)]
    [InlineData(null, 403)]
    public async Task Scoped_tool_needs_a_role_of_its_scope_or_an_admin_role(string? role, int? refusedWith)
    {
        var (principal, refusal) = await new CommerceToolGuard().AuthorizeAsync<CatalogTool>(Context(role));

        Assert.Equal(refusedWith, refusal?.StatusCode);
        Assert.NotNull(principal);
    }

    [Fact]
    public async Task Tool_without_a_declaration_is_refused_even_for_an_admin()
    {
        var result = await new CommerceToolGuard().AuthorizeAsync<UndeclaredTool>(Context("CommerceAdmins"));

        Assert.Equal(403, result.Refusal?.StatusCode);
    }

    private static OpalToolContext Context(string? role)
    {
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, "someone") };
        if (role is not null)
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer")) };
        return new OpalToolContext { HttpContext = http };
    }
}
