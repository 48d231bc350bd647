/*
 * Applies one field value to the target item as an item update command. Its data comes either from
 * JSON on the command or from a prebuilt UpdateFieldItemCommandData. Validation checks the field
 * ID, the language and version pairing, and the presence of a value. Execution resolves or creates
 * the language version, switches the shared context to it and opens editing. Then it writes either
 * a blob stream or a plain field value and chains trace messages into one OperationResult.
 */
using System;
using System.IO;
using GraphQL;
using Newtonsoft.Json.Linq;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.DevEx;
using Sitecore.DevEx.Logging;
using Sitecore.DevEx.Serialization.Logging;
using Sitecore.Diagnostics;
using Sitecore.Services.GraphQL.Serialization.Formatting;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class UpdateFieldItemCommand : UpdateItemCommandBase<UpdateFieldItemCommandData>
    {
        /// <summary>
        /// Set to true only by the constructor that takes prebuilt data; when false, a value equal
        /// to the current one produces a validation warning instead of a trace success.
        /// </summary>
        private readonly bool _ignoreIdenticalFieldValues;
        private readonly UpdateFieldItemCommandData _fieldData;

        public UpdateFieldItemCommand(Sitecore.DevEx.Serialization.Execution.ItemUpdateCommands sourceCommand, UpdateItemCommandContext context, UpdateFieldItemCommandData fieldData)
            : base(new UpdateItemCommandData { Command = sourceCommand }, context)
        {
            // Stores the supplied data; ConvertDataModel then returns it instead of reading the
            // command's JSON.
            this._fieldData = fieldData.ThrowIfNull(nameof(fieldData));
            this._ignoreIdenticalFieldValues = true;
        }

        /// <summary>
        /// Used by UpdateItemCommandFactory, so the data is deserialized from the command JSON and
        /// identical values are reported as warnings.
        /// </summary>
        public UpdateFieldItemCommand(UpdateItemCommandData command, UpdateItemCommandContext context)
            : base(command, context)
        {            
        }

        protected override UpdateFieldItemCommandData ConvertDataModel(JToken jsonData)
        {
            // Called lazily from the base class, after this constructor has run, so _fieldData is
            // already assigned when the choice is made.
            return this._fieldData != null ? this._fieldData : jsonData.ToObject<UpdateFieldItemCommandData>();
        }

        protected override OperationResult ValidateDataModel(UpdateItemCommandData command, UpdateItemCommandContext context, UpdateFieldItemCommandData dataModel)
        {
            if (dataModel == null) return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: field data to set was null.");

            if (dataModel.FieldId == Guid.Empty)
            {
                return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: field data was missing field ID.");
            }

            // A version number without a language can't identify a versioned field, so it is
            // rejected before execution.
            if (dataModel.Version.HasValue && string.IsNullOrWhiteSpace(dataModel.Language))
            {
                return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: field data specified a target version, but not a target language. A versioned field would always have a language.");
            }

            if (dataModel.Language != null && !Globalization.Language.TryParse(dataModel.Language, out var _))
            {
                return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: field data specified invalid language code '{dataModel.Language}'.");
            }

            // Null is rejected while an empty string is allowed, so clearing a field and resetting
            // it stay separate commands.
            if (dataModel.Value == null)
            {
                return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: field data specified a null field value. Blank fields should be empty strings. To reset a field to standard values, use a 'reset' command.");
            }

            return new OperationResult(true);
        }

        protected override OperationResult Execute(UpdateItemCommandData commandData, UpdateItemCommandContext context, UpdateFieldItemCommandData dataModel)
        {
            // May return a different version of the same item and can add a new version;
            // addedNewVersion reports that.
            var resolvedVersion = ItemVersionResolver.ResolveTargetVersion(context.TargetItem, dataModel.Language, dataModel.Version, out var addedNewVersion);
            if (resolvedVersion.Uri != context.TargetItem.Uri)
            {
                // UpdateTargetItem ends any edit on the previous version before switching, so
                // later edits apply to the resolved version.
                context.UpdateTargetItem(resolvedVersion);
            }

            var result = new OperationResult(true);
            if (addedNewVersion)
            {
                // For example, a new version 2 in English is traced as "[A] en#2".
                result.Chain(OperationResult.FromTraceSuccess(SerializationEventIds.AddedVersion, $"[A] {resolvedVersion.Language}#{resolvedVersion.Version.Number}"));
            }

            // allow updates to the item's statistics
            context.StartEditingTargetItem();

            return result.Chain(PasteField(context.TargetItem, dataModel));
        }

        private OperationResult PasteField(Item item, UpdateFieldItemCommandData field)
        {
            // The field is looked up by ID; a missing field fails only this command with a
            // validation error.
            if (!(item.Fields[new ID(field.FieldId)] is Field itemField))
            {
                return OperationResult.FromValidationError($"{nameof(UpdateFieldItemCommand)}: Field {field.FieldId} did not exist on the item.");
            }

            if (itemField.IsBlobField)
            {
                // A blob field stores its blob ID as text. If the text isn't a GUID, TryParse
                // leaves existingBlobId as Guid.Empty, so the removal checks below skip it.
                bool blobRetrievalSucceeded = Guid.TryParse(itemField.Value, out var existingBlobId);
                // No incoming blob ID means the field should be empty: any existing blob stream is
                // removed and the field value cleared.
                if (!field.BlobId.HasValue)
                {
                    if (!blobRetrievalSucceeded) return new OperationResult(true);
                    if (existingBlobId == Guid.Empty) return new OperationResult(true);
                    ItemManager.RemoveBlobStream(existingBlobId, item.Database);
                    itemField.SetValue(string.Empty, true);
                    return new OperationResult(true);
                }
                
                // Same blob ID means same content, so nothing is written.
                if (blobRetrievalSucceeded && existingBlobId == field.BlobId.Value)
                {
                    return new OperationResult(true); // equal values
                }

                // For blob fields, Value carries the blob content as Base64.
                var decodedValue = Convert.FromBase64String(field.Value);
                if (existingBlobId != Guid.Empty)
                {
                    // values are different
                    ItemManager.RemoveBlobStream(existingBlobId, item.Database);
                }

                // The new stream is stored under the incoming blob ID, and the field then points
                // at that ID as a GUID string.
                ItemManager.SetBlobStream(new MemoryStream(decodedValue, false), field.BlobId.Value, item.Database);
                itemField.SetValue(MainUtil.GuidToString(field.BlobId.Value), true);
                return new OperationResult(true);
            }

            // decode new field value
            var newValue = FieldFormat.Unformat(field.Value, itemField.Type);
            // The stored value is compared as raw text against the unformatted incoming value
            // using an ordinal comparison, so differences in case count.
            var existingValue = itemField.GetValue(false, false, false, false, true);
            // A null result from Unformat is not written and falls through to the identical-value
            // handling below.
            if (newValue != null && !newValue.Equals(existingValue, StringComparison.Ordinal))
            {
                itemField.SetValue(newValue, true);

                // we intentionally don't pass newValue here to avoid leaking field value outside the system in logs
                return OperationResult.FromTraceSuccess(SerializationEventIds.UpdatedField, GetSuccessMessage(itemField, field));
            }

            // Only commands built from JSON reach this warning; prebuilt data reports identical
            // values as a success.
            if (!this._ignoreIdenticalFieldValues)
            {
                return OperationResult.FromValidationWarning($"{nameof(UpdateFieldItemCommand)} Field {itemField.Name} (ID: {itemField.ID}) received a set value command, but its value was already equal to the value to set. This indicates sending extraneous commands.");
            }

            return OperationResult.FromTraceSuccess(SerializationEventIds.UpdatedField, GetSuccessMessage(itemField, field));
        }

        /// <summary>
        /// Builds the trace text from language and version. For example, version 3 in English gives
        /// "&gt; [U] en#3: Title ({id})", and a language without a version gives "&gt; [U] en:
        /// Title ({id})".
        /// </summary>
        private string GetSuccessMessage(Field field, UpdateFieldItemCommandData data)
        {
            if (data.Version.HasValue)
            {
                return $"> [U] {data.Language}#{data.Version}: {field.Name} ({field.ID})";
            }

            if (data.Language != null)
            {
                return $"> [U] {data.Language}: {field.Name} ({field.ID})";
            }
            
            // Specific to non-versioned, shared fields
            return $"> [U] {field.Name} ({field.ID})";
        }
    }
}
