/*
 * Stand-in for the host's content database: one in-memory store of every content item (pages, catalog
 * content, campaigns, promotions) with its versions per language and its access rights. It is the host's
 * content repository and loader, version list and security repository. It starts with the root item.
 */
using System.Globalization;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer;

/// <summary>A folder of content; the root of all content is one.</summary>
public class ContentFolder : BasicContent
{
}

public class InMemoryContentStore : IContentRepository, IContentVersionRepository, IContentSecurityRepository
{
    private readonly Lock _lock = new();
    private readonly Dictionary<int, Item> _items = [];
    private int _lastId;
    private int _lastWorkId;

    public InMemoryContentStore()
    {
        var root = new ContentFolder { Name = "Root", ContentLink = ContentReference.RootPage, ContentGuid = Guid.NewGuid() };
        _lastId = ContentReference.RootPage.ID - 1;
        Save(root, SaveAction.Publish, AccessLevel.NoAccess);
    }

    /// <summary>Gives an item its own access rights (role or user name to level); null makes it inherit again.</summary>
    public void SetAccessControlList(ContentReference contentLink, AccessControlList acl)
    {
        lock (_lock)
        {
            Find(contentLink).Acl = acl;
        }
    }

    public AccessControlList Get(ContentReference contentLink)
    {
        lock (_lock)
        {
            if (ContentReference.IsNullOrEmpty(contentLink) || !_items.TryGetValue(contentLink.ID, out var item))
            {
                return null;
            }

            while (item.Acl is null && _items.TryGetValue(item.ParentId, out var parent))
            {
                item = parent;
            }

            return item.Acl ?? new AccessControlList(new Dictionary<string, AccessLevel>());
        }
    }

