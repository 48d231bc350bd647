// Stand-in for the host's kernel: the request context, languages, the database factory, the
// well-known template IDs and small utilities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;
using Sitecore.Sites;

namespace Sitecore
{
    /// <summary>The host's per-request context; the example host sets it for each request.</summary>
    public static class Context
    {
        public static HttpContextBase HttpContext { get; set; }

        public static Language Language { get; set; }

        public static SiteContext Site { get; set; } = new SiteContext();

        public static User User { get; set; } = new User("extranet\\Anonymous");
    }

    public static class TemplateIDs
    {
        public static readonly ID Template = StarterContent.Id("Template");
        public static readonly ID TemplateSection = StarterContent.Id("Template section");
        public static readonly ID TemplateField = StarterContent.Id("Template field");
        public static readonly ID StandardTemplate = StarterContent.Id("Standard template");
    }

    public static class MainUtil
    {
        public static string GuidToString(Guid guid) => guid.ToString("B").ToUpperInvariant();
    }

    public static class DateUtil
    {
        /// <summary>
        /// This uses the machine's local time zone; Sitecore converts to its configured server time
        /// zone instead.
        /// </summary>
        public static DateTime ToServerTime(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

        /// <summary>Reads the host's stored date form (yyyyMMddTHHmmssZ) as UTC; empty or unreadable text is null.</summary>
        internal static DateTime? ParseIsoDate(string value) =>
            DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : (DateTime?)null;
    }
}

namespace Sitecore.Security.Accounts
{
    public class User
    {
        public User(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// This is true only for the account named sitecore\admin, compared without case; in
        /// Sitecore the flag comes from the user's profile, not from the name.
        /// </summary>
        public bool IsAdministrator => string.Equals(Name, "sitecore\\admin", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Sitecore.Sites
{
    public class SiteContext
    {
        public bool DisableFiltering { get; set; }
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        private Language(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Language Parse(string name) => TryParse(name, out var language) ? language : throw new ArgumentException($"'{name}' is not a valid language name.");

        public static bool TryParse(string name, out Language language)
        {
            language = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            try
            {
                language = new Language(CultureInfo.GetCultureInfo(name).Name);
                return language.Name.Length > 0;
            }
            catch (CultureNotFoundException)
            {
                return false;
            }
        }

        public static bool operator ==(Language a, Language b) => string.Equals(a?.Name, b?.Name, StringComparison.OrdinalIgnoreCase);

        public static bool operator !=(Language a, Language b) => !(a == b);

        public override bool Equals(object obj) => this == obj as Language;

        public override int GetHashCode() => Name.ToLowerInvariant().GetHashCode();

        public override string ToString() => Name;
    }
}

namespace Sitecore.Configuration
{
    public static class Factory
    {
        /// <summary>
        /// This is a fixed set of three databases, made once per process; Sitecore builds its
        /// databases from configuration.
        /// </summary>
        private static readonly Database[] Databases = { new Database("master", true), new Database("web", false), new Database("core", false) };

        public static Database GetDatabase(string name) => GetDatabase(name, true);

        public static Database GetDatabase(string name, bool assert) =>
            Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? (assert ? throw new InvalidOperationException($"Could not find database '{name}'.") : (Database)null);

        public static IEnumerable<Database> GetDatabases() => Databases;
    }
}

namespace Sitecore.Diagnostics
{
    public static class Error
    {
        public static void AssertNotNull(object value, string message)
        {
            if (value == null)
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    public static class Log
    {
        /// <summary>
        /// This writes one line to standard error; Sitecore writes to its own log instead.
        /// </summary>
        public static void Error(string message, Exception exception, object owner) => Console.Error.WriteLine($"ERROR {message} ({owner?.GetType().Name}): {exception}");
    }
}

namespace Sitecore.DependencyInjection
{
    public interface IServicesConfigurator
    {
        void Configure(IServiceCollection serviceCollection);
    }
}
