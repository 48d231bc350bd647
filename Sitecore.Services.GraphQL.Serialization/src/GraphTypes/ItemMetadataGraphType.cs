/*
 * Exposes a stored item as a GraphQL object: its identifiers and path as strings, its whole
 * content as JSON text, whether it has children, and a data signature. The data, hasChildren and
 * dataSignature resolvers each run inside a SerializationResolverContext that is disposed when the
 * resolver returns. The JSON is written with one shared, static set of serializer settings.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Sitecore.DevEx.Serialization;
using Sitecore.Services.GraphQL.GraphTypes;
using Sitecore.Services.GraphQL.Serialization.Models;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class ItemMetadataGraphType : ObjectGraphType<ItemData>
  {
    public ItemMetadataGraphType()
    {
      Name = "ItemMetadata";
      
      Field<NonNullGraphType<IdGraphType>>("id", resolve: context => context.Source.Id.ToString());
      Field<NonNullGraphType<StringGraphType>>("path", resolve: context => context.Source.Path.ToPathString());
      Field<NonNullGraphType<StringGraphType>>("parentId", resolve: context => context.Source.ParentId.ToString());
      Field<NonNullGraphType<StringGraphType>>("templateId", resolve: context => context.Source.TemplateId.ToString());

      Field<NonNullGraphType<JsonGraphType>>("data", resolve: SerializeToWireFormat);
      Field<NonNullGraphType<BooleanGraphType>>("hasChildren", resolve: ResolveHasChildren);
      Field<StringGraphType>(
          "dataSignature",
          arguments: new QueryArguments(new QueryArgument<BooleanGraphType>
          {
            Name = "debug",
            Description = "Returns the debug signature base. Useful for debugging why a change was flagged. Never use in production."
          }),
          resolve: ResolveSignature);
    }

    private string SerializeToWireFormat(ResolveFieldContext<ItemData> context)
    {
      using (new SerializationResolverContext())
      {
        return JsonConvert.SerializeObject(context.Source, SerializerSettings);
      }
    }

    private object ResolveHasChildren(ResolveFieldContext<ItemData> context)
    {
      using (new SerializationResolverContext())
      {
        return context.Source.HasChildren;
      }
    }

    private string ResolveSignature(ResolveFieldContext<ItemData> context)
    {
      using (new SerializationResolverContext())
      {
        // A missing debug argument counts as false. With debug off, the resolver hashes the same
        // signature base it would otherwise return, so both answers come from one
        // CreateDataSignatureBase call on the same item.
        bool debug = context.GetArgument("debug", false);
        return debug
        ? ItemSignatureGenerator.CreateDataSignatureBase(context.Source)
        : ItemSignatureGenerator.CreateSignature(ItemSignatureGenerator.CreateDataSignatureBase(context.Source));
      }
    }

    /// <summary>
    /// Property names become camelCase, null values are left out, no type names are written, enums
    /// are written by name, and item paths go through JsonItemPathConverter.
    /// </summary>
    private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
      ContractResolver = new CamelCasePropertyNamesContractResolver(),
      NullValueHandling = NullValueHandling.Ignore,
      TypeNameHandling = TypeNameHandling.None,
      Converters =
      {
           new JsonItemPathConverter(),
           new StringEnumConverter()
      }
    };
  }
}
