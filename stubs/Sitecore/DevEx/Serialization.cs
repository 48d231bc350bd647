// Stand-in for the host's serialization model library: the item model, its JSON converters,
// data signatures, history entries, command names and event ids.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Sitecore.DevEx.Serialization.Models;

namespace Sitecore.DevEx.Serialization
{
    public enum TreeScope
    {
        Self, Children, Descendants
    }

    public class JsonItemPathConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(ItemPath);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((ItemPath)value).ToPathString());
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.TokenType == JsonToken.Null ? null : ItemPath.FromPathString((string)reader.Value);
        }
    }

    public class JsonInterfaceConverter<TInterface, TConcrete> : JsonConverter where TConcrete : TInterface
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return serializer.Deserialize<TConcrete>(reader);
        }
    }

    public static class ItemSignatureGenerator
    {
        // One line per identity value, then one per field value (field id, value, blob id), shared
        // fields first, then unversioned by language, then versions by language and number.
        public static string CreateDataSignatureBase(IItemData item)
        {
            var text = new StringBuilder();
            text.AppendLine("id:" + item.Id).AppendLine("parent:" + item.ParentId).AppendLine("template:" + item.TemplateId)
                .AppendLine("branch:" + item.BranchId).AppendLine("name:" + item.Name).AppendLine("path:" + item.Path);
            AppendFields(text, "shared", item.SharedFields);
            foreach (var language in item.UnversionedFields.OrderBy(l => l.Language, StringComparer.Ordinal))
            {
                AppendFields(text, "unversioned " + language.Language, language.Fields);
            }

            foreach (var version in item.Versions.OrderBy(v => v.Language, StringComparer.Ordinal).ThenBy(v => v.VersionNumber))
            {
                AppendFields(text, "version " + version.Language + "#" + version.VersionNumber, version.Fields);
            }

            return text.ToString();
        }

        public static string CreateSignature(string signatureBase)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(signatureBase));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        private static void AppendFields(StringBuilder text, string section, IEnumerable<IItemFieldValue> fields)
        {
            text.AppendLine("[" + section + "]");
            foreach (var field in fields.OrderBy(f => f.FieldId))
            {
                text.AppendLine(field.FieldId + "|" + field.BlobId + "|" + field.Value);
            }
        }
    }
}

namespace Sitecore.DevEx.Serialization.Models
{
    public interface IItemData
    {
        Guid Id { get; }
        Guid ParentId { get; }
        Guid TemplateId { get; }
        Guid BranchId { get; }
        ItemPath Path { get; }
        string Name { get; }
        string DataSignature { get; }
        IEnumerable<IItemFieldValue> SharedFields { get; }
        IEnumerable<IItemLanguage> UnversionedFields { get; }
        IEnumerable<IItemVersion> Versions { get; }
    }

    public interface IItemLanguage
    {
        string Language { get; }
        IEnumerable<IItemFieldValue> Fields { get; }
    }

    public interface IItemVersion
    {
        string Language { get; }
        int VersionNumber { get; }
        IEnumerable<IItemFieldValue> Fields { get; }
    }

    public interface IItemFieldValue
    {
        Guid FieldId { get; }
        string NameHint { get; }
        string Value { get; }
        Guid? BlobId { get; }
    }

    public class ItemPath
    {
        private readonly string _path;

        private ItemPath(string path)
        {
            _path = path;
        }

        public static ItemPath FromPathString(string path) => new ItemPath(path);

        public string ToPathString() => _path;

        public override string ToString() => _path;
    }

    public static class ItemDataExtensions
    {
        public static string GetDisplayIdentifier(this IItemData item) => $"{item.Path} ({item.Id})";
    }

    public enum HistoryActions
    {
        ItemCreation, Remove, Rename, Move
    }

    public class HistoryEntry
    {
        public HistoryEntry(string database, Guid id, string path, HistoryActions changeType)
        {
            Database = database;
            Id = id;
            Path = path;
            ChangeType = changeType;
        }

        public Guid Id { get; }
        public string Database { get; }
        public HistoryActions ChangeType { get; }
        public string Path { get; set; }
        public string OldPath { get; set; }
    }
}

namespace Sitecore.DevEx.Serialization.Execution
{
    public enum ItemCommands
    {
        Update, Create, Remove, Rename, Move
    }

    public enum ItemUpdateCommands
    {
        ChangeTemplate, FieldUpdate, FieldReset, RemoveVersion, Save
    }
}

namespace Sitecore.DevEx.Serialization.Logging
{
    public static class SerializationEventIds
    {
        public static readonly EventId Created = new EventId(1001, nameof(Created));
        public static readonly EventId Moved = new EventId(1002, nameof(Moved));
        public static readonly EventId Recycled = new EventId(1003, nameof(Recycled));
        public static readonly EventId Renamed = new EventId(1004, nameof(Renamed));
        public static readonly EventId Updated = new EventId(1005, nameof(Updated));
        public static readonly EventId AddedVersion = new EventId(1006, nameof(AddedVersion));
        public static readonly EventId UpdatedField = new EventId(1007, nameof(UpdatedField));
        public static readonly EventId ResetField = new EventId(1008, nameof(ResetField));
        public static readonly EventId ChangedTemplate = new EventId(1009, nameof(ChangedTemplate));
        public static readonly EventId RemovedVersion = new EventId(1010, nameof(RemovedVersion));
    }
}
