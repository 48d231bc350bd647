/*
 * Holds the item that a sequence of update commands edits, and manages its editing lifecycle.
 * Commands start editing on demand, and switching to another version of the same item first
 * completes the current edit. Completing or cancelling an edit purges the item's cache entries and
 * reloads it, so later commands see the stored state. The target may be replaced by another
 * version but never by a different item.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.DevEx;
using Sitecore.DevEx.Logging;
using Sitecore.Diagnostics;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class UpdateItemCommandContext
    {
        public UpdateItemCommandContext(Item targetItem)
        {
            this.TargetItem = targetItem.ThrowIfNull(nameof(targetItem));
        }

        public Item TargetItem { get; private set; }

        public void StartEditingTargetItem()
        {
            // Checking IsEditing first lets several commands call this on the same item without
            // opening nested edits.
            if (!this.TargetItem.Editing.IsEditing)
            {
                this.TargetItem.Editing.BeginEdit();
            }

            // allow updates to the item's statistics
            this.TargetItem.RuntimeSettings.ReadOnlyStatistics = true;
        }

        public void UpdateTargetItem(Item newTargetVersion)
        {
            if (newTargetVersion.ID != this.TargetItem.ID)
            {
                // Only version or language switches are allowed; a different item ID throws.
                throw new InvalidOperationException("Cannot switch the context item version to a different item ID");
            }
            
            // Ends the edit on the current version before the reference changes, so its pending
            // changes are committed rather than left open.
            CompleteEditingTargetItem();
            this.TargetItem = newTargetVersion;
        }

        public void CompleteEditingTargetItem()
        {
            if (this.TargetItem != null && this.TargetItem.Editing.IsEditing)
            {
                this.TargetItem.Editing.EndEdit();
                ReloadTargetItem();
            }
        }

        public void CancelEditingTargetItem()
        {
            if (this.TargetItem != null && this.TargetItem.Editing.IsEditing)
            {
                this.TargetItem.Editing.CancelEdit();
                ReloadTargetItem();
            }
        }

        /// <summary>
        /// Both the item cache and data cache entries for this ID are removed before Reload, so the
        /// reload reads from the database and not a cached copy.
        /// </summary>
        public void ReloadTargetItem()
        {
            this.TargetItem.Database.Caches.ItemCache.RemoveItem(this.TargetItem.ID);
            this.TargetItem.Database.Caches.DataCache.RemoveItemInformation(this.TargetItem.ID);

            this.TargetItem.Reload();
        }
    }
}
