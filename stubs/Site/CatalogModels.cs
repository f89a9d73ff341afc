/*
 * The site's own catalog content types (stand-in for a host site's models): a category, a product and a
 * variant with the properties a fashion store keeps.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;

namespace Dalnonix.Stubs.Site.Models;

public class FashionNode : NodeContent
{
}

public class FashionProduct : ProductContent
{
    public virtual string Brand { get; set; }

    public virtual XhtmlString Description { get; set; }

    public virtual string Material { get; set; }
}

public class FashionVariant : VariationContent
{
    public virtual string Color { get; set; }

    public virtual string Size { get; set; }
}
