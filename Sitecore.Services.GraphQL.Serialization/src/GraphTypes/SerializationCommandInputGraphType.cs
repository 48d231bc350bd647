/*
 * Defines the GraphQL input for one item command, naming the target item, its parent, the
 * database, the command to run and its JSON data, all required. SerializationCommandData is the
 * plain class those inputs describe.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Newtonsoft.Json.Linq;
using Sitecore.DevEx.Serialization.Execution;
using Sitecore.Services.GraphQL.GraphTypes;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class SerializationCommandInputGraphType : InputObjectGraphType<SerializationCommandData>
  {
    public SerializationCommandInputGraphType()
    {
      Name = "ItemCommand";
      Field<NonNullGraphType<IdGraphType>>("itemID");
      Field<NonNullGraphType<StringGraphType>>("parentID");
      Field<NonNullGraphType<StringGraphType>>("database");
      Field<NonNullGraphType<SerializationCommandsGraphType>>("command");
      Field<NonNullGraphType<JsonGraphType>>("data");
    }

    /// <summary>
    /// Lists the ItemCommands values as the GraphQL enum used by the command field.
    /// </summary>
    private class SerializationCommandsGraphType : EnumerationGraphType<ItemCommands>
    {
      public SerializationCommandsGraphType()
      {
        Name = "SerializationCommands";
      }
    }
  }

  internal class SerializationCommandData
  {
    public string Database { get; set; }
    public Guid ItemId { get; set; }
    public Guid ParentId { get; set; }
    public ItemCommands Command { get; set; }
    public JToken Data { get; set; }

    /// <summary>
    /// Gives a short label made of the item GUID, then "command:", then the command name.
    /// </summary>
    public override string ToString() => $"{ItemId} command: {Command}";
  }
}
