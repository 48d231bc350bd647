/*
 * Creates a new Sitecore item from JSON item data and then writes its fields. The JSON is
 * deserialized into the nested data classes through a camel-case serializer. Validation checks
 * only that the item data exists and has an ID. Execution checks that the template and parent
 * exist and that the ID is not taken, then creates the item under that ID. Shared, unversioned and
 * versioned field updates are then applied through one shared edit context, which is completed or
 * cancelled as a whole.
 */
namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;

	using Newtonsoft.Json.Converters;
	using Newtonsoft.Json.Linq;
	using Newtonsoft.Json.Serialization;

	using global::Sitecore.Configuration;
	using Sitecore.Data;
	using Sitecore.Data.Items;
	using Sitecore.Data.Managers;
	using Sitecore.Data.Templates;
	using Sitecore.DevEx.Logging;
	using Sitecore.DevEx.Serialization;
	using Sitecore.DevEx.Serialization.Execution;
	using Sitecore.DevEx.Serialization.Logging;
	using Sitecore.DevEx.Serialization.Models;
	using Sitecore.Services.GraphQL.Serialization.GraphTypes;
	using Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands;

	using JsonSerializer = Newtonsoft.Json.JsonSerializer;

	internal class CreateItemCommand : SerializationCommandBase<IItemData>
	{
		public CreateItemCommand(SerializationCommandData model)
			: base(model)
		{
		}

		protected override IItemData ConvertDataModel(JToken jsonData)
		{
			return jsonData.ToObject<JsonItemData>(Serializer);
		}

		protected override OperationResult ValidateDataModel(IItemData dataModel)
		{
			// The display identifier is used when data is present; otherwise the result is named
			// "[A] no item data".
			var result = new OperationResult($"[A] {dataModel?.GetDisplayIdentifier() ?? "no item data"}");

			if (dataModel == null)
			{
				return result.Chain(OperationResult.FromValidationError("CreateItemCommand: item data was null"));
			}

			// An empty GUID counts as an invalid ID.
			if (dataModel.Id == default)
			{
				return result.Chain(OperationResult.FromValidationError("CreateItemCommand: invalid item ID"));
			}

			return result;
		}

		protected override OperationResult Execute(SerializationCommandData command, IItemData dataModel)
		{
			var result = new OperationResult($"[A] {dataModel.GetDisplayIdentifier()}");

			// An empty template GUID fails without a lookup; otherwise TemplateExists may reset
			// the template engine once before giving up.
			if (dataModel.TemplateId == default || !this.TemplateExists(dataModel.TemplateId))
			{
				return result.Chain(OperationResult.FromValidationError($"Template ID {dataModel.TemplateId} did not exist"));
			}

			if (dataModel.ParentId == default || !this.TryFetchParentItem(dataModel.ParentId, out var parentItem))
			{
				return result.Chain(OperationResult.FromValidationError($"Parent ID {dataModel.ParentId} did not exist"));
			}

			// Here a successful fetch means failure: the target ID must not exist yet.
			if (this.TryFetchTargetItem(out var conflictingItem, out var fetchError))
			{
				return result.Chain(OperationResult.FromValidationError($"Item with ID {dataModel.Id} already existed in Sitecore ({conflictingItem.GetDisplayIdentifier()}). This indicates sending a create instead of an update command."));
			}

			var templateId = new ID(dataModel.TemplateId);
			var id = new ID(dataModel.Id);
			// The item is created with the ID from the data, so the serialized ID is kept.
			var newItem = ItemManager.CreateItem(dataModel.Name, parentItem, templateId, id);

			if (newItem == null)
			{
				return result.Chain(OperationResult.FromValidationError("Internal error creating new item. Try restarting this Sitecore instance."));
			}

			// Resetting after creating a template field lets later commands in the same request
			// see the changed template.
			this.ResetTemplateEngineIfItemIsTemplateField(newItem);

			// Every field command shares this context, so all field writes are committed or
			// cancelled together.
			var updateContext = new UpdateItemCommandContext(newItem);
			var updateFieldCommands = this.GetUpdateFieldCommands(dataModel, updateContext);

			try
			{
				var updateResult = OperationResult.FromVerboseSuccess(
					SerializationEventIds.Created,
					$"[A] {dataModel.GetDisplayIdentifier()}");

				updateResult.Chain(updateFieldCommands.Select(cmd => cmd.Execute()));

				// Any failed field command cancels the edit for all fields of the item.
				if (updateResult.Success)
				{
					updateContext.CompleteEditingTargetItem();
				}
				else
				{
					updateContext.CancelEditingTargetItem();
				}

				result = result.Chain(updateResult);
			}
			catch (Exception ex)
			{
				// An exception while updating fields also cancels the shared edit, and it is
				// reported with the item path.
				updateContext.CancelEditingTargetItem();

				var exception = new InvalidOperationException(
					$"Error while processing item {dataModel.Path}", ex);

				result = result.Chain(OperationResult.FromException(exception));
			}

			return result;
		}

		/// <summary>
		/// Looks up the parent in the command's target database and returns false when it is
		/// missing.
		/// </summary>
		private bool TryFetchParentItem(Guid parentGuid, out Item parentItem)
		{
			var database = this.FetchTargetDatabase();
			var parentId = new ID(parentGuid);
			parentItem = database.GetItem(parentId);

			return parentItem != null;
		}

		/// <summary>
		/// Looks up the template and, if it is missing, resets the template engine once and tries
		/// again; it is virtual so subclasses can change the check.
		/// </summary>
		protected virtual bool TemplateExists(Guid templateGuid)
		{
			var database = this.FetchTargetDatabase();
			var templateId = new ID(templateGuid);
			var template = database.Engines.TemplateEngine.GetTemplate(templateId);

			if (template == null)
			{
				// Re-initialize template system to detect any new templates
				// possibly created prior to this item create operation
				database.Engines.TemplateEngine.Reset();

				template = database.Engines.TemplateEngine.GetTemplate(templateId);
			}

			if (template == null) return false;

			return true;
		}

		/// <summary>
		/// Builds one Save command per field: shared fields first, then unversioned fields per
		/// language, then versioned fields per version.
		/// </summary>
		private IList<ISerializationCommand> GetUpdateFieldCommands(IItemData itemData, UpdateItemCommandContext context)
		{
			var commands = new List<ISerializationCommand>();

			foreach (var field in itemData.SharedFields)
			{
				commands.Add(new UpdateFieldItemCommand(ItemUpdateCommands.Save, context, this.ConvertSharedField(field)));
			}

			foreach (var language in itemData.UnversionedFields)
			{
				foreach (var field in language.Fields)
				{
					commands.Add(new UpdateFieldItemCommand(ItemUpdateCommands.Save, context, this.ConvertUnversionedField(field, language)));
				}
			}

			foreach (var version in itemData.Versions)
			{
				foreach (var field in version.Fields)
				{
					commands.Add(new UpdateFieldItemCommand(ItemUpdateCommands.Save, context, this.ConvertVersionedField(field, version)));
				}
			}

			return commands;
		}

		/// <summary>
		/// Shared fields carry no language or version, which is what marks them as shared.
		/// </summary>
		private UpdateFieldItemCommandData ConvertSharedField(IItemFieldValue fieldValue)
		{
			return new UpdateFieldItemCommandData
			{
				FieldId = fieldValue.FieldId,
				BlobId = fieldValue.BlobId,
				Value = fieldValue.Value
			};
		}

		private UpdateFieldItemCommandData ConvertUnversionedField(IItemFieldValue fieldValue, IItemLanguage language)
		{
			var result = this.ConvertSharedField(fieldValue);

			result.Language = language.Language;

			return result;
		}

		/// <summary>
		/// Versioned fields carry both the language and the version number of their version.
		/// </summary>
		private UpdateFieldItemCommandData ConvertVersionedField(IItemFieldValue fieldValue, IItemVersion version)
		{
			var result = this.ConvertSharedField(fieldValue);

			result.Language = version.Language;
			result.Version = version.VersionNumber;

			return result;
		}

		private void ResetTemplateEngineIfItemIsTemplateField(Item item)
		{
			if (item.TemplateID.Equals(global::Sitecore.TemplateIDs.TemplateField))
			{
				item.Database.Engines.TemplateEngine.Reset();
			}
		}

		#region Json Conversion

		/// <summary>
		/// Reads camel-case JSON property names. TypeNameHandling None keeps the JSON from choosing
		/// CLR types, and the interface converters map each item interface to the concrete classes
		/// below. Enums are read as strings.
		/// </summary>
		private static readonly JsonSerializer Serializer = JsonSerializer.Create(new global::Newtonsoft.Json.JsonSerializerSettings
		{
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			TypeNameHandling = global::Newtonsoft.Json.TypeNameHandling.None,
			Converters = new List<global::Newtonsoft.Json.JsonConverter>
			{
				new JsonInterfaceConverter<IItemVersion, JsonItemVersion>(),
				new JsonInterfaceConverter<IItemLanguage, JsonItemLanguage>(),
				new JsonInterfaceConverter<IItemFieldValue, JsonItemFieldValue>(),
				new JsonItemPathConverter(),
				new StringEnumConverter()
			}
		});

		[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
		protected class JsonItemData : IItemData
		{
			public Guid Id { get; set; }

			public Guid ParentId { get; set; }

			public Guid TemplateId { get; set; }

			public ItemPath Path { get; set; }

			public string DataSignature { get; set; }

			public string Name { get; set; }

			public Guid BranchId { get; set; }

			public IEnumerable<IItemFieldValue> SharedFields { get; set; }

			public IEnumerable<IItemLanguage> UnversionedFields { get; set; }

			public IEnumerable<IItemVersion> Versions { get; set; }
		}

		[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
		protected class JsonItemLanguage : IItemLanguage
		{
			public IEnumerable<IItemFieldValue> Fields { get; set; }

			public string Language { get; set; }
		}

		[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
		protected class JsonItemVersion : IItemVersion
		{
			public IEnumerable<IItemFieldValue> Fields { get; set; }

			public string Language { get; set; }

			public int VersionNumber { get; set; }
		}

		[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
		protected class JsonItemFieldValue : IItemFieldValue
		{
			public Guid FieldId { get; set; }

			public string NameHint { get; set; }

			public string Value { get; set; }

			/// <summary>
			/// Nullable, so a field without a blob deserializes to null.
			/// </summary>
			public Guid? BlobId { get; set; }
		}

		#endregion
	}
}
