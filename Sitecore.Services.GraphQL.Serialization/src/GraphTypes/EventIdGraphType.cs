/*
 * Exposes a logging EventId to GraphQL as the "SerializationEventId" object type, whose "name" and
 * "id" fields are read straight from the source EventId.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Microsoft.Extensions.Logging;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
    [ExcludeFromCodeCoverage]
    internal class EventIdGraphType : ObjectGraphType<EventId>
    {
        public EventIdGraphType()
        {
            Name = "SerializationEventId";
            Field<StringGraphType>("name", resolve: ResolveName);
            Field<IntGraphType>("id", resolve: ResolveId);
        }

        private object ResolveId(ResolveFieldContext<EventId> context) => context.Source.Id;

        private object ResolveName(ResolveFieldContext<EventId> context) => context.Source.Name;
    }
}
