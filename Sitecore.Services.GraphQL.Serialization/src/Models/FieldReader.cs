/*
 * Reads an item's own field values of one scope (shared, unversioned or versioned) into the
 * serialization model, in their on-disk form: each value goes through FieldFormat, and a blob field
 * carries its blob ID with the blob's data base64-encoded. Standard values are not read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.DevEx.Serialization.Models;
using Sitecore.Services.GraphQL.Serialization.Formatting;

namespace Sitecore.Services.GraphQL.Serialization.Models
{
    /// <summary>
    /// Returns a new list on each call and never keeps any item state, so one reader can serve the
    /// shared, unversioned and versioned reads of the same item.
    /// </summary>
    internal class FieldReader
    {
        private readonly DefaultTemplateManager _templateManager;

        public FieldReader(DefaultTemplateManager templateManager)
        {
            _templateManager = templateManager ?? throw new ArgumentNullException(nameof(templateManager));
        }

        public enum FieldReadType
        {
            Shared,
            Unversioned,
            Versioned
        }

        public List<IItemFieldValue> ParseFields(Item item, FieldReadType readType)
        {
            var result = new List<IItemFieldValue>();
            // A template the manager cannot find gives an empty list rather than an exception, so
            // the item is written with no fields of this scope.
            var template = _templateManager.GetTemplate(item.TemplateID, item.Database);
            if (template == null)
            {
                return result;
            }

            foreach (var templateField in template.GetFields())
            {
                // The shared flag is tested first, so a field flagged both shared and unversioned
                // is read only when Shared is asked for.
                var fieldReadType = templateField.IsShared ? FieldReadType.Shared : templateField.IsUnversioned ? FieldReadType.Unversioned : FieldReadType.Versioned;
                var field = item.Fields[templateField.ID];
                // The field is null when the item has no field for this template field ID; the
                // null value that results is skipped below, just like a field with no value.
                var value = field?.GetValue(false, false, false, false, true);
                // Each call walks every template field and keeps only those of the requested
                // scope, so the three scopes never overlap.
                if (fieldReadType != readType || value == null)
                {
                    continue;
                }

                // A blob field is read as a blob only when its stored value parses as a GUID, and
                // that GUID becomes the blob ID. Any other value, blob field or not, goes through
                // FieldFormat by field type and carries no blob ID.
                result.Add(field.IsBlobField && Guid.TryParse(value, out var blobId)
                    ? new ItemFieldValue(field, ReadBlob(field), blobId)
                    : new ItemFieldValue(field, FieldFormat.Format(value, field.Type), null));
            }

            return result;
        }

        private static string ReadBlob(Field field)
        {
            using (var stream = field.GetBlobStream())
            using (var buffer = new MemoryStream())
            {
                // A null stream copies nothing, so the blob is written as an empty base64 string
                // rather than failing.
                stream?.CopyTo(buffer);
                return Convert.ToBase64String(buffer.ToArray());
            }
        }
    }
}
