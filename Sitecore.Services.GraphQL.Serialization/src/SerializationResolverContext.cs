/*
 * Bundles four scoped switches into one disposable so a resolver can wrap its reads in a single
 * using block. The switches turn off events, site filtering, version-presence enforcement and
 * language fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Sitecore.Data.Events;
using Sitecore.Data.Items;
using Sitecore.Data.LanguageFallback;

namespace Sitecore.Services.GraphQL.Serialization
{
    [ExcludeFromCodeCoverage]
    internal class SerializationResolverContext : IDisposable
    {
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        public SerializationResolverContext()
        {
            _disposables.Add(new EventDisabler());
            _disposables.Add(new ItemFilterDisabler());
            _disposables.Add(new EnforceVersionPresenceDisabler());
            _disposables.Add(new LanguageFallbackItemSwitcher(false));
        }

        public void Dispose()
        {
            // Each switch is disposed in the order it was created, and each one restores the state
            // it saved.
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }
        }
    }
}
