/*
 * The campaign fields an update may change. A null or empty value keeps the campaign's own.
 */
namespace Dalnonix.Commerce.Opal.Core.Model;

public class UpdateCampaignModel
{
    public string? Name { get; set; }

    public string? Description { get; set; }
}
