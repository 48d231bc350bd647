// Stand-in for the host's kernel: items as views of the in-memory records (one language and version
// each), with editing, versions, tree changes, publishing rules and the scoped switches.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data.Engines;
using Sitecore.Data.Fields;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.Globalization;

namespace Sitecore.Data.Items
{
    public class Item
    {
        private readonly Dictionary<ID, string> _pending = new Dictionary<ID, string>();
        private readonly ItemRecord _record;
        private string _pendingName;

        internal Item(Database database, ID id, Language language, Language contentLanguage, int version)
        {
            Database = database;
            ID = id;
            Language = language;
            ContentLanguage = contentLanguage;
            Version = Version.Parse(version);
            Editing = new ItemEditing(this);
            _record = database.Record(id);
        }

        public ID ID { get; }

        public Database Database { get; }

        public Language Language { get; }

        internal Language ContentLanguage { get; }

        /// <summary>Set on an item made for a version number that did not exist yet: saving it creates that version.</summary>
        internal bool IsNewVersion { get; set; }

        public Version Version { get; }

        public bool IsFallback => ContentLanguage != Language;

        /// <summary>The stored record; an item that has left the tree keeps the state it was made with.</summary>
        internal ItemRecord Record => Database.Record(ID) ?? _record;

        public string Name
        {
            get => _pendingName ?? Record.Name;
            set
            {
                Editing.AssertEditing();
                _pendingName = value;
            }
        }

        public ID ParentID => Record.ParentID;

        public ID TemplateID => Record.TemplateID;

        public ID BranchId => Record.BranchId;

        public Item Parent => Database.Record(ParentID) == null ? null : Database.GetItem(ParentID, Language);

        public ItemPaths Paths => new ItemPaths(Database.PathOf(Record));

        public bool HasChildren => Database.ChildRecords(ID).Any();

        public List<Item> Children => Database.ChildRecords(ID).Select(r => Database.GetItem(r.ID, Language)).ToList();

        public ItemAxes Axes => new ItemAxes(this);

        public FieldCollection Fields => new FieldCollection(this);

        public ItemVersions Versions => new ItemVersions(this);

        public IEnumerable<Language> Languages => Database.GetLanguages();

        public ItemPublishing Publishing => new ItemPublishing(this);

        public ItemEditing Editing { get; }

        public ItemRuntimeSettings RuntimeSettings { get; } = new ItemRuntimeSettings();

        public TemplateItem Template => Database.Templates[TemplateID];

        internal Template TemplateDefinition => Database.Engines.TemplateEngine.GetTemplate(TemplateID);

        public object SyncRoot { get; } = new object();

        public ItemUri Uri => new ItemUri(ID, Database, Language, Version.Number);

        internal Dictionary<ID, string> Storage(TemplateField field, bool create)
        {
            var record = Record;
            if (field.IsShared)
            {
                return record.Shared;
            }

            if (field.IsUnversioned)
            {
                if (!record.Unversioned.TryGetValue(ContentLanguage.Name, out var values) && create)
                {
                    values = record.Unversioned[ContentLanguage.Name] = new Dictionary<ID, string>();
                }

                return values;
            }

            if (!record.VersionsOf(ContentLanguage).TryGetValue(Version.Number, out var versionValues) && create)
            {
                CreateVersion();
                versionValues = record.VersionsOf(ContentLanguage)[Version.Number];
            }

            return versionValues;
        }

        internal string ReadOwn(TemplateField field)
        {
            if (_pending.TryGetValue(field.ID, out var pending))
            {
                return pending;
            }

            var values = Storage(field, false);
            return values != null && values.TryGetValue(field.ID, out var value) ? value : null;
        }

        internal void Write(ID fieldId, string value)
        {
            Editing.AssertEditing();
            _pending[fieldId] = value;
        }

