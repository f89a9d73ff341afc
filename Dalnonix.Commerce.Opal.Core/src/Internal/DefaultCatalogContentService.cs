/*
 * Creates, updates, moves, removes, reads and searches catalogs, categories and catalog entries,
 * and checks the caller's commerce access before each read or write. Every write follows one path:
 * validate the request, load the content, demand the access level needed, then save through the
 * content repository with SkipValidation, publishing only when the caller may publish; updates also collect one outcome per
 * requested property. Reads load content and fall back to its newest saved version, then flatten
 * it into detail objects, with extra properties gathered through reflection that is cached per
 * type. Search walks catalog descendants within fixed bounds and filters them in memory, then
 * fetches prices and stock for the collected entries in bulk against one market. The reflection
 * caches are static and shared by every instance, while the state of one request lives in small
 * scan-state objects.
 */
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using Dalnonix.Commerce.Opal.Core.Security;
using EPiServer;
using EPiServer.Commerce.Catalog;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Catalog.Linking;
using EPiServer.Commerce.SpecializedProperties;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Web.Routing;
using Mediachase.Commerce;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.InventoryService;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Pricing;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Dalnonix.Commerce.Opal.Core.Internal;

/// <summary>
/// Provides comprehensive services for managing catalog content, including entries (products/variants),
/// nodes (categories), and metadata (catalogs, relations).
/// </summary>
[ServiceConfiguration(typeof(ICatalogContentService), Lifecycle = ServiceInstanceScope.Transient)]
internal class DefaultCatalogContentService(
    IContentRepository contentRepository,
    IContentVersionRepository contentVersionRepository,
    IContentTypeRepository contentTypeRepository,
    IContentFactory contentFactory,
    IContentLanguageAccessor languageAccessor,
    IContentLoader contentLoader,
    ReferenceConverter referenceConverter,
    IRelationRepository relationRepository,
    UrlResolver urlResolver,
    ICurrentMarket currentMarket,
    IMarketService marketService,
    IPriceService priceService,
    IInventoryService inventoryService,
    ICommerceContentAccessEvaluator accessEvaluator,
    ICatalogArchive catalogArchive,
    ISiteUrlResolver siteUrlResolver) : ICatalogContentService
{
    /// <summary>
    /// GetContentByName passes this value as its result cap, so a name search returns at most 100
    /// detail objects. The version lookups below declare their own local MaxVersionsScanned with
    /// the same value.
    /// </summary>
    private const int MaxNameMatches = 100;
    /// <summary>
    /// Ceiling on items examined in one walk. The name scans count the catalog itself and each
    /// descendant, while the catalog search counts each descendant of the requested kind. Reaching
    /// it stops the walk rather than failing the request.
    /// </summary>
    private const int MaxItemsToInspect = 5000;
    /// <summary>
    /// Upper bound on the page size a search may ask for. CreateScanContext clamps the requested
    /// page into the range 1 to this value.
    /// </summary>
    private const int MaxSearchResults = 10000;
    /// <summary>
    /// How far past a page the search keeps collecting when a price or stock gate will discard some
    /// candidates: a page of 20 collects up to 100, and never more than MaxItemsToInspect.
    /// </summary>
    private const int CandidateBufferMultiplier = 5;
    /// <summary>
    /// Module and resource names that Paths.ToResource joins into the catalog UI path the edit
    /// links are built on.
    /// </summary>
    private const string CommerceModuleName = "Commerce";
    private const string CatalogResourcePath = "Catalog";
    /// <summary>
    /// Applies-to text for the NotApplicable outcomes of the SEO fields and of DisplayName. Only
    /// nodes and entries carry those fields.
    /// </summary>
    private const string SeoAppliesTo = "Categories, Products and Variants";

    private readonly ISiteUrlResolver _siteUrlResolver = siteUrlResolver;

    /// <summary>
    /// Ensures the caller has been granted commerce access, then creates the requested catalog content.
    /// </summary>
    public ContentSaveResult CreateContent(ContentReference parentLink, string name, string type)
    {
        // Order matters here. Arguments are validated and the type resolved before any lookup,
        // then the catalog case replaces the parent, and only after that come the access check,
        // the compatibility check, construction and the save, so a refused or mismatched request
        // leaves nothing behind. An unknown type name throws from GetContentType.
        ValidateCreateContentDetails(name, type);

        ContentType contentType = GetContentType(type);

        // A CatalogContent is always a root of the physical hierarchy: it has no meaningful parent and must
        // be saved below the Reference Converter's root. The caller sees that reassignment reflected in the
        // returned save result's ContentLink.
        if (typeof(CatalogContent).IsAssignableFrom(contentType.ModelType))
            parentLink = referenceConverter.GetRootLink();

        // This runs only after the catalog reassignment, so a catalog may be created with no
        // parent at all, while a node or entry without one is rejected here.
        if (ContentReference.IsNullOrEmpty(parentLink))
        {
            throw new ArgumentException("Parent link must be provided.", nameof(parentLink));
        }

        IContent parentContent = GetParentContent(parentLink);

        // The caller is refused here, before anything is created.
        accessEvaluator.EnsureAccess(parentContent, AccessLevel.Create);

        // Throws when a node or entry is placed under anything but a catalog or a node; other
        // content types pass unchecked.
        ValidateParentChildCompatibility(parentContent, contentType);

        IContent newContent = CreateContentInstance(contentType, parentContent, name);

        // The parent is passed along so that the save can decide whether the caller also holds
        // publish rights on it.
        return SaveNewContent(newContent, parentContent);
    }

    /// <summary>
    /// A fresh gate is built for each call, anchored at the catalog root, so catalog readability is
    /// always evaluated against current rights and nothing about access is kept between calls.
    /// </summary>
    private CatalogAccessGate NewCatalogGate()
        => new(contentLoader, referenceConverter.GetRootLink(), accessEvaluator);

    /// <summary>
    /// Ensures the caller has been granted commerce access, then removes the requested catalog content.
    /// </summary>
    public RemoveContentResult RemoveContent(ContentReference contentReference)
    {
        // The steps run as validate, load, check delete rights, then remove. A reference that
        // cannot be loaded throws ArgumentException from the load before any access check runs.
        ValidateRemoveParameters(contentReference);

        CatalogContentBase content = LoadContentForRemoval(contentReference);

        accessEvaluator.EnsureAccess(content, AccessLevel.Delete);

        (string code, bool isPermanentDelete, string message) = PerformRemoval(content, contentReference);

        // The reference echoed back is the caller's own, version included. The code is empty for a
        // catalog because CodeOf has no code to read from one.
        return new RemoveContentResult
        {
            ContentLink = contentReference,
            Code = code,
            Message = message,
            IsPermanentDelete = isPermanentDelete
        };
    }

    /// <summary>
    /// Builds an Dalnonix CMS edit link for the supplied catalog content link, or <c>null</c> when a site URL
    /// cannot be resolved (a background caller outside an HTTP request).
    /// </summary>
    public string GenerateContentEditLink(ContentReference contentLink)
    {
        // An empty link returns null before any site URL is resolved, so the caller sees the same
        // null for an empty link as for an unresolvable site URL.
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            return null;
        }

        string baseUrl = GetCatalogUiBaseUrl();

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        return baseUrl + "#context=epi.cms.contentdata:///" + FormatContentLink(contentLink);
    }

    private string GetCatalogUiBaseUrl()
    {
        // Returns an empty string rather than null when no site URL exists;
        // GenerateContentEditLink treats both alike through IsNullOrWhiteSpace.
        string siteUrl = _siteUrlResolver.GetSiteUrl();

        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            return string.Empty;
        }

        return siteUrl + Paths.ToResource(CommerceModuleName, CatalogResourcePath);
    }

    private static string FormatContentLink(ContentReference contentLink)
    {
        // The version is dropped so the link opens the item rather than one saved version: ID 42
        // with work ID 7 formats as 42, and with a provider name X it formats as 42__X.
        ContentReference referenceWithoutVersion = contentLink.ToReferenceWithoutVersion();

        if (!string.IsNullOrEmpty(referenceWithoutVersion.ProviderName))
        {
            return $"{referenceWithoutVersion.ID}__{referenceWithoutVersion.ProviderName}";
        }

        return referenceWithoutVersion.ID.ToString(CultureInfo.InvariantCulture);
    }

    private IContent CreateContentInstance(ContentType contentType, IContent parentContent, string name)
    {
        // SetPropertyValues has the factory fill in default property values, and the language is
        // the one the language accessor reports for the current request.
        IContent newContent = contentFactory.CreateContent(contentType, new BuildingContext(contentType)
        {
            Parent = parentContent,
            LanguageSelector = new LanguageSelector(languageAccessor.Language.ToString()),
            SetPropertyValues = true
        });

        // A null from the factory becomes an exception that names the type, rather than a failure
        // later on the Name assignment.
        if (newContent is not { })
            throw new InvalidOperationException($"Failed to create content instance of type '{contentType.Name}'.");

        // Seed the identity fields at creation so that the content carries the value a caller asked for.
        newContent.Name = name;

        // The start of publishing is stamped in UTC at creation, so new content falls inside its
        // publish window as soon as it is saved.
        if (newContent is CatalogContentBase catalogContentBase)
        {
            catalogContentBase.StartPublish = DateTime.UtcNow;
        }

        // Nodes and entries carry a DisplayName, seeded to the same text as Name. Catalogs carry
        // none and keep only Name.
        switch (newContent)
        {
            case EntryContentBase entryContentBase:
                entryContentBase.DisplayName = name;
                break;
            case NodeContent nodeContent:
                nodeContent.DisplayName = name;
                break;
        }

        return newContent;
    }

    private ContentSaveResult SaveNewContent(IContent content, IContent parentContent)
    {
        // The publish right is read on the parent, and the same flag is returned in the save
        // result.
        bool canPublish = accessEvaluator.HasAccess(parentContent, AccessLevel.Publish);

        // A caller without publish rights on the parent has the save demand only the create right.
        AccessLevel saveAccess = canPublish ? AccessLevel.Create | AccessLevel.Publish : AccessLevel.Create;

        // Both branches save with SkipValidation. A caller who may publish publishes under Create
        // together with Publish; any other caller saves a draft under Create alone.
        ContentReference savedLink = contentRepository.Save(
            content,
            EPiServer.DataAccess.SaveAction.SkipValidation | (canPublish ? EPiServer.DataAccess.SaveAction.Publish : EPiServer.DataAccess.SaveAction.Save),
            saveAccess);

        return new ContentSaveResult(savedLink, canPublish);
    }

    private void ApplyCommonUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        // Each requested field is written either through SetText or by direct assignment, and each
        // write adds exactly one outcome. Null or empty fields are skipped without an outcome, so
        // the list reflects only what was asked for.
        if (!string.IsNullOrEmpty(model.Name))
            SetText(nameof(model.Name), model.Name, () => writableContent.Name, v => writableContent.Name = v, model, outcomes);

        if (model.StartPublish != null)
        {
            // Under Append, a publish date is refused with a Failed outcome and left untouched;
            // otherwise the value is assigned directly.
            if (!RefuseAppend(nameof(model.StartPublish), model, outcomes))
            {
                writableContent.StartPublish = model.StartPublish.Value;
                outcomes.Add(PropertyUpdateResult.Updated(nameof(model.StartPublish)));
            }
        }
        if (model.StopPublish != null)
        {
            if (!RefuseAppend(nameof(model.StopPublish), model, outcomes))
            {
                writableContent.StopPublish = model.StopPublish.Value;
                outcomes.Add(PropertyUpdateResult.Updated(nameof(model.StopPublish)));
            }
        }
        if (!string.IsNullOrEmpty(model.RouteSegment))
            SetText(nameof(model.RouteSegment), model.RouteSegment, () => writableContent.RouteSegment, v => writableContent.RouteSegment = v, model, outcomes);

    }

    /// <summary>
    /// Writes a text value, combining it with the existing one when the caller asked to append. The outcome
    /// records which property was written.
    /// </summary>
    private static void SetText(string name, string value, Func<string> read, Action<string> write, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        // The existing value is read before the write so that Append can build on it. The outcome
        // is recorded as Updated whatever the mode; SetText itself never records a failure.
        write(Combine(model.ModeFor(name), read(), value));
        outcomes.Add(PropertyUpdateResult.Updated(name));
    }

    /// <summary>
    /// Any mode other than Append replaces the value outright.
    /// </summary>
    private static string Combine(PropertyWriteMode mode, string existing, string value)
        => mode == PropertyWriteMode.Append ? Append(existing, value) : value;

    /// <summary>
    /// Appending ",c" to "a,b" gives "a,b,c". Appending " ,c" to an empty value trims it to ",c"
    /// and then strips the comma, giving "c". Only the empty case is trimmed, so an addition to a
    /// non-empty value is kept exactly as supplied.
    /// </summary>
    private static string Append(string existing, string addition)
    {
        if (string.IsNullOrEmpty(existing))
            return StripLeadingComma(addition.Trim());

        return existing + addition;
    }

    /// <summary>
    /// A catalog metadata list is stored comma-separated with no padding, so an appended value must carry
    /// its own comma or it would run flush on to the last one already there. Where the existing value is
    /// empty that same comma must be removed, or the first append leaves a leading comma behind.
    /// </summary>
    private static string StripLeadingComma(string addition)
        => addition.StartsWith(',') ? addition.TrimStart(',').TrimStart() : addition;

    /// <summary>
    /// Refuses an append against a property that holds one indivisible value. An enum flag or a single
    /// reference means nothing to add to: leaving the write to fail later would either clear the value
    /// silently or surface a conversion failure that says nothing about what the caller asked for.
    /// </summary>
    private static bool RefuseAppend(string name, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        // Returns true when the write must be skipped; callers test it before assigning. Under
        // Replace nothing is recorded here, and the caller records its own outcome.
        if (model.ModeFor(name) != PropertyWriteMode.Append)
            return false;

        outcomes.Add(PropertyUpdateResult.Failed(name,
            $"'{name}' holds one indivisible value, so there is nothing for Append to add to. " +
            $"Ask for Replace on this property if the new value is meant to take its place. Nothing was written."));
        return true;
    }

    private IContent EnsureMoveIsAllowed(CatalogContentBase content, ContentReference newParentLink)
    {
        // The loaded parent is both what the type rules below are checked against and the value
        // returned, so MoveContent can report the parent's name.
        var newParent = contentRepository.Get<IContent>(newParentLink)
                        ?? throw new ArgumentException($"New parent content with link '{newParentLink}' could not be found.");

        // Catalogs are refused whatever the target. Nodes and entries share the same rule, which
        // allows only a catalog or a node as the new parent. Any other content falls through with
        // no restriction.
        switch (content)
        {
            case CatalogContent:
                throw new InvalidOperationException("Catalogs cannot be moved to a different parent.");
            case NodeContent when newParent is not CatalogContent and not NodeContent:
                throw new ArgumentException("Nodes can only be moved to Catalogs or other Nodes.");
            case EntryContentBase when newParent is not CatalogContent and not NodeContent:
                throw new ArgumentException("Entries (Products/Variants) can only be moved to Catalog/Nodes.");
        }

        return newParent;
    }

    /// <summary>
    /// Catalogs carry no code, so they report an empty one here. GetCatalogCode below instead falls
    /// back to the catalog's name.
    /// </summary>
    private static string CodeOf(CatalogContentBase content)
        => content switch
        {
            EntryContentBase entry => entry.Code,
            NodeContent node => node.Code,
            _ => string.Empty
        };
