/*
 * Holds one language's name and its parsed field values. The name is required at construction and
 * cannot change, while the field list is assigned afterwards.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Sitecore.DevEx;
using Sitecore.DevEx.Serialization.Models;

namespace Sitecore.Services.GraphQL.Serialization.Models
{
    [ExcludeFromCodeCoverage]
    internal class ItemLanguageValue : IItemLanguage
    {
        public ItemLanguageValue(string language)
        {
            language.ThrowIfNull(nameof(language));
            Language = language;
        }

        public IEnumerable<IItemFieldValue> Fields { get; set; }

        public string Language { get; }
    }
}
