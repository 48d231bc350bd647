/*
 * Adds an isPublishable Boolean field to the GraphQL Item type, evaluated at the current UTC time.
 * The same check is exposed for reuse by the limited item resolver when it picks preview versions.
 * It first tests the item's own validity and publishability at the given date, then walks up the
 * parent chain unless told to skip ancestors.
 */
using GraphQL.Resolvers;
using GraphQL.Types;
using Sitecore.Data.Items;
using System;
using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders
{
    internal class PublishableExtensionProvider : IManagementExtensionProvider
    {
        public void Extend(IComplexGraphType graphType)
        {
            graphType.AddField(new FieldType
            {
                Name = "isPublishable",
                Description = "Determines whether item can be published at this moment.",
                Arguments = new QueryArguments
                {
                    new QueryArgument<BooleanGraphType>
                    {
                        Name = "skipAncestors",
                        Description = "Skip check if ancestors are publishable.",
                        DefaultValue = false
                    }
                },
                Type = typeof(BooleanGraphType),
                Resolver = new FuncFieldResolver<Item, bool>(context => IsPublishable(context.Source, context.GetArgument<bool>("skipAncestors"), DateTime.UtcNow))
            });
        }

        /// <summary>
        /// Returns false as soon as one test fails; a root item with no parent passes once its own
        /// tests pass.
        /// </summary>
        public virtual bool IsPublishable(Item item, bool skipAncestors, DateTime date)
        {
            if (!item.Publishing.IsValid(date, true))
            {
                return false;
            }

            if (!item.Publishing.IsPublishable(date, false))
            {
                return false;
            }

            return skipAncestors || item.Parent == null || CheckAncestors(item.Parent, date);
        }

        /// <summary>
        /// Example: for /sitecore/content/Home/Page this visits Home, content and sitecore in turn.
        /// Each needs publishability and a valid version at the date, and the first failure returns
        /// false.
        /// </summary>
        private bool CheckAncestors(Item item, DateTime dateTime)
        {
            if (!item.Publishing.IsPublishable(dateTime, false))
            {
                return false;
            }

            var validVersionItem = item.Publishing.GetValidVersion(dateTime, true);

            if (validVersionItem == null)
            {
                return false;
            }

            return item.Parent == null || CheckAncestors(item.Parent, dateTime);
        }

        public IList<string> TypeNames { get; } = new List<string> { "Item" };
    }
}
