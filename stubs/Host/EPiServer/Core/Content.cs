/*
 * Stand-in for the host's content model (EPiServer.Core): the content interfaces (identity, versioning,
 * change tracking, languages, routing, writable clones), the basic content class the host's content
 * types build on, blocks, rich text, language selection, loader options and the not-found exception.
 */
using System.Globalization;

namespace EPiServer.Core;

public interface IContentData
{
}

public interface IContent : IContentData
{
    string Name { get; set; }

    ContentReference ContentLink { get; set; }

    ContentReference ParentLink { get; set; }

    Guid ContentGuid { get; set; }

    bool IsDeleted { get; set; }
}

public enum VersionStatus
{
    NotCreated,
    Rejected,
    CheckedOut,
    CheckedIn,
    Published,
    PreviouslyPublished,
    DelayedPublish,
    AwaitingApproval
}

public interface IVersionable
{
    VersionStatus Status { get; set; }

    DateTime? StartPublish { get; set; }

    DateTime? StopPublish { get; set; }
}

public interface IChangeTrackable
{
    DateTime Created { get; set; }

    string CreatedBy { get; set; }

    DateTime Changed { get; set; }

    string ChangedBy { get; set; }

    DateTime Saved { get; set; }
}

public interface ILocalizable
{
    CultureInfo Language { get; set; }

    CultureInfo MasterLanguage { get; set; }

    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
}

public interface IRoutable
{
    string RouteSegment { get; set; }
}

public interface IReadOnly
{
    object CreateWritableClone();
}

/// <summary>
/// What every stored content item carries. The content store hands out the instances it holds:
/// change a writable clone and save it.
/// </summary>
public abstract class BasicContent : IContent, IVersionable, IChangeTrackable, ILocalizable, IRoutable, IReadOnly
{
    public virtual string Name { get; set; } = "";
    public virtual ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public virtual ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
    public virtual Guid ContentGuid { get; set; }
    public virtual bool IsDeleted { get; set; }
    public virtual VersionStatus Status { get; set; }
    public virtual DateTime? StartPublish { get; set; }
    public virtual DateTime? StopPublish { get; set; }
    public virtual DateTime Created { get; set; }
    public virtual string CreatedBy { get; set; } = "";
    public virtual DateTime Changed { get; set; }
    public virtual string ChangedBy { get; set; } = "";
    public virtual DateTime Saved { get; set; }
    public virtual CultureInfo Language { get; set; }
    public virtual CultureInfo MasterLanguage { get; set; }
    public virtual IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];
    public virtual string RouteSegment { get; set; }

    public virtual object CreateWritableClone() => MemberwiseClone();
}

/// <summary>A block: a group of properties stored inside a content item.</summary>
public abstract class BlockData : IContentData
{
    public virtual object CreateWritableClone() => MemberwiseClone();
}

/// <summary>Rich text (HTML) stored in a content property.</summary>
public class XhtmlString(string html)
{
    public string ToHtmlString() => html;

    public override string ToString() => html;
}

/// <summary>Names the language a new content item is created in.</summary>
public class LanguageSelector(string languageBranch)
{
    public CultureInfo Language => string.IsNullOrEmpty(languageBranch) ? null : CultureInfo.GetCultureInfo(languageBranch);
}

public abstract class LoaderOption
{
}

public enum LanguageBehaviour
{
    /// <summary>The requested language, else the item's master language.</summary>
    FallbackWithMaster,

    /// <summary>The requested language only.</summary>
    Specific
}

public sealed class LanguageLoaderOption : LoaderOption
{
    public CultureInfo Language { get; init; }

    public LanguageBehaviour FallbackBehaviour { get; init; }

    public static LanguageLoaderOption FallbackWithMaster(CultureInfo language = null) =>
        new() { Language = language, FallbackBehaviour = LanguageBehaviour.FallbackWithMaster };

    public static LanguageLoaderOption Specific(CultureInfo language) =>
        new() { Language = language, FallbackBehaviour = LanguageBehaviour.Specific };
}

/// <summary>How a load picks among an item's versions; written as a collection of options.</summary>
public class LoaderOptions : System.Collections.Generic.IEnumerable<LoaderOption>
{
    private readonly List<LoaderOption> _options = [];

    public void Add(LoaderOption option) => _options.Add(option);

    public T Get<T>() where T : LoaderOption => _options.OfType<T>().LastOrDefault();

    public IEnumerator<LoaderOption> GetEnumerator() => _options.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class ContentNotFoundException(ContentReference contentLink)
    : Exception($"Content with id {contentLink} was not found");

/// <summary>Thrown by the content store when the caller lacks the access level an operation demands.</summary>
public class AccessDeniedException(string message) : Exception(message);
