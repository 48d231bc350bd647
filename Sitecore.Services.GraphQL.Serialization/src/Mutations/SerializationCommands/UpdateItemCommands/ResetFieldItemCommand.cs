using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Globalization;
using System;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    /// <summary>
    /// Represents a Sitecore item update command that will reset an explicit field (and, if provided, language and version)
    /// </summary>
    internal class ResetFieldItemCommand : UpdateItemCommandBase<ResetFieldItemCommandData>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResetFieldItemCommand" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        public ResetFieldItemCommand(UpdateItemCommandData command, UpdateItemCommandContext context) : base(command, context)
        {
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override ResetFieldItemCommandData ConvertDataModel(JToken jsonData)
        {
            return jsonData.ToObject<ResetFieldItemCommandData>();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(UpdateItemCommandData command, UpdateItemCommandContext context, ResetFieldItemCommandData dataModel)
        {
            if (dataModel == null)
            {
                return OperationResult.FromValidationError($"{nameof(ResetFieldItemCommand)}: data was null.");
            }

            if (dataModel.FieldId == default(Guid))
            {
                return OperationResult.FromValidationError($"{nameof(ResetFieldItemCommand)}: data was missing 'fieldId' property.");
            }

            // If there is a version, there should at least be a language, since versioned fields always have a language too
            if (dataModel.Version != null && string.IsNullOrWhiteSpace(dataModel.Language))
            {
                return OperationResult.FromValidationError($"{nameof(ResetFieldItemCommand)}: data specified 'version', but not 'language'. A versioned field would always have a language.");
            }

            if (dataModel.Language != null && !Language.TryParse(dataModel.Language, out var _))
            {
                return OperationResult.FromValidationError($"{nameof(ResetFieldItemCommand)}: invalid 'language' code '{dataModel.Language}'.");
            }

            return new OperationResult(true);
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        /// <param name="commandData">The command.</param>
        /// <param name="context">The context.</param>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's execution step.</returns>
        protected override OperationResult Execute(UpdateItemCommandData commandData, UpdateItemCommandContext context, ResetFieldItemCommandData dataModel)
        {
            var item = ItemVersionResolver.ResolveTargetVersion(context.TargetItem, dataModel.Language, dataModel.Version, out var addedNewVersion);

            // The version resolver may have provided us with a different item than the target item
            if (item.Uri != context.TargetItem.Uri)
            {
                context.UpdateTargetItem(item);
            }

            OperationResult result = new OperationResult(true);
            context.StartEditingTargetItem();

            return result.Chain(ResetField(context.TargetItem, dataModel));
        }

        private OperationResult ResetField(Item item, ResetFieldItemCommandData field)
        {
            var itemField = item.Fields[new ID(field.FieldId)];

            if (itemField == null)
            {
                return OperationResult.FromValidationError($"{nameof(ResetFieldItemCommand)}: field {field.FieldId} did not exist on the item.");
            }

            itemField.Reset();

            return OperationResult.FromTraceSuccess(SerializationEventIds.ResetField, GetSuccessMessage(field, itemField));
        }

        private string GetSuccessMessage(ResetFieldItemCommandData field, Field itemField)
        {
            var formattedField = $"{itemField.Name} ({itemField.ID})";

            if (field.Version.HasValue)
            {
                return $"> [S] {field.Language}#{field.Version}: {formattedField} reset to standard value";
            }

            if (field.Language != null)
            {
                return $"> [S] {field.Language}: {formattedField} reset to standard value";
            }

            return $"> [S] {formattedField} reset to standard value";
        }
    }
}
