/*
 * Stand-in for the tool SDK's attributes (Dalnonix.Opal.Tools): a tool method, its callbacks and the
 * sign-in it asks for. Discovery reads them; the sign-in itself is the site's.
 */
namespace Dalnonix.Opal.Tools;

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalToolAttribute(string? name = null) : Attribute
{
    public string? Name { get; set; } = name;
}

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalToolCallbackAttribute : Attribute;

[AttributeUsage(AttributeTargets.Method)]
public sealed class OpalAuthorizationAttribute : Attribute
{
    public OpalAuthorizationAttribute(string provider = IdentityProviderName.OptiID, string scopeBundle = "default", bool isRequired = true)
    {
        Provider = provider;
        ScopeBundle = scopeBundle;
        Required = isRequired;
    }

    /// <summary>Takes the flag named "required"; the scopes are not read.</summary>
    public OpalAuthorizationAttribute(string provider, string scopeBundle, bool required, params string[] scopes)
        : this(provider, scopeBundle, required)
    {
    }

    public string Provider { get; }

    public string ScopeBundle { get; }

    public bool Required { get; }

    public bool AuthorizeAll { get; set; }
}

public static class IdentityProviderName
{
    public const string OptiID = "OptiID";
}

public static class AuthorizationSchemeName
{
    public const string OptiID = "OptiID";
}
