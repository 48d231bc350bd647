// Stand-in for the host's kernel: fields of an item, read through its template (shared, unversioned
// or versioned values, standard values, blobs), and the typed field wrappers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sitecore.Data.Items;
using Sitecore.Data.Templates;

namespace Sitecore.Data.Fields
{
    public class Field
    {
        private readonly TemplateField _definition;

        internal Field(Item item, TemplateField definition)
        {
            Item = item;
            _definition = definition;
        }

        public Item Item { get; }

        public ID ID => _definition.ID;

        public string Name => _definition.Name;

        public string Type => _definition.Type;

        public bool IsBlobField => string.Equals(Type, "Attachment", StringComparison.OrdinalIgnoreCase);

        public string Value => GetValue(true, true, true, true, true);

        /// <summary>
        /// In this stub allowFallbackValue, allowInheritValue and allowInnerValue change nothing,
        /// so no language fallback is applied; in Sitecore allowFallbackValue lets an empty value
        /// come from the fallback language.
        /// </summary>
        public string GetValue(bool allowStandardValue, bool allowDefaultValue, bool allowFallbackValue, bool allowInheritValue, bool allowInnerValue)
        {
            var value = Item.ReadOwn(_definition);
            if (value == null && allowStandardValue)
            {
                var holder = Item.TemplateDefinition?.StandardValueHolderId;
                value = holder == null || holder.Value == Item.ID ? null : Item.Database.GetItem(holder.Value, Item.ContentLanguage)?.Fields[ID]?.GetValue(false, false, false, false, true);
            }

            return value ?? (allowDefaultValue ? string.Empty : null);
        }

        /// <summary>
        /// The force argument is ignored in this stub; in Sitecore it makes the value be written
        /// even when it equals the current one.
        /// </summary>
        public void SetValue(string value, bool force) => Item.Write(ID, value);

        public void Reset() => Item.Write(ID, null);

        public Stream GetBlobStream() => Guid.TryParse(Value, out var blobId) && Item.Database.Blobs.TryGetValue(blobId, out var data) ? new MemoryStream(data, false) : null;
    }

    public class FieldCollection : IEnumerable<Field>
    {
        private readonly Item _item;

        internal FieldCollection(Item item)
        {
            _item = item;
        }

        public Field this[ID id] => this.FirstOrDefault(f => f.ID == id);

        public Field this[string name] => this.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The stand-in reads field values on demand, so there is nothing to load.</summary>
        public void ReadAll()
        {
        }

        public IEnumerator<Field> GetEnumerator() => (_item.TemplateDefinition?.GetFields() ?? new TemplateField[0]).Select(f => new Field(_item, f)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Base of the typed views of a field's value.</summary>
    public abstract class CustomField
    {
        protected CustomField(Field innerField)
        {
            InnerField = innerField;
        }

        public Field InnerField { get; }
    }

    public class MultilistField : CustomField
    {
        public MultilistField(Field innerField)
            : base(innerField)
        {
        }
    }

    public class ReferenceField : CustomField
    {
        public ReferenceField(Field innerField)
            : base(innerField)
        {
        }
    }

    public class LookupField : CustomField
    {
        public LookupField(Field innerField)
            : base(innerField)
        {
        }
    }

    public class LinkField : CustomField
    {
        public LinkField(Field innerField)
            : base(innerField)
        {
        }
    }
}