    /// <summary>
    /// With no options this loads the master-language version; Pick with a null option falls to
    /// In(item.Master). The host instead loads in the request's content language, falling back to
    /// the master.
    /// </summary>
    public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, (LoaderOptions)null);

    public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContentData =>
        Get<T>(contentLink, new LoaderOptions { LanguageLoaderOption.Specific(language) });

    private T Get<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData =>
        TryGet(contentLink, settings, out T content)
            ? content
            : throw new ContentNotFoundException(contentLink);

    public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData =>
        TryGet(contentLink, null, out content);

    public bool TryGet<T>(ContentReference contentLink, LoaderOptions settings, out T content) where T : IContentData
    {
        lock (_lock)
        {
            content = default;
            if (ContentReference.IsNullOrEmpty(contentLink) || !_items.TryGetValue(contentLink.ID, out var item))
            {
                return false;
            }

            var version = contentLink.WorkID != 0
                ? item.Versions.FirstOrDefault(v => v.WorkId == contentLink.WorkID)
                : Pick(item, settings?.Get<LanguageLoaderOption>());
            if (version?.Content is not T found)
            {
                return false;
            }

            // Only a load by a specific version (WorkID not 0) gets a clone. A plain load returns
            // the very instance the store holds. The host hands out read-only instances that throw
            // on change, but in this stub a caller's changes alter the stored content at once,
            // without Save.
            content = contentLink.WorkID != 0 && found is IReadOnly readOnly
                ? WithLink((T)readOnly.CreateWritableClone(), item.LinkOf(version.WorkId))
                : found;
            return true;
        }
    }

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData => GetChildren<T>(contentLink, null);

    public IEnumerable<T> GetChildren<T>(ContentReference contentLink, LoaderOptions settings) where T : IContentData
    {
        lock (_lock)
        {
            var option = settings?.Get<LanguageLoaderOption>();
            return ChildrenOf(contentLink).Select(child => Pick(child, option)?.Content).OfType<T>().ToList();
        }
    }

    public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
    {
        lock (_lock)
        {
            var found = new List<ContentReference>();
            var pending = new Stack<Item>(ChildrenOf(contentLink).Reverse());
            while (pending.TryPop(out var item))
            {
                found.Add(item.LinkOf(0));
                foreach (var child in ChildrenOf(item.LinkOf(0)).Reverse())
                {
                    pending.Push(child);
                }
            }

            return found;
        }
    }

    public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
    {
        lock (_lock)
        {
            var ancestors = new List<IContent>();
            if (ContentReference.IsNullOrEmpty(contentLink) || !_items.TryGetValue(contentLink.ID, out var item))
            {
                return ancestors;
            }

            while (_items.TryGetValue(item.ParentId, out var parent))
            {
                if (Pick(parent, null)?.Content is { } content)
                {
                    ancestors.Add(content);
                }

                item = parent;
            }

            return ancestors;
        }
    }

    public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
    {
        lock (_lock)
        {
            var isNew = ContentReference.IsNullOrEmpty(content.ContentLink) || !_items.ContainsKey(content.ContentLink.ID);
            Demand(isNew ? content.ParentLink : content.ContentLink, access);
            var item = isNew ? CreateItem(content) : _items[content.ContentLink.ID];

            // Only the access level passed in is demanded: a Publish save publishes, whatever else the caller may do.
            var language = (content as ILocalizable)?.Language ?? item.Master;
            var status = action.HasFlag(SaveAction.Publish) ? VersionStatus.Published : VersionStatus.CheckedOut;
            var replaced = item.Versions.FirstOrDefault(v => v.WorkId == content.ContentLink.WorkID
                && v.Status is not (VersionStatus.Published or VersionStatus.PreviouslyPublished));
            if (status == VersionStatus.Published)
            {
                foreach (var published in item.Versions.Where(v => v.Status == VersionStatus.Published && Equals(v.Language, language)))
                {
                    published.Status = VersionStatus.PreviouslyPublished;
                    ((IVersionable)published.Content).Status = VersionStatus.PreviouslyPublished;
                }
            }

            var stored = content is IReadOnly readOnly ? (IContent)readOnly.CreateWritableClone() : content;
            var now = DateTime.UtcNow;
            var user = PrincipalInfo.CurrentPrincipal?.Identity?.Name ?? "";
            stored.ContentLink = item.LinkOf(0);
            stored.ParentLink = _items.TryGetValue(item.ParentId, out var parent) ? parent.LinkOf(0) : ContentReference.EmptyReference;
            if (stored.ContentGuid == Guid.Empty)
            {
                stored.ContentGuid = Guid.NewGuid();
            }

            if (stored is IVersionable versionable)
            {
                versionable.Status = status;
            }

            if (stored is IChangeTrackable tracked)
            {
                (tracked.Saved, tracked.Changed, tracked.ChangedBy) = (now, now, user);
                if (isNew)
                {
                    (tracked.Created, tracked.CreatedBy) = (now, user);
                }
            }

            var version = new StoredVersion(replaced?.WorkId ?? ++_lastWorkId, stored, language) { Status = status, Saved = now };
            item.Versions.Remove(replaced);
            item.Versions.Add(version);
            RefreshLanguages(item);
            return item.LinkOf(version.WorkId);
        }
    }

    public ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
    {
        lock (_lock)
        {
            var item = Find(contentLink);
            var target = Find(destination);
            Demand(contentLink, requiredSourceAccess);
            Demand(destination, requiredDestinationAccess);
            for (var above = target; above is not null; above = _items.GetValueOrDefault(above.ParentId))
            {
                if (above == item)
                {
                    throw new InvalidOperationException($"Content {contentLink} cannot be moved below itself.");
                }
            }

            item.ParentId = target.Id;
            foreach (var version in item.Versions)
            {
                version.Content.ParentLink = target.LinkOf(0);
            }

            // Catalog items belong to the catalog they are moved into; outside every catalog (the archive) to none.
            var catalogId = (Pick(target, null)?.Content as CatalogContentBase)?.CatalogId ?? 0;
            foreach (var version in GetDescendents(contentLink).Select(Find).Prepend(item).SelectMany(i => i.Versions))
            {
                if (version.Content is CatalogContentBase catalogItem)
                {
                    catalogItem.CatalogId = catalogId;
                }
            }

            return item.LinkOf(0);
        }
    }

    /// <summary>
    /// forceDelete is ignored, so the item and every descendant are always removed. The host,
    /// without forceDelete, refuses to delete content that other content still references.
    /// </summary>
    public void Delete(ContentReference contentLink, bool forceDelete, AccessLevel access)
    {
        lock (_lock)
        {
            Find(contentLink);
            Demand(contentLink, access);
            foreach (var link in GetDescendents(contentLink).Prepend(contentLink))
            {
                _items.Remove(link.ID);
            }
        }
    }

    public IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
    {
        lock (_lock)
        {
            if (ContentReference.IsNullOrEmpty(filter?.ContentLink) || !_items.TryGetValue(filter.ContentLink.ID, out var item))
            {
                totalCount = 0;
                return [];
            }

            var languages = filter.Languages?.Where(l => l is not null).ToList();
            var versions = item.Versions
                .Where(v => languages is not { Count: > 0 } || languages.Contains(v.Language))
                .Where(v => !filter.ExcludeDeleted || !v.Content.IsDeleted)
                .OrderBy(v => v.Saved).ThenBy(v => v.WorkId)
                .Select(v => new ContentVersion { ContentLink = item.LinkOf(v.WorkId), Status = v.Status, Saved = v.Saved })
                .ToList();
            if (filter.SortDirection == VersionSortDirection.Descending)
            {
                versions.Reverse();
            }

            totalCount = versions.Count;
            return versions.Skip(startIndex).Take(maxRows).ToList();
        }
    }

    private Item CreateItem(IContent content)
    {
        var parent = _items.Count == 0 ? null : Find(content.ParentLink);
        var id = ContentReference.IsNullOrEmpty(content.ContentLink) ? ++_lastId : content.ContentLink.ID;
        _lastId = Math.Max(_lastId, id);
        var master = (content as ILocalizable)?.MasterLanguage ?? (content as ILocalizable)?.Language ?? CultureInfo.InvariantCulture;
        var item = new Item(id, content.ContentLink?.ProviderName ?? parent?.Provider, master) { ParentId = parent?.Id ?? 0 };
        _items.Add(id, item);
        return item;
    }

    private Item Find(ContentReference contentLink) =>
        !ContentReference.IsNullOrEmpty(contentLink) && _items.TryGetValue(contentLink.ID, out var item)
            ? item
            : throw new ContentNotFoundException(contentLink ?? ContentReference.EmptyReference);

    private IEnumerable<Item> ChildrenOf(ContentReference contentLink) =>
        ContentReference.IsNullOrEmpty(contentLink)
            ? []
            : _items.Values.Where(i => i.ParentId == contentLink.ID && i.Id != contentLink.ID).OrderBy(i => i.Id).ToList();

    /// <summary>The published version in the language the option asks for (else its newest draft), with the option's fallback.</summary>
    private static StoredVersion Pick(Item item, LanguageLoaderOption option)
    {
        StoredVersion In(CultureInfo language)
        {
            var versions = item.Versions.Where(v => Equals(v.Language, language)).ToList();
            return versions.FirstOrDefault(v => v.Status == VersionStatus.Published)
                   ?? versions.OrderByDescending(v => v.Saved).ThenByDescending(v => v.WorkId).FirstOrDefault();
        }

        return option switch
        {
            { FallbackBehaviour: LanguageBehaviour.Specific, Language: { } language } => In(language),
            { FallbackBehaviour: LanguageBehaviour.FallbackWithMaster, Language: { } language } => In(language) ?? In(item.Master),
            _ => In(item.Master)
        };
    }

    /// <summary>Access is demanded of the current caller; NoAccess demands nothing.</summary>
    private void Demand(ContentReference contentLink, AccessLevel access)
    {
        if (access == AccessLevel.NoAccess)
        {
            return;
        }

        var principal = PrincipalInfo.CurrentPrincipal;
        if (Get(contentLink)?.HasAccess(principal, access) != true)
        {
            throw new AccessDeniedException($"'{principal?.Identity?.Name}' lacks {access} access on content {contentLink?.ID}.");
        }
    }

    private static void RefreshLanguages(Item item)
    {
        var languages = item.Versions.Select(v => v.Language).Distinct().ToList();
        foreach (var localizable in item.Versions.Select(v => v.Content).OfType<ILocalizable>())
        {
            localizable.ExistingLanguages = languages;
            localizable.MasterLanguage = item.Master;
            localizable.Language ??= item.Master;
        }
    }

    private static T WithLink<T>(T content, ContentReference link)
    {
        ((IContent)content).ContentLink = link;
        return content;
    }

    private sealed class Item(int id, string provider, CultureInfo master)
    {
        public int Id { get; } = id;
        public string Provider { get; } = provider;
        public CultureInfo Master { get; } = master;
        public int ParentId { get; set; }
        public AccessControlList Acl { get; set; }
        public List<StoredVersion> Versions { get; } = [];

        public ContentReference LinkOf(int workId) => new(Id, workId, Provider);
    }

    private sealed class StoredVersion(int workId, IContent content, CultureInfo language)
    {
        public int WorkId { get; } = workId;
        public IContent Content { get; } = content;
        public CultureInfo Language { get; } = language;
        public VersionStatus Status { get; set; }
        public DateTime Saved { get; init; }
    }
}
