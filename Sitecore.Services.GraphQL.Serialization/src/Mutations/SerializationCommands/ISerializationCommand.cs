/*
 * Commands report both validation and execution outcomes as an OperationResult.
 */
using Sitecore.DevEx.Logging;

namespace Sitecore.Services.GraphQL.Serialization.Mutations.SerializationCommands
{
  internal interface ISerializationCommand
  {
    OperationResult Validate();
    OperationResult Execute();
  }
}
