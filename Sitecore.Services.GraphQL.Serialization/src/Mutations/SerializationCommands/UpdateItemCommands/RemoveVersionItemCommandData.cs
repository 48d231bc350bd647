/*
 * Identifies the version to remove; Version is nullable so a missing value fails validation.
 */
using Sitecore.Globalization;
using System;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    internal class RemoveVersionItemCommandData
    {
        public string Language { get; set; }
        public int? Version { get; set; }
    }
}
