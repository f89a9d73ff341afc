/*
 * Stand-in for the host's content version list (EPiServer.DataAbstraction): the saved versions of an
 * item and the filter that lists them.
 */
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public class ContentVersion
{
    /// <summary>The version's link: the item's id with the version's work id.</summary>
    public ContentReference ContentLink { get; init; }

    public VersionStatus Status { get; init; }

    public DateTime Saved { get; init; }
}

public enum VersionSortColumn
{
    Saved
}

public enum VersionSortDirection
{
    Ascending,
    Descending
}

public class VersionFilter
{
    public ContentReference ContentLink { get; set; }

    /// <summary>Only versions in these languages; null or empty means every language.</summary>
    public IEnumerable<CultureInfo> Languages { get; set; }

    public bool ExcludeDeleted { get; set; }

    public VersionSortColumn SortColumn { get; set; }

    public VersionSortDirection SortDirection { get; set; }
}

public interface IContentVersionRepository
{
    IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);
}
