/*
 * Describes the outcome of an operation to GraphQL clients as a success flag, a name and a list of
 * messages, each field read straight from the OperationResult being resolved.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Sitecore.DevEx.Logging;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class OperationResultGraphType : ObjectGraphType<OperationResult>
  {
    public OperationResultGraphType()
    {
      Name = "SerializationOperationResult";

      Field<NonNullGraphType<BooleanGraphType>>(
          "success",
          description: "Whether the operation succeeded",
          resolve: ResolveSuccess);

      Field<NonNullGraphType<StringGraphType>>(
          "name",
          description: "Name of the operation",
          resolve: ResolveName);

      // Each message in the list is shaped by OperationResultMessageGraphType, which adds its log
      // level and event ID.
      Field<NonNullGraphType<ListGraphType<OperationResultMessageGraphType>>>(
          "messages",
          description: "Messages that occurred during the operation",
          resolve: ResolveMessages);
    }

    private object ResolveName(ResolveFieldContext<OperationResult> context) => context.Source.Name;
    private object ResolveMessages(ResolveFieldContext<OperationResult> context) => context.Source.Messages;
    private object ResolveSuccess(ResolveFieldContext<OperationResult> context) => context.Source.Success;
  }
}
