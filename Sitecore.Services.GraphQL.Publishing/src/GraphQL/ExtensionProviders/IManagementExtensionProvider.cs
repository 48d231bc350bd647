/*
 * Marker interface that adds no members to the extension provider contract.
 */
using GraphQL.Resolvers;
using GraphQL.Types;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders
{
    internal interface IManagementExtensionProvider : IExtensionProvider
    {
    }
}
