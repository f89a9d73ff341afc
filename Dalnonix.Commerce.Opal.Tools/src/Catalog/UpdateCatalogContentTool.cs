/*
 * Defines the data exchanged by the catalog update tool: the parameters an assistant sends, a
 * callback request that carries the same fields as plain strings, and the responses that report
 * the outcome per property and per item. A call names its target by Code or ContentLink, or by
 * Items when ApplyTo is 'List'. ModeFor then decides, one property at a time, whether a value
 * replaces or appends. Single-item calls fill PropertyResults on the response. Bulk calls fill
 * ItemResults with one ItemUpdateResult per item, and items skipped before any write are built
 * through ItemUpdateResult.Failed.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using EPiServer;
using EPiServer.Core;
using Mediachase.Commerce.Catalog;
using Microsoft.AspNetCore.Http;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Opal.Tools;
using EPiServer.Logging;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Parameters for updating catalog content.
/// WORKFLOW: If user provides content name, first call 'catalog_content_detail' with Name parameter to get ContentLink, then use that ContentLink here.
/// </summary>
[Description("Parameters for updating catalog content. " +
             "WORKFLOW: If user provides content name, first call 'catalog_content_detail' with Name parameter to get ContentLink, then use that ContentLink here.")]
internal class UpdateCatalogContentParameters
{
    /// <summary>
    /// Mode is a free string with no default, so an omitted Mode stays null. Nothing in this class
    /// limits it to 'Replace' or 'Append': ModeFor hands it back unchanged for every property that
    /// has no override.
    /// </summary>
    [Required]
    [Description(
        "REQUIRED whenever this call names any property to change: 'Replace' or 'Append'. " +
        "'Replace' puts the new value in place of the existing one and the OLD VALUE IS LOST. " +
        "'Append' adds the new value to the existing one (existing + new) and keeps what was there. " +
        "\nIF THE USER DID NOT SAY WHICH ONE, ASK THEM TO PICK BEFORE CALLING THIS TOOL. There is NO default and " +
        "you must NOT guess: a wrong guess destroys text the user still had. Do not call the tool and then ask; " +
        "ask first, wait for the answer, then call once. Put the choice to them as two options, in words like: " +
        "'Do you want me to REPLACE the current value with \"<new value>\", or APPEND it to what is already there? " +
        "1) Replace - the current value is lost. 2) Append - the current value is kept and the new text is added to the end.' " +
        "Only skip the question when the user's own wording already decides it: 'change X to ...', 'set X to ...', " +
        "'rename to ...', 'replace X with ...' are Replace; 'add ... to X', 'append ... to X', " +
        "'also mention ...' are Append. Wordings like 'update the description to X' or 'the keywords should be X' " +
        "do NOT decide it - ask. " +
        "\nAppend works on text and list properties only; on a date, flag, reference, number or unit code it is " +
        "reported as Failed and nothing is written for that property.")]
    public string? Mode { get; set; }

    /// <summary>
    /// Read only through ModeFor, which compares keys without regard to case. The dictionary itself
    /// keeps keys exactly as they arrive, so 'description' and 'Description' can both be present,
    /// and then whichever ModeFor meets first while enumerating decides.
    /// </summary>
    [Description(
        "OPTIONAL: overrides Mode for individual properties, so one call can replace one property and append to " +
        "another. Keys are property names (including AdditionalProperties keys), values are 'Replace' or 'Append'. " +
        "Example: {'Description': 'Append'} alongside Mode = 'Replace' renames the item but adds to its description.")]
    public Dictionary<string, string>? PropertyModes { get; set; }

    /// <summary>
    /// Carried as a raw string with no default; this class does not check the value or the rules it
    /// describes against Items, Code or ContentLink, it only holds what the caller sent.
    /// </summary>
    [Description(
        "OPTIONAL: what the change is written to. 'Self' (the DEFAULT — omit it) updates the item named by Code/ContentLink. " +
        "'Children' leaves that item untouched and writes the SAME change to every one of its DIRECT children instead, so " +
        "Code/ContentLink then names the parent. 'List' writes the SAME change to every item in the Items list, and " +
        "Code/ContentLink are then not used at all. " +
        "Children of a CATALOG or a NODE/CATEGORY are the items directly under it; children of a PRODUCT are the VARIANTS/SKUs " +
        "related to it (a variant is tied to its product by a relation, not by sitting under it); a VARIANT has no children and " +
        "the call is rejected. Never recursive: 'Children' of a catalog does NOT reach the entries inside its categories. " +
        "Use 'Children' when the user says 'all', 'every' or 'each' about the things UNDER an item, e.g. 'set the brand on all " +
        "variants of P-1' or 'add \", sale\" to every product in CAT-5'. " +
        "Use 'List' when you ALREADY have the items - they came back from an earlier search or detail call, or the user listed " +
        "them - e.g. 'update all the content in that list'. " +
        "At most 200 items per call either way; more is rejected and nothing is written. Omit LangCode with both so each item is " +
        "updated in ITS OWN master language.")]
    public string? ApplyTo { get; set; }

    /// <summary>
    /// Codes and ContentLink texts share one list of strings, so the two kinds of identifier can
    /// only be told apart by the text itself; a null list is distinct from an empty one.
    /// </summary>
    [Description(
        "REQUIRED with ApplyTo = 'List', and used ONLY then: the items to update, each named by its catalog CODE or its " +
        "ContentLink ('123__CatalogContent'). The two may be mixed in one list; codes are tried first. A NAME is not accepted - " +
        "look it up with 'catalog_content_detail' first. Send the identifiers straight from the result you are working from rather " +
        "than searching again. Duplicates are collapsed. " +
        "If ANY entry cannot be found the whole call is rejected and NOTHING is written, so entries are never skipped " +
        "silently. Leave unset for any other ApplyTo: sending it alongside 'Self' or 'Children' is rejected rather than ignored.")]
    public List<string>? Items { get; set; }

    /// <summary>
    /// One of the two ways to name a single target; since ContentLink defaults to an empty
    /// reference, a call that sets neither names nothing.
    /// </summary>
    [Description(
        "OPTIONAL: The unique catalog code (alternative to ContentLink). Use this if content has a code and user provided it. Not used with ApplyTo = 'List'.")]
    public string? Code { get; set; }

    /// <summary>
    /// Kept as the raw text the caller sent; no culture parsing or lookup happens in this class.
    /// </summary>
    [Description(
        "OPTIONAL: Which language version to update, as an ISO culture CODE. " +
        "OMIT IT unless the user names a language — the content's own master language is then used, which is the right answer whenever " +
        "the user did not ask for a particular language. " +
        "Do NOT guess a code, and do NOT send the site's language or your own: an omitted LangCode is always safe, a guessed one " +
        "updates the wrong translation or is rejected outright. " +
        "When the user DOES name a language, send its code ('vi', 'en', 'sv', 'de-DE'), NEVER the name: " +
        "'Vietnamese' → LangCode = 'vi', 'English' → 'en', 'Swedish' → 'sv', 'German' → 'de', 'Japanese' → 'ja'. " +
        "Add a region only when the user names one: 'US English' → 'en-US'. Sending a name such as LangCode = 'Vietnamese' is " +
        "rejected with a 400 error. The content must already have a version in this language — call 'catalog_content_detail' to " +
        "see which languages exist (ExistingLanguages).")]
    public string? LangCode { get; set; }

    /// <summary>
    /// Name through RouteSegment are plain nullable strings that stay null unless the caller sends
    /// them, which lets one call touch some properties and leave the rest out.
    /// </summary>
    [Description(
        "OPTIONAL: New name for the content (standard EPiServer Name property). " +
        "Use when user says 'Change name to...' or 'Rename to...'")]
    public string? Name { get; set; }

    [Description(
        "OPTIONAL: New display name (standard DisplayName property shown in UI). " +
        "Use when user says 'Change display name to...' Common for Products and Categories.")]
    public string? DisplayName { get; set; }

    /// <summary>
    /// Dates arrive as text, not DateTime, and are not parsed here, so a malformed value is still
    /// accepted by this class.
    /// </summary>
    [Description(
        "The start publish date in ISO 8601 format (e.g., '2024-01-15T10:30:00Z' or '2024-01-15'). Cannot be appended to.")]
    public string? StartPublish { get; set; }

    [Description(
        "The stop publish date in ISO 8601 format (e.g., '2024-12-31T23:59:59Z' or '2024-12-31'). Cannot be appended to.")]
    public string? StopPublish { get; set; }

    [Description("The SEO URI (for Categories, Products and Variants).")]
    public string? SeoUri { get; set; }

    /// <summary>
    /// The SEO values are three separate fields rather than one nested object, so each can be sent,
    /// and given its own mode through PropertyModes, on its own.
    /// </summary>
    [Description(
        "OPTIONAL: The SEO/meta title, written to the content's SeoInformation.Title. " +
        "Use when the user says 'SEO title' or 'meta title'. For Categories, Products and Variants only. " +
        "Do NOT put this in AdditionalProperties — SeoInformation is an object on the content, not a custom property.")]
    public string? SeoTitle { get; set; }

    [Description(
        "OPTIONAL: The SEO/meta description, written to the content's SeoInformation.Description. " +
        "Use when the user says 'SEO description' or 'meta description'. For Categories, Products and Variants only. " +
        "A plain 'description' with no mention of SEO means the content's own Description property instead — " +
        "put that one in AdditionalProperties.")]
    public string? SeoDescription { get; set; }

    /// <summary>
    /// Append joins text exactly as given, so the separator must come from the caller: existing
    /// 'shoes' plus ', rgb' gives 'shoes, rgb', while 'rgb' alone would give 'shoesrgb'.
    /// </summary>
    [Description(
        "OPTIONAL: The SEO/meta keywords, written to the content's SeoInformation.Keywords. " +
        "Use when the user says 'SEO keywords', 'meta keywords' or just 'keywords'. For Categories, Products and Variants only. " +
        "Send the keywords as one string, e.g. 'shoes, running, sport'. With Mode = 'Append', include the separator you want at the " +
        "start of the value, e.g. ', rgb'.")]
    public string? SeoKeywords { get; set; }

    [Description("The route segment.")]
    public string? RouteSegment { get; set; }

    /// <summary>
    /// A plain string; no currency format is checked here.
    /// </summary>
    [Description("The default currency (for Catalogs). Cannot be appended to.")]
    public string? DefaultCurrency { get; set; }

    /// <summary>
    /// Nullable so there are three states: null means the flag was not sent, while true and false
    /// are values to write.
    /// </summary>
    [Description("Whether this is the primary catalog (for Catalogs). Cannot be appended to.")]
    public bool? IsPrimary { get; set; }

    /// <summary>
    /// Held as the raw string; restricting it to 'kgs' or 'lbs' is not done in this class.
    /// </summary>
    [Description(
        "The base unit this CATALOG measures weights in. For Catalogs only — " +
        "asking for it on a category, product or variant is reported as NotApplicable. It's not a custom properties and should not be in AdditionalProperties. " +
        "Exactly one of 'kgs' or 'lbs'; send the code, not the word: 'kilograms'/'kilos' -> 'kgs', 'pounds' -> 'lbs'. Anything else " +
        "is reported as Failed and nothing is written. Cannot be appended to.")]
    public string? WeightBase { get; set; }

    /// <summary>
    /// Held as the raw string; restricting it to 'cm' or 'in' is not done in this class.
    /// </summary>
    [Description(
        "The base unit this CATALOG measures lengths in. For Catalogs only — " +
        "asking for it on a category, product or variant is reported as NotApplicable. It's not a custom properties and should not be in AdditionalProperties. " +
        "Exactly one of 'cm' or 'in'; send the code, not the word: 'centimetres'/'metric' -> 'cm', 'inches'/'imperial' -> 'in'. " +
        "Anything else is reported as Failed and nothing is written. Cannot be appended to.")]
    public string? LengthBase { get; set; }

    /// <summary>
    /// Values are typed object, so when System.Text.Json binds them they arrive as JsonElement;
    /// that is why CatalogToolLog renders JsonElement values on their own. The keys are also what
    /// ModeFor matches against PropertyModes.
    /// </summary>
    [Description(
        "OPTIONAL: Custom properties to update from custom types like FashionProduct. " +
        "Examples: - Brand (string): AdditionalProperties = {'Brand': 'Nike'} " +
        "- AvailableColors (array): AdditionalProperties = {'AvailableColors': ['Red', 'Blue']} " +
        "- Description (HTML/XhtmlString): AdditionalProperties = {'Description': '<p>New description</p>'} " +
        "- Multiple: AdditionalProperties = {'Brand': 'Nike', 'AvailableColors': ['Red', 'Blue']} " +
        "With Mode = 'Append', text properties are joined (include any separator at the start of your value) and list properties " +
        "gain the entries they do not already have. " +
        "IMPORTANT: Standard EPiServer properties (Name, DisplayName, StartPublish, etc.) and catalog's properties should use their dedicated parameters above, NOT AdditionalProperties.")]
    public Dictionary<string, object>? AdditionalProperties { get; set; }

    /// <summary>
    /// How a property named in this call is changed. Per-property overrides beat the call-wide <see cref="Mode"/>, compared without regard
    /// to case so the AdditionalProperties keys line up with the property names of the parameter. A name with no override falls back to Mode.
    /// </summary>
    public string? ModeFor(string propertyName)
    {
        // A null PropertyModes becomes an empty collection, so the loop ends at once and the
        // call-wide Mode is returned.
        foreach (var entry in PropertyModes ?? [])
        {
            // Ordinal, case-insensitive match: with PropertyModes {'description': 'Append'} and
            // Mode 'Replace', ModeFor('Description') returns 'Append', while ModeFor('Name') falls
            // through to 'Replace'.
            if (string.Equals(entry.Key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching key wins and its value is returned unchecked, so an override
                // such as 'Merge' is passed on as it stands.
                return entry.Value;
            }
        }

        // Can be null when neither Mode nor a matching override was sent; no default is supplied
        // here.
        return Mode;
    }

    /// <summary>
    /// Defaults to ContentReference.EmptyReference rather than null, so reading it needs no null
    /// check; an empty reference means no ContentLink was sent.
    /// </summary>
    [Description(
        "OPTIONAL: The content reference (e.g., '123__CatalogContent'). Get this from 'catalog_content_detail' tool if user only provides a name. " +
        "Either ContentLink or Code must be provided, EXCEPT with ApplyTo = 'List', which uses Items instead. With ApplyTo = 'Children' this names the PARENT, not the item to change.")]
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
}

/// <summary>
/// Callback request for catalog content update confirmation
/// </summary>
[Description("Callback request for catalog content update confirmation")]
internal class UpdateCatalogContentCallbackRequest
{
    /// <summary>The title.</summary>
    [Description("The title.")]
    public string? Key { get; set; }
    /// <summary>
    /// Code and the fields after it mirror UpdateCatalogContentParameters by name, but every value
    /// is stored as a string.
    /// </summary>
    public string? Code { get; set; }
    public string? LangCode { get; set; }
    public string? Mode { get; set; }
    /// <summary>
    /// PropertyModes is a single string here, where the parameter class holds a dictionary, so it
    /// is carried as one piece of text.
    /// </summary>
    public string? PropertyModes { get; set; }
    public string? ApplyTo { get; set; }

    /// <summary>
    /// TargetLinks has no counterpart in UpdateCatalogContentParameters; it holds the resolved
    /// targets as a single string.
    /// </summary>
    public string? TargetLinks { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? StartPublish { get; set; }
    public string? StopPublish { get; set; }
    public string? SeoUri { get; set; }
    public string? SeoTitle { get; set; }
    public string? SeoDescription { get; set; }
    public string? SeoKeywords { get; set; }
    public string? RouteSegment { get; set; }
    public string? DefaultCurrency { get; set; }
    /// <summary>
    /// Stored as text, unlike the bool? on the parameter class.
    /// </summary>
    public string? IsPrimary { get; set; }
    public string? WeightBase { get; set; }
    public string? LengthBase { get; set; }
    /// <summary>
    /// The whole AdditionalProperties dictionary is kept as one string.
    /// </summary>
    public string? AdditionalProperties { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, matching the empty reference default on the
    /// parameter class.
    /// </summary>
    public string ContentLink { get; set; } = string.Empty;
}

/// <summary>
/// Response model for catalog content update operations
/// </summary>
[Description("Response model for catalog content update operations")]
internal class CatalogContentResponseModel
{
    /// <summary>
    /// Has no initializer, so a response that never sets it carries 0.
    /// </summary>
    [Description("The HTTP status code (200 for success).")]
    public int StatusCode { get; set; }

    [Description("The result message.")]
    public string? Message { get; set; }

    [Description("The URL to edit the updated content.")]
    public string? LinkUrl { get; set; }

    /// <summary>
    /// A bool defaults to false, so this reads false even when it is never assigned.
    /// </summary>
    [Description(
        "Whether the change went live. Always false: this tool only ever writes a draft, so the live content is unchanged " +
        "until someone publishes that draft.")]
    public bool Published { get; set; }

    /// <summary>
    /// Starts as an empty collection, so readers get an empty list rather than null unless null is
    /// assigned.
    /// </summary>
    [Description(
        "One entry per property the request asked to change, each with Name, Outcome (Updated, NotApplicable, NotFound or Failed) and a " +
        "Message explaining anything that is not Updated. Properties are applied independently, so report this breakdown to the user " +
        "instead of assuming they all succeeded. " +
        "Empty for a bulk call (ApplyTo = 'Children' or 'List') — read ItemResults instead, which carries one of these lists per item.")]
    public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; set; } = [];

    /// <summary>
    /// Also starts empty; a single-item response leaves it that way and fills PropertyResults
    /// instead.
    /// </summary>
    [Description(
        "One entry per item, for a bulk call (ApplyTo = 'Children' or 'List'); empty otherwise. Items are written independently, so some can " +
        "succeed while others fail: each entry says whether that item was written (Succeeded), why not if it was not (Message), and what " +
        "became of each property on it (PropertyResults). REPORT THE BREAKDOWN to the user — never say 'all updated' when any entry has " +
        "Succeeded = false or a property Outcome other than Updated.")]
    public IReadOnlyList<ItemUpdateResult> ItemResults { get; set; } = [];
}

/// <summary>
/// What a bulk update (ApplyTo = 'Children' or 'List') did to one item.
/// </summary>
[Description("What a bulk update (ApplyTo = 'Children' or 'List') did to one item.")]
internal class ItemUpdateResult
{
    /// <summary>
    /// Code, Name and ContentLink default to empty strings; ItemUpdateResult.Failed overwrites them
    /// with whatever the caller passes, null included.
    /// </summary>
    [Description("The item's catalog code.")]
    public string Code { get; set; } = string.Empty;

    [Description("The item's name.")]
    public string Name { get; set; } = string.Empty;

    [Description("The item's content reference.")]
    public string ContentLink { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to false, so a result built without setting it reads as not written.
    /// </summary>
    [Description(
        "Whether a draft was written for this item. False means nothing was changed on it; the other items are unaffected either way.")]
    public bool Succeeded { get; set; }

    [Description(
        "What happened to this item: the per-property summary when it was written, or the reason it was not.")]
    public string? Message { get; set; }

    /// <summary>
    /// Failed never assigns this list, so skipped items keep the empty default.
    /// </summary>
    [Description(
        "One entry per property the request asked to change on this item, each with Name, Outcome (Updated, NotApplicable, NotFound or " +
        "Failed) and a Message. Empty for an item that was not written at all.")]
    public IReadOnlyList<PropertyUpdateResult> PropertyResults { get; set; } = [];

    /// <summary>
    /// Failed leaves this unset, so every skipped item reports a null LinkUrl.
    /// </summary>
    [Description("The URL to edit this item. Null when it was not written or no site URL is configured.")]
    public string? LinkUrl { get; set; }

    /// <summary>
    /// An item that was skipped without ever reaching the repository, e.g. because it cannot be found. The identifiers are whatever the
    /// caller supplied, since there is no content to read them from.
    /// </summary>
    internal static ItemUpdateResult Failed(string? code, string? name, string? contentLink, string reason) => new()
    {
        Code = code,
        Name = name,
        ContentLink = contentLink,
        Succeeded = false,
        Message = reason
    };
}
