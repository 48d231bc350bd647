/*
 * Exposes a serialization HistoryEntry to GraphQL as "ItemHistoryEntry". The id, path, database
 * and changeType fields are non-null. oldPath is nullable because HistoryGraphType fills it only
 * when a removal is paired with a move. The nested enum type publishes the HistoryActions values
 * under the name "HistoryActions" for changeType.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Sitecore.DevEx.Serialization.Models;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
    [ExcludeFromCodeCoverage]
    internal class HistoryEntryGraphType : ObjectGraphType<HistoryEntry>
    {
        public HistoryEntryGraphType()
        {
            Name = "ItemHistoryEntry";
            Field<NonNullGraphType<IdGraphType>>("id", resolve: ResolveId);
            Field<NonNullGraphType<StringGraphType>>("path", resolve: ResolvePath);
            Field<NonNullGraphType<StringGraphType>>("database", resolve: ResolveDatabase);
            Field<NonNullGraphType<HistoryActionsGraphType>>("changeType", resolve: ResolveType);
            Field<StringGraphType>("oldPath", resolve: ResolveOldPath);
        }

        private object ResolveDatabase(ResolveFieldContext<HistoryEntry> arg) => arg.Source.Database;
        private object ResolveOldPath(ResolveFieldContext<HistoryEntry> arg) => arg.Source.OldPath;
        private object ResolveType(ResolveFieldContext<HistoryEntry> arg) => arg.Source.ChangeType;
        private object ResolvePath(ResolveFieldContext<HistoryEntry> arg) => arg.Source.Path;
        private object ResolveId(ResolveFieldContext<HistoryEntry> arg) => arg.Source.Id;

        private class HistoryActionsGraphType : EnumerationGraphType<HistoryActions>
        {
            public HistoryActionsGraphType()
            {
                Name = "HistoryActions";
            }
        }
    }
}
