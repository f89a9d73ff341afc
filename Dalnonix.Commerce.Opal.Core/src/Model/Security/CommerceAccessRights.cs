/*
 * What the signed-in user may do with one content item: view, create below it, edit, delete, publish.
 */
namespace Dalnonix.Commerce.Opal.Core.Model.Security;

public class CommerceAccessRights
{
    public bool CanView { get; init; }

    public bool CanCreate { get; init; }

    public bool CanEdit { get; init; }

    public bool CanDelete { get; init; }

    public bool CanPublish { get; init; }
}
