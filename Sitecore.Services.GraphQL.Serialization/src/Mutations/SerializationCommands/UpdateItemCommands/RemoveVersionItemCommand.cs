using Newtonsoft.Json.Linq;
using Sitecore.Data.Items;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Globalization;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    /// <summary>
    /// Represents a Sitecore item update command that will remove an explicit version of an item (with language)
    /// </summary>
    internal class RemoveVersionItemCommand : UpdateItemCommandBase<RemoveVersionItemCommandData>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RemoveVersionItemCommand" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        public RemoveVersionItemCommand(UpdateItemCommandData command, UpdateItemCommandContext context) : base(command, context)
        {
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override RemoveVersionItemCommandData ConvertDataModel(JToken jsonData)
        {
            return jsonData.ToObject<RemoveVersionItemCommandData>();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(UpdateItemCommandData command, UpdateItemCommandContext context, RemoveVersionItemCommandData dataModel)
        {
            if (dataModel == null)
            {
                return OperationResult.FromValidationError($"{nameof(RemoveVersionItemCommand)}: data was null. Expected {{ language: 'lang', version: num }}");
            }

            if (!dataModel.Version.HasValue)
            {
                return OperationResult.FromValidationError($"{nameof(RemoveVersionItemCommand)}: data missing 'version' property.");
            }

            if (string.IsNullOrWhiteSpace(dataModel.Language) || !Language.TryParse(dataModel.Language, out var _))
            {
                return OperationResult.FromValidationError($"{nameof(RemoveVersionItemCommand)}: data missing or invalid 'language' code '{dataModel.Language}'.");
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
        protected override OperationResult Execute(UpdateItemCommandData commandData, UpdateItemCommandContext context, RemoveVersionItemCommandData dataModel)
        {
            var item = ItemVersionResolver.ResolveTargetVersion(context.TargetItem, dataModel.Language, dataModel.Version, out bool addedNewVersion);
            if (addedNewVersion)
            {
                return OperationResult.FromValidationError($"{nameof(RemoveVersionItemCommand)}: Version to remove {item.Uri} did not exist.");
            }

            // The version resolver may have provided us with a different item than the target item
            // since we want to remove an existing, explicit version
            if (item.Uri != context.TargetItem.Uri)
            {
                context.UpdateTargetItem(item);
            }

            return RemoveVersion(context.TargetItem);
        }

        private OperationResult RemoveVersion(Item item)
        {
            // This is a move to the recycle bin.
            item.RecycleVersion();
            return OperationResult.FromTraceSuccess(SerializationEventIds.RemovedVersion, $"> [D] {item.Language.Name}#{item.Version.Number}");
        }
    }
}
