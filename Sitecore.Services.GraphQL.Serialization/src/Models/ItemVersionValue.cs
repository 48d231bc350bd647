/*
 * One stored version of an item: its language, its number and its versioned field values, read by
 * the given field reader.
 */
using System.Collections.Generic;
using Sitecore.Data.Items;
using Sitecore.DevEx.Serialization.Models;

namespace Sitecore.Services.GraphQL.Serialization.Models
{
    internal class ItemVersionValue : IItemVersion
    {
        public ItemVersionValue(Item version, FieldReader fieldReader)
        {
            Language = version.Language.Name;
            VersionNumber = version.Version.Number;
            Fields = fieldReader.ParseFields(version, FieldReader.FieldReadType.Versioned);
        }

        public string Language { get; }

        public int VersionNumber { get; }

        public IEnumerable<IItemFieldValue> Fields { get; }
    }
}
