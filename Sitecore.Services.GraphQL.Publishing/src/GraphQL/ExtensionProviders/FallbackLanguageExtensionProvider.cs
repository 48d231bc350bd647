/*
 * Adds a Boolean isFallback field to the GraphQL Item type, resolved from the source item's
 * IsFallback flag, so clients can tell whether the returned item came from a fallback language.
 */
using System.Collections.Generic;
using GraphQL.Resolvers;
using GraphQL.Types;
using Sitecore.Data.Items;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders
{
    internal class FallbackLanguageExtensionProvider : IManagementExtensionProvider
    {
        public void Extend(IComplexGraphType graphType)
        {
            graphType.AddField(new FieldType
            {
                Name = "isFallback",
                Description = "Determines whether fallback language of the item is returned",
                Type = typeof(BooleanGraphType),
                Resolver = new FuncFieldResolver<Item, bool>(context => context.Source.IsFallback)
            });
        }

        public IList<string> TypeNames { get; } = new List<string> { "Item" };
    }
}
