/*
 * Publishes the TreeScope values as a GraphQL enum named TreeScope, for use as a field or argument
 * type.
 */
using System.Diagnostics.CodeAnalysis;
using GraphQL.Types;
using Sitecore.DevEx.Serialization;

namespace Sitecore.Services.GraphQL.Serialization.GraphTypes
{
  [ExcludeFromCodeCoverage]
  internal class TreeScopeGraphType : EnumerationGraphType<TreeScope>
  {
    public TreeScopeGraphType()
    {
      Name = "TreeScope";
    }
  }
}
