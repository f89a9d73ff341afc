/*
 * Checks access rights to content. It can read the full rights, test or enforce an AccessLevel,
 * and filter lists down to readable items. FilterReadableBy does the same for items that only
 * reach their content through a selector.
 */
using EPiServer.Core;
using EPiServer.Security;
using Dalnonix.Commerce.Opal.Core.Model.Security;
using System;
using System.Collections.Generic;

namespace Dalnonix.Commerce.Opal.Core.Security;

internal interface ICommerceContentAccessEvaluator
{
    CommerceAccessRights GetRights(IContent content);

    bool HasAccess(IContent content, AccessLevel level);

    void EnsureAccess(IContent content, AccessLevel level);

    FilteredResult<T> FilterReadable<T>(IEnumerable<T> items)
        where T : IContent;

    FilteredResult<T> FilterReadableBy<T>(IEnumerable<T> items, Func<T, IContent> contentSelector);
}
