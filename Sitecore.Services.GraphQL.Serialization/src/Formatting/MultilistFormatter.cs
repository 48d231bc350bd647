/*
 * Turns pipe-separated ID lists in multilist-style fields into one ID per line for disk. When
 * restoring, it joins such lines back into pipe-separated text.
 */
using System;
using Sitecore.Data;

namespace Sitecore.Services.GraphQL.Serialization.Formatting
{
  public class MultilistFormatter : FieldTypeBasedFormatter
  {
    /// <summary>
    /// This should be a complete list of Sitecore ID (pipe separated) multilist fields you want to use for serialization.
    /// If the plugin doesn't support it, you can implement a custom data model that only supports serialized ID.
    /// </summary>
    protected override string[] SupportedFieldTypes => new[]
    {
           "Checklist",
           "Multilist",
           "Multilist with Search",
           "Treelist",
           "Treelist with Search",
           "TreelistEx",
           "tree list"
    };

    /// <summary>
    /// Changes a pipe delimited string into a new-line delimited string.
    /// </summary>
    /// <param name="value">A pipe delimited ID list. Can use ID or path (so long as the path is unique)</param>
    /// <returns>value, but now new-line delimited and in a Sitecore ID format, instead of a path.</returns>
    protected override string Format(string value)
    {
      if (string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      // A value of two pipe-separated IDs becomes the same two IDs on separate lines, each written
      // in ID's string form.
      ID[] ids = ID.ParseArray(value);

      // This likely means the source is a path and our parsing failed.
      if (ids.Length == 0)
      {
        // If nothing parses, the text is kept as it was rather than replaced by an empty string.
        return value;
      }

      return string.Join(Environment.NewLine, ids);
    }

    /// <summary>
    /// Changes a new-line delimited string into a pipe delimited string. Done while injecting the item.
    /// </summary>
    /// <param name="value">A new-line delimited ID list.</param>
    /// <returns>value, but now in Sitecore native format, with pipes delimiting the. Ready for item.Fields[x].Value assignment.</returns>
    protected override string Unformat(string value)
    {
      // Trimming first drops leading and trailing line breaks, so no empty entry appears at either
      // end. Only Environment.NewLine sequences become pipes, and a null value stays null.
      return value?.Trim().Replace(Environment.NewLine, "|");
    }
  }
}