#region Helper Methods

    /// <summary>
    /// Nothing is recorded when no display name was requested. A catalog, which has no DisplayName,
    /// gets a NotApplicable outcome that names the types that do.
    /// </summary>
    private static void ApplyDisplayName(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(model.DisplayName))
            return;

        const string name = nameof(UpdateCatalogContentModel.DisplayName);

        switch (writableContent)
        {
            case NodeContent node:
                SetText(name, model.DisplayName, () => node.DisplayName, v => node.DisplayName = v, model, outcomes);
                break;
            case EntryContentBase entry:
                SetText(name, model.DisplayName, () => entry.DisplayName, v => entry.DisplayName = v, model, outcomes);
                break;
            default:
                outcomes.Add(PropertyUpdateResult.NotApplicable(name, TypeNameOf(writableContent), SeoAppliesTo));
                break;
        }
    }

    /// <summary>
    /// Catalog-level settings that exist on no other content type. Writing them against anything else is
    /// reported as not applicable rather than ignored.
    /// </summary>
    private static void ApplyCatalogOnlyUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        // For anything but a catalog, each requested catalog setting is reported NotApplicable and
        // none is written. IsPrimary is tested with HasValue because it is a nullable flag rather
        // than text.
        if (writableContent is not CatalogContent catalog)
        {
            ReportNotApplicable(model.DefaultCurrency, nameof(UpdateCatalogContentModel.DefaultCurrency), writableContent, "Catalogs", outcomes);
            ReportNotApplicable(model.WeightBase, nameof(UpdateCatalogContentModel.WeightBase), writableContent, "Catalogs", outcomes);
            ReportNotApplicable(model.LengthBase, nameof(UpdateCatalogContentModel.LengthBase), writableContent, "Catalogs", outcomes);

            if (model.IsPrimary.HasValue)
                outcomes.Add(PropertyUpdateResult.NotApplicable(nameof(UpdateCatalogContentModel.IsPrimary), TypeNameOf(writableContent), "Catalogs"));

            return;
        }

        // The currency code is stored as given, without the list check the base units receive
        // below.
        if (!string.IsNullOrEmpty(model.DefaultCurrency) && !RefuseAppend(nameof(UpdateCatalogContentModel.DefaultCurrency), model, outcomes))
        {
            catalog.DefaultCurrency = model.DefaultCurrency;
            outcomes.Add(PropertyUpdateResult.Updated(nameof(UpdateCatalogContentModel.DefaultCurrency)));
        }

        if (model.IsPrimary.HasValue && !RefuseAppend(nameof(UpdateCatalogContentModel.IsPrimary), model, outcomes))
        {
            catalog.IsPrimary = model.IsPrimary.Value;
            outcomes.Add(PropertyUpdateResult.Updated(nameof(UpdateCatalogContentModel.IsPrimary)));
        }

        // Each unit is checked against its own fixed list, WeightBases or LengthBases.
        SetBaseUnit(model.WeightBase, nameof(model.WeightBase), WeightBases, unit => catalog.WeightBase = unit, model, outcomes);
        SetBaseUnit(model.LengthBase, nameof(model.LengthBase), LengthBases, unit => catalog.LengthBase = unit, model, outcomes);
    }

    /// <summary>
    /// A unit held as a plain string, which makes a mistyped value indistinguishable from a valid one.
    /// So the value is checked here, against the allowed units, rather than being stored and discovered
    /// to be wrong later.
    /// </summary>
    private static void SetBaseUnit(string requested, string name, IReadOnlyList<string> allowed,
        Action<string> apply, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrWhiteSpace(requested) || RefuseAppend(name, model, outcomes))
            return;

        // Matching ignores case and surrounding spaces, and the allowed spelling is what gets
        // stored: " LBS " is saved as "lbs". An unlisted value such as "kg" gets a Failed outcome
        // listing the accepted units.
        string match = allowed.FirstOrDefault(u => u.Equals(requested.Trim(), StringComparison.OrdinalIgnoreCase));

        if (match is null)
        {
            outcomes.Add(PropertyUpdateResult.Failed(name,
                $"'{requested}' is not a valid {name}. Use one of: {string.Join(", ", allowed)}."));
            return;
        }

        apply(match);
        outcomes.Add(PropertyUpdateResult.Updated(name));
    }

    /// <summary>
    /// Writes the dedicated search-engine properties. Reported as applied only where the content actually
    /// carries <see cref="ISearchEngineInformation"/>; against anything else every one of them is spelled
    /// out as not applicable rather than collapsed into a single line, because a caller may have asked for
    /// any combination of them and needs to know exactly which of its requests were honoured.
    /// </summary>
    private static void ApplySEOInformationUpdates(CatalogContentBase writableContent, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        // Only fields with a requested value produce a NotApplicable outcome, because
        // ReportNotApplicable ignores empty ones.
        if (writableContent is not ISearchEngineInformation target)
        {
            ReportNotApplicable(model.SeoUri, nameof(model.SeoUri), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoTitle, nameof(model.SeoTitle), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoDescription, nameof(model.SeoDescription), writableContent, SeoAppliesTo, outcomes);
            ReportNotApplicable(model.SeoKeywords, nameof(model.SeoKeywords), writableContent, SeoAppliesTo, outcomes);
            return;
        }

        // SeoUri is a direct property of the interface and goes through SetText. The other three
        // fields live inside the SeoInformation object and need the clone-and-assign in
        // SetSeoField.
        if (!string.IsNullOrEmpty(model.SeoUri))
            SetText(nameof(model.SeoUri), model.SeoUri, () => target.SeoUri, v => target.SeoUri = v, model, outcomes);

        SetSeoField(target, SeoField.Title, model.SeoTitle, nameof(model.SeoTitle), model.ModeFor(nameof(model.SeoTitle)), outcomes);
        SetSeoField(target, SeoField.Description, model.SeoDescription, nameof(model.SeoDescription), model.ModeFor(nameof(model.SeoDescription)), outcomes);
        SetSeoField(target, SeoField.Keywords, model.SeoKeywords, nameof(model.SeoKeywords), model.ModeFor(nameof(model.SeoKeywords)), outcomes);
    }

    private static void SetSeoField(ISearchEngineInformation target, SeoField field, string value, string reportedAs, PropertyWriteMode mode, List<PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(value))
            return;

        try
        {
            // The current SeoInformation is cloned into a writable copy, or started fresh when
            // there is none. One field is changed and the whole object is assigned back. Each call
            // for title, description or keywords starts from the previous assignment, so their
            // changes accumulate.
            SeoInformation current = target.SeoInformation?.CreateWritableClone() as SeoInformation ?? new SeoInformation();

            switch (field)
            {
                case SeoField.Title: current.Title = Combine(mode, current.Title, value); break;
                case SeoField.Description: current.Description = Combine(mode, current.Description, value); break;
                case SeoField.Keywords: current.Keywords = Combine(mode, current.Keywords, value); break;
            }

            target.SeoInformation = current;
            outcomes.Add(PropertyUpdateResult.Updated(reportedAs));
        }
        catch (Exception ex)
        {
            // A failure affects only this field's outcome; the other SEO fields and the rest of
            // the update still go on to the save.
            outcomes.Add(PropertyUpdateResult.Failed(reportedAs, ReasonFor(ex)));
        }
    }

    /// <summary>
    /// Records a requested value the content type cannot accept. Unlike <see cref="PropertyUpdateResult.NotFound"/>
    /// this is not about reflection coming up empty: the value is simply not applicable to what the content
    /// is. Empty requests are ignored, as they are everywhere else.
    /// </summary>
    private static void ReportNotApplicable(string requestedValue, string name, IContent content, string appliesTo, List<PropertyUpdateResult> outcomes)
    {
        if (string.IsNullOrEmpty(requestedValue))
            return;

        outcomes.Add(PropertyUpdateResult.NotApplicable(name, TypeNameOf(content), appliesTo));
    }

    /// <summary>
    /// GetOriginalType gives the declared content model type rather than a runtime subtype, so
    /// outcomes name the type a caller would recognise.
    /// </summary>
    private static string TypeNameOf(IContent content) => content.GetOriginalType().Name;

    /// <summary>
    /// A failure inside a property setter reached through reflection arrives wrapped in a
    /// <see cref="TargetInvocationException"/>. The caller needs the reason, not the wrapper.
    /// </summary>
    private static string ReasonFor(Exception exception)
        => (exception as TargetInvocationException)?.InnerException?.Message ?? exception.Message;
    /// <summary>
    /// Readability is decided by the callers, such as GetContentDetails and GetAllCatalogs. A
    /// catalog that cannot be loaded throws ContentNotFoundException from LoadContent.
    /// </summary>
    public CatalogDetails GetCatalogDetails(ContentReference catalogLink, CultureInfo language = null)
    {

        // LoadContent falls back to the newest saved version, so the details may describe that
        // version when the plain load returns nothing.
        CatalogContent contentCatalog = LoadContent<CatalogContent>(catalogLink, language);

        return new CatalogDetails
        {
            ContentLink = contentCatalog.ContentLink,
            ContentGuid = contentCatalog.ContentGuid,
            Name = contentCatalog.Name,
            // Get specific catalog info
            CatalogId = contentCatalog.CatalogId,
            DefaultCurrency = contentCatalog.DefaultCurrency,
            DefaultLanguage = contentCatalog.DefaultLanguage,
            CatalogLanguages = contentCatalog.CatalogLanguages != null
                ? string.Join("; ", contentCatalog.CatalogLanguages)
                : string.Empty,
            IsPrimary = contentCatalog.IsPrimary,
            Owner = contentCatalog.Owner,
            WeightBase = contentCatalog.WeightBase,
            LengthBase = contentCatalog.LengthBase,
            Sites = contentCatalog.Sites?.ToList() ?? new List<string>(),
            StartPublish = contentCatalog.StartPublish,
            StopPublish = contentCatalog.StopPublish,
            Status = GetFriendlyStatusName(contentCatalog.Status),
            ExistingLanguages = contentCatalog.ExistingLanguages != null
                ? string.Join("; ", contentCatalog.ExistingLanguages.Select(c => c.Name))
                : string.Empty,
            MasterLanguage = contentCatalog.MasterLanguage.Name,
            Created = contentCatalog.Created,
            CreatedBy = contentCatalog.CreatedBy,
            Changed = contentCatalog.Changed,
            ChangedBy = contentCatalog.ChangedBy,
            Saved = contentCatalog.Saved,
            RouteSegment = contentCatalog.RouteSegment,
            // Get count of direct children
            ChildrenCount = LoadChildren<IContent>(catalogLink, language).Count(),
            ContentTypeName = contentCatalog.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(contentCatalog),
            AccessRights = accessEvaluator.GetRights(contentCatalog)
        };
    }
    /// <summary>
    /// The node is loaded in the requested language. The parent catalog is found among its
    /// ancestors, so a node nested several levels down still reports the catalog at the top of its
    /// chain.
    /// </summary>
    public NodeDetails GetNodeDetails(ContentReference nodeLink, CultureInfo language = null)
    {

        NodeContent nodeContent = LoadContent<NodeContent>(nodeLink, language);
        // Takes the first CatalogContent among the ancestors. When there is none, the value is
        // null, which leaves ParentCatalogName null.
        CatalogContent parentCatalog = GetParentCatalog(nodeLink);

        return new NodeDetails
        {
            ContentLink = nodeContent.ContentLink,
            ContentGuid = nodeContent.ContentGuid,
            ParentLink = nodeContent.ParentLink,
            Name = nodeContent.Name,
            DisplayName = nodeContent.DisplayName,
            // Commerce-Specific Identification
            Code = nodeContent.Code,
            CatalogId = nodeContent.CatalogId,
            // SEO Information
            SeoUri = nodeContent.SeoUri ?? string.Empty,
            RouteSegment = nodeContent.RouteSegment,
            // Publication & Lifecycle
            StartPublish = nodeContent.StartPublish,
            StopPublish = nodeContent.StopPublish,
            Status = GetFriendlyStatusName(nodeContent.Status),
            ExistingLanguages = nodeContent.ExistingLanguages != null
                ? string.Join("; ", nodeContent.ExistingLanguages.Select(c => c.Name))
                : string.Empty,
            MasterLanguage = nodeContent.MasterLanguage.Name,
            // Audit Information
            Created = nodeContent.Created,
            CreatedBy = nodeContent.CreatedBy,
            Changed = nodeContent.Changed,
            ChangedBy = nodeContent.ChangedBy,
            Saved = nodeContent.Saved,
            // Hierarchical Information
            ParentCatalogName = parentCatalog?.Name,
            ChildEntriesCount = LoadChildren<EntryContentBase>(nodeLink, language).Count(),
            ContentTypeName = nodeContent.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(nodeContent),
            AccessRights = accessEvaluator.GetRights(nodeContent)
        };
    }
    /// <summary>
    /// Unlike the node details, no parent catalog name or child count is gathered here. EntryType
    /// carries the ClassTypeId the entry reports.
    /// </summary>
    public EntryDetails GetEntryDetails(ContentReference entryLink, CultureInfo language = null)
    {
        EntryContentBase entryContent = LoadContent<EntryContentBase>(entryLink, language);
        return new EntryDetails
        {
            ContentLink = entryContent.ContentLink,
            ContentGuid = entryContent.ContentGuid,
            ParentLink = entryContent.ParentLink,
            Name = entryContent.Name,
            DisplayName = entryContent.DisplayName,
            // Commerce-Specific Identification
            Code = entryContent.Code,
            CatalogId = entryContent.CatalogId,
            EntryType = entryContent.ClassTypeId,
            // SEO Information
            SeoUri = entryContent.SeoUri ?? string.Empty,
            // Publication & Lifecycle
            StartPublish = entryContent.StartPublish,
            StopPublish = entryContent.StopPublish,
            Status = GetFriendlyStatusName(entryContent.Status),
            ExistingLanguages = entryContent.ExistingLanguages != null
                ? string.Join("; ", entryContent.ExistingLanguages.Select(c => c.Name))
                : string.Empty,
            MasterLanguage = entryContent.MasterLanguage.Name,
            // Audit Information
            Created = entryContent.Created,
            CreatedBy = entryContent.CreatedBy,
            Changed = entryContent.Changed,
            ChangedBy = entryContent.ChangedBy,
            // Type Information
            ContentTypeName = entryContent.GetType().Name,
            AdditionalProperties = ExtractAdditionalProperties(entryContent),
            AccessRights = accessEvaluator.GetRights(entryContent)
        };
    }
    private CatalogContent GetParentCatalog(ContentReference contentLink)
        => contentLoader.GetAncestors(contentLink).OfType<CatalogContent>().FirstOrDefault();
    /// <summary>
    /// Walks one catalog and all its descendants, adding full details for each item whose name
    /// contains the text, ignoring case. The ref counter and the results list are shared with the
    /// caller, so the next catalog goes on counting where this one stopped. A true return tells the
    /// caller to stop its own loop.
    /// </summary>
    private bool ScanForMatchingContent(CatalogContent catalog, string name, CultureInfo language,
    List<object> results, ref int inspectedItems, int maxResults, int maxItemsToInspect)
    {
        // The catalog itself counts as one inspected item. With a cap of 5000, the first catalog
        // scanned therefore allows the catalog plus 4999 descendants.
        inspectedItems++;
        if (inspectedItems > maxItemsToInspect)
        {
            return true; // Stop scanning
        }

        // Check if catalog name matches and add to results
        if (catalog.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            // The catalog is matched on its name alone and described with catalog details.
            // Descendants use BuildContentDetails, which picks node or entry details.
            results.Add(GetCatalogDetails(catalog.ContentLink, language));

            if (results.Count >= maxResults)
            {
                return true; // Stop scanning
            }
        }

        // Scan through all descendants
        IEnumerable<ContentReference> descendants = contentLoader.GetDescendents(catalog.ContentLink);

        // Every descendant counts toward the cap, even one that fails to load and is skipped.
        foreach (ContentReference descendant in descendants)
        {
            inspectedItems++;
            if (inspectedItems > maxItemsToInspect)
            {
                return true; // Stop scanning
            }

            // Try to load as CatalogContentBase (covers Nodes and Entries)
            if (TryLoadContent<CatalogContentBase>(descendant, language, out CatalogContentBase catalogContent))
            {
                if (catalogContent.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(BuildContentDetails(catalogContent.ContentLink, language));

                    if (results.Count >= maxResults)
                    {
                        return true; // Stop scanning
                    }
                }
            }
        }

        return false; // Continue scanning
    }

    /// <summary>
    /// Does the same walk as ScanForMatchingContent but records links instead of building details,
    /// loads descendants with no language, and filters by the requested type as well as the name.
    /// Its counter lives on the shared NameScanState rather than in a ref parameter.
    /// </summary>
    private bool CountMatchingContent(CatalogContent catalog, string name, string contentType,
        NameScanState state, int maxItemsToInspect)
    {
        state.InspectedItems++;
        if (state.InspectedItems > maxItemsToInspect)
        {
            return true; // Stop scanning
        }

        if (catalog.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
            && MatchesRequestedType(catalog, contentType))
        {
            state.Record(catalog.ContentLink);
        }

        foreach (ContentReference descendant in contentLoader.GetDescendents(catalog.ContentLink))
        {
            state.InspectedItems++;
            if (state.InspectedItems > maxItemsToInspect)
            {
                return true; // Stop scanning
            }

            // A match needs both the name text and the type. The first recorded link becomes
            // FirstMatch, and every match, the first included, adds to MatchCount.
            if (TryLoadContent<CatalogContentBase>(descendant, null, out CatalogContentBase content)
                && content.Name.Contains(name, StringComparison.OrdinalIgnoreCase)
                && MatchesRequestedType(content, contentType))
            {
                state.Record(content.ContentLink);
            }
        }

        return false; // Continue scanning
    }

    /// <summary>
    /// Matches a content instance against a caller supplied type name. A few general names are matched by
    /// kind; otherwise the instance type and every base type are tried case-insensitively by name and full
    /// name, so "Product" and "ProductContent" resolve to the same content.
    /// </summary>
    private static bool MatchesRequestedType(CatalogContentBase content, string contentType)
    {
        // contentType is trimmed without a null check, so a caller must supply a type name. The
        // general names are compared lower-cased. Any other name goes to the base-type walk in its
        // original casing, and the walk compares it ignoring case.
        string requested = contentType.Trim();
        Type contentModelType = content.GetType();

        return requested.ToLowerInvariant() switch
        {
            "catalog" => content is CatalogContent,
            // "node" and "category" both resolve to NodeContent.
            "node" or "category" => content is NodeContent,
            // A product is a ProductContent that is not a variant.
            "product" => typeof(ProductContent).IsAssignableFrom(contentModelType)
                         && !typeof(VariationContent).IsAssignableFrom(contentModelType),
            _ => MatchesClrOrCmsType(contentModelType, requested)
        };

        // Walks from the instance type up through BaseType until it reaches null. A request for
        // "EntryContentBase" therefore matches every entry, and a subclass of ProductContent
        // matches "ProductContent".
        static bool MatchesClrOrCmsType(Type model, string wanted)
        {
            for (Type current = model; current is not null; current = current.BaseType)
            {
                if (string.Equals(current.Name, wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(current.FullName, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Only null and empty values are rejected here; a name made of spaces passes on to the
    /// factory.
    /// </summary>
    private static void ValidateCreateContentDetails(string name, string type)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Content name cannot be null or empty.", nameof(name));
        }

        if (string.IsNullOrEmpty(type))
        {
            throw new ArgumentException("Content type cannot be null or empty.", nameof(type));
        }
    }

    /// <summary>
    /// A null link or model is rejected before any load, so no read or access check happens for
    /// such a request.
    /// </summary>
    private void ValidateUpdateParameters(ContentReference contentLink, UpdateCatalogContentModel model)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentException("Content link must be provided.", nameof(contentLink));
        }

        if (model == null)
        {
            throw new ArgumentException("Update model cannot be null.", nameof(model));
        }
    }

    private void ValidateRemoveParameters(ContentReference contentReference)
    {
        if (ContentReference.IsNullOrEmpty(contentReference))
        {
            throw new ArgumentException("ContentReference must be provided.");
        }
    }

    /// <summary>
    /// Only node and entry types are constrained. For example, creating a ProductContent under a
    /// catalog or a node passes, but under another product it throws. A catalog type is not
    /// checked, because CreateContent has already placed it under the root.
    /// </summary>
    private void ValidateParentChildCompatibility(IContent parentContent, ContentType contentType)
    {
        Type contentModelType = contentType.ModelType;

        // Node content can only be created under CatalogContent or NodeContent
        if (typeof(NodeContent).IsAssignableFrom(contentModelType))
        {
            if (parentContent is not CatalogContent && parentContent is not NodeContent)
            {
                throw new ArgumentException("NodeContent can only be created under CatalogContent or NodeContent. Parent type is " + parentContent.GetType().Name + ".");
            }
        }
        // Entry content can only be created under NodeContent or CatalogContent
        else if (typeof(EntryContentBase).IsAssignableFrom(contentModelType))
        {
            if (parentContent is not NodeContent && parentContent is not CatalogContent)
            {
                throw new ArgumentException("EntryContentBase can only be created under NodeContent or CatalogContent. Parent type is " + parentContent.GetType().Name + ".");
            }
        }
    }

    /// <summary>
    /// Looks the parent up through the repository with no language; a null result becomes an
    /// ArgumentException naming the parameter.
    /// </summary>
    private IContent GetParentContent(ContentReference parentLink)
    {
        var content = contentRepository.Get<IContent>(parentLink);
        return content ?? throw new ArgumentException("Parent content could not be found.", nameof(parentLink));
    }

    /// <summary>
    /// The name is passed straight to the type repository. A null result becomes an
    /// ArgumentException instead of a null type reaching CreateContent.
    /// </summary>
    private ContentType GetContentType(string contentTypeName)
    {
        return contentTypeRepository.Load(contentTypeName) ??
            throw new ArgumentException($"Content type '{contentTypeName}' could not be found.", nameof(contentTypeName));
    }

    /// <summary>
    /// Uses the same loader fallback as the reads, with no language, and the base catalog type, so
    /// catalogs, nodes and entries are all removed through one path.
    /// </summary>
    private CatalogContentBase LoadContentForRemoval(ContentReference contentReference)
    {
        if (!TryLoadContent<CatalogContentBase>(contentReference, null, out CatalogContentBase content))
        {
            throw new ArgumentException($"Content with reference '{contentReference}' could not be found.", nameof(contentReference));
        }

        return content;
    }

    /// <summary>
    /// Returns a user-friendly display name for a version status.
    /// </summary>
    private static string GetFriendlyStatusName(VersionStatus status)
    {
        // Any status not listed prints as its enum name.
        return status switch
        {
            VersionStatus.NotCreated => "Not Created",
            VersionStatus.CheckedIn => "Checked In",
            VersionStatus.CheckedOut => "Checked Out",
            VersionStatus.Published => "Published",
            VersionStatus.PreviouslyPublished => "Previously Published",
            VersionStatus.Rejected => "Rejected",
            VersionStatus.DelayedPublish => "Delayed Publish",
            VersionStatus.AwaitingApproval => "Awaiting Approval",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Helper to check if current UTC time is within the provided start and stop publish dates.
    /// </summary>
    private static bool IsWithinPublishDateRange(DateTime? startPublish, DateTime? stopPublish, DateTime now)
    {
        // Check if content has started publishing
        if (startPublish.HasValue && startPublish.Value > now)
        {
            // The start is inclusive: content whose start equals now counts as started.
            return false;
        }

        // Check if content has stopped publishing
        if (stopPublish.HasValue && stopPublish.Value <= now)
        {
            // The stop is exclusive: content whose stop equals now has already ended.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Helper to get a detailed explanation of why content might not be active.
    /// </summary>
    private static string GetInactiveReason(VersionStatus status, DateTime? startPublish, DateTime? stopPublish, DateTime now)
    {
        // The checks run in the same order as the active test, status first, so an unpublished
        // item whose window has also ended reports only its status.
        if (status != VersionStatus.Published)
        {
            return $"Not published (Status: {GetFriendlyStatusName(status)})";
        }

        if (startPublish.HasValue && startPublish.Value > now)
        {
            return $"Scheduled to publish on {startPublish.Value:yyyy-MM-dd HH:mm:ss} UTC";
        }

        if (stopPublish.HasValue && stopPublish.Value <= now)
        {
            return $"Publish period ended on {stopPublish.Value:yyyy-MM-dd HH:mm:ss} UTC";
        }

        // Null means the item is published and inside its window, that is, active.
        return null;
    }

    /// <summary>
    /// Extracts properties from an IContent instance that are NOT represented as first-class
    /// model properties on the detail DTOs. This enables LLM consumption of custom/extension
    /// content types that add properties beyond the standard Commerce catalog schema.
    /// </summary>
    private static Dictionary<string, object> ExtractAdditionalProperties(IContent content)
    {
        // Reflects over the public readable properties of the runtime type, minus those in
        // AlreadyAnsweredProperties, and converts each non-null value through ConvertPropertyValue
        // at depth zero.
        var additionalProperties = new Dictionary<string, object>();

        // The property list is computed once per runtime type and then served from the static
        // cache.
        foreach (PropertyInfo propertyInfo in PropertyCache.GetOrAdd(content.GetType(), ReportablePropertiesOf))
        {
            try
            {
                object value = propertyInfo.GetValue(content);
                if (value is not null)
                {
                    additionalProperties[propertyInfo.Name] = ConvertPropertyValue(value);
                }
            }
            catch
            {
                // Skip properties that fail to convert
            }
        }

        // Returns null rather than an empty dictionary when nothing is reported, so detail objects
        // then carry no AdditionalProperties at all.
        return additionalProperties.Count > 0 ? additionalProperties : null;
    }

    /// <summary>
    /// The properties worth reporting on <paramref name="type"/>: readable, not indexed, and not already
    /// answered by a caller-facing model property. The result is computed once per type rather than once
    /// per item.
    /// </summary>
    private static PropertyInfo[] ReportablePropertiesOf(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(p => !AlreadyAnsweredProperties.Contains(p.Name))
            .ToArray();

    /// <summary>
    /// These caches are static, so they outlive each transient service instance and are shared by
    /// concurrent requests, which is why they use concurrent dictionaries. Each is keyed by runtime
    /// type and never evicted. One holds the reportable content properties, one the description
    /// properties for query matching, and one the case-insensitive filterable properties for
    /// attribute filters.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> DescriptionPropertyCache = new();
    private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> FilterablePropertyCache = new();

    /// <summary>
    /// The depth below a content item that reflection traverses, and no further. Blocks that reference
    /// one another would otherwise recurse without bound.
    /// </summary>
    private const int MaxPropertyDepth = 2;

    /// <summary>
    /// Lists the catalogs directly under the root and lets the access evaluator split them into
    /// readable items and a withheld count. Full details are built only for the readable catalogs.
    /// </summary>
    public FilteredResult<CatalogDetails> GetAllCatalogs()
    {
        ContentReference root = referenceConverter.GetRootLink();

        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(root);
        // WithheldCount is passed through unchanged, so the caller learns how many catalogs were
        // hidden but not which ones.
        FilteredResult<CatalogContent> filtered = accessEvaluator.FilterReadable(catalogs);

        return new FilteredResult<CatalogDetails>(
            [.. filtered.Items.Select(c => GetCatalogDetails(c.ContentLink))],
            filtered.WithheldCount);
    }

    /// <summary>
    /// Returns null alike for an empty link, an item that does not load, and an item in an
    /// unreadable catalog.
    /// </summary>
    public object GetContentDetails(ContentReference contentLink, CultureInfo language = null)
    {
        // Resolve first so an unauthorised caller learns nothing from the difference in outcome.
        if (!TryLoadContent<CatalogContentBase>(contentLink, language, out CatalogContentBase content)
            || !NewCatalogGate().CanRead(content.CatalogId))
        {
            return null;
        }

        return BuildContentDetails(contentLink, language);
    }

    /// <summary>
    /// The reference converter decides the kind from the link itself. A link that is not a catalog,
    /// node or entry throws NotSupportedException.
    /// </summary>
    private object BuildContentDetails(ContentReference contentLink, CultureInfo language)
    {
        CatalogContentType type = referenceConverter.GetContentType(contentLink);

        return type switch
        {
            CatalogContentType.Catalog => GetCatalogDetails(contentLink, language),
            CatalogContentType.CatalogNode => GetNodeDetails(contentLink, language),
            CatalogContentType.CatalogEntry => GetEntryDetails(contentLink, language),
            _ => throw new NotSupportedException($"Content type {type} is not supported")
        };
    }

    /// <summary>
    /// A code unknown to the reference converter returns null before any load. A known code then
    /// goes through the same load and readability check as GetContentDetails.
    /// </summary>
    public object GetContentByCode(string code, CultureInfo language = null)
    {
        ContentReference link = referenceConverter.GetContentLink(code);

        if (ContentReference.IsNullOrEmpty(link))
        {
            return null;
        }

        return GetContentDetails(link, language);
    }

    /// <summary>
    /// Walks every readable catalog in the order the loader returns them, sharing one
    /// inspected-items counter and one result list across all of them. The match cap passed is
    /// MaxNameMatches, 100, and the item cap is MaxItemsToInspect, 5000. Reaching either stops
    /// the whole scan, not just the current catalog.
    /// </summary>
    public FilteredResult<object> GetContentByName(string name, CultureInfo language = null)
    {
        CatalogAccessGate gate = NewCatalogGate();
        gate.EnsureAnyCatalogReadable();

        var results = new List<object>();
        int inspectedItems = 0; // Track number of items inspected
        ContentReference root = referenceConverter.GetRootLink();

        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(root)
            .Where(c => gate.CanRead(c.CatalogId));

        foreach (CatalogContent catalog in catalogs)
        {
            bool shouldStop = ScanForMatchingContent(catalog, name, language, results, ref inspectedItems,
                MaxNameMatches, MaxItemsToInspect);

            if (shouldStop)
            {
                break;
            }
        }

        // The scan reads only items the caller may see, so the filter removed nothing.
        return new FilteredResult<object>(results, 0);
    }
    /// <summary>
    /// Runs the same walk as GetContentByName but counts matches instead of collecting them. The
    /// type filter is applied, and details are built for one link only, after the walk ends.
    /// </summary>
    public CatalogContentNameMatch GetFirstContentByName(string name, string contentType, CultureInfo language = null)
    {
        // A probe for the single definition to extend, so it reads only catalogs the caller may see.
        CatalogAccessGate gate = NewCatalogGate();
        gate.EnsureAnyCatalogReadable();

        var state = new NameScanState();
        ContentReference root = referenceConverter.GetRootLink();

        IEnumerable<CatalogContent> catalogs = LoadChildren<CatalogContent>(root)
            .Where(c => gate.CanRead(c.CatalogId));

        foreach (CatalogContent catalog in catalogs)
        {
            if (CountMatchingContent(catalog, name, contentType, state, MaxItemsToInspect))
            {
                break;
            }
        }

        // The full body is built for the first match alone: that is the single instance a caller may be
        // about to extend, while the count covers every other place the name is already used.
        return new CatalogContentNameMatch(
            state.FirstMatch is null ? null : BuildContentDetails(state.FirstMatch, language),
            state.MatchCount);
    }

    /// <summary>
    /// An empty link and a missing or unreadable parent all return an empty list, which looks the
    /// same as a parent that has no children.
    /// </summary>
    public IReadOnlyList<CatalogChild> GetChildren(ContentReference parentLink)
    {
        if (ContentReference.IsNullOrEmpty(parentLink))
        {
            return [];
        }

        // Refuse first and without confirming the link exists, so an unauthorised caller learns nothing
        // from the difference in outcome.
        if (!TryLoadContent<CatalogContentBase>(parentLink, null, out CatalogContentBase parent)
            || !NewCatalogGate().CanRead(parent.CatalogId))
        {
            return [];
        }

        // Deliberately not LoadChildren: the children of a bundle, package or product are read from
        // their relations rather than from the content hierarchy.
        var children = new List<CatalogChild>();

        // ChildLinksOf takes the first matching arm. Bundles and packages are tested before the
        // general entry arm, and variants return nothing before that arm could read
        // product-variation relations for them. Catalogs and nodes fall through to the hierarchy.
        foreach (ContentReference link in ChildLinksOf(parent))
        {
            // A relation pointing at content that fails to load is skipped without an error, so
            // the list can be shorter than the relation count.
            if (!TryLoadContent<CatalogContentBase>(link, null, out CatalogContentBase child))
                continue;

            children.Add(new CatalogChild(
                child.ContentLink.ToReferenceWithoutVersion(),
                CodeOf(child),
                child.Name ?? string.Empty,
                child.ContentType.ToString()));
        }

        return children;
    }
    /// <summary>
    /// The content directly beneath <paramref name="parent"/>: a bundle's and a package's merchandised
    /// entries, a product's variants, nothing for a variant, and the hierarchy's children for catalogs
    /// and nodes.
    /// </summary>
    private IEnumerable<ContentReference> ChildLinksOf(CatalogContentBase parent)
        => parent switch
        {
            BundleContent => relationRepository.GetChildren<BundleEntry>(parent.ContentLink).Select(r => r.Child),
            PackageContent => relationRepository.GetChildren<PackageEntry>(parent.ContentLink).Select(r => r.Child),
            VariationContent => [],
            EntryContentBase => relationRepository.GetChildren<ProductVariation>(parent.ContentLink).Select(r => r.Child),
            _ => contentRepository.GetChildren<CatalogContentBase>(parent.ContentLink, CatalogLoaderOptions.For(null)).Select(c => c.ContentLink)
        };

    /// <summary>
    /// The request passes through validation, market resolution, the access gate, the starting
    /// points and the scan context before the walk begins. Every check that can throw runs before
    /// any descendant is read.
    /// </summary>
    public CatalogContentSearchOutcome SearchCatalogContent(CatalogContentSearchCriteria criteria)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ValidateSearchCriteria(criteria);

        // Because this runs first, an unknown market ID is rejected before any access check.
        IMarket market = ResolveSearchMarket(criteria.MarketId);

        // Access is resolved once, for the whole request, precisely because the scan below cannot be paged.
        CatalogAccessGate gate = NewCatalogGate();
        gate.EnsureAnyCatalogReadable();

        // With no Parent, this is every readable catalog; with one, it is that single catalog or
        // node after its own readability check.
        IReadOnlyList<ContentReference> startingPoints = ResolveSearchStartingPoints(criteria.Parent, gate);
        // All criteria are normalised once here, so the per-item checks in the scan compare
        // prepared values.
        var context = CreateScanContext(criteria, market);

        return RunCatalogScan(startingPoints, context, gate);
    }

    /// <summary>
    /// Resolves the market whose prices, currency and inventory the query reports against. No MarketId
    /// means the current market, which is what a storefront visitor would actually see.
    /// </summary>
    private IMarket ResolveSearchMarket(string marketId)
    {
        // A missing, empty or whitespace-only ID selects the current market.
        if (string.IsNullOrWhiteSpace(marketId))
            return currentMarket.GetCurrentMarket();

        string wanted = marketId.Trim();
        // IDs are compared trimmed and ignoring case, so " us " finds a market whose ID is "US".
        IMarket match = marketService.GetAllMarkets()
            .FirstOrDefault(candidate => candidate.MarketId.Value.Equals(wanted, StringComparison.OrdinalIgnoreCase));

        return match
            ?? throw new ArgumentException($"Unknown market '{marketId}'. Use the 'commerce_list_market' tool to list the market IDs this site defines.", nameof(marketId));
    }

    private static void ValidateSearchCriteria(CatalogContentSearchCriteria criteria)
    {
        // Kind, Language, PageSize and MarketId do not count as criteria, so a request that names
        // only a market is rejected.
        if (!HasAnyCriterion(criteria))
            throw new ArgumentException(
                "Supply at least one search criterion: Query, Parent, ItemTypeFilter, StatusFilter, a price bound, an inventory status, or an attribute filter.",
                nameof(criteria));

        // The pattern "is < 0" is false for a null bound, so only a supplied negative value is
        // refused.
        if (criteria.MinPrice is < 0)
            throw new ArgumentException("MinPrice cannot be negative.", nameof(criteria));

        if (criteria.MaxPrice is < 0)
            throw new ArgumentException("MaxPrice cannot be negative.", nameof(criteria));

        // Equal bounds pass and match only that exact price. MinPrice 10 with MaxPrice 5 is
        // refused here rather than returning an empty page.
        if (criteria.MinPrice is { } minimum && criteria.MaxPrice is { } maximum && minimum > maximum)
            throw new ArgumentException($"MinPrice ({minimum}) is greater than MaxPrice ({maximum}); no item can match.", nameof(criteria));

        if (!string.IsNullOrWhiteSpace(criteria.StatusFilter) && NormalizeStatusFilter(criteria.StatusFilter) is null)
            throw new ArgumentException($"Unknown status filter '{criteria.StatusFilter}'. Use active, inactive, published or unpublished.", nameof(criteria));

        // Names are grouped trimmed and ignoring case, the same way AttributeFilter later resolves
        // them, so "Color" and " color " count as one attribute and are refused together.
        // AdditionalParameters is read without a null check, so it must be an empty collection
        // rather than null.
        var duplicatedAttribute = criteria.AdditionalParameters
            .GroupBy(pair => pair.Key?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicatedAttribute is not null)
            throw new ArgumentException($"Attribute '{duplicatedAttribute.Key}' was supplied more than once.", nameof(criteria));

        // This runs after the duplicate check, which groups blank names under the empty key.
        if (criteria.AdditionalParameters.Keys.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("An attribute filter was supplied with no name.", nameof(criteria));
    }

    /// <summary>
    /// Price bounds and inventory status count when they are merely present, even though
    /// CreateScanContext later drops them for a node search.
    /// </summary>
    private static bool HasAnyCriterion(CatalogContentSearchCriteria criteria)
        => !string.IsNullOrWhiteSpace(criteria.Query)
           || !ContentReference.IsNullOrEmpty(criteria.Parent)
           || !string.IsNullOrWhiteSpace(criteria.ItemTypeFilter)
           || !string.IsNullOrWhiteSpace(criteria.StatusFilter)
           || criteria.MinPrice.HasValue
           || criteria.MaxPrice.HasValue
           || criteria.InventoryStatus.HasValue
           || criteria.AdditionalParameters.Count > 0;

    /// <summary>
    /// Resolves the catalogs a query ranges over: every readable catalog when no Parent is supplied, or
    /// the supplied node/catalog only, which must itself be readable.
    /// </summary>
    private IReadOnlyList<ContentReference> ResolveSearchStartingPoints(ContentReference parent, CatalogAccessGate gate)
    {
        // Readability is tested for each catalog here. Unreadable catalogs are dropped without
        // being reported and add nothing to the withheld count.
        if (ContentReference.IsNullOrEmpty(parent))
        {
            ContentReference root = referenceConverter.GetRootLink();

            return [.. LoadChildren<CatalogContent>(root)
                .Where(catalog => gate.CanRead(catalog.CatalogId))
                .Select(catalog => catalog.ContentLink)];
        }

        ContentReference supplied = parent;
        if (!TryLoadContent<CatalogContentBase>(supplied, null, out CatalogContentBase target))
            throw new ArgumentException($"Parent '{parent}' was not found.", nameof(parent));

        // Entries are refused as starting points; a search beneath must start from a catalog or a
        // category.
        if (target is EntryContentBase)
            throw new ArgumentException($"Parent '{parent}' is a catalog entry. Only a catalog or a category can be searched beneath.", nameof(parent));

        // The explicit parent's catalog goes through EnsureCanRead rather than CanRead, so an
        // unreadable parent is handled by the gate instead of being dropped.
        gate.EnsureCanRead(target.CatalogId);
        return [supplied];
    }

    private CatalogSearchScanContext CreateScanContext(CatalogContentSearchCriteria criteria, IMarket market)
    {
        // The query is trimmed and lower-cased once. A lone "*" or an empty query means there is
        // no text filter.
        string normalisedQuery = criteria.Query?.Trim().ToLowerInvariant() ?? string.Empty;
        (bool includeProducts, bool includeVariants, bool includeBundles, bool includePackages) = ParseItemTypeFilter(criteria.ItemTypeFilter);
        // Price, stock and item-type settings only mean something for entries. For a node search
        // they are nulled in the context and reported as not applicable.
        bool isEntrySearch = criteria.Kind == CatalogContentKind.Entry;
        bool hasItemTypeFilter = !string.IsNullOrWhiteSpace(criteria.ItemTypeFilter);

        // PageSize is clamped into 1 to MaxSearchResults, so a request for 0 becomes 1 and one for
        // 50000 becomes 10000. Now is taken once, so the status checks, publish windows and price
        // lookups all use the same instant.
        var context = new CatalogSearchScanContext
        {
            Kind = criteria.Kind,
            Language = criteria.Language,
            MarketId = market.MarketId,
            Currency = market.DefaultCurrency,
            Now = DateTime.UtcNow,
            PageSize = Math.Clamp(criteria.PageSize, 1, MaxSearchResults),
            NormalizedQuery = normalisedQuery,
            HasTextPredicate = normalisedQuery.Length > 0 && normalisedQuery != "*",
            StatusFilter = NormalizeStatusFilter(criteria.StatusFilter),
            IncludeProducts = includeProducts,
            IncludeVariants = includeVariants,
            IncludeBundles = includeBundles,
            IncludePackages = includePackages,
            HasItemTypeFilter = isEntrySearch && hasItemTypeFilter,
            MinPrice = isEntrySearch ? criteria.MinPrice : null,
            MaxPrice = isEntrySearch ? criteria.MaxPrice : null,
            InventoryStatus = isEntrySearch ? criteria.InventoryStatus : null,
            Attributes = [.. criteria.AdditionalParameters.Select(pair => new AttributeFilter(pair.Key, pair.Value))]
        };

        // Must follow the construction, because it reads the normalised text predicate and status
        // filter from the context.
        RecordSuppliedFilters(criteria, context, isEntrySearch, hasItemTypeFilter);
        return context;
    }

    /// <summary>
    /// Fills <see cref="CatalogSearchScanContext.Filters"/> with what the request actually amounted to: a
    /// caller-supplied filter was applied, or had no meaning for the kind being searched.
    /// </summary>
    private static void RecordSuppliedFilters(CatalogContentSearchCriteria criteria, CatalogSearchScanContext context, bool isEntrySearch, bool hasItemTypeFilter)
    {
        // Query is recorded only when it is a real predicate, so "*" is never reported as applied.
        // An unrecognised status never reaches here, because validation has already refused it.
        FilterReport report = context.Filters;

        if (context.HasTextPredicate) report.Applied.Add(nameof(criteria.Query));
        if (!ContentReference.IsNullOrEmpty(criteria.Parent)) report.Applied.Add(nameof(criteria.Parent));
        if (context.StatusFilter is not null) report.Applied.Add(nameof(criteria.StatusFilter));

        RecordEntryOnlyFilter(report, isEntrySearch, nameof(criteria.ItemTypeFilter), hasItemTypeFilter);
        RecordEntryOnlyFilter(report, isEntrySearch, nameof(criteria.MinPrice), criteria.MinPrice.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, nameof(criteria.MaxPrice), criteria.MaxPrice.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, nameof(criteria.InventoryStatus), criteria.InventoryStatus.HasValue);
        RecordEntryOnlyFilter(report, isEntrySearch, nameof(criteria.MarketId), !string.IsNullOrWhiteSpace(criteria.MarketId));

        foreach (AttributeFilter attribute in context.Attributes)
        {
            report.Applied.Add("AdditionalParameters." + attribute.Key);
        }
    }

    /// <summary>
    /// Records nothing for a filter that was not supplied. A supplied one is listed as Applied in
    /// an entry search and as NotApplicable in a node search.
    /// </summary>
    private static void RecordEntryOnlyFilter(FilterReport report, bool isEntrySearch, string name, bool supplied)
    {
        if (!supplied) return;

        (isEntrySearch ? report.Applied : report.NotApplicable).Add(name);
    }

    /// <summary>
    /// Walks each starting point's descendants once, collecting the content the caller may read that
    /// meets every in-memory filter, until enough have been collected to clear the inventory and price
    /// gates for a full page - or until the bounded scan is exhausted, in which case
    /// <see cref="CatalogContentSearchOutcome.ScanTruncated"/> is set rather than the request refused.
    ///
    /// Inventory quantities and price live outside content: both are resolved in the projection step
    /// below, one bulk query for all collected candidates rather than one per item, scoped to the requested market. This is
    /// why the scan's own ceiling exceeds the page being returned when such a gate is requested.
    /// </summary>
    private CatalogContentSearchOutcome RunCatalogScan(
        IReadOnlyList<ContentReference> startingPoints,
        CatalogSearchScanContext context,
        CatalogAccessGate gate)
    {
        // Only an entry search can have these set, since CreateScanContext nulls them for nodes.
        bool hasCommerceGate = context.MinPrice.HasValue || context.MaxPrice.HasValue || context.InventoryStatus.HasValue;

        // A commerce gate discards content after it has been collected, so the scan keeps walking past
        // a full page until enough items survive the gate - bounded by MaxItemsToInspect like any other
        // walk. Without a commerce gate there is no reason to walk past the page itself.
        int collectTarget = hasCommerceGate ? Math.Min(context.PageSize * CandidateBufferMultiplier, MaxItemsToInspect) : context.PageSize;

        // With a price gate, a page of 20 collects up to min(20 × 5, 5000) = 100 candidates and a
        // page of 2000 up to 5000; without a gate, a page of 20 stops at 20.
        var candidates = new List<CatalogContentBase>();
        int itemsInspected = 0;
        // Counts items the caller may not read. They are never filtered or projected, and the
        // count is returned alongside the page.
        int accessWithheld = 0;
        // Set only when a bound is hit while another root or descendant is still waiting, so a
        // walk that ends exactly at the bound is not reported as truncated.
        bool scanTruncated = false;

        foreach (ContentReference startingPoint in startingPoints)
        {
            // Stop walking further roots once either bound is reached; the descendant loop below catches
            // the same condition mid-walk.
            if (candidates.Count >= collectTarget || itemsInspected >= MaxItemsToInspect)
            {
                scanTruncated = true;
                break;
            }

            // Descendants of the wrong kind are filtered out before the counter below, so only
            // nodes, or only entries, count toward MaxItemsToInspect. The kind check still costs
            // one reference-converter lookup per descendant.
            foreach (ContentReference descendantLink in contentLoader.GetDescendents(startingPoint)
                .Where(descendantLink => MatchesRequestedKind(descendantLink, context.Kind)))
            {
                if (candidates.Count >= collectTarget || itemsInspected >= MaxItemsToInspect)
                {
                    scanTruncated = true;
                    break;
                }

                // Counted before the load, so an item that fails to load or is withheld still uses
                // up part of the cap.
                itemsInspected++;

                if (!TryLoadCandidate(descendantLink, context, out CatalogContentBase content)) continue;

                // Withheld content is counted rather than filtered further.
                if (!gate.CanRead(content.CatalogId) || !accessEvaluator.HasAccess(content, EPiServer.Security.AccessLevel.Read))
                {
                    // Both the catalog-level gate and the item's own read right must pass, or the
                    // item is counted here.
                    accessWithheld++;
                    continue;
                }

                // The type, status, text and attribute filters run here; price and stock wait for
                // the projection step.
                if (MatchesInMemoryFilters(content, context))
                {
                    candidates.Add(content);
                }
            }
        }

        // Runs after the walk, because a name counts as recognised once any item that reached the
        // attribute check carried it.
        ReportUnrecognisedAttributes(context);

        List<CatalogContentSearchResult> projected = context.Kind == CatalogContentKind.Node
            ? ProjectNodes(candidates, context)
            : ProjectEntries(candidates, context);

        // The page is cut after the commerce gates have dropped entries, so it can be short when
        // few collected candidates survived. MatchedCount counts the survivors among the collected
        // candidates, not matches across the whole catalog.
        var page = projected.Take(context.PageSize).ToList();

        // Filters is the context's report, now holding the applied, not-applicable and
        // unrecognised names. MarketId and Currency echo the market the figures were read against.
        return new CatalogContentSearchOutcome
        {
            Results = new FilteredResult<CatalogContentSearchResult>(page, accessWithheld),
            MatchedCount = projected.Count,
            ItemsInspected = itemsInspected,
            ScanTruncated = scanTruncated,
            Filters = context.Filters,
            MarketId = context.MarketId.Value,
            Currency = context.Currency.CurrencyCode
        };
    }

    /// <summary>
    /// The kind is decided from the link alone through the reference converter, without loading
    /// content.
    /// </summary>
    private bool MatchesRequestedKind(ContentReference contentLink, CatalogContentKind kind)
    {
        CatalogContentType type = referenceConverter.GetContentType(contentLink);

        return kind == CatalogContentKind.Node
            ? type == CatalogContentType.CatalogNode
            : type == CatalogContentType.CatalogEntry;
    }

    /// <summary>
    /// Loads a descendant as the right content model for the request's kind, honouring the requested
    /// language. Anything that fails to resolve is skipped rather than failing the whole request.
    /// </summary>
    private bool TryLoadCandidate(ContentReference contentLink, CatalogSearchScanContext context, out CatalogContentBase content)
    {
        // A node search loads NodeContent and an entry search loads EntryContentBase. A descendant
        // that does not load as that model fails here and is skipped.
        if (context.Kind == CatalogContentKind.Node)
        {
            bool loaded = TryLoadContent(contentLink, context.Language, out NodeContent node);
            content = node;
            return loaded;
        }

        bool loadedEntry = TryLoadContent(contentLink, context.Language, out EntryContentBase entry);
        content = entry;
        return loadedEntry;
    }

    /// <summary>
    /// An attribute that no item recognised moves from Applied to UnrecognisedAttributes. For
    /// example, with filters on "Colour" and "Brand" where only Brand resolved to a property, Brand
    /// stays applied and Colour is reported as unrecognised.
    /// </summary>
    private static void ReportUnrecognisedAttributes(CatalogSearchScanContext context)
    {
        foreach (AttributeFilter attribute in context.Attributes)
        {
            if (!context.RecognisedAttributes.Contains(attribute.NormalizedKey))
            {
                context.Filters.UnrecognisedAttributes.Add(attribute.Key);
                // Reported once, under UnrecognisedAttributes, rather than also implying it was applied.
                context.Filters.Applied.Remove("AdditionalParameters." + attribute.Key);
            }
        }
    }

    /// <summary>
    /// Applies every inventory and price gate and projects the entries that pass, with just two Commerce
    /// queries for all collected candidates rather than one per item. Stock and price are keyed back to each entry by its code,
    /// so an entry missing from either result set simply reports null rather than inheriting a
    /// neighbour's figures.
    /// </summary>
    private List<CatalogContentSearchResult> ProjectEntries(
        IReadOnlyList<CatalogContentBase> candidates,
        CatalogSearchScanContext context)
    {
        // Only entries are projected here; anything else in the list is ignored.
        var entries = candidates.OfType<EntryContentBase>().ToList();

        if (entries.Count == 0)
            return [];

        // Codes are de-duplicated ignoring case and blank ones are dropped, so "ABC" and "abc" are
        // queried once.
        List<string> codes = [.. entries.Select(entry => entry.Code)
            .Where(code => !string.IsNullOrEmpty(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        // One price query and one inventory query cover all collected entries together, and both
        // results are keyed by code, ignoring case.
        Dictionary<string, IPriceValue> prices = LoadLowestPrices(codes, context);
        Dictionary<string, List<InventoryRecord>> stock = LoadInventories(codes);

        var projected = new List<CatalogContentSearchResult>(entries.Count);

        foreach (EntryContentBase entry in entries)
        {
            // An entry without a code is looked up under the empty key. Blank codes are never
            // queried, so such an entry normally finds neither price nor stock.
            prices.TryGetValue(entry.Code ?? string.Empty, out IPriceValue price);
            stock.TryGetValue(entry.Code ?? string.Empty, out List<InventoryRecord> records);

            // The commerce gates run per entry after the bulk queries; an entry that fails either
            // one is dropped before projection.
            if (!MatchesPriceFilter(price, context) || !MatchesInventoryFilter(records, context))
            {
                continue;
            }

            projected.Add(ProjectEntry(entry, price, records, context));
        }

        return projected;
    }

    private List<CatalogContentSearchResult> ProjectNodes(
        IReadOnlyList<CatalogContentBase> candidates,
        CatalogSearchScanContext context)
    {
        var projected = new List<CatalogContentSearchResult>(candidates.Count);

        // OfType keeps only nodes, and nodes get no price or stock figures.
        foreach (NodeContentBase node in candidates.OfType<NodeContentBase>())
        {
            projected.Add(CreateBaseResult(node, context));
        }

        return projected;
    }

    /// <summary>
    /// Resolves the lowest applicable price per entry for all collected entries in one round trip, for the
    /// market and currency already resolved for this query. GetPrices can return several rows per
    /// entry, so each entry keeps only its cheapest row.
    /// </summary>
    private Dictionary<string, IPriceValue> LoadLowestPrices(IReadOnlyList<string> codes, CatalogSearchScanContext context)
    {
        if (codes.Count == 0)
            return new Dictionary<string, IPriceValue>(StringComparer.OrdinalIgnoreCase);

        IEnumerable<CatalogKey> keys = codes.Select(code => new CatalogKey(code));

        // Prices are requested for the resolved market, the scan's instant and only the market's
        // default currency, so rows in other currencies never come back.
        IEnumerable<IPriceValue> prices = priceService.GetPrices(context.MarketId, context.Now, keys,
            new PriceFilter { Currencies = [context.Currency] });

        // Rows without an entry code are dropped. The rest are grouped by code, ignoring case, and
        // the lowest unit price is kept, so rows of 12.00 and 9.50 for one code leave 9.50. A null
        // result from the service is treated as no prices.
        return (prices ?? Array.Empty<IPriceValue>())
            .Where(price => price?.CatalogKey?.CatalogEntryCode is not null)
            .GroupBy(price => price.CatalogKey.CatalogEntryCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderBy(price => price.UnitPrice.Amount).First(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves stock for all collected entries in one round trip, grouped by entry code. Every stock record
    /// for an entry, across warehouses, is returned together.
    /// </summary>
    private Dictionary<string, List<InventoryRecord>> LoadInventories(IReadOnlyList<string> codes)
    {
        if (codes.Count == 0)
            return new Dictionary<string, List<InventoryRecord>>(StringComparer.OrdinalIgnoreCase);

        // Fetches every warehouse record for every code in one query; a null result is treated as
        // no records.
        IList<InventoryRecord> records = inventoryService.QueryByEntry(codes);

        return (records ?? new List<InventoryRecord>())
            .Where(record => record.CatalogEntryCode is not null)
            .GroupBy(record => record.CatalogEntryCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
    }

    private static bool MatchesPriceFilter(IPriceValue price, CatalogSearchScanContext context)
    {
        // With no price bound, every entry passes, including those without a price.
        if (!context.MinPrice.HasValue && !context.MaxPrice.HasValue)
            return true;

        // With a bound, an entry without a price never matches, whatever the bound.
        if (price is null)
            return false;

        decimal amount = price.UnitPrice.Amount;

        // Both bounds are inclusive, so MinPrice 10 and MaxPrice 20 keep both 10.00 and 20.00.
        if (context.MinPrice.HasValue && amount < context.MinPrice.Value)
            return false;

        if (context.MaxPrice.HasValue && amount > context.MaxPrice.Value)
            return false;

        return true;
    }

    /// <summary>
    /// Matches against the combined availability across every warehouse the entry has a record in, not
    /// one warehouse at a time, so "In Stock" is true the moment the records together hold a purchasable
    /// unit. An entry with no record at all is "NotTracked", which is neither InStock nor OutOfStock.
    /// </summary>
    private static bool MatchesInventoryFilter(List<InventoryRecord> stock, CatalogSearchScanContext context)
    {
        if (!context.InventoryStatus.HasValue)
            return true;

        // A null or empty record list means the entry is not tracked.
        bool isTracked = stock is { Count: > 0 };

        // Quantities are summed across warehouses: records of 0 and 3 give 3, so the entry counts
        // as InStock. OutOfStock looks only at the purchasable quantity, so an entry with only
        // backorder or preorder stock passes it, while its projected result reports Backorderable
        // or Preorderable.
        return context.InventoryStatus.Value switch
        {
            InventoryStatusFilter.NotTracked => !isTracked,
            InventoryStatusFilter.InStock => isTracked && stock.Sum(record => record.PurchaseAvailableQuantity) > 0,
            InventoryStatusFilter.OutOfStock => isTracked && stock.Sum(record => record.PurchaseAvailableQuantity) <= 0,
            _ => true
        };
    }

    private CatalogContentSearchResult ProjectEntry(
        EntryContentBase entry,
        IPriceValue price,
        List<InventoryRecord> stock,
        CatalogSearchScanContext context)
    {
        var result = CreateBaseResult(entry, context);

        // Without a price, the price fields and IsAvailable keep their defaults. With one, both
        // price fields carry the same unit amount, and the entry is available when that amount is
        // above zero.
        if (price is not null)
        {
            result.Price = price.UnitPrice.Amount;
            result.DiscountedPrice = price.UnitPrice.Amount;
            result.IsAvailable = price.UnitPrice.Amount > 0;
        }

        if (stock is { Count: > 0 })
        {
            result.InStockQuantity = stock.Sum(record => record.PurchaseAvailableQuantity);
            result.BackorderQuantity = stock.Sum(record => record.BackorderAvailableQuantity);
            result.PreorderQuantity = stock.Sum(record => record.PreorderAvailableQuantity);
            // The status is taken from the first non-zero quantity in the order purchasable,
            // backorder, preorder; quantities of 0, 2 and 5 give Backorderable.
            result.InventoryStatus = result.InStockQuantity > 0 ? "InStock"
                : result.BackorderQuantity > 0 ? "Backorderable"
                : result.PreorderQuantity > 0 ? "Preorderable"
                : "OutOfStock";
        }
        else
        {
            result.InventoryStatus = "NotTracked";
        }

        // Brand is read from the reflected properties, so only a content type with a Brand
        // property reports one, in its text form.
        result.Brand = ReadBrand(result.AdditionalProperties);

        return result;
    }

    /// <summary>
    /// Shared by nodes and entries. Every value comes from the loaded content except the URL, which
    /// comes from the URL resolver.
    /// </summary>
    private CatalogContentSearchResult CreateBaseResult(CatalogContentBase content, CatalogSearchScanContext context)
    {
        // CatalogContentBase is assigned straight to IVersionable. Change tracking is tested with
        // "as" and may be null, which leaves the audit fields null.
        IVersionable versionable = content;
        IChangeTrackable changeTrackable = content as IChangeTrackable;

        // The result reports both whether the entry is live and what held it out, from the same
        // status, publish window and clock the status filter was decided on.
        (bool isPublished, bool isActive) = ResolvePublicationState(content, context.Now);

        return new CatalogContentSearchResult
        {
            Code = GetCatalogCode(content),
            Name = content.Name ?? string.Empty,
            DisplayName = GetCatalogDisplayName(content),
            ContentType = content.GetOriginalType().Name,
            ContentLink = content.ContentLink?.ToString() ?? string.Empty,
            ParentLink = content.ParentLink?.ToString(),
            CatalogId = content.CatalogId,
            LanguageBranch = content?.Language?.Name,

            PublicationStatus = versionable is null ? null : GetFriendlyStatusName(versionable.Status),
            IsPublished = isPublished,
            IsActive = isActive,
            StartPublish = versionable?.StartPublish,
            StopPublish = versionable?.StopPublish,
            InactiveReason = versionable is null
                ? null
                : GetInactiveReason(versionable.Status, versionable.StartPublish, versionable.StopPublish, context.Now),

            Created = changeTrackable?.Created,
            CreatedBy = changeTrackable?.CreatedBy,
            Changed = changeTrackable?.Changed,
            ChangedBy = changeTrackable?.ChangedBy,

            Url = ResolveContentUrl(content.ContentLink),
            AdditionalProperties = ExtractAdditionalProperties(content)
        };
    }

    private static string ReadBrand(Dictionary<string, object> additionalProperties)
        => additionalProperties is not null && additionalProperties.TryGetValue("Brand", out object brand) ? brand?.ToString() : null;

    /// <summary>
    /// Any exception from the URL resolver becomes null, so one item without a route never fails
    /// the search.
    /// </summary>
    private string ResolveContentUrl(ContentReference contentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
            return null;

        try
        {
            return urlResolver.GetUrl(contentLink);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes go to a writable clone of a draft in the resolved language. Each Apply step adds its
    /// outcomes to a shared list, and the clone is then saved with SkipValidation under the edit
    /// right, published only when the caller may publish the item.
    /// </summary>
    public ContentSaveResult UpdateContent(ContentReference contentLink, UpdateCatalogContentModel model, CultureInfo language = null)
    {
        ValidateUpdateParameters(contentLink, model);

        // Load the content once up front. The language resolution and the write target both hang off
        // what this returns. This read is also what reveals whether a requested language branch even
        // exists (see ResolveTargetLanguage).
        CatalogContentBase content = LoadContentForWriting(contentLink);

        // The caller must have been granted edit access before anything is written.
        accessEvaluator.EnsureAccess(content, EPiServer.Security.AccessLevel.Edit);

        // Throws ContentLanguageNotAvailableException, before any draft is made, when the
        // requested branch does not exist.
        CultureInfo targetLanguage = ResolveTargetLanguage(content, language);
        CatalogContentBase editableContent = GetOrCreateEditableDraft(contentLink, targetLanguage);
        var outcomes = new List<PropertyUpdateResult>();

        // Order matters: ApplyAdditionalProperties runs last, so a property named there, such as
        // Name, overwrites what the dedicated field wrote just before.
        ApplyCommonUpdates(editableContent, model, outcomes);
        ApplyDisplayName(editableContent, model, outcomes);
        ApplyCatalogOnlyUpdates(editableContent, model, outcomes);
        ApplySEOInformationUpdates(editableContent, model, outcomes);
        ApplyAdditionalProperties(editableContent, model, outcomes);

        // A caller without the publish right on the item saves a draft rather than publishing.
        bool canPublish = accessEvaluator.HasAccess(content, EPiServer.Security.AccessLevel.Publish);
        ContentReference savedLink = contentRepository.Save(
            editableContent,
            EPiServer.DataAccess.SaveAction.SkipValidation | (canPublish ? EPiServer.DataAccess.SaveAction.Publish : EPiServer.DataAccess.SaveAction.Save),
            EPiServer.Security.AccessLevel.Edit);

        // The saved link is returned without its version, together with every per-property
        // outcome, failures included. A property that failed does not stop the save of the others.
        return new ContentSaveResult(savedLink.ToReferenceWithoutVersion(), outcomes: outcomes);
    }

    /// <summary>
    /// The steps run as validate both links, load the item, check edit rights, check the move
    /// rules, then move, so the rule checks come after the access check.
    /// </summary>
    public ContentMoveResult MoveContent(ContentReference contentLink, ContentReference newParentLink)
    {
        if (ContentReference.IsNullOrEmpty(contentLink))
        {
            throw new ArgumentException("The content to move must be provided.", nameof(contentLink));
        }

        if (ContentReference.IsNullOrEmpty(newParentLink))
        {
            throw new ArgumentException("The new parent must be provided.", nameof(newParentLink));
        }

        CatalogContentBase content = LoadContentForWriting(contentLink);

        accessEvaluator.EnsureAccess(content, EPiServer.Security.AccessLevel.Edit);

        // Both links are stripped of their version before use, so a versioned reference moves the
        // item itself, and the same unversioned link is returned.
        ContentReference parentWithoutVersion = newParentLink.ToReferenceWithoutVersion();
        IContent newParent = EnsureMoveIsAllowed(content, parentWithoutVersion);

        ContentReference contentWithoutVersion = contentLink.ToReferenceWithoutVersion();
        // The Edit right is required on both the item being moved and its destination.
        contentRepository.Move(
            contentWithoutVersion,
            parentWithoutVersion,
            EPiServer.Security.AccessLevel.Edit,
            EPiServer.Security.AccessLevel.Edit);

        // The code and names reported come from the content as it was loaded before the move.
        return new ContentMoveResult(
            contentWithoutVersion,
            CodeOf(content),
            content.Name ?? string.Empty,
            content.ContentType.ToString(),
            parentWithoutVersion,
            newParent.Name ?? string.Empty);
    }

    /// <summary>
    /// Chooses the language branch the update is written against.
    ///
    /// The caller's explicit request wins, provided that branch exists; the master language is the
    /// default when no language was asked for.
    /// </summary>
    private static CultureInfo ResolveTargetLanguage(CatalogContentBase content, CultureInfo requested)
    {
        // When there is no master language, the invariant culture is used instead.
        CultureInfo master = content.MasterLanguage ?? CultureInfo.InvariantCulture;

        // Cultures are compared by name, ignoring case. With master "en", a request for "EN" or no
        // request at all selects the master.
        if (requested is null || requested.Name.Equals(master.Name, StringComparison.OrdinalIgnoreCase))
            return master;

        var existing = (content.ExistingLanguages ?? []).Select(language => language.Name).ToList();

        // A request for "sv" on content with branches "en" and "sv" is honoured. A request for
        // "de" throws, carrying the requested name, the existing branches and the master.
        if (!existing.Contains(requested.Name, StringComparer.OrdinalIgnoreCase))
            throw new ContentLanguageNotAvailableException(requested.Name, existing, master.Name);

        return requested;
    }

    /// <summary>
    /// Finds (or creates) an editable version of the content in the requested language context.
    /// NOTE: This assumes the last version is the one we need to be able to modify. It will either find
    /// the last version that is a draft or clone from the published version as a starting point.
    /// </summary>
    private CatalogContentBase GetOrCreateEditableDraft(ContentReference contentLink, CultureInfo language)
    {
        // At most 100 versions in the language are listed.
        const int MaxVersionsScanned = 100;

        VersionFilter filter = new()
        {
            ContentLink = contentLink,
            Languages = [language],
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Saved,
            SortDirection = VersionSortDirection.Descending
        };

        // Versions come back newest saved first. Only checked-out versions count as drafts, and
        // equal save times are broken by the higher work ID.
        ContentVersion latestDraft = contentVersionRepository.List(filter, 0, MaxVersionsScanned, out _)
            ?.Where(IsDraft)
            .OrderByDescending(version => version.Saved)
            .ThenByDescending(version => version.ContentLink.WorkID)
            .FirstOrDefault();

        // With no draft, the content is loaded in that language through the repository, and this
        // becomes the starting point the clone is taken from.
        var target = latestDraft is not null
            ? contentRepository.Get<CatalogContentBase>(latestDraft.ContentLink)
            : contentRepository.Get<CatalogContentBase>(contentLink, language);

        // The clone, never the loaded instance, is what the Apply steps change.
        return target.CreateWritableClone() as CatalogContentBase
               ?? throw new InvalidOperationException("Failed to create writable clone of content.");
    }

    private static bool IsDraft(ContentVersion version) => version.Status == VersionStatus.CheckedOut;

    /// <summary>
    /// The allowed spellings for SetBaseUnit; the listed order is also the order quoted in its
    /// failure message.
    /// </summary>
    private static readonly string[] WeightBases = ["kgs", "lbs"];
    private static readonly string[] LengthBases = ["cm", "in"];

    /// <summary>
    /// Identifies which of the three SeoInformation fields SetSeoField writes.
    /// </summary>
    private enum SeoField { Title, Description, Keywords }

    /// <summary>
    /// Spellings a caller might reach for that mean one of the SEO fields this service already writes
    /// by another name. Resolved when reflection finds no writable property of that name.
    /// </summary>
    private static readonly Dictionary<string, SeoField> SeoAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Title"] = SeoField.Title,
            ["SeoTitle"] = SeoField.Title,
            ["SeoInformation.Title"] = SeoField.Title,
            ["Description"] = SeoField.Description,
            ["SeoDescription"] = SeoField.Description,
            ["SeoInformation.Description"] = SeoField.Description,
            ["Keywords"] = SeoField.Keywords,
            ["SeoKeywords"] = SeoField.Keywords,
            ["SeoInformation.Keywords"] = SeoField.Keywords
        };

    /// <summary>
    /// Names already answered by a caller-facing model property, or that belong to the CMS infrastructure
    /// rather than to the catalog itself. Reporting these back as "additional" would only repeat what the
    /// caller already has in a form they can actually use.
    /// </summary>
    private static readonly HashSet<string> AlreadyAnsweredProperties = new(StringComparer.Ordinal)
    {
        "ContentLink", "ParentLink", "ContentGuid", "Name", "Code", "DisplayName", "CatalogId",
        "ContentType", "ContentTypeID", "RouteSegment", "Language", "MasterLanguage", "LanguageBranch",
        "MasterLanguageBranch", "ExistingLanguages", "Status", "IsPendingPublish", "PendingPublish",
        "StartPublish", "StopPublish", "Created", "CreatedBy", "Changed", "ChangedBy", "Saved", "SavedBy",
        "Property", "Item", "Binding", "BoundedState", "IsReadOnly", "IsModified", "IsNull",
        "SetChangedOnPublish", "IsDeleted", "Deleted", "DeletedBy", "DeletedDate", "WorkID", "Category",
        "PermanentLinkMapper"
    };
    #endregion

    #region Private Methods
    /// <summary>
    /// Each entry is handled on its own. A missing or read-only name tries the SEO aliases and is
    /// otherwise reported NotFound. A found property is appended to or replaced, and any exception
    /// becomes a Failed outcome for that entry only.
    /// </summary>
    private void ApplyAdditionalProperties(IContent content, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        if (model.AdditionalProperties is null || model.AdditionalProperties.Count == 0)
        {
            return;
        }

        Type contentType = content.GetType();
        string typeName = TypeNameOf(content);

        foreach (KeyValuePair<string, object> entry in model.AdditionalProperties)
        {
            // The lookup is case-sensitive and covers public instance properties only, so
            // "displayname" finds no property and, not being an alias, is reported NotFound.
            PropertyInfo propertyInfo = contentType.GetProperty(entry.Key, BindingFlags.Public | BindingFlags.Instance);

            if (propertyInfo is null || !propertyInfo.CanWrite)
            {
                // Known SEO names are answered from the interface that declares them.
                if (!TryApplySeoAlias(content, entry.Key, entry.Value, model, outcomes))
                    outcomes.Add(PropertyUpdateResult.NotFound(entry.Key, typeName));

                continue;
            }

            try
            {
                // Append skips the generic conversion and combines the request with the current
                // value according to the property's type.
                if (model.ModeFor(entry.Key) == PropertyWriteMode.Append)
                {
                    AppendToProperty(content, propertyInfo, entry.Key, entry.Value, outcomes);
                    continue;
                }

                // Both the conversion and the assignment can throw; either ends in a Failed
                // outcome carrying the unwrapped reason.
                object convertedValue = ConvertValueToPropertyType(entry.Value, propertyInfo.PropertyType);
                propertyInfo.SetValue(content, convertedValue);
                outcomes.Add(PropertyUpdateResult.Updated(entry.Key));
            }
            catch (Exception ex)
            {
                outcomes.Add(PropertyUpdateResult.Failed(entry.Key, ReasonFor(ex)));
            }
        }
    }

    /// <summary>
    /// Combines the requested value(s) with what the property already holds, per property type: scalar
    /// text is appended to, a string collection has the new entries merged in, and anything that is a
    /// single indivisible value (an enum flag, a reference) is refused rather than guessed at.
    /// </summary>
    private static void AppendToProperty(IContent content, PropertyInfo property, string name, object value, List<PropertyUpdateResult> outcomes)
    {
        // Only exact types are matched: string, XhtmlString and ItemCollection of any element
        // type. Any other type is refused.
        Type propertyType = property.PropertyType;

        if (propertyType == typeof(string))
        {
            // Uses the same Append rule as the dedicated fields, so the leading comma is removed
            // when the property is empty.
            property.SetValue(content, Append(property.GetValue(content) as string, TextOf(value)));
            outcomes.Add(PropertyUpdateResult.Updated(name));
            return;
        }

        if (propertyType == typeof(XhtmlString))
        {
            string existing = (property.GetValue(content) as XhtmlString)?.ToString();
            // The existing rich text is read in its string form, and a new XhtmlString is built
            // from the combined text.
            property.SetValue(content, new XhtmlString(Append(existing, TextOf(value))));
            outcomes.Add(PropertyUpdateResult.Updated(name));
            return;
        }

        // The merged entries are converted back to the collection's element type; a value that
        // does not convert throws, and the caller reports it as Failed.
        if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(ItemCollection<>))
        {
            List<object> merged = MergedItems(property.GetValue(content), value);
            property.SetValue(content, ConvertToItemCollection(merged, propertyType));
            outcomes.Add(PropertyUpdateResult.Updated(name));
            return;
        }

        outcomes.Add(PropertyUpdateResult.Failed(name,
            $"'{name}' is a {propertyType.Name}, which holds one indivisible value, so there is nothing " +
            $"for Append to add to. Ask for Replace on this property if the new value is meant to take its " +
            $"place. Nothing was written."));
    }

    /// <summary>
    /// The existing values first and the new ones after, in the order given and without a repeat. Order is
    /// preserved rather than sorted.
    /// </summary>
    private static List<object> MergedItems(object existing, object addition)
    {
        // De-duplication ignores case and keeps the first spelling seen: existing "red", "blue"
        // plus "Blue", "green" gives "red", "blue", "green".
        var merged = new List<object>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string entry in EntriesOf(existing).Concat(EntriesOf(addition)))
        {
            if (!seen.Add(entry))
                continue;

            merged.Add(entry);
        }

        return merged;
    }

    private static IEnumerable<string> EntriesOf(object value)
    {
        switch (value)
        {
            case null:
                yield break;

            // A string is one entry and is not split on commas, so "a,b" stays a single item.
            case string text:
                yield return text;
                yield break;

            // A JSON array yields the text of each element; any other JSON value counts as one
            // entry.
            case JsonElement { ValueKind: JsonValueKind.Array } element:
                foreach (JsonElement item in element.EnumerateArray())
                    yield return TextOf(item);
                yield break;

            case JsonElement element:
                yield return TextOf(element);
                yield break;

            // Reached only for collections that are not strings, since string is matched first.
            // Null items are skipped.
            case IEnumerable enumerable:
                foreach (object item in enumerable)
                {
                    if (item is not null)
                        yield return TextOf(item);
                }
                yield break;

            default:
                yield return TextOf(value);
                break;
        }
    }

    /// <summary>
    /// Reads a scalar off whatever shape it arrived in. Empty text for an absent value: the callers wrap
    /// the result in <c>Append</c> or <c>XhtmlString</c>, neither of which is meaningfully constructed
    /// from null, and an empty addition leaves the existing value exactly as it was.
    /// </summary>
    private static string TextOf(object value)
        => value switch
        {
            null => string.Empty,
            string text => text,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement element => element.ToString(),
            _ => value.ToString() ?? string.Empty
        };

    /// <summary>
    /// Routes a known SEO name onto the interface that answers for it, returning true when it was one.
    ///
    /// Content that holds no <see cref="ISearchEngineInformation"/> is reported as not applicable
    /// rather than not found: the name is right, the type is not something it belongs on.
    /// </summary>
    private static bool TryApplySeoAlias(IContent content, string name, object value, UpdateCatalogContentModel model, List<PropertyUpdateResult> outcomes)
    {
        if (!SeoAliases.TryGetValue(name, out SeoField field))
            return false;

        if (content is not ISearchEngineInformation target)
        {
            outcomes.Add(PropertyUpdateResult.NotApplicable(name, TypeNameOf(content), SeoAppliesTo));
            return true;
        }

        SetSeoField(target, field, TextOf(value), name, model.ModeFor(name), outcomes);
        return true;
    }

    /// <summary>
    /// Converts an untyped request value to the property's actual CLR type. Values may arrive as
    /// <see cref="JsonElement"/>s; unwrapping one before conversion is what keeps <c>SetValue</c> from
    /// throwing "Property value is of incorrect type" below.
    /// </summary>
    private static object ConvertValueToPropertyType(object value, Type targetType)
    {
        // A null value gives null, and so does a JSON null once it has been unwrapped.
        if (value is null) return null;

        // Unwrap JsonElement before anything else: the targeted-type branches below compare the raw
        // value's CLR type against the target, and a JsonElement never matches any of them.
        if (value is JsonElement jsonElement)
        {
            // Strings, booleans and arrays are unwrapped into CLR values, an array into a list
            // holding each element's text. A number is read through TryGetInt64 when it fits a
            // long and through GetDecimal otherwise. Objects stay as raw JSON text.
            value = jsonElement.ValueKind switch
            {
                JsonValueKind.String => jsonElement.GetString(),
                JsonValueKind.Number => jsonElement.TryGetInt64(out long integer) ? (object)integer : jsonElement.GetDecimal(),
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Array => jsonElement.EnumerateArray().Select(e => e.ToString()).ToList(),
                JsonValueKind.Null => null,
                _ => jsonElement.ToString()
            };

            if (value is null) return null;
        }

        // XhtmlString is a rich-text wrapper; assigning a raw string throws "Property value is of
        // incorrect type".
        if (targetType == typeof(XhtmlString))
        {
            return new XhtmlString(value.ToString());
        }

        // A supplied reference is parsed; a value that does not parse leaves the reference unset.
        if (targetType == typeof(ContentReference))
        {
            return ContentReference.TryParse(value.ToString(), out ContentReference reference) ? reference : null;
        }

        // An ItemCollection<T> is built from the items of a supplied list; anything that is not a list
        // yields an empty collection.
        if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(ItemCollection<>))
        {
            return ConvertToItemCollection(value, targetType);
        }

        // For Nullable<T>, the value is converted to T; other generic types fall through
        // unchanged.
        if (targetType.IsGenericType)
        {
            Type underlyingType = Nullable.GetUnderlyingType(targetType);
            if (underlyingType != null)
            {
                return ConvertValue(value, underlyingType);
            }
        }

        // Primitives, string, decimal, DateTime and Guid are parsed from text by ConvertValue.
        if (targetType.IsPrimitive || targetType == typeof(string) ||
            targetType == typeof(decimal) || targetType == typeof(DateTime) || targetType == typeof(Guid))
        {
            return ConvertValue(value, targetType);
        }

        // Any other type, enums included, gets the value unchanged. SetValue then rejects a
        // mismatched type, and the caller records a Failed outcome.
        return value;
    }

    /// <summary>
    /// The collection is created through its parameterless constructor and filled through IList.
    /// </summary>
    private static object ConvertToItemCollection(object value, Type targetType)
    {
        Type elementType = targetType.GetGenericArguments()[0];
        object collection = Activator.CreateInstance(targetType);

        // Strings are excluded, so a single text value yields an empty collection rather than one
        // item per character.
        if (value is not string && value is IEnumerable items)
        {
            foreach (object item in items)
            {
                if (item is null) continue;
                // Each non-null item is converted with Convert.ChangeType: "3" becomes 3 for an
                // ItemCollection of int, while "x" throws and fails the property.
                object converted = Convert.ChangeType(item, elementType);
                ((IList)collection).Add(converted);
            }
        }

        return collection;
    }

    private static object ConvertValue(object value, Type targetType)
    {
        // A value that is already of the target type is returned as it is.
        if (value.GetType() == targetType)
            return value;

        // Everything else goes through its text form, parsed with the invariant culture where the
        // type takes one. For example, "2.5" converts to a decimal but throws for int, and the
        // caller reports that as Failed.
        string stringValue = Convert.ToString(value, CultureInfo.InvariantCulture);

        if (targetType == typeof(int))
            return int.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(long))
            return long.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(short))
            return short.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(byte))
            return byte.Parse(stringValue, CultureInfo.InvariantCulture);
        // bool.Parse accepts "True" or "false" in any case, but not "1" or "0".
        if (targetType == typeof(bool))
            return bool.Parse(stringValue);
        if (targetType == typeof(decimal))
            return decimal.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(double))
            return double.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(float))
            return float.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(DateTime))
            return DateTime.Parse(stringValue, CultureInfo.InvariantCulture);
        if (targetType == typeof(Guid))
            return Guid.Parse(stringValue);
        if (targetType == typeof(string))
            return stringValue;

        // Types not listed, such as unsigned integers or char, fall through to Convert.ChangeType.
        return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Converts a CMS property value into a representation suitable for inclusion in the
    /// <see cref="Dictionary{String, Object}"/> returned by <see cref="GetContentDetails"/>. Blocks and
    /// collections are descended into, a block only down to <see cref="MaxPropertyDepth"/>, which keeps
    /// a cross-reference between blocks from recursing without bound.
    /// </summary>
    private static object ConvertPropertyValue(object value, int depth = 0)
        => value switch
        {
            XhtmlString xhtml => xhtml.ToHtmlString(),
            ContentReference contentRef => contentRef.ToString(),
            string s => s,
            CultureInfo culture => culture.Name,
            Uri uri => uri.ToString(),
            CommerceMedia media => ConvertMedia(media),
            BlockData block => ConvertBlock(block, depth),
            IEnumerable enumerable => ConvertEnumerable(enumerable, depth),
            _ when value.GetType().IsPrimitive => value,
            _ when value.GetType() == typeof(decimal) => value,
            _ when value.GetType() == typeof(DateTime) => value,
            _ when value.GetType() == typeof(DateTimeOffset) => value,
            _ when value.GetType() == typeof(Guid) => value,
            _ when value.GetType().IsEnum => value.ToString(),
            _ => value.ToString()
        };

    /// <summary>
    /// The value of an inline block's own properties. Below <see cref="MaxPropertyDepth"/> that is each
    /// property, recursed through <see cref="ConvertPropertyValue"/>; at the limit, the block's type name.
    /// </summary>
    private static object ConvertBlock(BlockData block, int depth)
    {
        // Depth counts levels of nesting. A block on the content is expanded at depth 0 and a
        // block inside it at depth 1. A block inside that one, at depth 2, is reduced to its type
        // name.
        if (depth >= MaxPropertyDepth)
            return block.GetOriginalType().Name;

        var result = new Dictionary<string, object>();

        // Block properties share the cache and the exclusion list used for content.
        foreach (PropertyInfo property in PropertyCache.GetOrAdd(block.GetType(), ReportablePropertiesOf))
        {
            try
            {
                object propertyValue = property.GetValue(block);

                if (propertyValue is not null)
                {
                    result[property.Name] = ConvertPropertyValue(propertyValue, depth + 1);
                }
            }
            catch
            {
                // A property that cannot be converted is simply left out, as everywhere else.
            }
        }

        // A block with nothing to report becomes null, and ConvertEnumerable drops nulls from
        // lists.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Media is reported through these four fields rather than through reflection.
    /// </summary>
    private static Dictionary<string, object> ConvertMedia(CommerceMedia media) => new()
    {
        ["AssetLink"] = media.AssetLink?.ToString(),
        ["AssetType"] = media.AssetType,
        ["GroupName"] = media.GroupName,
        ["SortOrder"] = media.SortOrder
    };

    /// <summary>
    /// Strings never arrive here, because ConvertPropertyValue tests for string before IEnumerable.
    /// Each item is converted one level deeper, so a block inside a list on the content is
    /// converted at depth 1.
    /// </summary>
    private static object ConvertEnumerable(IEnumerable enumerable, int depth)
    {
        var arrayItems = enumerable.Cast<object>()
            .Where(item => item is not null)
            .Select(item => ConvertPropertyValue(item, depth + 1))
            .Where(item => item is not null)
            .ToList();

        // An empty list, or one whose items all converted to null, is reported as null.
        return arrayItems.Count > 0 ? arrayItems : null;
    }

    /// <summary>
    /// Loads children of a given parent content reference, regardless of whether parent is a catalog or node.
    /// </summary>
    private IEnumerable<T> LoadChildren<T>(ContentReference parentLink, CultureInfo language = null) where T : IContentData
    {
        return contentLoader.GetChildren<T>(parentLink, CatalogLoaderOptions.For(language));
    }

    /// <summary>
    /// Attempts to load a content item by content reference, using the options from
    /// <see cref="CatalogLoaderOptions.For"/> and falling back to its latest version.
    /// </summary>
    private bool TryLoadContent<T>(ContentReference contentLink, CultureInfo language, out T content)
        where T : class, IContentData
        => TryLoadContentThrough(contentLoader, contentLink, language, out content);

    /// <summary>
    /// Loads content regardless of its version status, falling back to the latest version.
    /// </summary>
    private T LoadContent<T>(ContentReference contentLink, CultureInfo language = null) where T : class, IContentData
    {
        // Content that fails to load throws ContentNotFoundException; the Try variant returns
        // false instead.
        if (!TryLoadContent(contentLink, language, out T content))
        {
            throw new ContentNotFoundException(contentLink);
        }
        return content;
    }

    /// <summary>
    /// Loads content destined for a save through the content repository.
    /// </summary>
    private CatalogContentBase LoadContentForWriting(ContentReference contentLink)
    {
        // Loads through the repository rather than the read loader, with no language, so the item
        // that is checked and then saved comes from the same source as the save.
        if (!TryLoadContentThrough(contentRepository, contentLink, null, out CatalogContentBase content))
        {
            throw new ContentNotFoundException(contentLink);
        }
        return content;
    }

    /// <summary>
    /// Loads content through the supplied loader, falling back to the latest version.
    /// </summary>
    private bool TryLoadContentThrough<T>(IContentLoader loader, ContentReference contentLink, CultureInfo language, out T content)
        where T : class, IContentData
    {
        // The out value is cleared first, so every false return leaves it null.
        content = null;

        if (ContentReference.IsNullOrEmpty(contentLink))
            return false;

        // A load that succeeds but returns null is treated as a miss and falls through to the
        // version list.
        if (loader.TryGet(contentLink, CatalogLoaderOptions.For(language), out content) && content is not null)
            return true;

        // The fallback ignores the language and takes the newest version, whatever its status.
        return TryLoadLatestVersion(loader, contentLink, out content);
    }

    /// <summary>
    /// Loads the most recently saved version of a content item.
    /// </summary>
    private bool TryLoadLatestVersion<T>(IContentLoader loader, ContentReference contentLink, out T content)
        where T : class, IContentData
    {
        content = null;

        const int MaxVersionsScanned = 100;

        VersionFilter filter = new()
        {
            ContentLink = contentLink,
            ExcludeDeleted = true,
            SortColumn = VersionSortColumn.Saved,
            SortDirection = VersionSortDirection.Descending
        };

        // Lists up to 100 versions, excluding deleted ones, newest saved first, with ties broken
        // by the higher work ID. That version's link is then loaded without loader options.
        ContentVersion newestVersion = contentVersionRepository.List(filter, 0, MaxVersionsScanned, out _)
            ?.OrderByDescending(version => version.Saved)
            .ThenByDescending(version => version.ContentLink.WorkID)
            .FirstOrDefault();

        return newestVersion is not null
            && loader.TryGet(newestVersion.ContentLink, out content)
            && content is not null;
    }

    /// <summary>
    /// Performs appropriate removal strategy depending on content type and returns details.
    /// </summary>
    private (string code, bool isPermanentDelete, string message) PerformRemoval(CatalogContentBase content, ContentReference contentReference)
    {
        // The code is read before the removal, while the content is still in place.
        string code = CodeOf(content);

        // If it's a catalog, permanently delete
        if (content is CatalogContent)
        {
            // A catalog is deleted with force set and the delete right required. Every other item
            // goes to the catalog archive, and the message says it can be restored.
            contentRepository.Delete(contentReference, true, EPiServer.Security.AccessLevel.Delete);

            return (code, true, $"Catalog '{content.Name}' has been permanently deleted.");
        }

        // Otherwise, archive
        catalogArchive.ArchiveContent(contentReference);

        return (code, false, $"Content '{content.Name}' (Code: {code}) has been archived and can be restored from the catalog archive.");
    }

    /// <summary>
    /// Matches by substring on the lower-cased text, so "Products and Variations" includes products
    /// and variants only. A filter that names none of the four words includes nothing, so every
    /// entry fails the type check.
    /// </summary>
    private static (bool Product, bool Variant, bool Bundle, bool Package) ParseItemTypeFilter(string itemTypeFilter)
    {
        // With no filter every item type is included.
        if (string.IsNullOrWhiteSpace(itemTypeFilter))
            return (true, true, true, true);

        string normalised = itemTypeFilter.ToLowerInvariant();

        // "Variation" is honoured as well as the canonical "Variant".
        return (normalised.Contains("product"),
                normalised.Contains("variant") || normalised.Contains("variation"),
                normalised.Contains("bundle"),
                normalised.Contains("package"));
    }

    /// <summary>
    /// Canonicalises a status filter down to the single spelling the scan compares against. Null is
    /// returned both for no filter and for an unrecognised value.
    /// </summary>
    private static string NormalizeStatusFilter(string statusFilter)
    {
        // " Active " becomes "active". "live" becomes null, which ValidateSearchCriteria turns
        // into an error.
        if (string.IsNullOrWhiteSpace(statusFilter))
            return null;

        string normalized = statusFilter.Trim().ToLowerInvariant();

        return normalized is "active" or "inactive" or "published" or "unpublished"
            ? normalized
            : null;
    }

    /// <summary>
    /// Applies every content-level filter this service can decide in memory: item type, status, query
    /// text and attributes.
    /// </summary>
    private static bool MatchesInMemoryFilters(CatalogContentBase content, CatalogSearchScanContext context)
    {
        // The type check applies only to entries and only when a filter was given; nodes always
        // pass it.
        if (context.HasItemTypeFilter && content is EntryContentBase entry && !MatchesTypeFilter(entry, context))
            return false;

        // Type and status run before text and attributes, so the reflective reads happen only for
        // items that passed the earlier checks. Attribute names are therefore recognised only on
        // such items.
        if (!MatchesStatusFilter(content, context.StatusFilter, context.Now))
            return false;

        if (!MatchesQueryFilter(content, context))
            return false;

        return MatchesAttributeFilters(content, context);
    }

    /// <summary>
    /// Products exclude any VariationContent type. Bundles and packages are recognised by CLR type
    /// name, so any type whose name contains "Bundle" or "Package" counts as one. An item can
    /// satisfy more than one flag, and any satisfied flag keeps it.
    /// </summary>
    private static bool MatchesTypeFilter(EntryContentBase entry, CatalogSearchScanContext context)
    {
        Type modelType = entry.GetType();
        bool isProduct = typeof(ProductContent).IsAssignableFrom(modelType) && !typeof(VariationContent).IsAssignableFrom(modelType);
        bool isVariant = typeof(VariationContent).IsAssignableFrom(modelType);
        bool isBundle = modelType.Name.Contains("Bundle", StringComparison.OrdinalIgnoreCase);
        bool isPackage = modelType.Name.Contains("Package", StringComparison.OrdinalIgnoreCase);

        return (isProduct && context.IncludeProducts)
               || (isVariant && context.IncludeVariants)
               || (isBundle && context.IncludeBundles)
               || (isPackage && context.IncludePackages);
    }

    /// <summary>
    /// Applies every status spelling the caller can request. "published"/"unpublished" compare
    /// publication state on its own, distinct from "active"/"inactive", which also require the content
    /// to be within its publish window.
    /// </summary>
    private static bool MatchesStatusFilter(IContent content, string statusFilter, DateTime now)
    {
        if (statusFilter is null)
            return true; // No filter requested, treated as no-op filtering.

        (bool isPublished, bool isActive) = ResolvePublicationState(content, now);

        return statusFilter switch
        {
            "active" => isActive,
            "inactive" => !isActive,
            "published" => isPublished,
            "unpublished" => !isPublished,
            _ => true // Unrecognised value treated as no-op filtering.
        };
    }

    /// <summary>
    /// Reads publication state only off content that actually exposes it (<see cref="IVersionable"/>); any
    /// content that does not is treated as published and active.
    /// </summary>
    private static (bool IsPublished, bool IsActive) ResolvePublicationState(IContent content, DateTime now)
    {
        // Content that is not IVersionable has no status to read, so it always passes the active
        // and published filters.
        if (content is not IVersionable versionable)
            return (true, true);

        bool isPublished = versionable.Status == VersionStatus.Published;
        // Active requires both published status and the publish window. A published item whose
        // window ends later is active; one scheduled to start later is published but inactive.
        bool isActive = isPublished && IsWithinPublishDateRange(versionable.StartPublish, versionable.StopPublish, now);

        return (isPublished, isActive);
    }

    /// <summary>
    /// Keeps a found item when its code, name, display name or a description property contains the
    /// query text, or when there is no query text at all.
    ///
    /// Every field consulted here comes off the content already loaded for the scan, so no further
    /// round trip is needed - unlike the stock and price gates, which exist precisely because
    /// those figures are not on the item.
    /// </summary>
    private static bool MatchesQueryFilter(CatalogContentBase content, CatalogSearchScanContext context)
    {
        if (!context.HasTextPredicate)
            return true;

        string term = context.NormalizedQuery;

        // Checks code, then name, then display name, then each description property; the first
        // value containing the term, ignoring case, ends the check.
        if (ContainsText(GetCatalogCode(content), term) || ContainsText(content.Name, term))
            return true;

        if (ContainsText(GetCatalogDisplayName(content), term))
            return true;

        // Description properties are those whose name contains "Description" and whose type is
        // string or XhtmlString; they are found once per type and cached.
        return ResolveDescriptionProperties(content.GetType())
            .Any(property => ContainsText(ReadPropertyAsText(property, content), term));
    }

    /// <summary>
    /// Keeps a found item only where every requested name resolves to a property it carries and that
    /// property's value matches.
    ///
    /// A name that resolves to no property fails the item rather than being ignored; a name no item
    /// carried is later reported as unrecognised.
    /// </summary>
    private static bool MatchesAttributeFilters(CatalogContentBase content, CatalogSearchScanContext context)
    {
        if (context.Attributes.Count == 0)
            return true;

        // Property names are resolved ignoring case, from the per-type cache.
        Dictionary<string, PropertyInfo> properties = ResolveFilterableProperties(content.GetType());

        foreach (AttributeFilter attribute in context.Attributes)
        {
            // The first filter naming a property the item lacks ends the check, so names after it
            // are not examined for this item.
            if (!properties.TryGetValue(attribute.NormalizedKey, out PropertyInfo property))
                return false;

            // Recorded before the value check, so a name counts as recognised even when no item's
            // value matched it.
            context.RecognisedAttributes.Add(attribute.NormalizedKey);

            if (!AttributeValueMatches(property, content, attribute.Value))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Matches the sought text against a property's value off whichever shape it arrived in.
    ///
    /// Text and rich text match on containment rather than equality. Booleans, dates and numbers by
    /// contrast match exactly, because "contains false" could only ever return the wrong answer.
    /// </summary>
    private static bool AttributeValueMatches(PropertyInfo property, object content, string sought)
    {
        object actual;

        try
        {
            actual = property.GetValue(content);
        }
        catch (Exception)
        {
            return false;
        }

        // A null value matches only an empty sought value.
        if (actual is null)
            return string.IsNullOrEmpty(sought);

        // string must come before IEnumerable, because otherwise a string would be compared one
        // character at a time.
        switch (actual)
        {
            case string text:
                return ContainsText(text, sought);
            case bool bit:
                // bool.TryParse accepts "True" or "false" in any case; "1" matches nothing.
                return bool.TryParse(sought, out bool wantedBit) && bit == wantedBit;
            case DateTime date:
                // Dates are compared by calendar day only; the time of day is ignored on both
                // sides.
                return DateTime.TryParse(sought, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime wanted)
                       && date.Date == wanted.Date;
            case XhtmlString xhtml:
                return ContainsText(xhtml.ToHtmlString(), sought);
            case ContentReference link:
                return ContainsText(link.ToString(), sought);
            case IEnumerable collection:
                // A collection matches when the text of any item contains the sought value.
                return collection.Cast<object>().Any(item => ContainsText(item?.ToString(), sought));
        }

        // A number: equal once both sides are read as the same kind of value; anything else is
        // compared as text.
        return IsNumeric(actual)
            ? NumbersMatch(actual, sought)
            : ContainsText(actual.ToString(), sought);
    }

    /// <summary>
    /// Both sides are parsed as decimals with the invariant culture, so "10.50" matches a stored
    /// 10.5, and a sought value that is not a number matches nothing.
    /// </summary>
    private static bool NumbersMatch(object actual, string sought)
    {
        if (!decimal.TryParse(sought, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal wanted))
            return false;

        return decimal.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal value)
               && value == wanted;
    }

    private static bool IsNumeric(object value)
        => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>
    /// A null or empty value never matches, whatever is sought; containment ignores case.
    /// </summary>
    private static bool ContainsText(string value, string sought)
        => !string.IsNullOrEmpty(value) && value.Contains(sought, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A getter that throws gives null, so that property is skipped rather than failing the search.
    /// </summary>
    private static string ReadPropertyAsText(PropertyInfo property, object content)
    {
        try
        {
            if (property.GetValue(content) is not { } value)
                return null;

            return value is XhtmlString xhtml ? xhtml.ToHtmlString() : value.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// For search, a catalog's name stands in for its code; a null code becomes empty text.
    /// </summary>
    private static string GetCatalogCode(CatalogContentBase content) => content switch
    {
        EntryContentBase entry => entry.Code ?? string.Empty,
        NodeContent node => node.Code ?? string.Empty,
        CatalogContent catalog => catalog.Name ?? string.Empty,
        _ => string.Empty
    };

    /// <summary>
    /// The display name falls back to Name, then to empty text.
    /// </summary>
    private static string GetCatalogDisplayName(CatalogContentBase content) => content switch
    {
        EntryContentBase entry => entry.DisplayName ?? content.Name ?? string.Empty,
        NodeContent node => node.DisplayName ?? content.Name ?? string.Empty,
        _ => content.Name ?? string.Empty
    };

    private static PropertyInfo[] ResolveDescriptionProperties(Type contentType)
        => DescriptionPropertyCache.GetOrAdd(contentType, type => type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead
                               && property.GetIndexParameters().Length == 0
                               && property.Name.Contains("Description", StringComparison.OrdinalIgnoreCase)
                               && (property.PropertyType == typeof(string) || property.PropertyType == typeof(XhtmlString)))
            .ToArray());

    /// <summary>
    /// Every readable public property without index parameters is filterable. TryAdd keeps the
    /// first of any names that differ only in case, rather than throwing.
    /// </summary>
    private static Dictionary<string, PropertyInfo> ResolveFilterableProperties(Type contentType)
        => FilterablePropertyCache.GetOrAdd(contentType, type =>
        {
            var properties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.GetIndexParameters().Length == 0)
                    properties.TryAdd(property.Name, property);
            }

            return properties;
        });

    /// <summary>
    /// One caller-supplied attribute name and value. <see cref="NormalizedKey"/> is the trimmed name
    /// matched case-insensitively against a content type's own property, so a caller need not know
    /// whether the property is spelled <c>DefaultImageUrl</c> or <c>defaultImageUrl</c>.
    /// </summary>
    private sealed record AttributeFilter(string Key, string Value)
    {
        /// <summary>
        /// Trimmed once, so " Brand " finds the Brand property.
        /// </summary>
        public string NormalizedKey { get; } = Key.Trim();
        /// <summary>
        /// Redeclares the positional Value so that null is sought as empty text. Empty text matches
        /// a null property or any non-empty text, but no number, flag or date.
        /// </summary>
        public string Value { get; } = Value ?? string.Empty;
    }

    /// <summary>
    /// Working state for one catalog scan: the caller's criteria with each gate already normalised (paging
    /// clamped, text lower-cased) so the per-item checks below cost nothing beyond the comparison.
    /// </summary>
    private sealed class CatalogSearchScanContext
    {
        public CatalogContentKind Kind { get; init; }
        public CultureInfo Language { get; init; }
        public MarketId MarketId { get; init; }
        public Currency Currency { get; init; }
        public DateTime Now { get; init; }
        public int PageSize { get; init; }

        public string NormalizedQuery { get; init; } = string.Empty;
        public bool HasTextPredicate { get; init; }
        public string StatusFilter { get; init; }

        public bool IncludeProducts { get; init; }
        public bool IncludeVariants { get; init; }
        public bool IncludeBundles { get; init; }
        public bool IncludePackages { get; init; }
        public bool HasItemTypeFilter { get; init; }

        public decimal? MinPrice { get; init; }
        public decimal? MaxPrice { get; init; }
        public InventoryStatusFilter? InventoryStatus { get; init; }

        /// <summary>
        /// Attribute filters in the caller's order, each with its name already trimmed.
        /// </summary>
        public IReadOnlyList<AttributeFilter> Attributes { get; init; } = [];
        /// <summary>
        /// Besides Filters, this is the only state the scan changes: the attribute names some item
        /// actually carried, compared ignoring case.
        /// </summary>
        public HashSet<string> RecognisedAttributes { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Filled in as the scan runs: each gate records what it did here, so the caller is told what its
        /// request actually amounted to rather than being left to assume every field it supplied was applied.
        /// </summary>
        public FilterReport Filters { get; init; } = new();
    }

    /// <summary>
    /// Mutable state carried across the walk in <see cref="GetFirstContentByName"/>: the total count and
    /// the first matching instance - which is built into full details only after the walk, so the entire
    /// body is loaded for one match rather than for every one of them.
    /// </summary>
    private sealed class NameScanState
    {
        /// <summary>
        /// Set by the first Record call and never replaced, so it holds the first match in walk
        /// order.
        /// </summary>
        public ContentReference FirstMatch { get; set; }
        public int MatchCount { get; set; }
        /// <summary>
        /// Counts the catalogs and descendants examined; CountMatchingContent stops once this
        /// exceeds the cap.
        /// </summary>
        public int InspectedItems { get; set; }

        /// <summary>
        /// Every call counts, the first included, so MatchCount is the total number of matches seen
        /// before the scan stopped.
        /// </summary>
        public void Record(ContentReference contentLink)
        {
            FirstMatch ??= contentLink;
            MatchCount++;
        }
    }
    #endregion
}
