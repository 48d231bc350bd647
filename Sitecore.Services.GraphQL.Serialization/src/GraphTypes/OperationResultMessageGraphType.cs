/*
 * Shapes one operation message for GraphQL as its text, its log level and its event ID, all
 * declared non-null and read directly from the OperationMessage. The log level is shown through
 * LogLevelGraphType and the event ID through EventIdGraphType.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Sitecore.DevEx.Logging;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class OperationResultMessageGraphType : ObjectGraphType<OperationMessage>
  {
    public OperationResultMessageGraphType()
    {
      Name = "SerializationOperationResultMessage";

      Field<NonNullGraphType<StringGraphType>>(
          "message",
          resolve: ResolveMessage);

      Field<NonNullGraphType<LogLevelGraphType>>(
          "logLevel",
          resolve: ResolveLevel);

      Field<NonNullGraphType<EventIdGraphType>>(
          "eventID",
          resolve: ResolveEventId);
    }

    private object ResolveMessage(ResolveFieldContext<OperationMessage> context) => context.Source.Message;
    private object ResolveEventId(ResolveFieldContext<OperationMessage> context) => context.Source.EventId;
    private object ResolveLevel(ResolveFieldContext<OperationMessage> context) => context.Source.LogLevel;
  }
}
