/*
 * Stand-in for two host namespaces the add-on imports without using a member of them
 * (EPiServer.Editor, EPiServer.Framework.Web): each holds the host type it is best known for, and none
 * of that type's members.
 */
namespace EPiServer.Editor
{
    /// <summary>Tells whether a request renders content for editing.</summary>
    public static class PageEditing
    {
    }
}

namespace EPiServer.Framework.Web
{
    /// <summary>The rendering context a request is in (default, edit, preview).</summary>
    public enum ContextMode
    {
    }
}