        internal void Save()
        {
            var record = Record;
            if (IsNewVersion)
            {
                CreateVersion();
            }

            foreach (var change in _pending)
            {
                var field = TemplateDefinition?.GetField(change.Key);
                var values = field == null ? null : Storage(field, true);
                if (values != null && change.Value == null)
                {
                    values.Remove(change.Key);
                }
                else if (values != null)
                {
                    values[change.Key] = change.Value;
                }
            }

            if (_pendingName != null && _pendingName != record.Name)
            {
                record.Name = _pendingName;
                Database.AddHistory(record, HistoryAction.ItemRenamed);
            }

            Reload();
        }

        private void CreateVersion()
        {
            var record = Record;
            if (!record.Versions.TryGetValue(ContentLanguage.Name, out var versions))
            {
                versions = record.Versions[ContentLanguage.Name] = new SortedDictionary<int, Dictionary<ID, string>>();
            }

            if (!versions.ContainsKey(Version.Number))
            {
                versions[Version.Number] = new Dictionary<ID, string>();
            }
        }

        public void Reload()
        {
            _pending.Clear();
            _pendingName = null;
        }

        /// <summary>
        /// This stub deletes the record outright and returns nothing; in Sitecore Recycle moves the
        /// item into the recycle bin archive, from which it can be restored, and returns the
        /// archive entry's ID.
        /// </summary>
        public void Recycle()
        {
            var record = Record;
            Database.AddHistory(record, HistoryAction.ItemDraggedToRecycleBin);
            Database.Remove(record);
        }

        /// <summary>
        /// This stub drops the version from the record without archiving it or adding history; in
        /// Sitecore the version goes to the recycle bin and can be restored.
        /// </summary>
        public void RecycleVersion() => Record.VersionsOf(ContentLanguage).Remove(Version.Number);

        public void MoveTo(Item destination)
        {
            var record = Record;
            record.ParentID = destination.ID;
            Database.AddHistory(record, HistoryAction.ItemMoved);
        }

        public void ChangeTemplate(TemplateItem template)
        {
            var target = Database.Engines.TemplateEngine.GetTemplate(template.ID);
            var record = Record;
            record.TemplateID = template.ID;
            foreach (var values in new[] { record.Shared }.Concat(record.Unversioned.Values).Concat(record.Versions.Values.SelectMany(v => v.Values)))
            {
                foreach (var fieldId in values.Keys.Where(id => target.GetField(id) == null).ToList())
                {
                    values.Remove(fieldId);
                }
            }
        }
    }

    public class ItemPaths
    {
        internal ItemPaths(string path)
        {
            FullPath = path;
        }

        public string FullPath { get; }

        public string Path => FullPath;
    }

    public class ItemAxes
    {
        private readonly Item _item;

        internal ItemAxes(Item item)
        {
            _item = item;
        }

        public Item[] GetDescendants() => _item.Children.SelectMany(child => new[] { child }.Concat(child.Axes.GetDescendants())).ToArray();
    }

    public class ItemVersions
    {
        private readonly Item _item;

        internal ItemVersions(Item item)
        {
            _item = item;
        }

        public int Count => _item.Record.VersionsOf(_item.ContentLanguage).Count;

        public Item this[Version version] => new Item(_item.Database, _item.ID, _item.Language, _item.ContentLanguage, version.Number)
        {
            IsNewVersion = !_item.Record.VersionsOf(_item.ContentLanguage).ContainsKey(version.Number)
        };

        public Version[] GetVersionNumbers() => _item.Record.VersionsOf(_item.ContentLanguage).Keys.Select(Version.Parse).ToArray();

        public Item[] GetVersions(bool includeAllLanguages) => _item.Record.Versions
            .Where(l => includeAllLanguages || l.Key.Equals(_item.Language.Name, StringComparison.OrdinalIgnoreCase))
            .SelectMany(l => l.Value.Keys.Select(n => new Item(_item.Database, _item.ID, Language.Parse(l.Key), Language.Parse(l.Key), n)))
            .ToArray();
    }

    public class ItemEditing
    {
        private readonly Item _item;

        internal ItemEditing(Item item)
        {
            _item = item;
        }

        public bool IsEditing { get; private set; }

        public void BeginEdit() => IsEditing = true;

