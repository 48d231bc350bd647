// Stand-in for the host's publishing, jobs, link database and search indexes: plain in-memory
// services that do the work on the in-memory databases and keep records of what they were handed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Sitecore.Configuration;
using Sitecore.ContentSearch;
using Sitecore.Data;
using Sitecore.Data.Engines;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Jobs;
using Sitecore.Links;
using Sitecore.Publishing;

namespace Sitecore.Abstractions
{
    public abstract class BaseFactory
    {
        public abstract Database GetDatabase(string name, bool assert);
    }

    public class DefaultFactory : BaseFactory
    {
        public override Database GetDatabase(string name, bool assert) => Factory.GetDatabase(name, assert);
    }

    public abstract class BaseJobManager
    {
        public abstract void Start(DefaultJobOptions options);
    }

    /// <summary>Runs each job's method (private ones too) on a background thread; a failure is logged.</summary>
    public class DefaultJobManager : BaseJobManager
    {
        /// <summary>
        /// This stub returns nothing and runs the method on a thread-pool task; in Sitecore Start
        /// returns the job so it can be tracked, and runs it with the site context named in the
        /// options.
        /// </summary>
        public override void Start(DefaultJobOptions options) => Task.Run(() =>
        {
            try
            {
                options.Target.GetType().GetMethod(options.MethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Invoke(options.Target, options.Arguments);
            }
            catch (Exception e)
            {
                Log.Error($"Job '{options.Name}' failed", e is TargetInvocationException ? e.InnerException : e, options.Target);
            }
        });
    }

    public abstract class BasePublishManager
    {
        public abstract Handle PublishItem(Item item, Database[] targets, Language[] languages, bool deep, bool compareRevisions, bool publishRelatedItems);

        public abstract Handle PublishSmart(Database source, Database[] targets, Language[] languages);

        public abstract PublishStatus GetStatus(Handle handle);
    }

    /// <summary>
    /// Each publish is a job: per target and language it copies each publishable item's valid version
    /// (when its parent exists in the target) and removes from the target what is no longer publishable.
    /// </summary>
    public class DefaultPublishManager : BasePublishManager
    {
        private readonly ConcurrentDictionary<Handle, PublishStatus> _jobs = new ConcurrentDictionary<Handle, PublishStatus>();

        /// <summary>
        /// compareRevisions and publishRelatedItems are ignored here; in Sitecore
        /// publishRelatedItems also publishes the items the given one refers to.
        /// </summary>
        public override Handle PublishItem(Item item, Database[] targets, Language[] languages, bool deep, bool compareRevisions, bool publishRelatedItems) =>
            Start(item.Database, item.ID, targets, languages, deep);

        /// <summary>
        /// In this stub a smart publish walks the whole tree from the root like a full republish;
        /// Sitecore's smart publish compares revisions and skips items already current in the
        /// target.
        /// </summary>
        public override Handle PublishSmart(Database source, Database[] targets, Language[] languages) =>
            Start(source, source.GetRootItem(LanguageManager.DefaultLanguage).ID, targets, languages, true);

        public override PublishStatus GetStatus(Handle handle) => handle != null && _jobs.TryGetValue(handle, out var status) ? status : null;

        private Handle Start(Database source, ID root, Database[] targets, Language[] languages, bool deep)
        {
            var handle = new Handle(Guid.NewGuid());
            var status = _jobs[handle] = new PublishStatus { State = JobState.Queued };
            Task.Run(() =>
            {
                status.State = JobState.Running;
                try
                {
                    foreach (var target in targets)
                    {
                        foreach (var language in languages.Where(l => l != null))
                        {
                            Publish(source, target, source.Record(root), language, deep, status);
                        }
                    }

                    status.State = JobState.Finished;
                }
                catch (Exception e)
                {
                    Log.Error("Publishing failed", e, this);
                    status.Failed = true;
                    status.State = JobState.Error;
                }
            });
            return handle;
        }

