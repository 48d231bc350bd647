/*
 * Formats an item for messages as its full path followed by its ID in parentheses, or returns a
 * fixed placeholder for null.
 */
using Sitecore.Data.Items;

namespace Sitecore.Services.GraphQL.Serialization
{
    internal static class ItemExtensions
    {
        public static string GetDisplayIdentifier(this Item item)
        {
            if (item == null)
            {
                return "(null item)";
            }

            return $"{item.Paths.FullPath} ({item.ID})";
        }
    }
}
