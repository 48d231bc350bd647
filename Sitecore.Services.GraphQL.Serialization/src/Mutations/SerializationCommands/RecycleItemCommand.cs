using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    /// <summary>
    /// Represents a Sitecore recycle item command.
    /// </summary>
    internal class RecycleItemCommand : SerializationCommandBase<object>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RecycleItemCommand" /> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public RecycleItemCommand(SerializationCommandData model) : base(model)
        {
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override object ConvertDataModel(JToken jsonData)
        {
            // The recycle command can be a blank string
            return new object();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(object dataModel)
        {
            // No property value for recycle command type -> no other validation needed.
            return new OperationResult(true);
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's execution step.</returns>
        protected override OperationResult Execute(SerializationCommandData command, object dataModel)
        {
            var result = new OperationResult($"[D] {command.ItemId}");

            if (!TryFetchTargetItem(out var target, out var failureResult))
            {
                return result.Chain(failureResult);
            }

            result.Name = "[D] " + target.GetDisplayIdentifier();

            var targetDatabase = target.Database;
            try
            {
                RecycleItem(target, targetDatabase);
            }
            catch (Exception)
            {
                // Reset the template engine and try this one more time.
                targetDatabase.Engines.TemplateEngine.Reset();
                RecycleItem(target, targetDatabase);
            }

            return result.Chain(OperationResult.FromVerboseSuccess(SerializationEventIds.Recycled, result.Name));
        }

        private void RecycleItem(Item item, Database database)
        {
            // This is a move to the recycle bin.
            item.Recycle();

            // Also clear item cache in case this was cached from previous operations
            database.Caches.ItemCache.RemoveItem(item.ID);
            // Don't use ClearCache(...) here: Item is invalid post-recycle, so it will break.
            database.Caches.DataCache.RemoveItemInformation(item.ID);

            if (database.Engines.TemplateEngine.IsTemplatePart(item))
            {
                database.Engines.TemplateEngine.Reset();
            }
        }
    }
}
