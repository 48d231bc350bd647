/*
 * Base for item update commands that turn command JSON into a typed model. Validate and Execute
 * both work on the same model: the Lazy converts it once, on first use. Because conversion waits
 * until then, derived constructors finish setting their fields before ConvertDataModel runs. The
 * command data and shared context are required and stay fixed for the command's lifetime.
 */
using System;
using Newtonsoft.Json.Linq;
using Sitecore.DevEx;
using Sitecore.DevEx.Logging;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal abstract class UpdateItemCommandBase<T> : ISerializationCommand
    {
        private readonly UpdateItemCommandData _command;
        private readonly UpdateItemCommandContext _context;
        private readonly Lazy<T> _dataModel;

        protected abstract T ConvertDataModel(JToken jsonData);
        
        protected abstract OperationResult ValidateDataModel(UpdateItemCommandData command, UpdateItemCommandContext context, T dataModel);

        protected abstract OperationResult Execute(UpdateItemCommandData commandData, UpdateItemCommandContext context, T dataModel);
        
        protected UpdateItemCommandBase(UpdateItemCommandData command, UpdateItemCommandContext context)
        {
            this._command = command.ThrowIfNull(nameof(command));
            this._context = context.ThrowIfNull(nameof(context));
            this._dataModel = new Lazy<T>(() =>
            {
                return ConvertDataModel(this._command.Data);
            });
        }

        public OperationResult Validate()
        {
            return ValidateDataModel(this._command, this._context, this._dataModel.Value);
        }

        public OperationResult Execute()
        {
            return Execute(this._command, this._context, this._dataModel.Value);
        }
    }
}
