/*
 * Stand-in for the host's editor-side content helpers (EPiServer.Cms.Shell): the language branch a content
 * item is in.
 */
using EPiServer.Core;

namespace EPiServer.Cms.Shell;

public static class ContentExtensions
{
    /// <summary>The item's language name ("en", "sv"); empty for content that is not language-specific.</summary>
    public static string LanguageBranch(this IContent content) =>
        (content as ILocalizable)?.Language?.Name ?? string.Empty;
}
