/*
 * Lists, reads, creates, clones and updates campaigns and promotions. Campaigns are content directly
 * under the campaign root and promotions are content under their campaign, so every read and write
 * goes through the content repository. Writes follow one path: validate the request, load the
 * content, demand the access levels the save needs (every save publishes, so Publish is always one
 * of them), then save with Publish and SkipValidation and return the link without its version.
 * Campaign and promotion types are the host's content types of those models. A promotion type's
 * editable properties are flattened into underscore paths (Condition_RequiredQuantity); the same
 * list serves the property listing, the current values, the clone and the path-based update, so
 * every path that is listed can also be written.
 */
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using EPiServer;
using EPiServer.Commerce.Marketing;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dalnonix.Commerce.Opal.Core.Internal;

[ServiceConfiguration(typeof(IPromotionService), Lifecycle = ServiceInstanceScope.Transient)]
internal class DefaultPromotionService(
    IContentRepository contentRepository,
    IContentTypeRepository contentTypeRepository,
    IContentFactory contentFactory,
    ICommerceContentAccessEvaluator accessEvaluator,
    ISiteUrlResolver siteUrlResolver) : IPromotionService
{
    /// <summary>
    /// Content infrastructure the editor never sets: identity, hierarchy, versions, languages,
    /// routing and audit fields.
    /// </summary>
    private static readonly HashSet<string> InfrastructureProperties = new(StringComparer.Ordinal)
    {
        "ContentLink", "ContentGuid", "ParentLink", "ContentTypeID", "IsDeleted",
        "Created", "Changed", "CreatedBy", "ChangedBy", "Saved", "Status", "StartPublish", "StopPublish",
        "Language", "MasterLanguage", "ExistingLanguages", "RouteSegment",
    };

    public Task<IEnumerable<Type>> GetCampaignTypesAsync() =>
        Task.FromResult(TypesOf<SalesCampaign>().Select(t => t.ModelType));

    public Task<IEnumerable<Type>> GetPromotionTypesAsync() =>
        Task.FromResult(TypesOf<PromotionData>().Select(t => t.ModelType));

    public Task<ContentReference> CreateCampaignAsync(ContentReference campaignRoot, CreateCampaignModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Name))
            throw new ArgumentException("A campaign name is required.", nameof(model));

        var parent = LoadContent<IContent>(campaignRoot, "Campaign folder");
        EnsureAccess(parent, AccessLevel.Create, AccessLevel.Publish);

        var campaign = CreateContent<SalesCampaign>(contentTypeRepository.Load(typeof(SalesCampaign).FullName), parent);
        campaign.Name = model.Name.Trim();
        campaign.Description = model.Description;
        campaign.ValidFrom = model.ValidFrom;
        campaign.ValidUntil = model.ValidUntil;

        return Task.FromResult(Publish(campaign, AccessLevel.Create));
    }

    public Task<ContentReference> CreatePromotionAsync(ContentReference campaignLink, CreatePromotionModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Name))
            throw new ArgumentException("A promotion name is required.", nameof(model));

        var promotionType = FindType<PromotionData>(model.PromotionType)
            ?? throw new ArgumentException(
                $"Promotion type '{model.PromotionType}' is not known. Use promotion_types_list for the available types.",
                nameof(model));
        var campaign = LoadCampaign(campaignLink);
        EnsureAccess(campaign, AccessLevel.Create, AccessLevel.Publish);

        var promotion = CreateContent<PromotionData>(promotionType, campaign);
        promotion.Name = model.Name.Trim();
        promotion.Description = model.Description;

        return Task.FromResult(Publish(promotion, AccessLevel.Create));
    }

    public Task<IEnumerable<PropertyInfo>> GetRequiredPropertiesAsync(string promotionType)
    {
        // The caller percent-encodes the name, and the type may be a campaign or a promotion type.
        var name = Uri.UnescapeDataString(promotionType);
        var type = (FindType<SalesCampaign>(name) ?? FindType<PromotionData>(name))?.ModelType;
        IEnumerable<PropertyInfo> required = type is null
            ? []
            : type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.IsDefined(typeof(RequiredAttribute)))
                .ToList();
        return Task.FromResult(required);
    }

    public Task<ContentReference> ClonePromotionAsync(string promotionId, string campaignId)
    {
        var source = LoadPromotion(ParseLink(promotionId, "promotion"));
        EnsureAccess(source, AccessLevel.Read);

        // No campaign means the copy stays in the campaign the source belongs to.
        var target = LoadCampaign(string.IsNullOrWhiteSpace(campaignId) ? source.ParentLink : ParseLink(campaignId, "campaign"));
        EnsureAccess(target, AccessLevel.Create, AccessLevel.Publish);

        // The copy takes every editable value of the source: name, state, conditions and rewards.
        // A part the source lacks (no schedule, no redemption limits) stays absent on the copy.
        var copy = CreateContent<PromotionData>(contentTypeRepository.Load(source.GetType().FullName), target);
        foreach (var path in GetPropertyPaths(source.GetType()))
        {
            if (path.TryRead(source, out var value))
                path.Write(copy, value);
        }

        return Task.FromResult(Publish(copy, AccessLevel.Create));
    }

    public Task<SalesCampaign> GetCampaignAsync(string name) =>
        Task.FromResult(FirstReadable(GetCampaigns().Where(c => NameMatches(c, name))));

    public Task<ContentReference> UpdateCampaignAsync(ContentReference campaignLink, UpdateCampaignModel payload)
    {
        var campaign = LoadCampaign(campaignLink);
        EnsureAccess(campaign, AccessLevel.Edit, AccessLevel.Publish);

        var writable = (SalesCampaign)campaign.CreateWritableClone();
        if (!string.IsNullOrWhiteSpace(payload.Name))
            writable.Name = payload.Name.Trim();
        // An omitted description arrives as "", which keeps the campaign's own.
        if (!string.IsNullOrEmpty(payload.Description))
            writable.Description = payload.Description;

        return Task.FromResult(Publish(writable, AccessLevel.Edit));
    }

    public Task<PromotionData> GetPromotionDataAsync(string name) =>
        Task.FromResult(FirstReadable(GetCampaigns()
            .SelectMany(c => contentRepository.GetChildren<PromotionData>(c.ContentLink))
            .Where(p => NameMatches(p, name))));

    public Task<ContentReference> UpdatePromotionAsync(ContentReference promotionLink, UpdatePromotionModel payload)
    {
        var promotion = LoadPromotion(promotionLink);
        EnsureAccess(promotion, AccessLevel.Edit, AccessLevel.Publish);

        var writable = (PromotionData)promotion.CreateWritableClone();
        if (!string.IsNullOrWhiteSpace(payload.Name))
            writable.Name = payload.Name.Trim();
        if (payload.Description is not null)
            writable.Description = payload.Description;
        if (payload.IsActive is bool isActive)
            writable.IsActive = isActive;
        if (payload.Priority is int priority)
            writable.Priority = priority;

        return Task.FromResult(Publish(writable, AccessLevel.Edit));
    }

    public Task<PromotionEditableInfo> GetPromotionEditableInfoAsync(string promotionId)
    {
        // Anything that does not lead to a promotion the caller may read answers null, which the
        // caller reports as not found.
        if (!ContentReference.TryParse(promotionId, out var link)
            || !contentRepository.TryGet<PromotionData>(link, out var promotion)
            || !accessEvaluator.HasAccess(promotion, AccessLevel.Read))
        {
            return Task.FromResult<PromotionEditableInfo>(null);
        }

        return Task.FromResult(new PromotionEditableInfo
        {
            Name = promotion.Name,
            PromotionType = promotion.GetType().Name,
            Properties = [.. GetPropertyPaths(promotion.GetType()).Select(p => new PromotionEditableProperty
            {
                Path = p.Info.Path,
                TypeName = p.Info.TypeName,
                CurrentValue = p.Read(promotion),
            })],
        });
    }

    public Task<ContentReference> UpdatePromotionDynamicAsync(ContentReference promotionLink, DynamicPromotionUpdateModel payload)
    {
        var promotion = LoadPromotion(promotionLink);
        EnsureAccess(promotion, AccessLevel.Edit, AccessLevel.Publish);

        // Every path and value is checked before anything is written, so a bad entry changes nothing.
        var paths = GetPropertyPaths(promotion.GetType());
        var changes = payload.Properties.Select(entry =>
        {
            var path = paths.FirstOrDefault(p => string.Equals(p.Info.Path, entry.Key, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException(
                    $"Unknown property path '{entry.Key}'. Valid paths: {string.Join(", ", paths.Select(p => p.Info.Path))}.");
            return (path, value: ConvertValue(entry.Value, path.Type, path.Info.Path));
        }).ToList();

        var writable = (PromotionData)promotion.CreateWritableClone();
        foreach (var (path, value) in changes)
        {
            path.Write(writable, value);
        }

        return Task.FromResult(Publish(writable, AccessLevel.Edit));
    }

    public Task<string> GetSiteBaseUrlAsync() =>
        Task.FromResult(siteUrlResolver.GetSiteUrl()?.TrimEnd('/') ?? string.Empty);

    public Task<IEnumerable<PromotionPropertyInfo>> GetPromotionPropertiesAsync(string promotionType)
    {
        if (string.IsNullOrWhiteSpace(promotionType))
            throw new ArgumentException("A promotion type name is required.", nameof(promotionType));

        // An unknown type has no properties; the caller reports that as not found.
        var type = FindType<PromotionData>(promotionType);
        IEnumerable<PromotionPropertyInfo> properties = type is null ? [] : GetPropertyPaths(type.ModelType).Select(p => p.Info).ToList();
        return Task.FromResult(properties);
    }

    private IEnumerable<SalesCampaign> GetCampaigns() => contentRepository.GetChildren<SalesCampaign>(SalesCampaignFolder.CampaignRoot);

    /// <summary>
    /// Of several items with one name, the first the caller may read; else the first, which the
    /// caller reports as not available.
    /// </summary>
    private T FirstReadable<T>(IEnumerable<T> matches)
        where T : IContent
    {
        var list = matches.ToList();
        return list.FirstOrDefault(c => accessEvaluator.HasAccess(c, AccessLevel.Read)) ?? list.FirstOrDefault();
    }

    private static bool NameMatches(IContent content, string name) =>
        string.Equals(content.Name?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);

    private T LoadContent<T>(ContentReference link, string what)
        where T : IContentData
    {
        if (ContentReference.IsNullOrEmpty(link) || !contentRepository.TryGet<T>(link, out var content))
            throw new ArgumentException($"{what} '{link}' not found.");
        return content;
    }

    private SalesCampaign LoadCampaign(ContentReference link) => LoadContent<SalesCampaign>(link, "Campaign");

    private PromotionData LoadPromotion(ContentReference link) => LoadContent<PromotionData>(link, "Promotion");

    private static ContentReference ParseLink(string id, string what) =>
        ContentReference.TryParse(id, out var link)
            ? link
            : throw new ArgumentException($"'{id}' is not a valid {what} ID.");

    private void EnsureAccess(IContent content, params AccessLevel[] levels)
    {
        foreach (var level in levels)
        {
            accessEvaluator.EnsureAccess(content, level);
        }
    }

    private T CreateContent<T>(ContentType contentType, IContent parent)
        where T : IContent =>
        (T)contentFactory.CreateContent(contentType, new BuildingContext(contentType) { Parent = parent });

    /// <summary>
    /// Every campaign and promotion save publishes, so the caller needs Publish besides the level
    /// the change itself needs; the access checks before the call have already demanded both.
    /// </summary>
    private ContentReference Publish(IContent content, AccessLevel access) =>
        contentRepository.Save(
            content,
            EPiServer.DataAccess.SaveAction.SkipValidation | EPiServer.DataAccess.SaveAction.Publish,
            access | AccessLevel.Publish).ToReferenceWithoutVersion();

    private IEnumerable<ContentType> TypesOf<TModel>() =>
        contentTypeRepository.List().Where(t => typeof(TModel).IsAssignableFrom(t.ModelType)).ToList();

    /// <summary>
    /// The content type of a TModel named by its short or full type name, ignoring case; null for
    /// any other name.
    /// </summary>
    private ContentType FindType<TModel>(string name) =>
        contentTypeRepository.Load(name) is { } type && typeof(TModel).IsAssignableFrom(type.ModelType) ? type : null;

    private static List<PropertyPath> GetPropertyPaths(Type type) => [.. Flatten(type, [])];

    /// <summary>
    /// Lists the properties an editor can set, following complex members into underscore paths.
    /// A complex member contributes its own members, not itself.
    /// </summary>
    private static IEnumerable<PropertyPath> Flatten(Type type, PropertyInfo[] parents)
    {
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p.SetMethod is { IsPublic: true } && !InfrastructureProperties.Contains(p.Name))
                     .OrderBy(p => p.GetCustomAttribute<DisplayAttribute>()?.GetOrder() ?? int.MaxValue))
        {
            PropertyInfo[] chain = [.. parents, property];
            if (IsComplex(property.PropertyType))
            {
                foreach (var nested in Flatten(property.PropertyType, chain))
                    yield return nested;
            }
            else
            {
                yield return new PropertyPath(chain, Describe(chain));
            }
        }
    }

    private static bool IsComplex(Type type) =>
        type.IsClass && type != typeof(string) && type != typeof(ContentReference)
        && !typeof(IEnumerable).IsAssignableFrom(type);

    private static bool IsCollection(Type type) => type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);

    private static PromotionPropertyInfo Describe(PropertyInfo[] chain)
    {
        var property = chain[^1];
        var display = property.GetCustomAttribute<DisplayAttribute>();
        var range = property.GetCustomAttribute<RangeAttribute>();
        var attributes = property.GetCustomAttributes()
            .Select(a => a.GetType().Name is var n && n.EndsWith("Attribute", StringComparison.Ordinal) ? n[..^"Attribute".Length] : n)
            .ToList();

        return new PromotionPropertyInfo
        {
            Name = property.Name,
            Path = string.Join("_", chain.Select(p => p.Name)),
            TypeName = FriendlyName(property.PropertyType, full: false),
            FullTypeName = FriendlyName(property.PropertyType, full: true),
            DisplayName = display?.GetName(),
            Description = display?.GetDescription() ?? property.GetCustomAttribute<DescriptionAttribute>()?.Description,
            GroupName = display?.GetGroupName(),
            Order = display?.GetOrder(),
            Prompt = display?.GetPrompt(),
            IsRequired = property.IsDefined(typeof(RequiredAttribute)),
            IsCollection = IsCollection(property.PropertyType),
            IsNestedType = chain.Length > 1,
            MinValue = range?.Minimum,
            MaxValue = range?.Maximum,
            MaxLength = property.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength,
            DefaultValue = property.GetCustomAttribute<DefaultValueAttribute>()?.Value,
            UIHint = property.GetCustomAttribute<UIHintAttribute>()?.UIHint,
            Attributes = attributes,
        };
    }

    /// <summary>
    /// Int32, IList&lt;ContentReference&gt; or Int32? for short names; full names spell out
    /// every namespace, generic arguments included.
    /// </summary>
    private static string FriendlyName(Type type, bool full)
    {
        if (Nullable.GetUnderlyingType(type) is { } underlying)
            return FriendlyName(underlying, full) + "?";
        if (!type.IsGenericType)
            return (full ? type.FullName : type.Name) ?? type.Name;

        var name = full ? $"{type.Namespace}.{type.Name}" : type.Name;
        return $"{name[..name.IndexOf('`')]}<{string.Join(", ", type.GetGenericArguments().Select(a => FriendlyName(a, full)))}>";
    }

    /// <summary>
    /// Unwraps a JSON value and converts it to the property's type. A value that does not fit
    /// raises an ArgumentException naming the path.
    /// </summary>
    private static object ConvertValue(object value, Type targetType, string path)
    {
        try
        {
            return ConvertValue(value is JsonElement json ? FromJson(json) : value, targetType);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            throw new ArgumentException($"The value '{value}' is not valid for '{path}' ({FriendlyName(targetType, full: false)}).", ex);
        }
    }

    private static object FromJson(JsonElement json) => json.ValueKind switch
    {
        JsonValueKind.String => json.GetString(),
        JsonValueKind.Number => json.TryGetInt64(out var l) ? l : json.GetDecimal(),
        JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
        JsonValueKind.Array => json.EnumerateArray().Select(FromJson).ToList(),
        JsonValueKind.Null => null,
        _ => throw new FormatException("Objects are not accepted as property values."),
    };

    /// <summary>
    /// Null fits a nullable or reference type; a list takes a JSON array, item by item.
    /// </summary>
    private static object ConvertValue(object value, Type targetType)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (value is null && (type != targetType || !type.IsValueType)) return null;
        if (type == typeof(ContentReference)) return new ContentReference(value.ToString());
        if (value is IList items && IsCollection(type))
        {
            var itemType = type.GetGenericArguments()[0];
            var result = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (var item in items)
                result.Add(ConvertValue(item, itemType));
            return result;
        }

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One editable property reached from the promotion through a chain of members.
    /// </summary>
    private sealed record PropertyPath(PropertyInfo[] Chain, PromotionPropertyInfo Info)
    {
        public Type Type => Chain[^1].PropertyType;

        public object Read(object target) => TryRead(target, out var value) ? value : null;

        /// <summary>
        /// False, with a null value, when an object on the way to the last member is missing on the target.
        /// </summary>
        public bool TryRead(object target, out object value)
        {
            value = null;
            foreach (var property in Chain[..^1])
            {
                target = property.GetValue(target);
                if (target is null) return false;
            }

            value = Chain[^1].GetValue(target);
            return true;
        }

        /// <summary>
        /// A missing intermediate object is created with its parameterless constructor.
        /// </summary>
        public void Write(object target, object value)
        {
            foreach (var property in Chain[..^1])
            {
                var next = property.GetValue(target);
                if (next is null)
                {
                    next = Activator.CreateInstance(property.PropertyType);
                    property.SetValue(target, next);
                }

                target = next;
            }

            Chain[^1].SetValue(target, value);
        }
    }
}
