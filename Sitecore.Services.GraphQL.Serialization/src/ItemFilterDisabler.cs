/*
 * Suspends site filtering while it is alive. The constructor saves the current site's
 * DisableFiltering flag and sets it to true, and Dispose puts the saved value back.
 */
using System;

using Sitecore.Data.Items;
using Sitecore.Sites;

namespace Sitecore.Services.GraphQL.Serialization
{
    internal class ItemFilterDisabler : IDisposable
    {
        private readonly bool? _originalFilterValue;

        public ItemFilterDisabler()
        {
            SiteContext context = Context.Site;
            if (context == null)
            {
                return;
            }

            this._originalFilterValue = context.DisableFiltering;
            context.DisableFiltering = true;
        }

        public void Dispose()
        {
            // No value is saved when no site context existed at construction, so Dispose then
            // changes nothing.
            if (this._originalFilterValue.HasValue)
            {
                Context.Site.DisableFiltering = this._originalFilterValue.Value;
            }
        }
    }
}
