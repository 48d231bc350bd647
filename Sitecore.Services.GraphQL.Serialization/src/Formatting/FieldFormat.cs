/*
 * Runs a field value through every formatter in a fixed list, feeding each one's output to the
 * next. Format turns stored values into their on-disk form, and Unformat turns them back.
 */
using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Serialization.Formatting
{
  internal static class FieldFormat
  {
    /// <summary>
    /// A list of field formatters. Expand this to support custom serialization of new field types.
    /// </summary>
    private static readonly IReadOnlyList<IFieldFormatter> Formatters = new IFieldFormatter[]
    {
      new MultilistFormatter(),
      new XmlFieldFormatter()
    };

    public static string Format(string fieldValue, string fieldType)
    {
      string transformedString = fieldValue;
      foreach (IFieldFormatter formatter in Formatters)
      {
        transformedString = formatter.Format(transformedString, fieldType);
      }
      return transformedString;
    }

    /// <summary>
    /// Unformat walks the formatters in the same order as Format, multilist first and then XML, not
    /// in reverse.
    /// </summary>
    public static string Unformat(string fieldValue, string fieldType)
    {
      string transformedString = fieldValue;
      foreach (IFieldFormatter formatter in Formatters)
      {
        transformedString = formatter.Unformat(transformedString, fieldType);
      }
      return transformedString;
    }
  }
}
