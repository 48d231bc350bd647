/*
 * One field value as read from an item, already in its on-disk form.
 */
using System;
using Sitecore.Data.Fields;
using Sitecore.DevEx.Serialization.Models;

namespace Sitecore.Services.GraphQL.Serialization.Models
{
    internal class ItemFieldValue : IItemFieldValue
    {
        public ItemFieldValue(Field field, string value, Guid? blobId)
        {
            FieldId = field.ID.Guid;
            NameHint = field.Name;
            Value = value;
            BlobId = blobId;
        }

        public Guid FieldId { get; }

        public string NameHint { get; }

        public string Value { get; }

        public Guid? BlobId { get; }
    }
}
