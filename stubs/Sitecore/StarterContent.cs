// Stand-in for the host's starter content: a short builder that fills the in-memory databases with
// /sitecore, its system templates, the languages en and da (falling back to en), and a sample
// Home item. web and core get the same tree without the content items (those arrive by publishing).
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sitecore.Configuration;
using Sitecore.Data;

namespace Sitecore
{
    public static class StarterContent
    {
        internal const string StandardValuesName = "__Standard values";

        internal static readonly ID TypeField = Id("Template field/Type");
        internal static readonly ID SharedField = Id("Template field/Shared");
        internal static readonly ID UnversionedField = Id("Template field/Unversioned");
        internal static readonly ID FallbackLanguageField = Id("Language/Fallback Language");
        internal static readonly ID PublishField = Id("Standard template/__Publish");
        internal static readonly ID UnpublishField = Id("Standard template/__Unpublish");
        internal static readonly ID NeverPublishField = Id("Standard template/__Never publish");
        internal static readonly ID ValidFromField = Id("Standard template/__Valid from");
        internal static readonly ID ValidToField = Id("Standard template/__Valid to");
        internal static readonly ID HideVersionField = Id("Standard template/__Hide version");

        /// <summary>Template, section, field name, field type and scope (s = shared, u = unversioned, v = versioned).</summary>
        private static readonly string[][] TemplateFields =
        {
            new[] { "Template field", "Data", "Type", "Single-Line Text", "s" },
            new[] { "Template field", "Data", "Shared", "Checkbox", "s" },
            new[] { "Template field", "Data", "Unversioned", "Checkbox", "s" },
            new[] { "Standard template", "Publishing", "__Publish", "Datetime", "s" },
            new[] { "Standard template", "Publishing", "__Unpublish", "Datetime", "s" },
            new[] { "Standard template", "Publishing", "__Never publish", "Checkbox", "s" },
            new[] { "Standard template", "Lifetime", "__Valid from", "Datetime", "v" },
            new[] { "Standard template", "Lifetime", "__Valid to", "Datetime", "v" },
            new[] { "Standard template", "Lifetime", "__Hide version", "Checkbox", "v" },
            new[] { "Standard template", "Layout", "__Renderings", "Layout", "s" },
            new[] { "Standard template", "Layout", "__Final Renderings", "Layout", "v" },
            new[] { "Language", "Data", "Fallback Language", "Single-Line Text", "s" },
            new[] { "Sample Item", "Data", "Title", "Single-Line Text", "v" },
            new[] { "Sample Item", "Data", "Text", "Rich Text", "u" },
            new[] { "Sample Item", "Data", "Related", "Multilist", "s" },
            new[] { "Sample Item", "Data", "Link", "General Link", "s" },
            new[] { "Sample Item", "Data", "Attachment", "Attachment", "s" },
            new[] { "Template" }, new[] { "Template section" }, new[] { "Folder" }
        };

        /// <summary>
        /// IDs here are MD5 hashes of a key such as a template name and field name joined by a
        /// slash, so a key gives the same ID in every database and after every reload; a real
        /// Sitecore installation gives its system items fixed IDs that are not derived this way.
        /// </summary>
        internal static ID Id(string key)
        {
            using (var md5 = MD5.Create())
            {
                return new ID(new System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key))));
            }
        }

        /// <summary>Empties every database (items, blobs, history, cached templates) and fills it anew.</summary>
        public static void Load()
        {
            foreach (var database in Factory.GetDatabases())
            {
                database.Records.Clear();
                database.Blobs.Clear();
                database.Engines.HistoryEngine?.Clear();
                database.Engines.TemplateEngine.Reset();
                Build(database, database.Name == "master");
            }
        }

        private static void Build(Database db, bool withContent)
        {
            var folder = Id("Folder");
            var sitecore = Add(db, Id("sitecore"), "sitecore", default(ID), folder);
            var templates = Add(db, Id("templates"), "templates", sitecore, folder);
            Add(db, Id("media library"), "media library", sitecore, folder);
            Add(db, Id("layout"), "layout", sitecore, folder);
            var languages = Add(db, Id("Languages"), "Languages", Add(db, Id("system"), "system", sitecore, folder), folder);
            Add(db, Id("en"), "en", languages, Id("Language"));
            db.Record(Add(db, Id("da"), "da", languages, Id("Language"))).Shared[FallbackLanguageField] = "en";

            foreach (var template in TemplateFields.GroupBy(f => f[0]))
            {
                var group = template.Key == "Sample Item" ? "Sample" : "System";
                var parent = db.Record(Id(group))?.ID ?? Add(db, Id(group), group, templates, folder);
                Add(db, Id(template.Key), template.Key, parent, TemplateIDs.Template);
                foreach (var field in template.Where(f => f.Length > 1))
                {
                    var section = db.Record(Id(field[0] + "/" + field[1]))?.ID ?? Add(db, Id(field[0] + "/" + field[1]), field[1], Id(field[0]), TemplateIDs.TemplateSection);
                    var record = db.Record(Add(db, Id(field[0] + "/" + field[2]), field[2], section, TemplateIDs.TemplateField));
                    record.Shared[TypeField] = field[3];
                    record.Shared[SharedField] = field[4] == "s" ? "1" : string.Empty;
                    record.Shared[UnversionedField] = field[4] == "u" ? "1" : string.Empty;
                }
            }

            var sample = Id("Sample Item");
            db.Record(Add(db, Id("Sample Item/" + StandardValuesName), StandardValuesName, sample, sample)).Unversioned["en"] = new Dictionary<ID, string> { [Id("Sample Item/Text")] = "Default text" };
            var content = Add(db, Id("content"), "content", sitecore, folder);
            if (!withContent)
            {
                return;
            }

            var home = db.Record(Add(db, Id("Home"), "Home", content, sample));
            var about = db.Record(Add(db, Id("About"), "About", home.ID, sample));
            home.Versions["en"][1][Id("Sample Item/Title")] = "Home";
            home.Unversioned["en"] = new Dictionary<ID, string> { [Id("Sample Item/Text")] = "Welcome" };
            home.Shared[Id("Sample Item/Related")] = about.ID.ToString();
            home.Shared[Id("Sample Item/Link")] = $"<link linktype=\"internal\" id=\"{about.ID}\" />";
            home.Shared[Id("Standard template/__Renderings")] = $"<r><d id=\"{Id("Default device")}\"><r id=\"{Id("Main rendering")}\" ph=\"main\" /></d></r>";
            about.Versions["en"][1][Id("Sample Item/Title")] = "About";
            about.Versions["da"] = new SortedDictionary<int, Dictionary<ID, string>> { [1] = new Dictionary<ID, string> { [Id("Sample Item/Title")] = "Om" } };
        }

        /// <summary>Adds an item with a first, empty version in en.</summary>
        private static ID Add(Database db, ID id, string name, ID parent, ID template)
        {
            var record = new ItemRecord { ID = id, Name = name, ParentID = parent, TemplateID = template };
            record.Versions["en"] = new SortedDictionary<int, Dictionary<ID, string>> { [1] = new Dictionary<ID, string>() };
            db.Records[id] = record;
            return id;
        }
    }
}
