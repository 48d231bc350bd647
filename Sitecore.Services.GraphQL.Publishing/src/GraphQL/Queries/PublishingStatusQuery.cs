/*
 * Answers the publishingStatus query. It parses the ID argument as a publishing job handle, reads
 * that job's status from the publish manager and maps it onto a PublishingStatus. The echoed ID is
 * always the caller's original string.
 */
using Sitecore.Abstractions;
using Sitecore.Jobs;
using Sitecore.Publishing;
using Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes;
using Sitecore.Services.GraphQL.Schemas;
using GraphQL.Types;
using Sitecore.Services.GraphQL.Publishing.Extensions;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Wrappers;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.Queries
{
    internal class PublishingStatusQuery : RootFieldType<PublishingStatusGraphType, GraphTypes.PublishingStatus>
    {
        private readonly BasePublishManager _publishManager;

        public PublishingStatusQuery(BasePublishManager publishManager)
            : base("publishingStatus", "Get publish job status by ID.")
        {
            _publishManager = publishManager;

            Arguments = new QueryArguments(new QueryArgument<StringGraphType> { Name = "id", Description = "The publishing job ID to get." });
        }

        protected override GraphTypes.PublishingStatus Resolve(ResolveFieldContext context)
        {
            var idString = context.GetArgument<string>("id");

            // An empty or invalid ID adds an error and returns NotFound, while an unknown job
            // returns NotFound with no error.
            if (string.IsNullOrEmpty(idString))
            {
                context.Errors.AddError("ID cannot be null or empty.");
                return GraphTypes.PublishingStatus.NotFound(idString);
            }

            var id = Handle.Parse(idString);

            if (Handle.Null.Equals(id))
            {
                context.Errors.AddError($"Invalid ID.");
                return GraphTypes.PublishingStatus.NotFound(idString);
            }
            
            var status = _publishManager.GetStatus(id);
            if (status == null)
            {
                    return GraphTypes.PublishingStatus.NotFound(idString);
            }

            // Failure is tested first, so a job flagged as failed reports Failed even if its state
            // is still Running; the processed count is kept.
            if (status.Failed || status.State == JobState.Error)
            {
                return GraphTypes.PublishingStatus.Failed(idString, status.Processed);
            }

            if (status.State == JobState.Initializing || status.State == JobState.Queued || status.State == JobState.Running)
            {
                return GraphTypes.PublishingStatus.Running(idString, status.Processed);
            }

            // Any state not matched above maps to Completed.
            return GraphTypes.PublishingStatus.Completed(idString, status.Processed);
        }
    }
}
