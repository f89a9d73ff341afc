/*
 * Stand-in for the host's save actions (EPiServer.DataAccess.SaveAction): what a content save does with
 * the saved version.
 */
namespace EPiServer.DataAccess;

[Flags]
public enum SaveAction
{
    /// <summary>Saves a draft (checked out).</summary>
    Save = 1,
    Publish = 4,
    SkipValidation = 1024
}
