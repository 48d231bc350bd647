/*
 * Publishes the Microsoft.Extensions.Logging LogLevel values as a GraphQL enum named
 * SerializationResultLogLevel.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Microsoft.Extensions.Logging;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class LogLevelGraphType : EnumerationGraphType<LogLevel>
  {
    public LogLevelGraphType()
    {
      Name = "SerializationResultLogLevel";
    }
  }
}
