/*
 * Registers the serialization root fields with the GraphQL schema: the serialize and history
 * queries, and a mutation that runs serialization commands. The job manager given at construction
 * is kept only to pass to that mutation.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Sitecore.Abstractions;
using Sitecore.Services.GraphQL.Serialization.Mutations;
using Sitecore.Services.GraphQL.Serialization.Queries;
using Sitecore.Services.GraphQL.Schemas;

using GraphQL.Types;

namespace Sitecore.Services.GraphQL.Serialization
{
    [ExcludeFromCodeCoverage]
    public class SerializationSchemaProvider : SchemaProviderBase
    {
        private readonly BaseJobManager _jobManager;

        public SerializationSchemaProvider(BaseJobManager jobManager)
        {
            this._jobManager = jobManager;
        }

        /// <summary>
        /// This is an iterator, so every enumeration yields new field instances.
        /// </summary>
        public override IEnumerable<FieldType> CreateRootQueries()
        {
            yield return new SerializationQuery();
            yield return new HistoryQuery();
        }

        public override IEnumerable<FieldType> CreateRootMutations()
        {
            yield return new ExecuteSerializationCommandsMutation(this._jobManager);
        }
    }
}
