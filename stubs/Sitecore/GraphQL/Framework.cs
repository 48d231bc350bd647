// Stand-in for the host's GraphQL framework: root fields, schema providers, the JSON scalar and the
// building of one schema from several providers.
using System;
using System.Collections.Generic;
using System.Linq;
using GraphQL;
using GraphQL.Resolvers;
using GraphQL.Types;
using Newtonsoft.Json.Linq;

namespace Sitecore.Services.GraphQL.Schemas
{
    /// <summary>A root query or mutation field whose resolver is its Resolve method.</summary>
    public abstract class RootFieldType<TGraphType, TResult> : FieldType, IFieldResolver
        where TGraphType : GraphType
    {
        protected RootFieldType(string name, string description)
        {
            Name = name;
            Description = description;
            Type = typeof(TGraphType);
            Resolver = this;
        }

        object IFieldResolver.Resolve(ResolveFieldContext context) => Resolve(context);

        protected abstract TResult Resolve(ResolveFieldContext context);
    }

    public abstract class SchemaProviderBase
    {
        public abstract IEnumerable<FieldType> CreateRootQueries();

        public abstract IEnumerable<FieldType> CreateRootMutations();

        /// <summary>Graph type instances that the provider's fields name by type and that need constructor arguments.</summary>
        public virtual IEnumerable<GraphType> CreateTypes() => Enumerable.Empty<GraphType>();
    }

    public static class SchemaBuilder
    {
        public static Schema Build(params SchemaProviderBase[] providers)
        {
            var schema = new Schema();
            foreach (var provider in providers)
            {
                foreach (var type in provider.CreateTypes())
                {
                    schema.RegisterType(type);
                }

                foreach (var query in provider.CreateRootQueries())
                {
                    schema.Query.AddField(query);
                }

                foreach (var mutation in provider.CreateRootMutations())
                {
                    schema.Mutation.AddField(mutation);
                }
            }

            return schema;
        }
    }
}

namespace Sitecore.Services.GraphQL.GraphTypes
{
    /// <summary>Output: JSON text as a JSON value. Input: any JSON value, as a JToken.</summary>
    public class JsonGraphType : ScalarGraphType
    {
        public JsonGraphType()
        {
            Name = "JSON";
        }

        public override JToken Serialize(object value) => value is string text ? JToken.Parse(text) : JToken.FromObject(value);

        public override object ParseValue(JToken value) => value;
    }
}
