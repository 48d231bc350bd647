/*
 * Field to reset; Language and Version are optional, but a Version without a Language fails
 * validation.
 */
using Sitecore.Globalization;
using System;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class ResetFieldItemCommandData
    {
        public Guid FieldId { get; set; }
        public string Language { get; set; }
        public int? Version { get; set; }
    }
}
