using Newtonsoft.Json.Linq;
using Sitecore.DevEx;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Execution;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    /// <summary>
    /// Represents a Sitecore update item command.
    /// </summary>
    internal class UpdateItemCommand : SerializationCommandBase<IReadOnlyList<UpdateItemCommandData>>
    {
        private readonly SerializationCommandData _model;
        private readonly UpdateItemCommandFactory _updateCommandFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateItemCommand" /> class.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="updateCommandFactory">The update command factory.</param>
        public UpdateItemCommand(SerializationCommandData model, UpdateItemCommandFactory updateCommandFactory) : base(model)
        {
            _model = model;
            _updateCommandFactory = updateCommandFactory.ThrowIfNull(nameof(updateCommandFactory));
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override IReadOnlyList<UpdateItemCommandData> ConvertDataModel(JToken jsonData)
        {
            return jsonData.ToObject<List<UpdateItemCommandData>>();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(IReadOnlyList<UpdateItemCommandData> dataModel)
        {
            var result = new OperationResult($"[U] {_model.ItemId}");

            if (dataModel == null || dataModel.Count == 0)
            {
                return result.Chain(OperationResult.FromValidationError("UpdateItemCommand: No update sub-commands were passed. Nothing to execute."));
            }

            return result;
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's execution step.</returns>
        protected override OperationResult Execute(SerializationCommandData command, IReadOnlyList<UpdateItemCommandData> dataModel)
        {
            var result = new OperationResult($"[U] {_model.ItemId}");

            if (!TryFetchTargetItem(out var target, out var failureResult))
            {
                return failureResult;
            }

            result.Name = "[U] " + target.GetDisplayIdentifier();

            var commandContext = new UpdateItemCommandContext(target);

            try
            {
                var updateCommands = dataModel.Select(data => _updateCommandFactory.CreateCommand(data, commandContext)).ToArray();
                var executionResult = ExecuteFromCommandList(target, updateCommands);
                commandContext.CompleteEditingTargetItem();
                return result.Chain(executionResult);
            }
            catch (Exception ex)
            {
                commandContext.CancelEditingTargetItem();

                // Wrap the exception and report it as a failed result.
                var executionException = new InvalidOperationException("Error while processing UpdateItemCommand for item " + target.Paths.FullPath, ex);
                return result.Chain(OperationResult.FromException(executionException));
            }
        }

        /// <summary>
        /// Executes the update commands from the command list.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="updateCommands">The update commands.</param>
        private OperationResult ExecuteFromCommandList(Data.Items.Item item, IList<ISerializationCommand> updateCommands)
        {
            var validationSuccessful = updateCommands.TryValidate(out var validationResults);

            if (!validationSuccessful)
            {
                return new OperationResult().Chain(validationResults);
            }

            var result = OperationResult.FromVerboseSuccess(SerializationEventIds.Updated, "[U] " + item.GetDisplayIdentifier());

            // Template change must be executed first if it is present.
            // The commands handle the no-op if the change was already done
            result.Chain(updateCommands.OfType<ChangeTemplateItemCommand>().Select(cmd => cmd.Execute()));

            if (!result.Success)
            {
                return result;
            }

            // Renames are executed next, ahead of the remaining commands
            result.Chain(updateCommands.OfType<RenameItemCommand>().Select(cmd => cmd.Execute()));
            if (!result.Success)
            {
                return result;
            }

            // The template may have changed -> reset the template engine if the item is a template
            ResetTemplateEngineIfItemIsTemplate(item);

            foreach (var updateCommand in updateCommands)
            {
                if (updateCommand is ChangeTemplateItemCommand || updateCommand is RenameItemCommand)
                {
                    continue;
                }
                result.Chain(updateCommand.Execute());
            }

            return result;
        }

        private void ResetTemplateEngineIfItemIsTemplate(Data.Items.Item target)
        {
            var templateEngine = target.Database.Engines.TemplateEngine;

            // We need to reset the template engine if the changed item is a template so that we get the latest
            if (!templateEngine.IsTemplatePart(target))
            {
                return;
            }

            // Template engine caches template data. We'll
            // reset the engine here to clear the old one
            templateEngine.Reset();
        }
    }
}
