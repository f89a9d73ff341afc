/*
 * Distinguishes the two kinds of catalog content: entries and nodes.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public enum CatalogContentKind
{
    Entry,
    Node,
}