        /// <summary>
        /// This stub saves without touching any statistics fields and returns nothing; in Sitecore
        /// EndEdit also updates the item's statistics, such as its updated date and revision,
        /// unless ReadOnlyStatistics is set, and returns whether the save succeeded.
        /// </summary>
        public void EndEdit()
        {
            AssertEditing();
            _item.Save();
            IsEditing = false;
        }

        public void CancelEdit()
        {
            _item.Reload();
            IsEditing = false;
        }

        public void RejectChanges() => CancelEdit();

        internal void AssertEditing()
        {
            if (!IsEditing)
            {
                throw new InvalidOperationException($"Item {_item.ID} is not in editing mode.");
            }
        }
    }

    public class ItemRuntimeSettings
    {
        public bool ReadOnlyStatistics { get; set; }
    }

    public class TemplateItem
    {
        internal TemplateItem(Item item)
        {
            ID = item.ID;
            Name = item.Name;
        }

        public ID ID { get; }

        public string Name { get; }
    }

    /// <summary>Publishing rules read from the standard fields: __Never publish, __Publish/__Unpublish, __Hide version, __Valid from/to.</summary>
    public class ItemPublishing
    {
        private readonly Item _item;

        internal ItemPublishing(Item item)
        {
            _item = item;
        }

        public bool IsPublishable(DateTime date, bool checkWorkflow) => _item.Fields[StarterContent.NeverPublishField]?.Value != "1"
            && Within(date, StarterContent.PublishField, StarterContent.UnpublishField);

        /// <summary>
        /// requireApproved is ignored in this stub, as is checkWorkflow above, so workflow state
        /// never matters here; in Sitecore requireApproved limits the result to versions in a final
        /// workflow state.
        /// </summary>
        public bool IsValid(DateTime date, bool requireApproved) => _item.Fields[StarterContent.HideVersionField]?.Value != "1"
            && Within(date, StarterContent.ValidFromField, StarterContent.ValidToField);

        public Item GetValidVersion(DateTime date, bool requireApproved) => _item.Record.VersionsOf(_item.ContentLanguage).Keys.Reverse()
            .Select(n => new Item(_item.Database, _item.ID, _item.Language, _item.ContentLanguage, n))
            .FirstOrDefault(version => version.Publishing.IsValid(date, requireApproved));

        private bool Within(DateTime date, ID fromField, ID toField)
        {
            var from = DateUtil.ParseIsoDate(_item.Fields[fromField]?.Value);
            var to = DateUtil.ParseIsoDate(_item.Fields[toField]?.Value);
            var utc = date.ToUniversalTime();
            return (from == null || from <= utc) && (to == null || utc < to);
        }
    }

    public static class ItemUtil
    {
        /// <summary>
        /// This stub checks a fixed set of characters; in Sitecore the invalid characters, the
        /// allowed name pattern and the maximum length come from configuration settings.
        /// </summary>
        public static bool IsItemNameValid(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny("\\/:?\"<>|[]".ToCharArray()) < 0;
    }

    /// <summary>A scoped switch: it sets a per-thread value and puts the previous one back on Dispose.</summary>
    public abstract class Switcher<TSwitch> : IDisposable
    {
        [ThreadStatic]
        private static bool? _value;
        private readonly bool? _previous;

        protected Switcher(bool value)
        {
            _previous = _value;
            _value = value;
        }

        internal static bool? Value => _value;

        public void Dispose() => _value = _previous;
    }

    public class EnforceVersionPresenceDisabler : Switcher<EnforceVersionPresenceDisabler>
    {
        public EnforceVersionPresenceDisabler()
            : base(true)
        {
        }
    }
}

namespace Sitecore.Data.Events
{
    public class EventDisabler : Items.Switcher<EventDisabler>
    {
        public EventDisabler()
            : base(true)
        {
        }
    }
}

namespace Sitecore.Data.LanguageFallback
{
    public class LanguageFallbackItemSwitcher : Items.Switcher<LanguageFallbackItemSwitcher>
    {
        public LanguageFallbackItemSwitcher(bool enabled)
            : base(enabled)
        {
        }

        internal static bool Enabled => Value ?? true;
    }
}
