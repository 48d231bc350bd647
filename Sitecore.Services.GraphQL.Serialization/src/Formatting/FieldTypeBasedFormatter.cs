/*
 * Base for formatters that act on a fixed set of field types and return any other value untouched,
 * so they can sit side by side in one chain.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.Services.GraphQL.Serialization.Formatting
{
  public abstract class FieldTypeBasedFormatter : IFieldFormatter
  {
    private HashSet<string> _fieldTypeSet;

    protected abstract string[] SupportedFieldTypes { get; }

    protected abstract string Format(string value);
    protected abstract string Unformat(string value);

    public string Format(string value, string fieldType)
    {
      if (CanHandle(fieldType))
      {
        return Format(value);
      }
      return value;
    }

    public string Unformat(string value, string fieldType)
    {
      if (CanHandle(fieldType))
      {
        return Unformat(value);
      }
      return value;
    }

    private bool CanHandle(string fieldType)
    {
      if (fieldType == null)
      {
        return false;
      }

      // The set is built once, on the first call, and compares type names ignoring case, so
      // "multilist" matches "Multilist".
      if (_fieldTypeSet == null)
      {
        _fieldTypeSet = new HashSet<string>(SupportedFieldTypes, StringComparer.OrdinalIgnoreCase);
      }

      return _fieldTypeSet.Contains(fieldType);
    }
  }
}
