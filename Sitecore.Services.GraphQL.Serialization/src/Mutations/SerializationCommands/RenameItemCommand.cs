using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using Newtonsoft.Json.Linq;
using System;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    /// <summary>
    /// Represents a Sitecore rename item command.
    /// </summary>
    internal class RenameItemCommand : SerializationCommandBase<string>
    {
        private readonly SerializationCommandData _model;

        /// <summary>
        /// Initializes a new instance of the <see cref="RenameItemCommand" /> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public RenameItemCommand(SerializationCommandData model) : base(model)
        {
            _model = model;
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override string ConvertDataModel(JToken jsonData)
        {
            // RenameItemCommand is expecting a string.
            return jsonData.ToObject<string>();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(string dataModel)
        {
            var result = new OperationResult($"[R] {_model.ItemId} to {dataModel}");

            if (string.IsNullOrWhiteSpace(dataModel))
            {
                return result.Chain(OperationResult.FromValidationError("The new item name was null or empty. Ensure the data parameter is set to the new name."));
            }

            if (!ItemUtil.IsItemNameValid(dataModel))
            {
                return result.Chain(OperationResult.FromValidationError("The new item name contained characters that are invalid in a Sitecore item name."));
            }

            return result;
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's execution step.</returns>
        protected override OperationResult Execute(SerializationCommandData command, string dataModel)
        {
            var result = new OperationResult($"[R] {_model.ItemId} to {dataModel}");

            if (!TryFetchTargetItem(out var target, out var failureResult))
            {
                return result.Chain(failureResult);
            }

            result.Name = "[R] " + target.GetDisplayIdentifier() + " from '" + target.Name + "' to '" + dataModel + "'";

            if (target.Name.Equals(dataModel, StringComparison.Ordinal))
            {
                return result.Chain(OperationResult.FromValidationWarning($"{target.GetDisplayIdentifier()} received rename command but the existing name already matched the new name. This indicates sending extraneous commands."));
            }

            try
            {
                target.Editing.BeginEdit();
                target.Name = dataModel;
                target.Editing.EndEdit();
                target.Database.Caches.ItemCache.RemoveItem(target.ID);
                target.Database.Caches.DataCache.RemoveItemInformation(target.ID);
                target.Reload();
            }
            catch
            {
                if (target.Editing.IsEditing)
                {
                    // Prevent dangling edit transaction from throwing off following logic
                    target.Editing.RejectChanges();
                }
                throw;
            }

            return result.Chain(OperationResult.FromVerboseSuccess(SerializationEventIds.Renamed, result.Name));
        }
    }
}
