/*
 * Moves an existing item under a new parent, where the command's data is the new parent's GUID.
 * Validation checks only that a GUID was given. Execution fetches the item and warns, without
 * moving, when the parent already matches. It fails when the new parent is missing, and otherwise
 * moves the item and renames the result to show the old and new paths.
 */
namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
	using System;

	using Newtonsoft.Json.Linq;

	using Sitecore.Data;
	using Sitecore.DevEx.Logging;
	using Sitecore.DevEx.Serialization.Logging;
	using Sitecore.Services.GraphQL.Serialization.GraphTypes;

	internal class MoveItemCommand : SerializationCommandBase<Guid?>
	{
		/// <summary>
		/// Kept so ValidateDataModel can include the item ID in the result name.
		/// </summary>
		private readonly SerializationCommandData _model;

		public MoveItemCommand(SerializationCommandData model)
			: base(model)
		{
			_model = model;
		}

		protected override Guid? ConvertDataModel(JToken jsonData)
		{
			// A null or missing token deserializes to null, which validation then reports.
			return jsonData.ToObject<Guid?>();
		}

		protected override OperationResult ValidateDataModel(Guid? dataModel)
		{
			// Without a parent GUID the name shows Guid.Empty as the target.
			var result = new OperationResult($"[M] {_model.ItemId} to {dataModel ?? Guid.Empty}");

			if (!dataModel.HasValue)
			{
				result.Chain(OperationResult.FromValidationError($"The new parent ID was null or empty. Ensure the data parameter is set to a valid GUID of the new parent item ID."));
			}

			return result;
		}

		protected override OperationResult Execute(SerializationCommandData command, Guid? dataModel)
		{
			var result = new OperationResult($"[M] {command.ItemId} to {dataModel ?? Guid.Empty}");

			// Value assumes validation has already passed; a null here would throw.
			var newParent = dataModel.Value;

			if (!this.TryFetchTargetItem(out var item, out var fetchError))
			{
				return result.Chain(fetchError);
			}

			// NOTICE: This inspection should remain in place to detect
			// potential non-incremental commands being sent
			if (item.ParentID.Equals(newParent))
			{
				return result.Chain(OperationResult.FromValidationWarning($"{item.GetDisplayIdentifier()} received move command but the existing parent ID already matched the moved parent ID. This indicates sending extraneous commands."));
			}

			var database = this.FetchTargetDatabase();
			var newParentItem = database.GetItem(new ID(newParent));

			if (newParentItem == null)
			{
				return result.Chain(OperationResult.FromValidationError($"New parent item {dataModel.Value} did not exist."));
			}

			// Full paths are read before and after MoveTo; for example "[M] /sitecore/content/A to
			// /sitecore/content/B/A".
			var prevPath = item.Paths.FullPath;
			item.MoveTo(newParentItem);
			var newPath = item.Paths.FullPath;

			result.Name = $"[M] {prevPath} to {newPath}";

			return result.Chain(OperationResult.FromVerboseSuccess(SerializationEventIds.Moved, result.Name));
		}
	}
}
