using Newtonsoft.Json.Linq;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DevEx;
using Sitecore.DevEx.Logging;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using System;
using System.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
    /// <summary>
    /// Represents a abstract base of a serialization command.
    /// </summary>
    internal abstract class SerializationCommandBase<T> : ISerializationCommand
    {
        private readonly T _dataModel;
        private readonly SerializationCommandData _model;

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializationCommandBase{T}" /> class.
        /// </summary>
        /// <param name="model">The model.</param>
        protected SerializationCommandBase(SerializationCommandData model)
        {
            _model = model.ThrowIfNull(nameof(model));
            _dataModel = ConvertDataModel(model.Data);
        }

        /// <summary>
        /// Converts and validates data model in relation to the concrete command.
        /// </summary>
        /// <param name="jsonData">The json data.</param>
        /// <returns>An instance of the data model specific to this command type.</returns>
        protected abstract T ConvertDataModel(JToken jsonData);


        /// <summary>
        /// Validates this command.
        /// </summary>
        /// <returns>The performance status of this operation.</returns>
        public OperationResult Validate()
        {
            var result = new OperationResult();

            if (_model.ItemId == default(Guid))
            {
                result.Chain(OperationResult.FromValidationError("ItemId was not a valid GUID."));
            }

            if (string.IsNullOrWhiteSpace(_model.Database))
            {
                result.Chain(OperationResult.FromValidationError($"Database was null or empty in command for item {_model.ItemId}"));
            }

            return result.Chain(ValidateDataModel(_dataModel));
        }

        /// <summary>
        /// Validates the data model specifically in relation to this concrete command.
        /// </summary>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's validation step.</returns>
        protected abstract OperationResult ValidateDataModel(T dataModel);

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <returns>The performance status of this operation.</returns>
        public OperationResult Execute()
        {
            return Execute(_model, _dataModel);
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="dataModel">The data model.</param>
        /// <returns>The performance status of this command's execution step.</returns>
        protected abstract OperationResult Execute(SerializationCommandData command, T dataModel);

        /// <summary>
        /// Fetches the database instance specified in the command data.
        /// </summary>
        /// <returns>The target database for this operation.</returns>
        protected Database FetchTargetDatabase()
        {
            return Factory.GetDatabase(_model.Database);
        }

        /// <summary>
        /// Tries to fetch the result item as specified in the command data.
        /// </summary>
        /// <param name="result">The result item.</param>
        /// <param name="failureResult">The failure result.</param>
        /// <returns><c>true</c> if the result was found, <c>false</c> otherwise. If false, the failure result is populated.</returns>
        protected bool TryFetchTargetItem(out Item result, out OperationResult failureResult)
        {
            result = FetchTargetDatabase().GetItem(new ID(_model.ItemId));
            failureResult = null;
            if (result == null)
            {
                failureResult =  OperationResult.FromValidationError($"Item {_model.ItemId} did not exist.");
                return false;
            }

            if (result.ParentID.Guid != _model.ParentId)
            {
                failureResult =  OperationResult.FromValidationError($"Received command for existing item {_model.ItemId}, but its serialized parent ID {_model.ParentId} did not match the database parent ID {result.ParentID.Guid}. This indicates that the item may have been moved away from a serialized location, and updates to it are not allowed.");
                return false;
            }

            return true;
        }
    }
}
