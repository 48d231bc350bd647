using Sitecore.Data.Items;
using Sitecore.Globalization;
using System;
using System.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands.UpdateItemCommands
{
    /// <summary>
    /// Resolves item versions that can be created or removed by serialization commands.
    /// </summary>
    internal static class ItemVersionResolver
    {
        /// <summary>
        /// Resolves and does a basic validation of target version.
        /// </summary>
        /// <param name="currentContextItem">The item of the context</param>
        /// <param name="languageName">The target language</param>
        /// <param name="version">The target version</param>
        /// <param name="addedNewVersion">True if the target version isn't present and would have to be created, or false if it's present</param>
        /// <returns>The closest matching item version</returns>
        internal static Item ResolveTargetVersion(Item currentContextItem, string languageName, int? version, out bool addedNewVersion)
        {
            addedNewVersion = false;

            if (string.IsNullOrWhiteSpace(languageName))
            {
                return currentContextItem;
            }

            var targetLanguage = Language.Parse(languageName);
            if (!version.HasValue && currentContextItem.Language == targetLanguage)
            {
                return currentContextItem;
            }

            // Create a different, explicitly-resolved item
            var fetchedLanguageVersionItem = currentContextItem.Database.GetItem(currentContextItem.ID, targetLanguage);

            // A language version was requested, but not a specific version - return this
            if (!version.HasValue)
            {
                return fetchedLanguageVersionItem;
            }

            var targetVersion = Data.Version.Parse(version.Value);

            if (fetchedLanguageVersionItem.Version == targetVersion)
            {
                return fetchedLanguageVersionItem;
            }

            var languageVersionItem = fetchedLanguageVersionItem.Versions[targetVersion];

            if (!languageVersionItem.Versions.GetVersionNumbers().Any(x => x.Number == languageVersionItem.Version.Number))
            {
                addedNewVersion = true;
            }

            return languageVersionItem;
        }
    }
}
