/*
 * Indents the XML of XML-valued fields (layout fields) for disk, and writes it back compact when
 * restoring. A value that is not XML passes through unchanged.
 */
using System.Xml;
using System.Xml.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Formatting
{
  public class XmlFieldFormatter : FieldTypeBasedFormatter
  {
    protected override string[] SupportedFieldTypes => new[]
    {
           "Layout"
    };

    protected override string Format(string value) => Transform(value, SaveOptions.None);

    protected override string Unformat(string value) => Transform(value, SaveOptions.DisableFormatting);

    private static string Transform(string value, SaveOptions options)
    {
      if (string.IsNullOrWhiteSpace(value))
      {
        return value;
      }

      try
      {
        return XElement.Parse(value).ToString(options);
      }
      catch (XmlException)
      {
        return value;
      }
    }
  }
}
