// Stand-in for the host's kernel: IDs, versions, item URIs and the in-memory databases with their
// engines (templates, history) and caches. Items live as records; Item objects are views of them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Sitecore.Data.Engines;
using Sitecore.Data.Items;
using Sitecore.Data.LanguageFallback;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data
{
    public struct ID
    {
        public ID(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public static ID[] ParseArray(string value) => (value ?? string.Empty)
            .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => Guid.TryParse(part.Trim(), out var guid) ? new ID(guid) : (ID?)null)
            .Where(id => id.HasValue).Select(id => id.Value).ToArray();

        public static bool operator ==(ID a, ID b) => a.Guid == b.Guid;

        public static bool operator !=(ID a, ID b) => a.Guid != b.Guid;

        public override bool Equals(object obj) => (obj is ID id && id.Guid == Guid) || (obj is Guid guid && guid == Guid);

        public override int GetHashCode() => Guid.GetHashCode();

        public override string ToString() => Guid.ToString("B").ToUpperInvariant();
    }

    public class Version
    {
        private Version(int number)
        {
            Number = number;
        }

        public int Number { get; }

        public static Version Parse(int number) => new Version(number);

        public static bool operator ==(Version a, Version b) => a?.Number == b?.Number;

        public static bool operator !=(Version a, Version b) => !(a == b);

        public override bool Equals(object obj) => obj is Version other && other.Number == Number;

        public override int GetHashCode() => Number;

        public override string ToString() => Number.ToString();
    }

    public class ItemUri
    {
        public ItemUri(ID itemId, Database database)
            : this(itemId, database, null, 0)
        {
        }

        internal ItemUri(ID itemId, Database database, Language language, int version)
        {
            ItemID = itemId;
            Database = database;
            Language = language;
            Version = version;
        }

        public ID ItemID { get; }

        public Database Database { get; }

        public Language Language { get; }

        public int Version { get; }

        public static bool operator ==(ItemUri a, ItemUri b) => a?.ToString() == b?.ToString();

        public static bool operator !=(ItemUri a, ItemUri b) => !(a == b);

        public override bool Equals(object obj) => this == obj as ItemUri;

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => $"sitecore://{Database?.Name}/{ItemID}?lang={Language?.Name}&ver={Version}";
    }

    /// <summary>The stored state of one item: tree data and field values by scope.</summary>
    internal class ItemRecord
    {
        private static long _order;

        public ID ID;
        public string Name;
        public ID ParentID;
        public ID TemplateID;
        public ID BranchId;
        public long Order = Interlocked.Increment(ref _order);
        public Dictionary<ID, string> Shared = new Dictionary<ID, string>();
        public Dictionary<string, Dictionary<ID, string>> Unversioned = new Dictionary<string, Dictionary<ID, string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SortedDictionary<int, Dictionary<ID, string>>> Versions = new Dictionary<string, SortedDictionary<int, Dictionary<ID, string>>>(StringComparer.OrdinalIgnoreCase);

        public SortedDictionary<int, Dictionary<ID, string>> VersionsOf(Language language) =>
            language != null && Versions.TryGetValue(language.Name, out var versions) ? versions : new SortedDictionary<int, Dictionary<ID, string>>();

        public ItemRecord Copy() => new ItemRecord
        {
            ID = ID, Name = Name, ParentID = ParentID, TemplateID = TemplateID, BranchId = BranchId, Order = Order,
            Shared = new Dictionary<ID, string>(Shared),
            Unversioned = Unversioned.ToDictionary(p => p.Key, p => new Dictionary<ID, string>(p.Value), StringComparer.OrdinalIgnoreCase),
            Versions = Versions.ToDictionary(p => p.Key, p => new SortedDictionary<int, Dictionary<ID, string>>(p.Value.ToDictionary(v => v.Key, v => new Dictionary<ID, string>(v.Value))), StringComparer.OrdinalIgnoreCase)
        };
    }

    public class Database
    {
        internal readonly ConcurrentDictionary<ID, ItemRecord> Records = new ConcurrentDictionary<ID, ItemRecord>();
        internal readonly ConcurrentDictionary<Guid, byte[]> Blobs = new ConcurrentDictionary<Guid, byte[]>();

        internal Database(string name, bool keepsHistory)
        {
            Name = name;
            Engines = new DatabaseEngines(this, keepsHistory);
            Templates = new TemplateRecords(this);
        }

        public string Name { get; }

        public DatabaseEngines Engines { get; }

        public DatabaseCaches Caches { get; } = new DatabaseCaches();

        public TemplateRecords Templates { get; }

        internal void Remove(ItemRecord record)
        {
            foreach (var child in ChildRecords(record.ID).ToList())
            {
                Remove(child);
            }

            Records.TryRemove(record.ID, out _);
        }

        internal ItemRecord Record(ID id) => Records.TryGetValue(id, out var record) ? record : null;

        internal IEnumerable<ItemRecord> ChildRecords(ID id) => Records.Values.Where(r => r.ParentID == id && r.ID != id).OrderBy(r => r.Order);

        internal ItemRecord Root => Records.Values.FirstOrDefault(r => r.ParentID == default(ID));

        internal string PathOf(ItemRecord record) => record.ParentID == default(ID) || Record(record.ParentID) == null ? "/" + record.Name : PathOf(Record(record.ParentID)) + "/" + record.Name;

        internal void AddHistory(ItemRecord record, HistoryAction action) => Engines.HistoryEngine?.Add(new HistoryEntry
        {
            ItemId = record.ID, ItemPath = PathOf(record), Created = DateTime.UtcNow, Action = action
        });

        public Item GetItem(ID id) => GetItem(id, Context.Language ?? LanguageManager.DefaultLanguage);

        public Item GetItem(ID id, Language language)
        {
            var record = Record(id);
            if (record == null)
            {
                return null;
            }

            var own = record.VersionsOf(language);
            if (own.Count > 0)
            {
                return new Item(this, id, language, language, own.Keys.Last());
            }

            var fallback = LanguageFallbackItemSwitcher.Enabled ? FallbackOf(language) : null;
            var fallbackVersions = record.VersionsOf(fallback);
            return fallbackVersions.Count > 0
                ? new Item(this, id, language, fallback, fallbackVersions.Keys.Last())
                : new Item(this, id, language, language, 0);
        }

        public Item GetItem(string path) => GetItem(path, Context.Language ?? LanguageManager.DefaultLanguage);

        /// <summary>
        /// This only walks item names down from the root, so an ID string finds nothing here,
        /// unlike Sitecore, whose GetItem(string) also accepts an item ID in place of a path.
        /// </summary>
        public Item GetItem(string path, Language language)
        {
            var record = Root;
            var names = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (record == null || names.Length == 0 || !string.Equals(names[0], record.Name, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            foreach (var name in names.Skip(1))
            {
                record = ChildRecords(record.ID).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (record == null)
                {
                    return null;
                }
            }

            return GetItem(record.ID, language);
        }

        public static Item GetItem(ItemUri uri) => uri.Language == null
            ? uri.Database.GetItem(uri.ItemID)
            : new Item(uri.Database, uri.ItemID, uri.Language, uri.Language, uri.Version);

        public Item GetRootItem(Language language) => Root == null ? null : GetItem(Root.ID, language);

        public IEnumerable<Language> GetLanguages() => LanguageRecords().Select(r => Language.Parse(r.Name)).ToArray();

        internal Language FallbackOf(Language language)
        {
            var record = LanguageRecords().FirstOrDefault(r => r.Name.Equals(language?.Name, StringComparison.OrdinalIgnoreCase));
            return record != null && record.Shared.TryGetValue(StarterContent.FallbackLanguageField, out var name) && Language.TryParse(name, out var fallback) ? fallback : null;
        }

        private IEnumerable<ItemRecord> LanguageRecords()
        {
            var folder = GetItem("/sitecore/system/Languages", LanguageManager.DefaultLanguage);
            return folder == null ? Enumerable.Empty<ItemRecord>() : ChildRecords(folder.ID);
        }
    }

    public class DatabaseEngines
    {
        internal DatabaseEngines(Database database, bool keepsHistory)
        {
            TemplateEngine = new TemplateEngine(database);
            HistoryEngine = keepsHistory ? new HistoryEngine() : null;
        }

        public HistoryEngine HistoryEngine { get; }

        public TemplateEngine TemplateEngine { get; }
    }

    /// <summary>The stand-in keeps no caches, so there is nothing to remove.</summary>
    public class DatabaseCaches
    {
        public ItemCache ItemCache { get; } = new ItemCache();

        public DataCache DataCache { get; } = new DataCache();
    }

    public class ItemCache
    {
        /// <summary>
        /// The body is empty in this stub; Sitecore removes the item from its item cache here.
        /// </summary>
        public void RemoveItem(ID id)
        {
        }
    }

    public class DataCache
    {
        /// <summary>
        /// The body is empty in this stub; Sitecore drops the item's cached data here.
        /// </summary>
        public void RemoveItemInformation(ID id)
        {
        }
    }

    public class TemplateRecords
    {
        private readonly Database _database;

        internal TemplateRecords(Database database)
        {
            _database = database;
        }

        public TemplateItem this[ID id] => _database.Engines.TemplateEngine.GetTemplate(id) == null ? null : new TemplateItem(_database.GetItem(id));
    }
}

namespace Sitecore.Data.Engines
{
    public enum HistoryAction
    {
        ItemAdded,
        ItemDeleted,
        ItemDraggedToRecycleBin,
        ItemDraggedToExternalRecycleBin,
        ItemMoved,
        ItemRenamed
    }

    public class HistoryEntry
    {
        public ID ItemId { get; set; }

        public string ItemPath { get; set; }

        public DateTime Created { get; set; }

        public HistoryAction Action { get; set; }
    }

    public class HistoryEngine
    {
        /// <summary>
        /// History lives only in this in-memory list and is lost with the process; Sitecore keeps
        /// history entries in a table of the database.
        /// </summary>
        private readonly List<HistoryEntry> _entries = new List<HistoryEntry>();

        internal void Add(HistoryEntry entry)
        {
            lock (_entries)
            {
                _entries.Add(entry);
            }
        }

        internal void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
            }
        }

        public IEnumerable<HistoryEntry> GetHistory(DateTime from, DateTime to)
        {
            lock (_entries)
            {
                return _entries.Where(e => e.Created >= from && e.Created <= to).ToList();
            }
        }
    }

    /// <summary>Builds templates from the template items of its database and caches them until Reset.</summary>
    public class TemplateEngine
    {
        private readonly Database _database;
        private readonly ConcurrentDictionary<ID, Template> _cache = new ConcurrentDictionary<ID, Template>();

        internal TemplateEngine(Database database)
        {
            _database = database;
        }

        public Template GetTemplate(ID id)
        {
            if (_cache.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var record = _database.Record(id);
            if (record == null || record.TemplateID != TemplateIDs.Template)
            {
                return null;
            }

            var fields = _database.ChildRecords(id).Where(s => s.TemplateID == TemplateIDs.TemplateSection)
                .SelectMany(s => _database.ChildRecords(s.ID)).Where(f => f.TemplateID == TemplateIDs.TemplateField)
                .Select(f => new TemplateField(f.ID, f.Name, Value(f, StarterContent.TypeField), Value(f, StarterContent.SharedField) == "1", Value(f, StarterContent.UnversionedField) == "1"))
                .ToList();
            // Base templates are not followed: each template gets its own fields plus only those
            // of Standard template, whereas Sitecore collects fields from every base template
            // listed on the template.
            if (id != TemplateIDs.StandardTemplate)
            {
                fields.AddRange(GetTemplate(TemplateIDs.StandardTemplate)?.GetFields() ?? new TemplateField[0]);
            }

            var standardValues = _database.ChildRecords(id).FirstOrDefault(r => r.Name == StarterContent.StandardValuesName);
            return _cache[id] = new Template(id, fields, standardValues?.ID);
        }

        public void Reset() => _cache.Clear();

        public bool IsTemplatePart(Item item) => item.TemplateID == TemplateIDs.Template || item.TemplateID == TemplateIDs.TemplateSection
            || item.TemplateID == TemplateIDs.TemplateField || item.Name == StarterContent.StandardValuesName;

        private static string Value(ItemRecord record, ID field) => record.Shared.TryGetValue(field, out var value) ? value : string.Empty;
    }
}
