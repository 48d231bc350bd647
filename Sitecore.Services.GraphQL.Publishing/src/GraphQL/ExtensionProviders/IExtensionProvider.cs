/*
 * Contract for a provider that adds fields to GraphQL complex types and lists target type names.
 */
using GraphQL.Types;
using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders
{
    internal interface IExtensionProvider
    {
        IList<string> TypeNames { get; }

        void Extend(IComplexGraphType graphType);
    }
}
