/*
 * Defines the publish GraphQL mutation. It starts publishing from the Database property to the web
 * database and returns a Running status whose ID is the job handle string, which can be passed to
 * the publishingStatus query. With a path argument it publishes that one item; without one it runs
 * a smart publish of the whole source database. Languages are parsed first, and any invalid one
 * stops the publish with a Failed status and errors in the context. The returned published count
 * is zero because only the job start is reported here.
 */
using Sitecore.Abstractions;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Publishing;
using Sitecore.Services.GraphQL.Content;
using Sitecore.Services.GraphQL.Content.GraphTypes;
using Sitecore.Services.GraphQL.Schemas;
using GraphQL.Types;
using Sitecore.Diagnostics;
using Sitecore.Services.GraphQL.Publishing.Extensions;
using Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes;
using System.Collections.Generic;
using System.Linq;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.Mutations
{
    internal class PublishMutation : RootFieldType<PublishingStatusGraphType, GraphTypes.PublishingStatus>, IContentSchemaRootFieldType
    {
        private const string TargetDatabaseName = "web";
        private readonly BasePublishManager _publishManager;
        private readonly BaseFactory _configFactory;
        private readonly LimitedGraphQLItemResolver _resolver;
        /// <summary>
        /// Source database for item lookup, default languages and smart publishing; it must be set
        /// before Resolve runs.
        /// </summary>
        public Database Database { get; set; }

        /// <summary>
        /// Resolved through the configuration factory on every access rather than cached.
        /// </summary>
        private Database TargetDatabase => _configFactory.GetDatabase(TargetDatabaseName, true);

        public PublishMutation(BasePublishManager publishManager, BaseFactory configFactory, LimitedGraphQLItemResolver resolver)
            : base("publish", "Publish all or specific item to web database.")
        {
            _publishManager = publishManager;
            _configFactory = configFactory;
            _resolver = resolver;

            Arguments = new QueryArguments
            {
                new QueryArgument<StringGraphType> { Name = "path", Description = "The path or ID of the item to publish." },
                new QueryArgument<ListGraphType<StringGraphType>> { Name = "languages", Description = "The language versions to publish. Default value: all languages." }
            };
        }
        protected override GraphTypes.PublishingStatus Resolve(ResolveFieldContext context)
        {
            var path = context.GetArgument<string>("path");

            // A null or empty path selects the whole-database smart publish instead of a single
            // item.
            if (!string.IsNullOrEmpty(path))
            {
                return PublishItem(
                    context,
                    path,
                    context.GetArgument<IEnumerable<string>>("languages"));
            }
                return Publish(
                    context,
                    context.GetArgument<IEnumerable<string>>("languages"));
        }

        private GraphTypes.PublishingStatus PublishItem(ResolveFieldContext context, string path, IEnumerable<string> languages)
        {
            // Resolution errors are recorded in the context, and Failed is returned with an empty
            // ID.
            var source = _resolver.ResolveItemViaIdHelper(Database, path, context.Errors);

            if (source == null)
            {
                return GraphTypes.PublishingStatus.Failed();
            }

            if (!TryParseLanguages(context, languages, out var targetLanguages))
            {
                return GraphTypes.PublishingStatus.Failed();
            }

            // The three flags are passed as true, true, false, which for the publish manager's
            // PublishItem mean deep, compare revisions, and no related items.
            var handle = _publishManager.PublishItem(source, new Database[] { TargetDatabase }, targetLanguages, true, true, false);
            return GraphTypes.PublishingStatus.Running(handle.ToString(), 0);
        }

        private GraphTypes.PublishingStatus Publish(ResolveFieldContext context, IEnumerable<string> languages)
        {
            if (!TryParseLanguages(context, languages, out var targetLanguages))
            {
                return GraphTypes.PublishingStatus.Failed();
            }

            var handle = _publishManager.PublishSmart(Database, new Database[] { TargetDatabase }, targetLanguages);
            return GraphTypes.PublishingStatus.Running(handle.ToString(), 0);
        }

        /// <summary>
        /// A null list means all languages defined in the source database. Null or empty entries
        /// are skipped silently, so an empty list yields an empty array and success.
        /// </summary>
        private bool TryParseLanguages(ResolveFieldContext context, IEnumerable<string> languages, out Language[] resultLanguages)
        {
            if (languages == null)
            {
                resultLanguages = Database.GetLanguages().ToArray();
                return true;
            }

            var success = true;
            Language language = null;
            var resultLanguageList = new List<Language>();

            foreach (var languageString in languages)
            {
                // An invalid entry adds an error and clears success, but the loop continues so
                // every bad value is reported in one response. Example: for ["en", "", X] where X
                // fails to parse, there is one error for X and the result is false.
                if (!string.IsNullOrEmpty(languageString) && !Language.TryParse(languageString, out language))
                {
                    context.Errors.AddError($"Language value {languageString} was not a valid language.");
                    success = false;
                    continue;
                }

                if (!string.IsNullOrEmpty(languageString))
                {
                    resultLanguageList.Add(language);
                }
            }

            resultLanguages = resultLanguageList.ToArray();
            return success;
        }
    }
}
