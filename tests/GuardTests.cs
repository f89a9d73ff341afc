/*
 * Checks the commerce tool guard: a padded, lower-case admin role still opens a catalog-scoped
 * tool, while a tool class with no scope attribute gets a 403 refusal even for an admin.
 */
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

    [Fact]
    public async Task An_admin_role_opens_a_scoped_tool_whatever_its_case_and_spacing()
    {
        var result = await new CommerceToolGuard().AuthorizeAsync<CatalogTool>(Context(" commerceadmins "));

        Assert.Null(result.Refusal);
    }

    [Fact]
    public async Task Tool_without_a_declaration_is_refused_even_for_an_admin()
    {
        var result = await new CommerceToolGuard().AuthorizeAsync<UndeclaredTool>(Context("CommerceAdmins"));

        Assert.Equal(403, result.Refusal?.StatusCode);
    }

    private static OpalToolContext Context(string role)
    {
        Claim[] claims = [new(ClaimTypes.NameIdentifier, "someone"), new(ClaimTypes.Role, role)];
        // Giving the identity an authentication type makes the principal authenticated, and the
        // role is passed unchanged so its case and spacing reach the guard.
        var http = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer")) };
        return new OpalToolContext { HttpContext = http };
    }
}
