/*
 * What a new campaign is created with: its name, description and the dates it runs between.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class CreateCampaignModel
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public DateTime ValidFrom { get; set; }

    public DateTime ValidUntil { get; set; }
}
