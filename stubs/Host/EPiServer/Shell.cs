/*
 * Stand-in for the host's UI paths (EPiServer.Shell.Paths): where a module's resources are served.
 */
namespace EPiServer.Shell;

public static class Paths
{
    /// <summary>The site-relative path of a module resource, e.g. "/EPiServer/Commerce/Catalog".</summary>
    public static string ToResource(string moduleName, string path) =>
        $"/EPiServer/{moduleName}/{path.TrimStart('/')}";
}