        private static void Publish(Database source, Database target, ItemRecord record, Language language, bool deep, PublishStatus status)
        {
            if (record == null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var item = new Item(source, record.ID, language, language, 0);
            var valid = item.Publishing.IsPublishable(now, false) ? item.Publishing.GetValidVersion(now, true) : null;
            var existing = target.Record(record.ID);
            if (valid != null && (record.ParentID == default(ID) || target.Record(record.ParentID) != null))
            {
                var copy = record.Copy();
                var version = copy.Versions[language.Name][valid.Version.Number];
                copy.Versions = existing?.Versions.Where(v => !v.Key.Equals(language.Name, StringComparison.OrdinalIgnoreCase)).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase)
                    ?? new Dictionary<string, SortedDictionary<int, Dictionary<ID, string>>>(StringComparer.OrdinalIgnoreCase);
                copy.Versions[language.Name] = new SortedDictionary<int, Dictionary<ID, string>> { [valid.Version.Number] = version };
                target.Records[record.ID] = copy;
                status.Processed++;
            }
            else if (existing != null && existing.ParentID != default(ID))
            {
                existing.Versions.Remove(language.Name);
                if (!item.Publishing.IsPublishable(now, false) || existing.Versions.Count == 0)
                {
                    target.Remove(existing);
                    target.AddHistory(existing, HistoryAction.ItemDeleted);
                }

                status.Processed++;
            }

            foreach (var child in deep ? source.ChildRecords(record.ID).ToList() : new List<ItemRecord>())
            {
                Publish(source, target, child, language, true, status);
            }
        }
    }
}

namespace Sitecore.Publishing
{
    public class Handle
    {
        public static readonly Handle Null = new Handle(Guid.Empty);

        internal Handle(Guid id)
        {
            Id = id;
        }

        internal Guid Id { get; }

        public static Handle Parse(string text) => Guid.TryParse(text, out var id) ? new Handle(id) : Null;

        public override bool Equals(object obj) => obj is Handle other && other.Id == Id;

        public override int GetHashCode() => Id.GetHashCode();

        public override string ToString() => Id.ToString("N");
    }

    public class PublishStatus
    {
        public JobState State { get; set; }

        public bool Failed { get; set; }

        public long Processed { get; set; }
    }
}

namespace Sitecore.Jobs
{
    public enum JobState
    {
        Initializing,
        Queued,
        Running,
        Finished,
        Error
    }

    public class DefaultJobOptions
    {
        public DefaultJobOptions(string name, string category, string siteName, object target, string methodName, object[] arguments)
        {
            Name = name;
            Target = target;
            MethodName = methodName;
            Arguments = arguments;
        }

        public string Name { get; }

        public object Target { get; }

        public string MethodName { get; }

        public object[] Arguments { get; }
    }
}

namespace Sitecore.Links
{
    /// <summary>Records, for each item handed to it, the item IDs its field values refer to.</summary>
    public class LinkDatabase
    {
        public ConcurrentDictionary<ID, ID[]> References { get; } = new ConcurrentDictionary<ID, ID[]>();

        /// <summary>
        /// Sitecore builds links through each field type's own link parsing and stores them with
        /// source field and target database; this stub counts any GUID-shaped text in any field
        /// value.
        /// </summary>
        public void UpdateReferences(Item item) => References[item.ID] = item.Fields
            .SelectMany(f => Regex.Matches(f.Value, @"[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}").Cast<Match>())
            .Select(m => new ID(Guid.Parse(m.Value))).Distinct().ToArray();
    }
}

namespace Sitecore
{
    public static class Globals
    {
        public static LinkDatabase LinkDatabase { get; } = new LinkDatabase();
    }
}

namespace Sitecore.ContentSearch
{
    public static class ContentSearchManager
    {
        public static IEnumerable<SearchIndex> Indexes { get; } = new[] { new SearchIndex() };
    }

    /// <summary>An in-memory index that records the items it was asked to update.</summary>
    public class SearchIndex
    {
        public ConcurrentQueue<SitecoreItemUniqueId> Updated { get; } = new ConcurrentQueue<SitecoreItemUniqueId>();
    }

    public class SitecoreItemUniqueId
    {
        public SitecoreItemUniqueId(ItemUri uri)
        {
            Value = uri.ToString();
        }

        public string Value { get; }
    }
}

namespace Sitecore.ContentSearch.Maintenance
{
    public static class IndexCustodian
    {
        /// <summary>
        /// This stub only queues the IDs; in Sitecore IncrementalUpdate starts a job that reindexes
        /// the items and returns that job.
        /// </summary>
        public static void IncrementalUpdate(SearchIndex index, IEnumerable<SitecoreItemUniqueId> ids)
        {
            foreach (var id in ids)
            {
                index.Updated.Enqueue(id);
            }
        }
    }
}
