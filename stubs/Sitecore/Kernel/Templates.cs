// Stand-in for the host's kernel: templates built from template items, and the template, item and
// language managers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sitecore.Data.Engines;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data.Templates
{
    public class Template
    {
        private readonly IList<TemplateField> _fields;

        internal Template(ID id, IList<TemplateField> fields, ID? standardValueHolderId)
        {
            ID = id;
            _fields = fields;
            StandardValueHolderId = standardValueHolderId;
        }

        public ID ID { get; }

        public ID? StandardValueHolderId { get; }

        public TemplateField GetField(ID id) => _fields.FirstOrDefault(f => f.ID == id);

        public TemplateField[] GetFields() => _fields.ToArray();

        /// <summary>
        /// Only keeps the target in this stub, whereas Sitecore's GetTemplateChangeList also works
        /// out how the fields of this template map onto those of the target.
        /// </summary>
        public TemplateChangeList GetTemplateChangeList(Template target) => new TemplateChangeList(target);
    }

    public class TemplateField
    {
        internal TemplateField(ID id, string name, string type, bool shared, bool unversioned)
        {
            ID = id;
            Name = name;
            Type = type;
            IsShared = shared;
            IsUnversioned = unversioned;
        }

        public ID ID { get; }

        public string Name { get; }

        public string Type { get; }

        public bool IsShared { get; }

        public bool IsUnversioned { get; }
    }

    public class TemplateChangeList
    {
        internal TemplateChangeList(Template target)
        {
            Target = target;
        }

        public Template Target { get; }
    }
}

namespace Sitecore.Data.Managers
{
    public static class TemplateManager
    {
        public static Template GetTemplate(Item item) => GetTemplate(item.TemplateID, item.Database);

        public static Template GetTemplate(ID templateId, Database database) => database.Engines.TemplateEngine.GetTemplate(templateId);

        public static void ChangeTemplate(Item item, TemplateChangeList changes) => item.ChangeTemplate(item.Database.Templates[changes.Target.ID]);
    }

    public class TemplateProvider
    {
    }

    public class DefaultTemplateManager
    {
        /// <summary>
        /// The provider argument is ignored here, and templates come from the database's template
        /// engine; Sitecore's DefaultTemplateManager loads them through its provider.
        /// </summary>
        public DefaultTemplateManager(TemplateProvider provider)
        {
        }

        public Template GetTemplate(ID templateId, Database database) => TemplateManager.GetTemplate(templateId, database);
    }

    public static class ItemManager
    {
        /// <summary>Creates the item with a first version in the context language.</summary>
        public static Item CreateItem(string name, Item destination, ID templateId, ID newId)
        {
            var database = destination.Database;
            var language = Context.Language ?? LanguageManager.DefaultLanguage;
            var record = new ItemRecord { ID = newId, Name = name, ParentID = destination.ID, TemplateID = templateId };
            record.Versions[language.Name] = new SortedDictionary<int, Dictionary<ID, string>> { [1] = new Dictionary<ID, string>() };
            database.Records[newId] = record;
            database.AddHistory(record, HistoryAction.ItemAdded);
            return database.GetItem(newId, language);
        }

        public static void SetBlobStream(Stream stream, Guid blobId, Database database)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            database.Blobs[blobId] = buffer.ToArray();
        }

        public static void RemoveBlobStream(Guid blobId, Database database) => database.Blobs.TryRemove(blobId, out _);
    }

    public static class LanguageManager
    {
        public static Language DefaultLanguage => Language.Parse("en");
    }
}
