/*
 * Key names for reading preview parameters from per-request HTTP context items.
 */
namespace Sitecore.Services.GraphQL.Publishing
{
    internal static class Constants
    {
        public const string PreviewHeaderName = "PreviewParameters";
        public const string PreviewDateParameterName = "previewDate";
    }
}
