/*
 * Registers the publishing GraphQL services as singletons in the dependency container. The
 * PublishableExtensionProvider instance is shared: the item resolver receives it, and the
 * extender's factory fetches the same one. The fallback-language provider is created directly
 * inside that factory. The extender gets fallback first and publishable second, so isFallback is
 * added before isPublishable.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.DependencyInjection;
using Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders;
using Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Wrappers;

namespace Sitecore.Services.GraphQL.Publishing
{
    [ExcludeFromCodeCoverage]
    public class DependencyConfigurator : IServicesConfigurator
    {
        public void Configure(IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<SitecoreContextWrapper>();

            serviceCollection.AddSingleton<PublishableExtensionProvider>();
            serviceCollection.AddSingleton<LimitedGraphQLItemResolver>();
            serviceCollection
                .AddSingleton(
                    p => new ItemGraphTypeExtender(
                        new IExtensionProvider[] { new FallbackLanguageExtensionProvider(), p.GetRequiredService<PublishableExtensionProvider>()
                    }));
        }
    }
}
