/*
 * Offers an edit of existing catalog content and applies it only after the user agrees.
 * ExecuteAsync authorizes the caller, validates the parameters and works out the targets: the
 * named item in its requested or master language, that item's direct children, or the entries of
 * Items. It then returns a confirmation island instead of writing anything. The island echoes
 * every parameter, plus the serialized targets for a bulk update, as hidden fields.
 * ConfirmUpdateContent reads those fields back, rebuilds a payload with BuildPayload and writes it
 * through ICatalogContentService, either once or once per target. The two calls share no instance
 * state; they meet only through the island's fields, the static helpers and the logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Core;
using EPiServer.Logging;
using Dalnonix.Commerce.Opal.Core;
using Dalnonix.Commerce.Opal.Core.Model;
using Dalnonix.Commerce.Opal.Core.Security;
using Dalnonix.Opal.Tools;

namespace Dalnonix.Commerce.Opal.Tools.Catalog;

/// <summary>
/// Holds no per-request state beyond the two injected services. ExecuteAsync only ever offers a
/// change. ConfirmUpdateContent, reached through the island's confirm action, is the only path that
/// writes, so anything added to the offer must also be carried back through the island for the
/// write to see it.
/// </summary>
[CommerceToolPermission(CommerceToolScope.Catalog)]
internal class CatalogContentUpdateTool
{
    /// <summary>
    /// Used as the prefix of every dialog heading. For example, "Confirm Update P-1 (Replace)" for
    /// one item, or "Confirm Update 3 items" for a list.
    /// </summary>
    private const string ConfirmationTitle = "Confirm Update";
    private const string SuccessMessage = "Updated successfully";
    private const string EditContentLinkText = "Click here to edit content";
    /// <summary>
    /// Marks a value that will be emptied. DescribeValue returns it for null values, ChangeField
    /// prints it without quotes, and DescribeNamedParameter treats it as unset, so it never appears
    /// as a pending change for a named parameter.
    /// </summary>
    private const string ClearedValue = "(cleared)";
    /// <summary>
    /// Shown as the change summary when PendingChanges finds nothing. ValidateParameters lets such
    /// a call through without a Mode, so this text is what the user then confirms.
    /// </summary>
    private const string NoPendingChanges = "No properties were named, so nothing will be changed.";

    /// <summary>
    /// How many items one call may write to - every child of one item, or every entry of Items. Anything
    /// above it is refused outright rather than half-applied, so a misread request can never reach
    /// thousands of items.
    /// </summary>
    private const int MaxTargets = 200;

    /// <summary>
    /// How many of the items named in a rejected request are spelled out in its error message.
    /// </summary>
    private const int ListedMissing = 10;
    /// <summary>
    /// Every lookup, child listing, write and edit link goes through this service. The tool itself
    /// only shapes parameters, confirmations and answers.
    /// </summary>
    private readonly ICatalogContentService _catalogContentService;
    /// <summary>
    /// Checked at the very start of both entry points, before any parameters are logged or any
    /// content is read.
    /// </summary>
    private readonly CommerceToolGuard _guard;

    /// <summary>
    /// Returned by ValidateMode when a change is named but Mode is blank. BuildPayload also
    /// rethrows the same text as an ArgumentException, so the callback answers 400 with identical
    /// wording.
    /// </summary>
    private const string ModeRequiredMessage =
        "Mode is required and was not sent. Nothing was updated. Do not guess it: ask the user to " +
        "pick one, showing both options - 1) Replace - the existing value is lost and the new value " +
        "takes its place; 2) Append - the existing value is kept and the new value is added to it " +
        "(existing + new). Wait for their answer, then call again with Mode = 'Replace' or Mode = " +
        "'Append'. Use PropertyModes to give individual properties a different mode from the rest " +
        "of the call.";

    /// <summary>
    /// Stores the injected dependencies only. No lookups happen until a tool call arrives.
    /// </summary>
    public CatalogContentUpdateTool(ICatalogContentService catalogContentService, CommerceToolGuard guard)
    {
        _catalogContentService = catalogContentService;
        _guard = guard;
    }

    /// <summary>
    /// The offer step, which never writes. The order matters: authorize, log, validate, then branch
    /// on ApplyTo. List is handled before any content is resolved because it ignores Code and
    /// ContentLink, Children only after the parent has been found, and Self returns the single-item
    /// confirmation.
    /// </summary>
    [OpalTool(null, Name = "catalog_content_update")]
    [OpalAuthorization("OptiID", "default", true)]
    [Description(@"Updates one language version of existing catalog content (Catalog, Node/Category, Product or Variant).
The change is saved as a DRAFT and is never published.

USE WHEN the user wants to change, rename, or set any property on catalog content that already exists.
DO NOT USE to create content (use catalog_content_create), to delete it (use catalog_content_remove),
or to MOVE it to a different category or catalog (use catalog_content_move). This tool has no
ParentLink parameter: a move changes where the item lives, not what any version of it says, so it
is a separate operation with its own confirmation.

=== HOW TO BUILD THE CALL ===
Read the user's sentence and fill in five things. Leave every parameter the user did NOT mention unset;
unset means 'do not change this'.

--- 1. MODE IS REQUIRED. ASK THE USER IF YOU DO NOT KNOW IT AND SHOW OPTIONS FOR CHOOSING ---
Whenever the call names any property to change, Mode = 'Replace' or Mode = 'Append' is REQUIRED.
  Replace -> the new value takes the place of the existing one. The old value is GONE.
  Append  -> the new value is added to the existing one (existing + new). Nothing is lost.
There is NO default. Do NOT assume Replace. A wrong guess destroys text the user still had.

Set Mode = 'Replace' only when the user's words say the old value goes away:
  'change X to ...' | 'set X to ...' | 'rename to ...' | 'replace X with ...' | 'overwrite X'
Set Mode = 'Append' only when the user's words say the old value stays:
  'add ... to X' | 'append ... to X' | 'also mention ...' | 'put ... at the end of X'

IF THE USER DID NOT SAY WHICH ONE, DO NOT CALL THIS TOOL. Ask them to pick first, and show both
options so they can choose, in words like:
  'Do you want me to REPLACE the current description with ""<new value>"", or APPEND it to what is
   already there?
     1) Replace - the current value is lost.
     2) Append  - the current value is kept and the new text is added to the end.'
Wait for the answer, then call once with it. Do NOT call the tool and ask afterwards.
Sentences that do not decide the mode, and need the question asked, include:
  'update the description to X' | 'the keywords should be X' | 'make the name X and Y'
If you call without Mode you get a 400 telling you to go and ask - so ask first.

PropertyModes overrides Mode for individual properties, so ONE call can replace one property and
append to another (the user said both things in one sentence):
  'rename P-1 to ""Laptop"" and add "" - on sale"" to its description'
  -> {Code: 'P-1', Mode: 'Replace', Name: 'Laptop',
      AdditionalProperties: {'Description': ' - on sale'},
      PropertyModes: {'Description': 'Append'}}

WHAT CAN BE APPENDED TO: text properties (Name, DisplayName, RouteSegment, SeoUri, SeoTitle,
SeoDescription, SeoKeywords, and any text or HTML custom property) and list properties (entries
are added; ones already present are skipped). Append inserts NO separator - if the user wants a
space, a comma or a newline, include it at the START of the value you send.
WHAT CANNOT: StartPublish, StopPublish, IsPrimary, DefaultCurrency, WeightBase,
LengthBase, and custom properties holding a number, date, flag or reference. Each holds one
indivisible value, so Append is reported as Failed for it and NOTHING is written for it.

--- 1b. ONE ITEM, ITS CHILDREN, OR A LIST? -> ApplyTo (OPTIONAL, defaults to 'Self') ---
ApplyTo = 'Self'     -> change the item named by Code/ContentLink. THIS IS THE DEFAULT; omit it.
ApplyTo = 'Children' -> leave that item alone and write the SAME change to every one of its
                        direct children instead. Code/ContentLink then names the PARENT.
ApplyTo = 'List'     -> write the SAME change to every item in the Items list you send. Use this
                        when you ALREADY HAVE the items - they came back from a previous
                        catalog_product_search or catalog_content_detail call, or the user listed
                        them. Code/ContentLink are then NOT used; leave them unset.
What counts as a child depends on what you name:
  a CATALOG           -> the categories and entries directly under it
  a NODE / CATEGORY   -> the sub-categories and entries directly under it
  a PRODUCT           -> the VARIANTS/SKUs related to it (variants are tied to a product by a
                         relation, not by sitting under it, and this resolves that relation)
  a VARIANT           -> nothing; a variant is a leaf, so the call is rejected with 400
Only DIRECT children, never grandchildren: 'Children' of a catalog does NOT reach the entries
inside its categories. To change those, name each category.
Use it when the user says 'all', 'every', 'each' or 'the whole' about the things UNDER an item:
  'set the brand to Nike for all variants of P-1'   -> {Code: 'P-1', ApplyTo: 'Children', ...}
  'add "", sale"" to every product in category CAT-5' -> {Code: 'CAT-5', ApplyTo: 'Children', ...}
Do NOT use it when the user names one item - 'update P-1' means P-1 itself, not its variants.

Items (REQUIRED with ApplyTo = 'List', and ONLY then) is the list of items to change. Each entry
is a catalog CODE or a ContentLink, and you may mix the two; codes are tried first. Send the codes
from the earlier result you are working from - do NOT re-search, and do NOT send names:
  'search for laptops' then 'add "" - Sale"" to all of them'
  -> {ApplyTo: 'List', Items: ['P-1', 'P-2', 'P-3'], Mode: 'Append',
      AdditionalProperties: {'Description': ' - Sale'}}
  'update all the content in that list' / 'apply it to every item you just showed me'
  -> the same shape, with every code from that list in Items.
If any entry cannot be resolved the whole call is rejected with 400 naming them and NOTHING is
written - fix or drop those entries and call again, rather than letting them be skipped silently.
Duplicates are collapsed, so the same item named twice is written once.

Mode, LangCode and every property parameter mean exactly what they mean for a single item; the
same change is simply written to each item. At most 200 items per call, however they were named:
more than that is rejected rather than partly applied, so nothing is written behind the user's back.
OMIT LangCode for 'Children' and 'List' unless the user names a language - each item is then
updated in ITS OWN master language, which is what you want when the items differ.
The answer carries ItemResults, one entry per item, and items are written independently:
some can succeed while others fail. REPORT THAT BREAKDOWN, never just 'all updated'.

--- 2. WHICH ITEM? -> Code or ContentLink (one is REQUIRED, except with ApplyTo = 'List') ---
The user gives a CODE     -> Code = that code.        e.g. 'code = ""P-36127195""', 'SKU P-123'
The user gives a LINK     -> ContentLink = that link. e.g. '123__CatalogContent'
The user gives only a NAME-> STOP. First call catalog_content_detail with Name, read ContentLink from
                             its response, then call this tool with that ContentLink.
                             e.g. 'for product ""Blue T-Shirt""'

--- 3. WHICH LANGUAGE? -> LangCode (OPTIONAL; set it ONLY when the user names a language) ---
NO LANGUAGE MENTIONED -> OMIT LangCode. The tool then reads the content's OWN master language and
updates that version. Do NOT guess a code, do NOT send the site's language, do NOT send 'en' as a
default: omitting it is always correct, guessing edits the wrong translation or fails outright.
If the user mentions a language ANYWHERE, set LangCode. Phrasings to watch for:
  'and Language is Vietnamese' | 'in German' | 'the Swedish name' | 'for the en-US version'
LangCode MUST be the ISO culture CODE, never the language name. Translate it yourself:
  Vietnamese=vi  English=en  Swedish=sv  German=de  French=fr  Spanish=es  Italian=it
  Japanese=ja  Chinese=zh  Korean=ko  Dutch=nl  Danish=da  Norwegian=nb  Finnish=fi
Add a region ONLY if the user names one: 'US English'=en-US, 'Brazilian Portuguese'=pt-BR.
Sending a name (LangCode='Vietnamese') is REJECTED with 400. Send LangCode='vi'.
The content must ALREADY have that language; this tool does not create translations. If it is rejected,
the error lists the languages that exist - retry with one of them.

--- 4. WHAT TO CHANGE? -> a named parameter, or AdditionalProperties ---
STANDARD properties have their own parameter:
  'name' / 'rename'          -> Name
  'display name'             -> DisplayName
  'start/stop publish date'  -> StartPublish / StopPublish  (ISO 8601: '2024-01-15' or '2024-01-15T10:30:00Z')
  'move to <category>'       -> NOT THIS TOOL. Call catalog_content_move instead.
  'route segment'            -> RouteSegment
  'SEO URI'                  -> SeoUri
  catalogs only              -> DefaultCurrency, IsPrimary, WeightBase, LengthBase
  'weight unit' / 'weights in kilos'  -> WeightBase = 'kgs' or 'lbs'   (CATALOGS ONLY)
  'length unit' / 'measure in inches' -> LengthBase = 'cm'  or 'in'    (CATALOGS ONLY)
      Send the CODE, never the word: 'kilograms'->'kgs', 'pounds'->'lbs',
      'centimetres'->'cm', 'inches'->'in'. Any other value is reported as Failed.
  NOTE: a content item's language is NEVER changed by this tool - there is no parameter for it.
SEO INFORMATION is an object on the content, NOT a custom property. Its three fields have their own
parameters - use them, do NOT put them in AdditionalProperties:
  'SEO title' / 'meta title'             -> SeoTitle: A direct parameter within UpdateCatalogContentParameters        (content.SeoInformation.Title)
  'SEO description' / 'meta description' -> SeoDescription: A direct parameter within UpdateCatalogContentParameters  (content.SeoInformation.Description)
  'SEO keywords' / 'meta keywords'       -> SeoKeywords: A direct parameter within UpdateCatalogContentParameters     (content.SeoInformation.Keywords)
  Only Categories, Products and Variants have SEO information; Catalogs do not.
  A plain 'description' with no mention of SEO means the content's own Description property, which
  goes in AdditionalProperties - not SeoDescription.
EVERYTHING ELSE goes in the AdditionalProperties dictionary:
  'description'  -> AdditionalProperties = {'Description': 'New text'}   <- Description has NO named parameter
  'brand'        -> AdditionalProperties = {'Brand': 'Nike'}
  list values    -> AdditionalProperties = {'AvailableColors': ['Red', 'Blue']}
  several at once-> AdditionalProperties = {'Brand': 'Nike', 'Description': 'New text'}

=== WORKED EXAMPLES (user prompt -> call) ===
=== if user doesn't pass value of Mode then ask him, tell him use Mode = Append or Replace. 'change Description to ""Description AI 2"" for product has code = ""P-36127195"" and Language is Vietnamese'
  -> {Code: 'P-36127195', LangCode: 'vi', Mode: 'Replace',
      AdditionalProperties: {'Description': 'Description AI 2'}}
     ('change ... to' is unambiguous, so Replace; 'Vietnamese' becomes the code 'vi')
'Update Brand to ""Nike"" for ""Blue T-Shirt""'
  -> catalog_content_detail(Name: 'Blue T-Shirt') first, then
     {ContentLink: '<from detail>', Mode: '?', AdditionalProperties: {'Brand': 'Nike'}}
     (no language in the sentence, so NO LangCode - the content's master language is used)
'Change the Swedish display name of P-100 to ""Bla T-shirt""'
  -> {Code: 'P-100', LangCode: 'sv', Mode: 'Replace', DisplayName: 'Bla T-shirt'}
'Rename P-200 to ""Gaming Laptop"" and set its brand to Asus'
  -> {Code: 'P-200', Mode: 'Replace', Name: 'Gaming Laptop', AdditionalProperties: {'Brand': 'Asus'}}
'Add ""rgb"" to the SEO keywords of P-300'
  -> {Code: 'P-300', Mode: 'Append', SeoKeywords: ', rgb'}
     (the caller supplies the ', ' separator - Append joins the two exactly as given)
'Update the description of P-400 to ""A great laptop""'
  -> AMBIGUOUS. Ask the user whether to replace or append, THEN call.

=== WHAT HAPPENS, AND WHAT TO TELL THE USER ===
The user sees a confirmation dialog before anything is written, listing every property this call
would change, the mode governing it, and the value - AdditionalProperties one line per property -
so only what you actually sent is shown to the user before they confirm.
The change is written to that language's DRAFT and is NEVER published - whatever is live stays live.
If that language already has a checked-out draft, THAT draft is updated. If it has none - including
when the language is published, checked in, rejected, awaiting approval or scheduled - a new draft
is created from the live version and the existing one is left alone. Either way, never refused.
Returns StatusCode 200, Message, Published (always false), LinkUrl to edit the content, and
PropertyResults - ONE ENTRY PER PROPERTY you asked to change, with an Outcome of:
  Updated       - written to the draft
  NotApplicable - a real property, but not on this kind of content (e.g. DefaultCurrency on a product)
  NotFound      - this content type has no such property; call catalog_content_detail to see its
                  real property names, then retry with a correct one
  Failed        - the property exists but the value could not be set; Message says why. This is
                  what you get for asking to Append to a date, flag, reference or unit code.
Properties are applied independently, so some can succeed while others do not. REPORT THE BREAKDOWN
to the user - never say 'all updated' when PropertyResults contains anything other than Updated.
If no such content exists, returns 404 and the Message repeats the Code, ContentLink and LangCode
it looked up - read them back to the user rather than retrying with the same values.
ALWAYS tell the user the change is a draft and must be published in the CMS to go live.")]
    public async Task<object> ExecuteAsync(UpdateCatalogContentParameters parameters, OpalToolContext context)
    {
        // The identity returned by the guard is discarded. Only the refusal decides whether the
        // call goes on.
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentUpdateTool>(context);
        if (refusal != null)
            return CommerceAccessRefusal.ForCatalog(refusal);
        CatalogToolLog.Invoked(_logger, "catalog_content_update", parameters);

        // ValidateParameters is static and touches no service. It returns null when the call is
        // acceptable, so every refusal up to this point costs no content lookup.
        var validation = ValidateParameters(parameters);
        if (validation != null)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", validation.StatusCode, validation.Message);
            return validation;
        }

        // A list is already a set of items, so there is nothing to reach the items from: the
        // possibly named Code/ContentLink are deliberately NOT read, because the model saw which
        // items the user singled out and did not fold them into the list. Everything below applies
        // to one named item or the children of one.
        if (ParseApplyTo(parameters.ApplyTo) == UpdateTarget.List)
            return OfferListUpdate(parameters);

        // Typed as object because the service answers with CatalogDetails, NodeDetails or
        // EntryDetails. CodeOf, NameOf, LinkOf and MasterLanguageOf switch on the runtime type to
        // read them.
        object? contentDetails;
        CultureInfo? editingLanguage;
        // The catch order maps failures to answers: an access denial becomes the catalog refusal,
        // an unavailable language or an unreadable language code becomes 400, and anything else
        // becomes 500 with the full exception text in Error. ParseLanguage can throw
        // ArgumentException here even though ValidateParameters already checked the code.
        try
        {
            (contentDetails, editingLanguage) =
                ResolveContent(parameters.Code, parameters.ContentLink, ParseLanguage(parameters.LangCode));
        }
        catch (CommerceAccessDeniedException ex)
        {
            // An access denial raised by the lookup itself is refused the same way as one from the
            // guard.
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ContentLanguageNotAvailableException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, ex.Message);
            return UpdateErrorResponse(ex.Message, 400);
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, ex.Message);
            return UpdateErrorResponse(ex.Message, 400);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_update", ex);
            return UpdateErrorResponse($"Error retrieving catalog content: {ex.Message}", 500, ex.ToString());
        }

        // Null means nothing matched. When LangCode was omitted, ResolveContent returns a null
        // language with the null details, so the message reads "LangCode = (not set, so the master
        // language was used)".
        if (contentDetails == null)
        {
            var message = ContentNotFoundMessage(parameters.Code, parameters.ContentLink, editingLanguage);
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 404, message);
            return UpdateErrorResponse(message, 404);
        }

        // Children are resolved AFTER the parent, deliberately: the model addresses the parent by
        // code or by link, and only CatalogContentService knows how to turn that into a list of
        // children - for a catalog it is the items under it, for a product it is the variants tied
        // to it by a relation. The service does the resolving and the tool only shapes the answer.
        if (ParseApplyTo(parameters.ApplyTo) == UpdateTarget.Children)
            return OfferChildUpdate(parameters, contentDetails);

        // Offer the update to the user instead of writing it here. The actual write happens in
        // ConfirmUpdateContent once the user agrees to the dialog.
        //
        // The confirmation carries the language the content will be edited in: the one resolved
        // above, or the requested one when none was resolved.
        parameters.LangCode = editingLanguage?.Name ?? parameters.LangCode;

        // By this point LangCode has been overwritten with the resolved language. So when the
        // content's master language is 'sv', both this log line and the echoed langCode field say
        // 'sv' even though none was sent, and the callback then edits that exact version.
        CatalogToolLog.Succeeded(_logger, "catalog_content_update",
            $"offered an update to {contentDetails.GetType().Name} in '{parameters.LangCode}' for confirmation");
        CatalogToolLog.ContentProperties(_logger, "catalog_content_update", "read", contentDetails);
        // No targets are passed, so the island carries no targetLinks field. The callback
        // takes that as a single-item update and calls UpdateContent.
        return CreateConfirmationIsland(parameters, contentDetails);
    }

    /// <summary>
    /// Offers an update of every child of the named item instead of the item itself. The children
    /// are listed in the confirmation dialog and the answer says how many were written and which
    /// failed, because the tool writes them independently.
    /// </summary>
    private object OfferChildUpdate(UpdateCatalogContentParameters parameters, object parentDetails)
    {
        // Either value may come back empty for an unknown detail type: Subject and
        // BulkTargets.Children fall back to generic wording, and GetChildren then receives an
        // empty reference.
        var parentCode = CodeOf(parentDetails);
        var parentLink = LinkOf(parentDetails);

        IReadOnlyList<CatalogChild> children;
        try
        {
            // What counts as a child is decided entirely by the service: items under a catalog or
            // node, variants related to a product. The tool only counts and lists what it returns.
            children = _catalogContentService.GetChildren(parentLink);
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_update", ex);
            return UpdateErrorResponse($"Error reading the children: {ex.Message}", 500, ex.ToString());
        }

        // An empty child list is refused here rather than offered. The callback would otherwise
        // receive an empty targetLinks field with ApplyTo = 'Children' and refuse it only after
        // the user had confirmed.
        if (children.Count == 0)
        {
            var message = NoChildrenMessage(parentDetails, parentCode);
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, message);
            return UpdateErrorResponse(message, 400);
        }

        // Refused rather than trimmed: writing the first 200 children would leave the rest
        // unchanged while the answer still claimed the update was done, and there is no way to
        // make the user consent to a subset they did not ask for. Anything that large is more
        // likely a misread request than an intended bulk edit.
        if (children.Count > MaxTargets)
        {
            // For example, 250 children under CAT-5 give "'CAT-5' has 250 children, which is more
            // than the 200 one update may write to." A parent without a code is called "That
            // item".
            var message = $"{Subject(parentCode, "That item")} has {children.Count} children, which is more than the " +
                          $"{MaxTargets} one update may write to. Nothing was changed. Narrow the request — " +
                          "name a category further down, or update the items in smaller groups.";
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, message);
            return UpdateErrorResponse(message, 400);
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_update",
            $"offered an update to {children.Count} child(ren) of {Subject(parentCode, "the named content")} for confirmation");
        CatalogToolLog.ContentProperties(_logger, "catalog_content_update", "read", parentDetails);
        // The parent's details are passed so the dialog's hidden fields name the parent. The
        // targets, and therefore the writes, are the children only.
        return CreateConfirmationIsland(parameters, parentDetails, BulkTargets.Children(children, parentCode));
    }

    /// <summary>
    /// Offers an update of every item the user named in <see cref="UpdateCatalogContentParameters.Items"/>.
    /// Each entry is resolved to the content itself, so codes and content links can be mixed and a
    /// result set the model already holds is enough.
    ///
    /// Unresolvable entries are refused as a whole rather than skipped: an update that quietly wrote
    /// to three of six named items while reporting "done" is a worse failure than one that stops to
    /// say which ones it could not find.
    /// </summary>
    private object OfferListUpdate(UpdateCatalogContentParameters parameters)
    {
        // The cap counts entries as named, before duplicates collapse and before any lookup. So
        // 201 entries cost no service calls, and 150 codes each sent twice (300 entries) are
        // refused even though only 150 items would be written.
        var entries = NamedItems(parameters);
        if (entries.Count > MaxTargets)
        {
            var message = $"The request names {entries.Count} items, which is more than the {MaxTargets} one " +
                          "update may write to. Nothing was changed. Send them in smaller groups.";
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, message);
            return UpdateErrorResponse(message, 400);
        }

        var targets = new List<BulkTarget>();
        var unresolved = new List<string>();
        // Items are deduplicated on the formatted link of the resolved content, not on the entry
        // text. So 'P-1' and that item's own link resolve to one target and it is written once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every entry is resolved even after one has failed, so the refusal can list all
        // unresolved entries at once instead of one per retry.
        foreach (var entry in entries)
        {
            object? details;
            try
            {
                details = ResolveListedItem(entry);
            }
            catch (CommerceAccessDeniedException ex)
            {
                // A denial on any entry ends the whole offer, so the user is never shown a list
                // that silently leaves out items the caller may not touch.
                return CommerceAccessRefusal.ForCatalog(ex);
            }
            catch (Exception ex)
            {
                CatalogToolLog.Failed(_logger, "catalog_content_update", ex);
                // Any other failure ends the offer with 500, naming the entry being read when it
                // happened.
                return UpdateErrorResponse($"Error reading the item '{entry}': {ex.Message}", 500, ex.ToString());
            }

            if (details == null)
            {
                unresolved.Add(entry);
                continue;
            }

            // Code, name and link are captured now and carried in the island, so the callback can
            // report on each item without reading it again.
            var target = BulkTarget.For(details);
            if (seen.Add(target.Link))
                targets.Add(target);
        }

        // Checked only after the loop, so one bad entry among many still means nothing is offered.
        if (unresolved.Count > 0)
        {
            var message = UnresolvedMessage(unresolved, entries.Count);
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, message);
            return UpdateErrorResponse(message, 400);
        }

        CatalogToolLog.Succeeded(_logger, "catalog_content_update",
            $"offered an update to {targets.Count} listed item(s) for confirmation");
        // No single content item is passed, so the island carries no contentName, contentType or
        // currentCode fields, and the heading comes from the targets: "Confirm Update 3 items".
        return CreateConfirmationIsland(parameters, null, BulkTargets.Listed(targets));
    }

    /// <summary>
    /// Reads one entry of <see cref="UpdateCatalogContentParameters.Items"/>, which is a catalog
    /// code or, failing that, a content link.
    /// Returns null when it is neither - a name is not an identifier.
    /// </summary>
    private object? ResolveListedItem(string entry)
    {
        // Each entry is tried as a code first, with no language. A string that resolves as a code
        // is therefore never tried as a link, even when it would also parse as one.
        var byCode = _catalogContentService.GetContentByCode(entry, null);
        if (byCode != null)
            return byCode;

        // A failed parse or an empty reference makes the entry unresolved, which is how names such
        // as 'Blue T-Shirt' end up in the refusal.
        if (!ContentReference.TryParse(entry, out var link) || ContentReference.IsNullOrEmpty(link))
            return null;

        return _catalogContentService.GetContentDetails(link, null);
    }

    private static string UnresolvedMessage(IReadOnlyList<string> unresolved, int named)
    {
        // With 13 unresolved entries out of 20, the first 10 are quoted and the rest are counted:
        // "13 of the 20 items named could not be found, so nothing was changed: 'A', 'B', … and 3
        // more."
        var shown = unresolved.Take(ListedMissing).Select(entry => $"'{entry}'").ToList();
        var hidden = unresolved.Count - shown.Count;
        var rest = hidden > 0 ? $"{string.Join(", ", shown)} and {hidden} more" : string.Join(", ", shown);

        return $"{unresolved.Count} of the {named} items named could not be found, so nothing was " +
               $"changed: {rest}. Each entry must be a catalog code or a content link; a name is not " +
               $"enough. Check them, or drop them and call again with the items that exist.";
    }

    /// <summary>
    /// Why the named item has nothing to update. A variant gets its own sentence because
    /// "no children" reads as if the catalog simply does not know about that variant, when in fact
    /// the variant is either a leaf or - if the user really means its product's sibling variants -
    /// the wrong item to point an update at.
    /// </summary>
    private static string NoChildrenMessage(object parentDetails, string parentCode)
    {
        var target = Subject(parentCode, "The content named");

        // A variant is recognised by an EntryType that contains "variation" in any letter case. A
        // null EntryType, or a catalog or node, gets the generic no-children message.
        if (parentDetails is EntryDetails entry &&
            (entry.EntryType?.Contains("variation", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            return $"{target} is a variant, and a variant has no children — it is the item a product's " +
                   "children resolve to. Update it directly with ApplyTo = 'Self', or name its product to " +
                   "update every variant of that product.";
        }

        return $"{target} has no children, so there is nothing to update. Nothing was changed. Check the " +
               "identifier, or drop ApplyTo to update the item itself.";
    }

    /// <summary>
    /// The write step, reached when the user presses the island's confirm action. The request is
    /// authorized again, because the confirmation arrives as a separate call carrying only the
    /// echoed fields.
    /// </summary>
    [OpalToolCallback]
    public async Task<object> ConfirmUpdateContent(UpdateCatalogContentCallbackRequest parameters, OpalCallbackContext context)
    {
        var (_, refusal) = await _guard.AuthorizeAsync<CatalogContentUpdateTool>(context);
        if (refusal != null)
            return CommerceAccessRefusal.ForCatalog(refusal);
        CatalogToolLog.Invoked(_logger, "catalog_content_update", parameters);

        try
        {
            // A missing or malformed targetLinks field gives no targets, never an exception. The
            // check below turns that into a refusal for bulk updates.
            var targets = ParseBulkTargets(parameters.TargetLinks);
            // An unreadable ApplyTo counts as Self here, unlike ExecuteAsync, which refused it
            // before the confirmation was offered.
            var target = ParseApplyTo(parameters.ApplyTo) ?? UpdateTarget.Self;
            // For example, ApplyTo = 'Children' arriving with an empty targetLinks field is
            // answered with 400 "did not carry the children to update", instead of falling through
            // to UpdateContent and writing the parent.
            if (target != UpdateTarget.Self && targets.Count == 0)
            {
                // A bulk write with no targets would resolve "no items" to "the named item" and
                // quietly update one item while the user believed they had updated many.
                var message = $"The confirmation did not carry the {Noun(target)} to update, so nothing was " +
                              "changed. Call the tool again to get a fresh confirmation.";
                CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, message);
                return UpdateErrorResponse(message, 400);
            }

            // The presence of targets, not ApplyTo, picks the path. Any non-empty target list is
            // written per item, while Self with no targets writes the single resolved item.
            var response = targets.Count > 0
                ? UpdateTargets(parameters, targets, target)
                : UpdateContent(parameters);

            // Only UpdateContent can produce null, when the service itself returns nothing.
            // UpdateTargets always builds a response.
            if (response == null)
            {
                CatalogToolLog.Failed(_logger, "catalog_content_update",
                    new InvalidOperationException("The update returned no result."));
                return UpdateErrorResponse("Failed to update catalog content", 500);
            }

            // Bulk answers skip FormatSuccessMessage, so no single edit link is appended. Each
            // ItemResults entry carries its own LinkUrl instead.
            if (targets.Count > 0)
            {
                LogBulkOutcomes(parameters, response);
                // Already summarised per item; the single-item success message would misstate it.
                return response;
            }

            LogPropertyOutcomes(parameters, response);
            FormatSuccessMessage(response);
            return response;
        }
        catch (CommerceAccessDeniedException ex)
        {
            return CommerceAccessRefusal.ForCatalog(ex);
        }
        catch (ContentNotFoundException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 404, ex.Message);
            return UpdateErrorResponse(ex.Message, 404);
        }
        catch (ContentLanguageNotAvailableException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, ex.Message);
            return UpdateErrorResponse(ex.Message, 400);
        }
        catch (ArgumentException ex)
        {
            CatalogToolLog.Rejected(_logger, "catalog_content_update", 400, ex.Message);
            return UpdateErrorResponse(ex.Message, 400);
        }
        catch (Exception ex)
        {
            CatalogToolLog.Failed(_logger, "catalog_content_update", ex);
            return UpdateErrorResponse($"Error updating catalog content: {ex.Message}", 500, ex.ToString());
        }
    }

    /// <summary>
    /// Logs how many of the named properties were written, and names every one that was not
    /// applied, so the log holds enough to explain the answer after the fact.
    /// </summary>
    private void LogPropertyOutcomes(UpdateCatalogContentCallbackRequest parameters,
        CatalogContentResponseModel model)
    {
        // The log names the content by its code when one was echoed, and by its link otherwise.
        var content = string.IsNullOrWhiteSpace(parameters.Code) ? parameters.ContentLink : parameters.Code;
        // With three property results of which two were Updated, this logs "2 of 3 property(ies)
        // updated", followed by one PropertyNotApplied line for the third.
        var applied = model.PropertyResults.Count(result => result.Outcome == PropertyUpdateOutcome.Updated);
        CatalogToolLog.Succeeded(_logger, "catalog_content_update",
            $"wrote a draft of '{content}' in '{parameters.LangCode}'; " +
            $"{applied} of {model.PropertyResults.Count} property(ies) updated");

        foreach (var result in model.PropertyResults.Where(r => r.Outcome != PropertyUpdateOutcome.Updated))
        {
            CatalogToolLog.PropertyNotApplied(_logger, "catalog_content_update",
                result.Name, result.Outcome.ToString(), result.Message);
        }
    }

    /// <summary>
    /// Names every targeted item and every property that was not applied, so the log holds enough
    /// to explain what happened after the fact.
    /// </summary>
    private void LogBulkOutcomes(UpdateCatalogContentCallbackRequest parameters,
        CatalogContentResponseModel model)
    {
        var content = string.IsNullOrWhiteSpace(parameters.Code) ? parameters.ContentLink : parameters.Code;
        // Counts whole items, not properties: an item whose write succeeded but skipped some
        // properties still counts as written.
        var written = model.ItemResults.Count(item => item.Succeeded);

        CatalogToolLog.Succeeded(_logger, "catalog_content_update",
            $"wrote drafts for {written} of {model.ItemResults.Count} item(s); " +
            $"ApplyTo={Describe(parameters.ApplyTo, "not set")}, named={Describe(content, "not set")}");

        // A failed item is logged once under its label as "Failed". A written item logs each
        // skipped property as "label.property", for example "P-1.Description".
        foreach (var item in model.ItemResults)
        {
            if (!item.Succeeded)
            {
                CatalogToolLog.PropertyNotApplied(_logger, "catalog_content_update",
                    LabelFor(item), "Failed", item.Message);
                continue;
            }

            foreach (var result in item.PropertyResults.Where(r => r.Outcome != PropertyUpdateOutcome.Updated))
            {
                CatalogToolLog.PropertyNotApplied(_logger, "catalog_content_update",
                    $"{LabelFor(item)}.{result.Name}", result.Outcome.ToString(), result.Message);
            }
        }
    }

    /// <summary>
    /// Refuses an unreadable ApplyTo, a call that names its targets wrongly, an unknown language, or
    /// a missing or unreadable write mode, before anything is confirmed or written.
    /// </summary>
    private static ToolErrorResponse? ValidateParameters(UpdateCatalogContentParameters parameters)
    {
        // Null only when ApplyTo was sent but matches no target. A blank value has already become
        // Self in ParseApplyTo.
        var target = ParseApplyTo(parameters.ApplyTo);
        if (target == null)
        {
            return UpdateErrorResponse(
                $"ApplyTo is '{parameters.ApplyTo}', which names none of the three targets. " +
                "Use 'Self' to update the item itself, 'Children' to update its direct children instead — for a " +
                "product, that means the variants related to it — or 'List' to update every item in Items.",
                400);
        }

        var targetProblem = ValidateTargetSet(parameters, target.Value);
        if (targetProblem != null)
            return targetProblem;

        // Only checks that the culture code exists. Whether the content has that language is found
        // out later, during resolution, as a ContentLanguageNotAvailableException.
        if (!string.IsNullOrWhiteSpace(parameters.LangCode) && !IsKnownCulture(parameters.LangCode))
            return UpdateErrorResponse(InvalidLanguageMessage(parameters.LangCode), 400);

        // Checked up front so a bad mode is refused here, before the confirmation is ever shown,
        // rather than after the user has agreed to it.
        foreach (var entry in parameters.PropertyModes ?? new Dictionary<string, string>())
        {
            // Every entry is checked, even for properties the call does not change. 'append' is
            // accepted in any case; a word such as 'Add' is refused before the user sees a dialog.
            if (ParseMode(entry.Value) == null)
            {
                return UpdateErrorResponse(
                    $"PropertyModes['{entry.Key}'] is '{entry.Value}', which is not a write mode. " +
                    "Use 'Replace' or 'Append'.", 400);
            }
        }

        // A call that names no property needs no Mode. It passes, and the dialog then shows
        // NoPendingChanges.
        if (PendingChanges(parameters).Count == 0)
            return null;

        // Reached only when something would change, so the mode requirement applies exactly when
        // there is a value for it to govern.
        return ValidateMode(parameters.Mode);
    }

    /// <summary>
    /// Checks that exactly the targets the method addresses were named: <c>Items</c> for a list,
    /// the parent link or code for a named item and its children.
    ///
    /// A call that names two targets is refused, because which one wins would otherwise be decided
    /// silently by this method and the user would never see that one of them was discarded.
    /// </summary>
    private static ToolErrorResponse? ValidateTargetSet(
        UpdateCatalogContentParameters parameters, UpdateTarget target)
    {
        // Trimmed, non-blank entries, so Items = [" "] counts as naming nothing.
        var listed = NamedItems(parameters);

        // A list update needs Items and nothing else. A Code or ContentLink sent alongside it is
        // neither required nor refused.
        if (target == UpdateTarget.List)
        {
            return listed.Count > 0
                ? null
                : UpdateErrorResponse(
                    "ApplyTo is 'List', but Items names nothing to update. Send the catalog code or content " +
                    "link of every item to change — the ones from the search or detail result you are working " +
                    "from.",
                    400);
        }

        // Items together with Self or Children is refused, because the list would otherwise be
        // dropped without the user seeing it.
        if (listed.Count > 0)
        {
            return UpdateErrorResponse(
                $"Items names {listed.Count} item(s), but ApplyTo is '{target}', which updates the content " +
                "named by Code or ContentLink instead. Nothing was changed. Set ApplyTo = 'List' to " +
                "update the items in Items, or drop Items.",
                400);
        }

        // Self and Children both start from one named item, so one of the two identifiers must be
        // present.
        if (ContentReference.IsNullOrEmpty(parameters.ContentLink) && string.IsNullOrEmpty(parameters.Code))
            return UpdateErrorResponse("Either ContentLink or Code is required", 400);

        return null;
    }

    /// <summary>
    /// The entries of <see cref="UpdateCatalogContentParameters.Items"/> that were actually named,
    /// trimmed. Blank entries mean nothing, so a call that sent an empty string as a list is one
    /// that named nothing - and <see cref="UpdateCatalogContentParameters.ApplyTo"/> = 'List' with no
    /// items is then refused rather than silently falling back to the named item.
    /// </summary>
    private static IReadOnlyList<string> NamedItems(UpdateCatalogContentParameters parameters)
    {
        // For example, [" P-1 ", "", "  ", "P-2"] becomes ["P-1", "P-2"]; a null Items becomes an
        // empty list.
        var items = new List<string>();
        items.AddRange((parameters.Items ?? new List<string>())
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim()));
        return items;
    }

    /// <summary>
    /// A write mode is REQUIRED. There is no default: a tool that quietly assumed one would replace
    /// text somebody still had, or append text they asked to replace, and the model could not even
    /// see that it had made the choice. The assumption is refused and the model is told to ask.
    /// The error names both options, so a response here is also a chance to get the question across.
    /// </summary>
    private static ToolErrorResponse? ValidateMode(string? mode)
    {
        // Blank or absent gets the full ask-the-user message, which names both options.
        if (string.IsNullOrWhiteSpace(mode))
            return UpdateErrorResponse(ModeRequiredMessage, 400);

        // An unrecognised word is quoted back, for example "Mode is 'Overwrite', which is not a
        // write mode."
        if (ParseMode(mode) == null)
            return UpdateErrorResponse(
                $"Mode is '{mode}', which is not a write mode. Use 'Replace' to put the new value in place " +
                "of the existing one, or 'Append' to add it to the existing one.",
                400);

        return null;
    }

    /// <summary>
    /// Reads a write mode case-insensitively; null means unrecognised or absent.
    /// </summary>
    private static PropertyWriteMode? ParseMode(string? mode)
    {
        // Case-insensitive, so 'replace', 'REPLACE' and 'Replace' all parse to the same mode.
        return Enum.TryParse(mode, ignoreCase: true, out PropertyWriteMode parsed) ? parsed : null;
    }

    /// <summary>
    /// Reads <see cref="UpdateCatalogContentParameters.ApplyTo"/>. Absent means <c>Self</c>, so a
    /// model that does not mention children changes exactly the item it named; anything else is
    /// matched case-insensitively and null means unrecognised.
    /// </summary>
    private static UpdateTarget? ParseApplyTo(string? applyTo)
    {
        // Blank means Self, so a call that never mentions ApplyTo changes exactly the item it
        // names.
        if (string.IsNullOrWhiteSpace(applyTo))
            return UpdateTarget.Self;

        return Enum.TryParse(applyTo, ignoreCase: true, out UpdateTarget target) ? target : null;
    }

    /// <summary>
    /// Builds the confirmation the user is asked about before anything is written.
    ///
    /// The visible fields name the content, the targets and every pending change (see
    /// <see cref="PendingChangeFields"/>). Every parameter is also echoed as a hidden field, so the
    /// confirmation carries the whole request back to <see cref="ConfirmUpdateContent"/>.
    /// </summary>
    private static IslandResponse CreateConfirmationIsland(UpdateCatalogContentParameters parameters,
        object? contentDetails, BulkTargets? targets = null)
    {
        // All three are empty for a list update, where no single content item is passed.
        var contentTypeName = contentDetails?.GetType().Name ?? "";
        var contentName = contentDetails == null ? "" : NameOf(contentDetails);
        var currentCode = contentDetails == null ? "" : CodeOf(contentDetails);

        // The first hidden field carries the heading under the name "key". The callback excludes
        // "Key" when it looks for named changes.
        var hiddenFields = new List<IslandField>
        {
            new()
            {
                Name = "key",
                Label = "Title",
                Type = "string",
                Value = ConfirmationTitleFor(parameters, currentCode, targets),
                Hidden = true
            }
        };

        // Added only for a single named item or a parent, so a list confirmation has no single
        // content to describe.
        if (contentDetails != null)
        {
            hiddenFields.Add(new IslandField { Name = "contentName", Label = "Content Name", Type = "string", Value = contentName });
            hiddenFields.Add(new IslandField { Name = "contentType", Label = "Content Type", Type = "string", Value = contentTypeName });
            hiddenFields.Add(new IslandField { Name = "currentCode", Label = "Current Code", Type = "string", Value = currentCode });
        }

        // The order is: targets first, then the pending-change summary and lines, then the echo of
        // every parameter.
        hiddenFields.AddRange(TargetFields(targets));

        hiddenFields.AddRange(PendingChangeFields(parameters));

        // Reflection echoes every public parameter, so a parameter added to
        // UpdateCatalogContentParameters is carried back with no change here. PendingChanges still
        // decides whether it appears as a change.
        foreach (var property in typeof(UpdateCatalogContentParameters).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var value = property.GetValue(parameters);

            var text = "";
            if (value != null)
            {
                // Links are written in their formatted form, dictionaries and lists as JSON so
                // BuildPayload and ParsePropertyModes can deserialize them from the echoed
                // strings, and everything else through ToString. Null becomes an empty string.
                if (value is ContentReference link)
                    text = link.ToFormattedString();
                else if (value is IDictionary dictionary)
                    text = JsonSerializer.Serialize(dictionary, dictionary.GetType());
                else if (value is IEnumerable list && value is not string)
                    text = JsonSerializer.Serialize(value, value.GetType());
                else
                    text = value.ToString() ?? "";
            }

            // Only the first letter is lowered: "LangCode" becomes "langCode" and
            // "AdditionalProperties" becomes "additionalProperties".
            var normalizedName = char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1);
            hiddenFields.Add(new IslandField
            {
                Name = normalizedName,
                Label = property.Name,
                Type = "string",
                Value = text,
                Hidden = true
            });
        }

        // When this call updates more than one item, the targets are carried back with the
        // confirmation like the parameters above.
        if (targets != null)
        {
            // The targets are written as a JSON array of objects with Link, Code and Name.
            // ParseBulkTargets reads the array back with case-insensitive property names.
            hiddenFields.Add(new IslandField
            {
                Name = "targetLinks",
                Label = "TargetLinks",
                Type = "string",
                Value = JsonSerializer.Serialize(targets.Items),
                Hidden = true
            });
        }

        // One island with one confirm action. Nothing in it writes; pressing the action invokes
        // the callback named in Endpoint.
        return new IslandResponse
        {
            Configuration =
            {
                Islands = new List<Island>
                {
                    new()
                    {
                        Fields = hiddenFields,
                        Actions = new List<IslandAction>
                        {
                            new()
                            {
                                // Endpoint must match the name of the callback method, so renaming
                                // ConfirmUpdateContent requires changing this string too.
                                Name = "confirm",
                                Label = "Update Content",
                                Operation = "update",
                                Endpoint = "ConfirmUpdateContent"
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The dialog's heading, naming what is about to be changed and the write modes the change
    /// uses, so a command confirms what the user asked for rather than which tool the model picked.
    /// </summary>
    private static string ConfirmationTitleFor(UpdateCatalogContentParameters parameters,
        string? currentCode, BulkTargets? targets)
    {
        // A code-less single item is called "Catalog Content". For bulk updates the heading comes
        // from the targets instead.
        var content = string.IsNullOrWhiteSpace(currentCode) ? "Catalog Content" : currentCode;
        var summary = targets == null
            ? $"{ConfirmationTitle} {content}"
            : $"{ConfirmationTitle} {targets.Heading}";

        // Each pending change contributes the mode that governs it. Distinct and OrderBy leave one
        // entry per mode in enum order, so a call that replaces Name and appends Description gets
        // both modes joined by "and".
        var modes = PendingChanges(parameters)
            .Select(change => ParseMode(parameters.ModeFor(change.Property)).GetValueOrDefault())
            .Distinct()
            .OrderBy(mode => mode)
            .ToList();

        // With no pending changes the heading carries no mode, for example just "Confirm Update
        // P-1".
        return modes.Count == 0
            ? summary
            : $"{summary} ({string.Join(" and ", modes)})";
    }

    private static IEnumerable<IslandField> TargetFields(BulkTargets? targets)
    {
        if (targets == null)
            yield break;

        yield return new IslandField { Name = "updateTarget", Label = "Applies to", Type = "string", Value = targets.AppliesTo };

        // At most 20 labels are listed. With 25 targets, the first 20 are shown followed by "and 5
        // more".
        var shown = targets.Items.Take(20).Select(LabelFor).ToList();
        var hidden = targets.Items.Count - shown.Count;
        yield return new IslandField
        {
            Name = "targetList",
            Label = targets.ListLabel,
            Type = "string",
            Value = hidden > 0 ? $"{string.Join(", ", shown)} and {hidden} more" : string.Join(", ", shown)
        };
    }

    /// <summary>
    /// The human-readable name of a target: its catalog code, or its current name when it has no
    /// code. A code is shorter and is what the user recognises, which matters when the list has to
    /// be read back in a confirmation dialog and in the log.
    /// </summary>
    private static string LabelFor(BulkTarget target)
    {
        // Falls back to the name when the code is blank. Both can be empty, which leaves the entry
        // blank in the list.
        return string.IsNullOrWhiteSpace(target.Code) ? target.Name : target.Code;
    }

    private static string ChildCount(int count) => count == 1 ? "1 child" : $"{count} children";

    private static string ItemCount(int count) => count == 1 ? "1 item" : $"{count} items";

    /// <summary>
    /// Children are counted as children and every other target as items, for example "1 child" or
    /// "3 items".
    /// </summary>
    private static string CountOf(int count, UpdateTarget target) =>
        target == UpdateTarget.Children ? ChildCount(count) : ItemCount(count);

    private static string Noun(UpdateTarget target) => target == UpdateTarget.Children ? "children" : "items";

    /// <summary>
    /// A short summary followed by one field per pending change, so the final confirmation lists
    /// exactly what will happen: each property, how it will be applied, and the value it will get.
    /// </summary>
    private static IEnumerable<IslandField> PendingChangeFields(UpdateCatalogContentParameters parameters)
    {
        // Built from the same PendingChanges list the heading uses, so the heading, the summary
        // and the change lines always agree.
        var changes = PendingChanges(parameters);

        // For example, "2 properties will be changed.", or NoPendingChanges when nothing is named.
        yield return new IslandField
        {
            Name = "changeSummary",
            Label = "Pending changes",
            Type = "string",
            Value = changes.Count switch
            {
                0 => NoPendingChanges,
                1 => "1 property will be changed.",
                _ => $"{changes.Count} properties will be changed."
            }
        };

        // Field names are numbered from 1 (change1, change2, …) in request order, and each field's
        // label is the property name.
        for (var index = 0; index < changes.Count; index++)
        {
            yield return ChangeField($"change{index + 1}", changes[index], parameters);
        }
    }

    /// <summary>
    /// Names the change and spells out how it will be applied. The mode is written as a whole phrase
    /// rather than the bare word 'Replace' or 'Append', and it is the one governing this property
    /// rather than the request as a whole. The value is quoted so that inserted separators are
    /// visible and so an empty value cannot disappear.
    /// </summary>
    private static IslandField ChangeField(string fieldName, PendingChange change,
        UpdateCatalogContentParameters parameters)
    {
        // The mode comes from the parameters' mode for this property. A PropertyModes entry
        // therefore shows its own mode even when the call-wide Mode differs.
        var mode = ParseMode(parameters.ModeFor(change.Property)).GetValueOrDefault();
        // A cleared value is printed bare. Anything else is quoted, so an appended ", rgb" shows
        // as Append ", rgb" to the existing value and the leading separator stays visible.
        var value = change.Value == ClearedValue ? ClearedValue : $"\"{change.Value}\"";
        var action = mode == PropertyWriteMode.Append
            ? $"Append {value} to the existing value"
            : $"Replace with {value}";

        return new IslandField
        {
            Name = fieldName,
            Label = change.Property,
            Type = "string",
            Value = action
        };
    }

    /// <summary>
    /// One property this request would change, and the value it will get.
    /// </summary>
    private sealed record PendingChange(string Property, string Value);

    /// <summary>
    /// Everything this request would change, in the shape it will actually be written, so the
    /// dialog can show the user exactly what will happen: the named parameters, and one line per
    /// entry of <see cref="UpdateCatalogContentParameters.AdditionalProperties"/>.
    ///
    /// The list is built from the parameters themselves rather than from the per-property outcomes in the
    /// answer, so the confirmation can be shown before - and named independently of - whether the
    /// update then succeeds.
    /// One entry per change the request names, in request order. Deliberately a list and not a
    /// dictionary: a dictionary keyed on the property name would let two entries of
    /// <see cref="UpdateCatalogContentParameters.AdditionalProperties"/> that differ only in case
    /// collapse into one line, and the dialog would show fewer changes than will actually be
    /// written.
    /// </summary>
    private static List<PendingChange> PendingChanges(UpdateCatalogContentParameters parameters)
    {
        // A list, so two AdditionalProperties keys that differ only in case still show as two
        // lines.
        var changes = new List<PendingChange>();

        // Walks the public parameters by reflection, so every named parameter shows up here
        // automatically unless NonChangeParameters excludes it.
        foreach (var property in typeof(UpdateCatalogContentParameters).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Echoed as their own fields, and not changes - Items in particular is read back with
            // its own caption, which is how the user is to know which items a list update targets.
            if (NonChangeParameters.Contains(property.Name))
                continue;

            // Each AdditionalProperties entry becomes its own line under its own key. Here a null
            // value is kept and shown as "(cleared)".
            if (property.Name == nameof(UpdateCatalogContentParameters.AdditionalProperties))
            {
                foreach (var entry in parameters.AdditionalProperties ?? new Dictionary<string, object>())
                    changes.Add(new PendingChange(entry.Key, DescribeValue(entry.Value)));
                continue;
            }

            // Named parameters appear only when they hold something. Null, an empty reference or
            // empty text leaves them out.
            var description = DescribeNamedParameter(property.GetValue(parameters));
            if (description != null)
                changes.Add(new PendingChange(property.Name, description));
        }

        return changes;
    }

    /// <summary>
    /// How a named parameter will be applied, or null when the parameter was left unset and there is
    /// nothing to apply. An empty string counts as unset, matching how
    /// <see cref="BuildPayload"/> treats it.
    /// </summary>
    private static string? DescribeNamedParameter(object? value)
    {
        // Null means the parameter was not sent at all.
        if (value == null)
            return null;

        if (value is ContentReference link)
            return ContentReference.IsNullOrEmpty(link) ? null : link.ToFormattedString();

        // Empty text and the cleared marker both mean the parameter was not touched, matching
        // BuildPayload's mapping of empty strings to null.
        var text = DescribeValue(value);
        return text == ClearedValue || text.Length == 0 ? null : text;
    }

    private static string DescribeValue(object? value)
    {
        // The order of the arms matters: string comes before IEnumerable so text is not split into
        // characters. A JsonElement array falls to element.ToString() and shows as its raw JSON
        // text, while an ordinary list such as ['Red', 'Blue'] shows as "Red, Blue".
        return value switch
        {
            null => ClearedValue,
            string text => text,
            ContentReference link => link.ToFormattedString(),
            bool flag => flag ? "true" : "false",
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? ClearedValue,
            JsonElement { ValueKind: JsonValueKind.Null } => ClearedValue,
            JsonElement element => element.ToString(),
            IEnumerable items => string.Join(", ", items.Cast<object>().Select(DescribeValue)),
            _ => value.ToString() ?? ClearedValue
        };
    }

    /// <summary>
    /// Rebuilds the write model from the flat string fields echoed by the confirmation. Empty
    /// strings become null throughout, which the model treats as "not set".
    /// </summary>
    private static UpdateCatalogContentModel BuildPayload(UpdateCatalogContentCallbackRequest parameters)
    {
        DateTime? startPublishDate = null;
        // Parsed with the invariant culture and RoundtripKind, so '2024-01-15T10:30:00Z' keeps its
        // UTC kind and '2024-01-15' has an unspecified kind. Text that does not parse leaves the
        // date null.
        if (!string.IsNullOrEmpty(parameters.StartPublish) &&
            DateTime.TryParse(parameters.StartPublish, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startPublish))
        {
            startPublishDate = startPublish;
        }

        DateTime? stopPublishDate = null;
        if (!string.IsNullOrEmpty(parameters.StopPublish) &&
            DateTime.TryParse(parameters.StopPublish, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var stopPublish))
        {
            stopPublishDate = stopPublish;
        }

        bool? isPrimary = null;
        // bool.TryParse accepts 'true' or 'false' in any letter case. Any other text leaves
        // IsPrimary null.
        if (!string.IsNullOrEmpty(parameters.IsPrimary) && bool.TryParse(parameters.IsPrimary, out var primaryValue))
        {
            isPrimary = primaryValue;
        }

        Dictionary<string, object>? additionalProperties = null;
        if (!string.IsNullOrEmpty(parameters.AdditionalProperties))
        {
            try
            {
                // The echoed field is the JSON that CreateConfirmationIsland serialized, so the
                // values arrive as JsonElement objects keyed by property name.
                additionalProperties = JsonSerializer.Deserialize<Dictionary<string, object>>(parameters.AdditionalProperties);
            }
            catch
            {
                // Ignore malformed JSON.
            }
        }

        // A call that names any change must carry a readable mode; a call that names nothing has
        // nothing to apply a mode to.
        if (NamesAnyChange(parameters, additionalProperties))
        {
            // Thrown as ArgumentException so both write paths answer 400 through the callback's
            // catch, before any content is read or written.
            var modeError = ValidateMode(parameters.Mode);
            if (modeError != null)
                throw new ArgumentException(modeError.Message);
        }

        // When anything is named the mode has been validated above, so ParseMode cannot come up
        // empty for a write that matters.
        return new UpdateCatalogContentModel
        {
            Mode = ParseMode(parameters.Mode).GetValueOrDefault(),
            PropertyModes = ParsePropertyModes(parameters.PropertyModes),
            Name = string.IsNullOrEmpty(parameters.Name) ? null : parameters.Name,
            DisplayName = string.IsNullOrEmpty(parameters.DisplayName) ? null : parameters.DisplayName,
            StartPublish = startPublishDate,
            StopPublish = stopPublishDate,
            SeoUri = string.IsNullOrEmpty(parameters.SeoUri) ? null : parameters.SeoUri,
            SeoTitle = string.IsNullOrEmpty(parameters.SeoTitle) ? null : parameters.SeoTitle,
            SeoDescription = string.IsNullOrEmpty(parameters.SeoDescription) ? null : parameters.SeoDescription,
            SeoKeywords = string.IsNullOrEmpty(parameters.SeoKeywords) ? null : parameters.SeoKeywords,
            RouteSegment = string.IsNullOrEmpty(parameters.RouteSegment) ? null : parameters.RouteSegment,
            DefaultCurrency = string.IsNullOrEmpty(parameters.DefaultCurrency) ? null : parameters.DefaultCurrency,
            IsPrimary = isPrimary,
            WeightBase = string.IsNullOrEmpty(parameters.WeightBase) ? null : parameters.WeightBase,
            LengthBase = string.IsNullOrEmpty(parameters.LengthBase) ? null : parameters.LengthBase,
            AdditionalProperties = additionalProperties
        };
    }

    /// <summary>
    /// The single-item write. It resolves the item again from the echoed Code, ContentLink and
    /// LangCode, so it writes whatever those identify at confirmation time.
    /// </summary>
    private CatalogContentResponseModel? UpdateContent(UpdateCatalogContentCallbackRequest parameters)
    {
        // Built first, so a missing mode is refused before any lookup happens.
        var payload = BuildPayload(parameters);

        ContentReference? contentLink;
        // The result of TryParse is not checked. An unreadable or empty link simply leaves Code to
        // identify the content.
        ContentReference.TryParse(parameters.ContentLink, out contentLink);
        if (ContentReference.IsNullOrEmpty(contentLink) && string.IsNullOrEmpty(parameters.Code))
            throw new ArgumentException("Either ContentLink or Code must be provided.");

        // LangCode was pinned to the resolved language when the offer was made, so this normally
        // loads that exact version. The master-language lookup runs again only when the echoed
        // value is blank.
        var (contentDetails, language) = ResolveContent(parameters.Code, contentLink, ParseLanguage(parameters.LangCode));
        if (contentDetails == null)
            throw new ContentNotFoundException(ContentNotFoundMessage(parameters.Code, contentLink, language));

        // Resolve the intended content's link from the Code-based lookup so UpdateContent targets
        // that exact content rather than depending on whatever the service does with a null/empty link.
        var detailsLink = LinkOf(contentDetails);
        // The resolved item's own link takes precedence, so a Code-only request still writes
        // through a concrete link.
        if (!ContentReference.IsNullOrEmpty(detailsLink))
            contentLink = detailsLink;

        if (ContentReference.IsNullOrEmpty(contentLink))
            throw new ArgumentException("Either ContentLink or Code must be provided.");

        // The service returns the per-property results and the link used to build the edit URL.
        var response = _catalogContentService.UpdateContent(contentLink, payload, language);

        if (response == null) return null;

        // Published is taken from the service's response. FormatSuccessMessage later appends the
        // edit link to this message.
        return new CatalogContentResponseModel
        {
            StatusCode = 200,
            Message = SummarizeUpdate(response.PropertyResults),
            Published = response.Published,
            PropertyResults = response.PropertyResults,
            LinkUrl = _catalogContentService.GenerateContentEditLink(response.Link)
        };
    }

    /// <summary>
    /// Applies the update to every item and reports each one's own result.
    ///
    /// Items are written <b>independently, one at a time</b>, and a failure on one ends neither the
    /// loop nor the rest. That is deliberate: every change is its own draft that can be reverted or
    /// deleted on its own, so refusing the whole update because one variant is locked would strand
    /// every other variant for nothing. The breakdown in the answer is what lets the user finish the
    /// remainder by hand.
    ///
    /// An access denial on any item is not treated as that item's failure: it ends the update and the
    /// whole request is refused.
    /// </summary>
    private CatalogContentResponseModel? UpdateTargets(
        UpdateCatalogContentCallbackRequest parameters, IReadOnlyList<BulkTarget> targets, UpdateTarget target)
    {
        // Built once: the payload does not change between items.
        var payload = BuildPayload(parameters);
        // One language applies to every target. When LangCode is blank it is null for all of them,
        // leaving the choice of version to the service for each item.
        var language = ParseLanguage(parameters.LangCode);

        // Written strictly one after another, in the order the targets were offered, and each
        // item's result is recorded before the next is written.
        var results = new List<ItemUpdateResult>();
        foreach (var item in targets)
        {
            results.Add(UpdateOne(item, payload, language));
        }

        // The summary counts children or items according to the ApplyTo the confirmation carried.
        var message = SummarizeBulk(results, target);
        return new CatalogContentResponseModel
        {
            StatusCode = 200,
            Message = message,

            // Always a draft: nothing in this tool publishes.
            Published = false,
            ItemResults = results
        };
    }

    private ItemUpdateResult UpdateOne(BulkTarget item, UpdateCatalogContentModel payload,
        CultureInfo? language)
    {
        ContentReference link;
        // An unreadable link from the confirmation becomes this item's Failed entry instead of
        // stopping the loop.
        if (!ContentReference.TryParse(item.Link, out link) || ContentReference.IsNullOrEmpty(link))
        {
            return ItemUpdateResult.Failed(item.Code, item.Name, item.Link,
                "Its content link could not be read from the confirmation.");
        }

        try
        {
            // Any failure other than an access denial is caught per item below, so one locked
            // variant leaves the remaining targets to be written.
            var response = _catalogContentService.UpdateContent(link, payload, language);
            return new ItemUpdateResult
            {
                Code = item.Code,
                Name = item.Name,
                ContentLink = item.Link,
                Succeeded = true,
                Message = SummarizeUpdate(response.PropertyResults, draftNote: false),
                PropertyResults = response.PropertyResults,
                LinkUrl = _catalogContentService.GenerateContentEditLink(response.Link)
            };
        }
        catch (CommerceAccessDeniedException)
        {
            // An access denial is not this item's own failure - do not record it as one and carry
            // on. Rethrown to the caller, which refuses the whole update as the request requires.
            throw;
        }
        catch (Exception ex)
        {
            // The exception message becomes the item's message, and ItemResults still lists the
            // item with Succeeded = false.
            return ItemUpdateResult.Failed(item.Code, item.Name, item.Link, ex.Message);
        }
    }

    /// <summary>
    /// Names each item and how it went, and puts the shortfalls in the sentence rather than only in
    /// <see cref="CatalogContentResponseModel.ItemResults"/>, so the model learns from the message
    /// what did and did not happen.
    /// </summary>
    private static string SummarizeBulk(IReadOnlyList<ItemUpdateResult> results, UpdateTarget target)
    {
        // For example, P-1 written, P-2 written but with Description NotFound, and P-3 failing
        // give "Updated 2 items: P-1, P-2. 1 item could not be updated. P-3: …", then P-2's own
        // shortfall message, then the draft note.
        var written = results.Where(r => r.Succeeded).ToList();
        var failed = results.Where(r => !r.Succeeded).ToList();

        // Lists each written item that skipped any property, labelled by its code and followed by
        // that item's own per-property summary.
        var propertyShortfalls = string.Join(" ",
            written.Where(r => r.PropertyResults.Any(p => p.Outcome != PropertyUpdateOutcome.Updated))
                .Select(r => $"{r.Code}: {r.Message}"));

        if (failed.Count == 0)
        {
            return $"Updated {CountOf(written.Count, target)}: {Join(written)}." +
                   (propertyShortfalls.Length == 0 ? "" : " " + propertyShortfalls) +
                   " The changes were saved as drafts, so they are not live on the site yet — " +
                   "publish each draft to make it live.";
        }

        var failures = string.Join(" ", failed.Select(r => $"{LabelFor(r)}: {r.Message}"));

        // When nothing was written the draft note is left out, since no draft exists to publish.
        if (written.Count == 0)
        {
            return $"No {Noun(target)} were changed. {CountOf(failed.Count, target)} could not be " +
                   $"updated. {failures}";
        }

        return $"Updated {CountOf(written.Count, target)}: {Join(written)}. " +
               $"{CountOf(failed.Count, target)} could not be updated. {failures}" +
               (propertyShortfalls.Length == 0 ? "" : " " + propertyShortfalls) +
               " The changes were saved as drafts, so they are not live on the site yet — " +
               "publish each draft to make it live.";
    }

    /// <summary>
    /// Item labels are joined by commas, each using the code and falling back to the name.
    /// </summary>
    private static string Join(IEnumerable<ItemUpdateResult> results) => string.Join(", ", results.Select(LabelFor));

    private static string LabelFor(ItemUpdateResult result) =>
        string.IsNullOrWhiteSpace(result.Code) ? result.Name : result.Code;

    /// <summary>
    /// Reads the targets carried by the confirmation. An absent field, or one that does not read
    /// back as a list of targets, yields no targets; the caller then refuses a bulk update that
    /// arrives without any.
    /// </summary>
    private static IReadOnlyList<BulkTarget> ParseBulkTargets(string? json)
    {
        // A missing field gives an empty list, which makes the callback treat the request as a
        // single-item update unless ApplyTo asks for more.
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<BulkTarget>();

        try
        {
            // Property names are matched case-insensitively, so "link" and "Link" both fill
            // BulkTarget.Link. A JSON null literal yields an empty list.
            var targets = JsonSerializer.Deserialize<List<BulkTarget>>(json, PayloadFormat);
            return targets ?? new List<BulkTarget>();
        }
        catch (JsonException)
        {
            return Array.Empty<BulkTarget>();
        }
    }

    /// <summary>
    /// True when the request names at least one property to add or change.
    /// </summary>
    private static bool NamesAnyChange(UpdateCatalogContentCallbackRequest parameters,
        Dictionary<string, object>? additionalProperties)
    {
        // The parsed AdditionalProperties dictionary is checked first. That is why the raw
        // AdditionalProperties field is excluded from the string scan below.
        if (additionalProperties is { Count: > 0 })
            return true;

        // Any non-empty string outside the excluded fields counts as a change. A StartPublish that
        // later fails to parse therefore still requires a valid Mode.
        foreach (var property in typeof(UpdateCatalogContentCallbackRequest).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (NonChangeCallbackFields.Contains(property.Name))
                continue;

            if (property.GetValue(parameters) is string { Length: > 0 })
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the per-property modes the model sent. Entries that do not read back as a write mode
    /// are skipped rather than mapped to a default, so an unrecognised mode is never applied as
    /// Replace. Null when there is nothing usable to read.
    /// </summary>
    private static Dictionary<string, PropertyWriteMode>? ParsePropertyModes(string? json)
    {
        // Blank or unreadable input gives null, which leaves the call-wide Mode governing every
        // property.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        Dictionary<string, string>? raw;
        try
        {
            raw = JsonSerializer.Deserialize<Dictionary<string, string>>(json, PayloadFormat);
        }
        catch (JsonException)
        {
            return null;
        }

        if (raw == null || raw.Count == 0)
            return null;

        // Keys are compared case-insensitively, so 'description' and 'Description' share one entry
        // and the later one wins.
        var modes = new Dictionary<string, PropertyWriteMode>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in raw)
        {
            // For example, {"Description":"Append","Brand":"bogus"} yields only Description =
            // Append. Brand is then governed by Mode.
            var mode = ParseMode(entry.Value);
            if (mode.HasValue)
                modes[entry.Key] = mode.Value;
        }

        // An empty result is returned as null, so the write model never receives an empty
        // dictionary.
        return modes.Count > 0 ? modes : null;
    }

    /// <summary>
    /// Names every property that was not applied, so the user is never shown a bare 'all updated'
    /// when some properties could not be set (for example because the mode cannot apply to them).
    /// </summary>
    private static string SummarizeUpdate(IReadOnlyList<PropertyUpdateResult> results, bool draftNote = true)
    {
        // Bulk items pass draftNote: false, because SummarizeBulk adds one draft note for the
        // whole update.
        var note = draftNote
            ? " The change was saved as a draft, so it is not live on the site yet — publish the draft to make it live."
            : "";

        // An empty result list means the request named no property, not that every property
        // failed.
        if (results.Count == 0)
            return "No properties were changed: the request named none.";

        var updated = results.Where(r => r.Outcome == PropertyUpdateOutcome.Updated).ToList();
        var notApplied = results.Where(r => r.Outcome != PropertyUpdateOutcome.Updated).ToList();

        // With two results both Updated, the answer is "Updated 2 properties: Name, Description."
        // followed by the draft note.
        if (notApplied.Count == 0)
            return $"Updated {PropertyCount(updated.Count)}: {Join(updated)}.{note}";

        // Each reason reads "Brand: NotFound — message", joined with spaces in result order.
        var reasons = string.Join(" ", notApplied.Select(r => $"{r.Name}: {r.Outcome} — {r.Message}"));

        // When nothing was applied, the draft note is left out and only the reasons are given.
        if (updated.Count == 0)
            return "No properties were changed. " + reasons;

        return $"Updated {PropertyCount(updated.Count)}: {Join(updated)}. {PropertyCount(notApplied.Count)} could not be applied. {reasons}{note}";
    }

    private static string PropertyCount(int count) => count == 1 ? "1 property" : $"{count} properties";

    private static string Join(IEnumerable<PropertyUpdateResult> results) => string.Join(", ", results.Select(r => r.Name));

    /// <summary>
    /// Loads the content in the requested language, or - when none was requested - in the content's
    /// own master language, and returns the language that was used.
    /// </summary>
    private (object? Details, CultureInfo? Language) ResolveContent(string? code, ContentReference? contentLink,
        CultureInfo? requested)
    {
        // The first load uses the requested language. When none was requested it uses no language,
        // and only serves to read the content's MasterLanguage.
        var details = Load(code, contentLink, requested);
        if (requested != null || details == null)
            return (details, requested);

        var master = MasterLanguageOf(details);
        // An unreadable or absent master language keeps the first load and returns no language.
        if (master == null)
            return (details, null);

        // For example, P-1 with master language 'sv' is loaded a second time in 'sv', and the pair
        // returned is (sv details, sv).
        return (Load(code, contentLink, master), master);
    }

    private object? Load(string? code, ContentReference? contentLink, CultureInfo? language)
    {
        // A link takes precedence over a code when both are present, so the code is consulted only
        // when no usable link was given.
        if (ContentReference.IsNullOrEmpty(contentLink))
            return _catalogContentService.GetContentByCode(code, language);

        return _catalogContentService.GetContentDetails(contentLink, language);
    }

    private static string CodeOf(object details)
    {
        // Unknown detail types give an empty code. The name and link helpers below behave the same
        // way, with an empty string and EmptyReference.
        return details switch
        {
            CatalogDetails catalog => catalog.Code ?? "",
            NodeDetails node => node.Code ?? "",
            EntryDetails entry => entry.Code ?? "",
            _ => ""
        };
    }

    private static string NameOf(object details)
    {
        return details switch
        {
            CatalogDetails catalog => catalog.Name ?? "",
            NodeDetails node => node.Name ?? "",
            EntryDetails entry => entry.Name ?? "",
            _ => ""
        };
    }

    private static ContentReference LinkOf(object details)
    {
        return details switch
        {
            CatalogDetails catalog => catalog.ContentLink ?? ContentReference.EmptyReference,
            NodeDetails node => node.ContentLink ?? ContentReference.EmptyReference,
            EntryDetails entry => entry.ContentLink ?? ContentReference.EmptyReference,
            _ => ContentReference.EmptyReference
        };
    }

    private static CultureInfo? MasterLanguageOf(object details)
    {
        // Only types derived from CatalogContentDetailsBase carry a master language. Any other
        // type, or a blank value, gives null.
        if (details is not CatalogContentDetailsBase content || string.IsNullOrWhiteSpace(content.MasterLanguage))
            return null;

        try
        {
            // A name .NET cannot resolve to a culture is treated as no master language rather than
            // as an error.
            return CultureInfo.GetCultureInfo(content.MasterLanguage);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }

    private static CultureInfo? ParseLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;

        try
        {
            // A language name such as 'Vietnamese' is not a culture code, so it fails here and
            // becomes an ArgumentException. Both entry points answer that with 400.
            return CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            throw new ArgumentException(InvalidLanguageMessage(language));
        }
    }

    private static bool IsKnownCulture(string language)
    {
        try
        {
            // Used only for validation, so it reports instead of throwing. The resolved culture
            // itself is discarded.
            CultureInfo.GetCultureInfo(language);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

    private static string ContentNotFoundMessage(string? code, ContentReference? contentLink, CultureInfo? language)
    {
        // For example: "Code = 'P-9', ContentLink = (not set), LangCode = (not set, so the master
        // language was used)".
        var link = ContentReference.IsNullOrEmpty(contentLink) ? null : contentLink.ToFormattedString();
        return "No catalog content exists for the parameters given: Code = " + Describe(code, "not set") +
               ", ContentLink = " + Describe(link, "not set") +
               ", LangCode = " + Describe(language?.Name, "not set, so the master language was used") +
               ". Verify the identifier and the language, then try again.";
    }

    private static string Describe(string? value, string whenMissing = "not set")
    {
        // Present values are quoted and missing ones are parenthesised, so "(not set)" cannot be
        // mistaken for a real value.
        return string.IsNullOrEmpty(value) ? $"({whenMissing})" : $"'{value}'";
    }

    private static string Subject(string? code, string whenMissing)
    {
        // Used for the subject of a sentence, where a missing code is replaced by a noun phrase
        // instead of "(not set)".
        return string.IsNullOrWhiteSpace(code) ? whenMissing : $"'{code}'";
    }

    private static string InvalidLanguageMessage(string language)
    {
        return $"'{language}' is not a valid language code. Set LangCode to a culture code such as 'en', 'sv' or " +
               "'de-DE', or omit LangCode to update the content's master language.";
    }

    private void FormatSuccessMessage(CatalogContentResponseModel model)
    {
        // The markdown edit link is appended only to a 200 answer that has a link. A null message
        // falls back to SuccessMessage.
        if (model.StatusCode == 200 && !string.IsNullOrEmpty(model.LinkUrl))
        {
            var message = model.Message ?? SuccessMessage;
            model.Message = $"{message}\n\n[{EditContentLinkText}]({model.LinkUrl})";
        }
    }

    private static ToolErrorResponse UpdateErrorResponse(string message, int statusCode, string? error = null)
    {
        // Error carries the full exception text only where a caller passes it, which is on the 500
        // paths.
        return new ToolErrorResponse { Message = message, StatusCode = statusCode, Error = error };
    }

    /// <summary>
    /// Shared by the deserializers that read fields echoed from the confirmation, so the case of
    /// their property names does not matter.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadFormat = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// These names must match the parameter property names exactly. A new targeting or control
    /// parameter has to be listed here, or the dialog shows it as a property change.
    /// </summary>
    private static readonly HashSet<string> NonChangeParameters = new()
    {
        "ContentLink", "Code", "LangCode", "Mode", "PropertyModes", "ApplyTo", "Items"
    };

    /// <summary>
    /// The callback's counterpart to NonChangeParameters. It also excludes Key (the dialog
    /// heading), TargetLinks, and AdditionalProperties, which NamesAnyChange checks separately in
    /// its parsed form.
    /// </summary>
    private static readonly HashSet<string> NonChangeCallbackFields = new()
    {
        "Key", "ContentLink", "Code", "LangCode", "Mode", "PropertyModes", "AdditionalProperties", "ApplyTo", "TargetLinks"
    };

    /// <summary>
    /// Static, so both entry points and every instance write to the same logger.
    /// </summary>
    private static readonly ILogger _logger = LogManager.GetLogger(typeof(CatalogContentUpdateTool));

    /// <summary>
    /// One target of a multi-item update. The link is what it is identified by; code and name are
    /// resolved once, at offer time, and carried along so the result can be spoken about without a
    /// second lookup per item.
    /// </summary>
    private sealed class BulkTarget
    {
        /// <summary>
        /// Stored in its formatted string form because the target travels through the confirmation
        /// as JSON. UpdateOne parses it back into a reference.
        /// </summary>
        public string Link { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// A child with no link gets an empty Link. UpdateOne then reports that child as Failed
        /// instead of writing it.
        /// </summary>
        public static BulkTarget For(CatalogChild child) => new()
        {
            Link = child.ContentLink?.ToFormattedString() ?? string.Empty,
            Code = child.Code,
            Name = child.Name
        };

        /// <summary>
        /// Uses the same helpers as the single-item path, so an unknown detail type gives an empty
        /// link, code and name.
        /// </summary>
        public static BulkTarget For(object details) => new()
        {
            Link = LinkOf(details).ToFormattedString(),
            Code = CodeOf(details),
            Name = NameOf(details)
        };
    }

    /// <summary>
    /// The targets of one offer, shaped for each of the two ways a target list is written - the items
    /// under a named item, or the items the user named - so the confirmation dialog reads one way
    /// whatever the source.
    /// </summary>
    private sealed class BulkTargets
    {
        /// <summary>
        /// Private, so Children and Listed are the only ways to build it, and each fixes its own
        /// wording.
        /// </summary>
        private BulkTargets(IReadOnlyList<BulkTarget> items, string heading, string appliesTo, string listLabel)
        {
            Items = items;
            Heading = heading;
            AppliesTo = appliesTo;
            ListLabel = listLabel;
        }

        /// <summary>
        /// The items to write, in the order they were offered. The confirmation sends them back as
        /// one JSON string.
        /// </summary>
        public IReadOnlyList<BulkTarget> Items { get; }

        /// <summary>
        /// The subject of the confirmation dialog's title.
        /// </summary>
        public string Heading { get; }

        /// <summary>
        /// What the confirmation dialog says the update applies to.
        /// </summary>
        public string AppliesTo { get; }

        /// <summary>
        /// The dialog's caption for its list of items.
        /// </summary>
        public string ListLabel { get; }

        /// <summary>
        /// Targets the children under a named item. The title names the parent by its code:
        /// "Confirm Update 2 children of CAT-5", or "... of Catalog Content" when the parent has no code.
        /// </summary>
        public static BulkTargets Children(IReadOnlyList<CatalogChild> children, string? parentCode)
        {
            // A parent without a code is called "Catalog Content", which matches the single-item
            // heading's fallback.
            var parent = string.IsNullOrWhiteSpace(parentCode) ? "Catalog Content" : parentCode;
            var targets = new List<BulkTarget>();
            targets.AddRange(children.Select(BulkTarget.For));

            // For two children of CAT-5 the heading becomes "2 children of CAT-5", and the dialog
            // title reads "Confirm Update 2 children of CAT-5".
            return new BulkTargets(
                items: targets.ToList(),
                heading: $"{ChildCount(children.Count)} of {parent}",
                appliesTo: $"{ChildCount(children.Count)} of this item. The item itself will not be changed.",
                listLabel: "Children");
        }

        /// <summary>
        /// Targets named by the user in <see cref="UpdateCatalogContentParameters.Items"/>. The title
        /// counts what is about to be written to, which for this source is the whole list.
        /// </summary>
        public static BulkTargets Listed(IReadOnlyList<BulkTarget> items) =>
            new(items,
                heading: ItemCount(items.Count),
                appliesTo: $"{ItemCount(items.Count)} named in the request. Each is changed in the same way.",
                listLabel: "Items");
    }

    /// <summary>
    /// What an update is written to: the named item, every child of it, or every item in
    /// <see cref="UpdateCatalogContentParameters.Items"/>. <see cref="Self"/> is the default when
    /// ApplyTo is not sent.
    /// </summary>
    private enum UpdateTarget
    {
        /// <summary>
        /// ParseApplyTo matches ApplyTo against these names case-insensitively. ToString of a value
        /// is quoted back in error messages, for example 'Children'.
        /// </summary>
        Self,
        Children,
        List
    }

    /// <summary>
    /// Raised inside the confirmation so that a missing item is reported as a 404 with the real
    /// lookup echoed back, rather than a generic 500.
    /// </summary>
    private sealed class ContentNotFoundException : Exception
    {
        /// <summary>
        /// Carries the lookup message unchanged, and the callback returns it as a 404 body.
        /// </summary>
        public ContentNotFoundException(string message) : base(message)
        {
        }
    }
}
