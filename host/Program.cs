// The example host: the host's part and no more. It loads the kernel stand-in's starter content,
// joins the two plug-ins into one GraphQL schema the way the host's configuration would, and serves
// POST {"query", "variables"} on http://127.0.0.1:<port>/ with {"data", "errors"} answers.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sitecore;
using Sitecore.Abstractions;
using Sitecore.Security.Accounts;
using Sitecore.Services.GraphQL.Content;
using Sitecore.Services.GraphQL.Publishing;
using Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Mutations;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Queries;
using Sitecore.Services.GraphQL.Schemas;
using Sitecore.Services.GraphQL.Serialization;

namespace Host
{
    /// <summary>
    /// Serves one schema, built once at start-up, to one fixed user for every request.
    /// </summary>
    public static class Program
    {
        public static Schema BuildSchema()
        {
            // The starter content is loaded before any service is built.
            StarterContent.Load();
            var services = new ServiceCollection();
            new DependencyConfigurator().Configure(services);
            // These are added after Configure. If Configure also registered any of these three
            // types, the later registration here is the one GetRequiredService returns.
            services.AddSingleton<BasePublishManager, DefaultPublishManager>();
            services.AddSingleton<BaseFactory, DefaultFactory>();
            services.AddSingleton<BaseJobManager, DefaultJobManager>();
            var provider = services.BuildServiceProvider();

            // ActivatorUtilities builds the publishing query and mutation with constructor
            // arguments taken from the provider, without registering them. They are handed over as
            // extra query and mutation fields, and the item type is extended through the
            // extender's ExtendType method.
            var content = new ContentSchemaProvider(
                provider.GetRequiredService<LimitedGraphQLItemResolver>(),
                provider.GetRequiredService<ItemGraphTypeExtender>().ExtendType,
                new FieldType[] { ActivatorUtilities.CreateInstance<PublishingStatusQuery>(provider) },
                new FieldType[] { ActivatorUtilities.CreateInstance<PublishMutation>(provider) });
            return SchemaBuilder.Build(content, new SerializationSchemaProvider(provider.GetRequiredService<BaseJobManager>()));
        }

        /// <summary>Runs one request body as the given user; previewHeader is the PreviewParameters header's value, if any.</summary>
        public static JObject Execute(Schema schema, string body, string user, string previewHeader)
        {
            // With DateParseHandling.None, date-like strings in the query or variables stay
            // strings instead of becoming DateTime tokens.
            var request = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // Each request gets a fresh, bodiless HttpContext, so nothing from an earlier
            // request's context is carried over.
            var httpContext = new HttpContext(new HttpRequest(string.Empty, "http://127.0.0.1/", string.Empty), new HttpResponse(TextWriter.Null));
            // Splitting into at most two parts keeps any '=' inside the value. For example,
            // "previewDate=X" gives ["previewDate", "X"]. A header with another name or with no
            // '=' is ignored.
            var preview = previewHeader?.Split(new[] { '=' }, 2);
            if (preview?.Length == 2 && preview[0].Trim() == "previewDate")
            {
                httpContext.Items["PreviewParameters"] = new Hashtable
                {
                    ["previewDate"] = DateTime.Parse(preview[1].Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                };
            }

            // These are ambient values, so each request sets them anew. Clearing Language leaves
            // no language from the previous request in effect.
            Context.HttpContext = new HttpContextWrapper(httpContext);
            Context.User = new User(user);
            Context.Language = null;
            // A body without a variables object passes null, and a body without a query passes a
            // null query string.
            return schema.Execute((string)request["query"], request["variables"] as JObject);
        }

        public static void Main(string[] args)
        {
            // Takes the argument that follows the first one equal to name. For example, ["--port",
            // "8080"] gives "8080". A missing flag, or a flag given as the last argument, gives
            // the fallback.
            string Setting(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
            // A non-numeric port throws here, before anything listens.
            var port = int.Parse(Setting("--port", "5005"));
            var user = Setting("--user", "sitecore\\admin");
            var schema = BuildSchema();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Serving GraphQL on http://127.0.0.1:{port}/ as {user}");
            // Requests are handled strictly one at a time, which the per-request ambient Context
            // in Execute relies on.
            while (true)
            {
                var context = listener.GetContext();
                string answer;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        // Every HTTP method is handled alike, and the body is read as UTF-8.
                        answer = Execute(schema, reader.ReadToEnd(), user, context.Request.Headers["PreviewParameters"]).ToString();
                    }
                }
                catch (Exception e)
                {
                    // Only exceptions that escape Execute, such as malformed JSON or a bad preview
                    // date, get a 400. Errors raised while the query runs come back inside the
                    // normal answer.
                    context.Response.StatusCode = 400;
                    answer = new JObject { ["errors"] = new JArray(new JObject { ["message"] = e.Message }) }.ToString();
                }

                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
