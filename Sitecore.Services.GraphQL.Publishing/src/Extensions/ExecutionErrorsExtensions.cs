/*
 * Adds a shorthand for appending a message-only GraphQL execution error to a collection.
 */
using GraphQL;

namespace Sitecore.Services.GraphQL.Publishing.Extensions
{
    internal static class ExecutionErrorsExtensions
    {
        public static void AddError(this ExecutionErrors errors, string message)
        {
            errors.Add(new ExecutionError(message));
        }
    }
}
