/*
 * Converts one field value between stored and on-disk text, given its field type.
 */
namespace Sitecore.Services.GraphQL.Serialization.Formatting
{
  public interface IFieldFormatter
  {
    string Format(string value, string fieldType);
    string Unformat(string value, string fieldType);
  }
}
