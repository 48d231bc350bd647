/*
 * Wraps the static Sitecore context in overridable properties; Language falls back to the default
 * language when the context has none.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Web;
using Sitecore.Abstractions;
using Sitecore.Data.Managers;
using Sitecore.Globalization;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.Wrappers
{
    internal class SitecoreContextWrapper
    {
        public virtual HttpContextBase HttpContext => Context.HttpContext;

        public virtual Language Language => Context.Language ?? LanguageManager.DefaultLanguage;
    }
}
