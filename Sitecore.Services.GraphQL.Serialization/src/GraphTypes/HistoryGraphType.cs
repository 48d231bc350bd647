/*
 * Serves the "ItemHistory" GraphQL type for polling item changes. A client first reads
 * currentTimestamp, which gives UTC ticks as a string, and later passes that value to entries.
 * entries reads each history-enabled database's engine between that time and now and groups the
 * records by item. It keeps the newest record of each action kind and reduces them to at most one
 * HistoryEntry per item per database. Any bad timestamp is reported through context.Errors rather
 * than by throwing, and the list is then empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GraphQL;
using GraphQL.Types;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.DevEx.Serialization.Models;
using HistoryAction = Sitecore.Data.Engines.HistoryAction;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
    internal class HistoryGraphType : ObjectGraphType
    {
        /// <summary>
        /// Built on first use and then reused for the process lifetime; databases without a
        /// HistoryEngine are excluded because GetHistory is called on that engine.
        /// </summary>
        private static readonly Lazy<Database[]> Databases = new Lazy<Database[]>(() => Factory.GetDatabases().Where((db) => db.Engines.HistoryEngine != null).ToArray());
        public HistoryGraphType()
        {
            Name = "ItemHistory";
            // The returned string is the baseline that the entries field expects in its timestamp
            // argument.
            Field<NonNullGraphType<StringGraphType>>("currentTimestamp",
                "Gets current timestamp value from the server. Gets a baseline to watch history from.",
                null, ResolveCurrentTimestamp);

            var args = new QueryArguments(
                new QueryArgument<NonNullGraphType<StringGraphType>>
                {
                    Name = "timestamp",
                    Description = "Timestamp to get entries starting from. Retrieve using currentTimestamp. Cannot be more than one day in the past.",
                }
            );

            Field<NonNullGraphType<ListGraphType<HistoryEntryGraphType>>>("entries", "Gets changes since a timestamp value",
                args, ResolveEntries);
        }

        /// <summary>
        /// This is an iterator, so the parsing, validation and error reporting below run only when
        /// GraphQL enumerates the result.
        /// </summary>
        private IEnumerable<HistoryEntry> ResolveEntries(ResolveFieldContext<object> context)
        {
            var timestamp = context.GetArgument<string>("timestamp");
            if (!long.TryParse(timestamp, out var ticks))
            {
                context.Errors.Add(new ExecutionError("Timestamp was not parseable to ticks."));
            }
            else
            {
                // The ticks are read as UTC to match ResolveCurrentTimestamp, which produces
                // DateTime.UtcNow.Ticks.
                var timestampDate = new DateTime(ticks, DateTimeKind.Utc);
                if (timestampDate > DateTime.UtcNow)
                {
                    context.Errors.Add(new ExecutionError("Timestamp resolved to a future date. Time travel is not possible with current technology."));
                }
                else
                {
                    // Results from every database are concatenated, so one item ID can appear once
                    // per database.
                    foreach (var database in Databases.Value)
                    {
                        var historyEntryCollection = database.Engines.HistoryEngine.GetHistory(timestampDate, DateTime.UtcNow);
                        // Each group holds one item's records, newest first, so the first record
                        // of each kind seen in the loop below is the most recent one.
                        foreach (var itemEntries in from e in historyEntryCollection
                                                    orderby e.Created descending
                                                    group e by e.ItemId into g
                                                    select g.OrderByDescending((e) => e.Created).ToList())
                        {
                            // Find out what the last event was
                            HistoryEntry create = null;
                            HistoryEntry move = null;
                            HistoryEntry rename = null;
                            HistoryEntry remove = null;
                            // Only the first match per kind is kept because of the ?? assignments.
                            // A rename wins over a creation, a creation over a removal, and a
                            // removal over a bare move, so each item yields at most one entry.
                            foreach (var entry in itemEntries)
                            {
                                switch (entry.Action)
                                {
                                    case HistoryAction.ItemDraggedToRecycleBin:
                                    case HistoryAction.ItemDraggedToExternalRecycleBin:
                                    case HistoryAction.ItemDeleted:
                                        remove = remove ?? ResolveEntry(database.Name, entry, HistoryActions.Remove);
                                        continue;
                                    case HistoryAction.ItemRenamed:
                                        rename = rename ?? ResolveEntry(database.Name, entry, HistoryActions.Rename);
                                        continue;
                                    case HistoryAction.ItemAdded:
                                        create = create ?? ResolveEntry(database.Name, entry, HistoryActions.ItemCreation);
                                        continue;
                                    case HistoryAction.ItemMoved:
                                        move = move ?? ResolveEntry(database.Name, entry, HistoryActions.Move);
                                        // Ends the switch only; other history actions fall through
                                        // untouched and are ignored.
                                        break;

                                }
                            }

                            // Resolve events to HistoryEntry
                            if (rename != null)
                            {
                                yield return rename;
                            }
                            else if (create != null)
                            {
                                // For example, if an item was added and then moved, the returned
                                // creation takes the path from the latest move, so the client sees
                                // where the new item now lives.
                                if (move != null)
                                {
                                    create.Path = move.Path;
                                }
                                yield return create;
                            }
                            else if (remove != null)
                            {
                                // If remove, still need a corresponding Put for the new item path
                                if (move != null)
                                {
                                    // The removal keeps its recorded path as OldPath and takes the
                                    // moved-to path as Path, so a consumer can drop the old
                                    // location and write the new one.
                                    remove.OldPath = remove.Path;
                                    remove.Path = move.Path;
                                }
                                yield return remove;
                            }
                            else if (move != null)
                            {
                                yield return move;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts an engine record into the serialization model and keeps the item GUID and path
        /// as recorded at that moment.
        /// </summary>
        private HistoryEntry ResolveEntry(string database, Data.Engines.HistoryEntry sitecoreHistoryEntry, HistoryActions action)
        {
            return new HistoryEntry(database, 
                sitecoreHistoryEntry.ItemId.Guid,
                sitecoreHistoryEntry.ItemPath, 
                action);
        }

        /// <summary>
        /// The ticks are written as a decimal string so the value survives GraphQL as text.
        /// </summary>
        private object ResolveCurrentTimestamp(ResolveFieldContext<object> context) => DateTime.UtcNow.Ticks.ToString();

    }
}
