/*
 * A list cut down to the items the caller may read, with the number of items withheld. The withheld
 * items themselves are never named.
 */
namespace Dalnonix.Commerce.Opal.Core.Model.Security;

public class FilteredResult<T>(IReadOnlyList<T> items, int withheldCount)
{
    public IReadOnlyList<T> Items { get; } = items;

    public int WithheldCount { get; } = withheldCount;
}
