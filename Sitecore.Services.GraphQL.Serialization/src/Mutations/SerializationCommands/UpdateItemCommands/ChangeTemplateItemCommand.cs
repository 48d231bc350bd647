using Newtonsoft.Json.Linq;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using System;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    /// <summary>
    /// Represents a Sitecore item update command that will change an item's template
    /// </summary>
    internal class ChangeTemplateItemCommand : UpdateItemCommandBase<Guid>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeTemplateItemCommand" /> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        public ChangeTemplateItemCommand(UpdateItemCommandData command, UpdateItemCommandContext context) : base(command, context)
        {
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected override Guid ConvertDataModel(JToken jsonData)
        {
            return jsonData.ToObject<Guid>();
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected override OperationResult ValidateDataModel(UpdateItemCommandData command, UpdateItemCommandContext context, Guid dataModel)
        {
            if (dataModel == default(Guid))
            {
                return OperationResult.FromValidationError($"{nameof(ChangeTemplateItemCommand)}: data was null. Expected a GUID value.");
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
        protected override OperationResult Execute(UpdateItemCommandData commandData, UpdateItemCommandContext context, Guid dataModel)
        {
            var targetItem = context.TargetItem;

            if (targetItem.TemplateID.Guid == dataModel)
            {
                return OperationResult.FromValidationWarning($"{nameof(ChangeTemplateItemCommand)}: the template already matched the target. This indicates sending extraneous commands.");
            }

            var oldTemplate = targetItem.Template;
            var newTemplate = targetItem.Database.Templates[new Data.ID(dataModel)];

            if (newTemplate == null)
            {
                return OperationResult.FromValidationError($"{nameof(ChangeTemplateItemCommand)}: target template '{dataModel}' did not exist.");
            }

            context.StartEditingTargetItem();

            try
            {
                targetItem.ChangeTemplate(newTemplate);
            }
            catch
            {
                // Fall back to changing the template through the template manager
                lock (targetItem.SyncRoot)
                {
                    var sourceTemplate = TemplateManager.GetTemplate(targetItem);
                    var targetTemplate = TemplateManager.GetTemplate(newTemplate.ID, targetItem.Database);
                    Sitecore.Diagnostics.Error.AssertNotNull(targetTemplate, "Could not get target in ChangeTemplate");
                    if (sourceTemplate == null)
                        sourceTemplate = targetTemplate;
                    var changeList = sourceTemplate.GetTemplateChangeList(targetTemplate);
                    TemplateManager.ChangeTemplate(targetItem, changeList);
                }
            }
            targetItem.Editing.EndEdit();

            context.ReloadTargetItem();

            return OperationResult.FromTraceSuccess(SerializationEventIds.ChangedTemplate, $"> [T] Template changed from {oldTemplate?.Name} ({oldTemplate?.ID}) to {newTemplate.Name} ({newTemplate.ID})");
        }
    }
}
