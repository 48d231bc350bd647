/*
 * Applies each registered extension provider to a GraphQL type in sequence order, so their fields
 * are added in that order. The providers' TypeNames are not consulted here, so the caller chooses
 * which type gets extended.
 */
using System.Collections.Generic;
using GraphQL.Types;
using Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders;

namespace Sitecore.Services.GraphQL.Publishing
{
    internal class ItemGraphTypeExtender
    {
        private readonly IEnumerable<IExtensionProvider> _extensionProviders;

        public ItemGraphTypeExtender(IEnumerable<IExtensionProvider> extensionProviders) => _extensionProviders = extensionProviders;

        public virtual void ExtendType(IComplexGraphType graphType)
        {
            foreach (var provider in _extensionProviders)
            {
                provider.Extend(graphType);
            }
        }
    }
}
