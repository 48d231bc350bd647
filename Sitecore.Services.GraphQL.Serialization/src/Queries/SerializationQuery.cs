/*
 * Resolves the serialize query. It takes a path or ID, a tree scope and a database name, and
 * lazily yields item data as one flat list: the item alone, the item plus its direct children, or
 * the item plus all its descendants. A missing database or path adds an execution error and yields
 * nothing. A path that matches no item also yields nothing. Reading runs inside a resolver context
 * that suspends events, filtering, version-presence enforcement and language fallback.
 */
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DevEx.Serialization;
using Sitecore.DevEx.Serialization.Models;
using Sitecore.Services.GraphQL.Content.GraphTypes;
using Sitecore.Services.GraphQL.Schemas;
using Sitecore.Services.GraphQL.Serialization.GraphTypes;
using Sitecore.Services.GraphQL.Serialization.Models;

using GraphQL;
using GraphQL.Types;

using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Serialization.Queries
{
    internal class SerializationQuery : RootFieldType<ListGraphType<ItemMetadataGraphType>, IEnumerable<IItemData>>
    {
        public SerializationQuery() : base("serialize", "Access to item serialization tasks")
        {
            Arguments = new QueryArguments(new QueryArgument[]
            {
                new QueryArgument<NonNullGraphType<StringGraphType>>
                {
                    Name = "path",
                    Description = "The item path or ID to get"
                },
                new QueryArgument<TreeScopeGraphType>
                {
                    Name = "scope",
                    Description = "The scope of items you wish to retrieve. Items are returned as a flat list if children or descendants are included.",
                    DefaultValue = TreeScope.Self
                },
                new QueryArgument<StringGraphType>
                {
                    Name = "database",
                    Description = "Sitecore database to read item data from. Normally should always be master.",
                    DefaultValue = "master"
                }
            });
        }

        /// <summary>
        /// One reader shared by all requests, built from a default template manager over a new
        /// template provider.
        /// </summary>
        private static readonly FieldReader FieldReader = new FieldReader(new Sitecore.Data.Managers.DefaultTemplateManager(new Sitecore.Data.Managers.TemplateProvider()));

        protected override IEnumerable<IItemData> Resolve(ResolveFieldContext context)
        {
            string path = context.GetArgument<string>("path");
            // These defaults match the declared argument defaults, so an omitted database means
            // master and an omitted scope means Self.
            string dbName = context.GetArgument<string>("database", "master");
            var scope = context.GetArgument("scope", TreeScope.Self);
            Database database = Factory.GetDatabase(dbName, false);

            if (database == null)
            {
                context.Errors.Add(new ExecutionError($"Database did not exist."));
                yield break;
            }

            // Because this method is an iterator, the context is entered only when enumeration
            // starts. It is disposed when enumeration ends or the enumerator is disposed, so every
            // item is read with the switches on.
            using (new SerializationResolverContext())
            {
                if (path == null)
                {
                    context.Errors.Add(new ExecutionError("Path was not passed"));
                    yield break;
                }

                // A path that resolves to no item ends the list empty, and no error is recorded
                // here.
                if (!IdHelper.TryResolveItem(database, path, out Item parentItem))
                {
                    yield break;
                }

                if (scope == TreeScope.Self)
                {
                    yield return new ItemData(parentItem, FieldReader);
                    yield break;
                }

                if (scope == TreeScope.Children)
                {
                    yield return new ItemData(parentItem, FieldReader);

                    foreach (Item child in parentItem.Children)
                    {
                        yield return new ItemData(child, FieldReader);
                    }

                    yield break;
                }

                // Any scope other than Self or Children, including Descendants, falls through to
                // here: the root comes first, then every item that GetDescendants returns.
                yield return new ItemData(parentItem, FieldReader);

                Item[] descendants = parentItem.Axes.GetDescendants();

                foreach (Item child in descendants)
                {
                    yield return new ItemData(child, FieldReader);
                }
            }
        }
    }
}
