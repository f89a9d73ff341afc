/*
 * Declares the asynchronous operations for campaigns and promotions. They list the available
 * campaign and promotion types, create, clone and update campaigns and promotions, and read their
 * data and editable properties. Writes return the ContentReference of the saved item. Lookups take
 * a name or a string id, while updates take a ContentReference.
 */
using EPiServer.Commerce.Marketing;
using EPiServer.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalnonix.Commerce.Opal.Core;

internal interface IPromotionService
{
    Task<IEnumerable<Type>> GetCampaignTypesAsync();

    Task<IEnumerable<Type>> GetPromotionTypesAsync();

    Task<ContentReference> CreateCampaignAsync(ContentReference campaignRoot, CreateCampaignModel model);

    Task<ContentReference> CreatePromotionAsync(ContentReference campaignLink, CreatePromotionModel model);

    /// <summary>
    /// The promotion type is named by a string, and its required properties come back as reflection
    /// PropertyInfo objects.
    /// </summary>
    Task<IEnumerable<PropertyInfo>> GetRequiredPropertiesAsync(string promotionType);

    /// <summary>
    /// Both ids are strings here, unlike the ContentReference links that the update methods take.
    /// </summary>
    Task<ContentReference> ClonePromotionAsync(string promotionId, string campaignId);

    Task<SalesCampaign> GetCampaignAsync(string name);

    Task<ContentReference> UpdateCampaignAsync(ContentReference campaignLink, UpdateCampaignModel payload);

    Task<PromotionData> GetPromotionDataAsync(string name);

    Task<ContentReference> UpdatePromotionAsync(ContentReference promotionLink, UpdatePromotionModel payload);

    Task<PromotionEditableInfo> GetPromotionEditableInfoAsync(string promotionId);

    /// <summary>
    /// Takes a DynamicPromotionUpdateModel in place of the fixed UpdatePromotionModel that
    /// UpdatePromotionAsync uses.
    /// </summary>
    Task<ContentReference> UpdatePromotionDynamicAsync(ContentReference promotionLink, DynamicPromotionUpdateModel payload);

    Task<string> GetSiteBaseUrlAsync();

    Task<IEnumerable<PromotionPropertyInfo>> GetPromotionPropertiesAsync(string promotionType);
}
