/*
 * Adds the history root query field, typed by HistoryGraphType. The resolver returns a new empty
 * object on every call, which serves only as a non-null parent value for the nested fields.
 */
using GraphQL.Types;

using Sitecore.Services.GraphQL.Schemas;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;

using System.Diagnostics.CodeAnalysis;

namespace Sitecore.Services.GraphQL.Serialization.Queries
{
    [ExcludeFromCodeCoverage]
    internal class HistoryQuery : RootFieldType<HistoryGraphType, object>
    {
        public HistoryQuery() : base("history", "Access to item change history")
        {
        }

        protected override object Resolve(ResolveFieldContext context)
        {
            return new object();
        }
    }
}
