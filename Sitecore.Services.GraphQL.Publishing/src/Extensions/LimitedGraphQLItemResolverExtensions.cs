/*
 * Looks up an item by path or ID through IdHelper and accepts it only when the limited resolver
 * reports its path as valid; otherwise it returns null. Unlike the resolver's own lookups, it
 * applies no preview version swap and no version-count check.
 */
using GraphQL;
using GraphQL.Resolvers;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Services.GraphQL.Content.GraphTypes;
using Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes;

namespace Sitecore.Services.GraphQL.Publishing.Extensions
{
    internal static class LimitedGraphQLItemResolverExtensions
    {
        public static Sitecore.Data.Items.Item ResolveItemViaIdHelper(this LimitedGraphQLItemResolver resolver, Database database, string pathOrId, ExecutionErrors errors)
            => ResolveItemViaIdHelper(resolver, database, pathOrId, null, null, errors);

        public static Sitecore.Data.Items.Item ResolveItemViaIdHelper(this LimitedGraphQLItemResolver resolver, Database database, string pathOrId, Language language = null, int? version = null, ExecutionErrors errors = null)
        {
            if (IdHelper.TryResolveItem(database, pathOrId, language, version, out var sourceItem))
            {
                if (resolver.IsPathValid(sourceItem))
                {
                    return sourceItem;
                }
            }

            // A failed lookup and a rejected path produce this same message; when errors is null,
            // nothing is recorded.
            errors?.AddError($"The '{pathOrId}' is not a valid item path or ID, or you do not have access to it.");
            return null;
        }
    }
}
