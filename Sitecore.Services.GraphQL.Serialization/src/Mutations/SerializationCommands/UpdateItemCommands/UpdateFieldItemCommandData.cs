/*
 * Holds the field update payload. Value is formatted field text or Base64 blob content, and a
 * Version requires a Language.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class UpdateFieldItemCommandData
    {
        public Guid FieldId { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
        public string Value { get; set; }
        public Guid? BlobId { get; set; }
    }
}
