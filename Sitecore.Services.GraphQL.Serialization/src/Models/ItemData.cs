/*
 * Adapts a stored content item to the serialization item model. Identity and tree data are read
 * straight from the item, and field data is built lazily. Each collection property fills its cache
 * on first access and returns that same instance afterwards. Shared and unversioned fields first
 * force all of the item's fields to be read once, then leave the parsing to the field reader.
 * Versions are wrapped one by one, each together with the same reader.
 */
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.DevEx.Serialization.Models;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Sitecore.Services.GraphQL.Serialization.Models
{
    /// <summary>
    /// Item data taken directly from a Sitecore <see cref="Item"/>
    /// </summary>
    [DebuggerDisplay("{Name} ({Id}) [DB ITEM]")]
    internal class ItemData : IItemData
    {
        private readonly Item _item;
        private readonly FieldReader _fieldReader;
        /// <summary>
        /// Set once the item's fields have been read in full, so later shared or unversioned reads
        /// skip ReadAll.
        /// </summary>
        private bool _fieldsLoaded;
        /// <summary>
        /// One item copy for each of the item's languages that the database returned, filled by
        /// GetAllLanguages and never refreshed.
        /// </summary>
        private Item[] _itemLanguages;
        /// <summary>
        /// The item's versions with fallback versions removed, filled by GetVersions and never
        /// refreshed.
        /// </summary>
        private Item[] _itemVersions;
        private List<IItemFieldValue> _sharedFields;
        private IItemLanguage[] _unversionedFields;
        private List<IItemVersion> _versions;

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemData"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="fieldReader">The field reader.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if either parameter is null</exception>
        public ItemData(Item item, FieldReader fieldReader)
        {
            _item = item ?? throw new ArgumentNullException(nameof(item));
            _fieldReader = fieldReader ?? throw new ArgumentNullException(nameof(fieldReader));
        }

        /// <inheritdoc />
        public Guid Id => _item.ID.Guid;

        /// <inheritdoc />
        public Guid ParentId => _item.ParentID.Guid;

        /// <inheritdoc />
        public ItemPath Path => ItemPath.FromPathString(_item.Paths.Path);

        /// <inheritdoc />
        public string Name => _item.Name;

        /// <inheritdoc />
        public Guid BranchId => _item.BranchId.Guid;

        /// <inheritdoc />
        public Guid TemplateId => _item.TemplateID.Guid;

        /// <inheritdoc />
        public bool HasChildren => _item.HasChildren;

        public IEnumerable<IItemFieldValue> SharedFields
        {
            get
            {
                if (_sharedFields == null)
                {
                    EnsureFields();
                    // Parsed only once; later reads return this cached list.
                    _sharedFields = _fieldReader.ParseFields(_item, FieldReader.FieldReadType.Shared);
                }

                return _sharedFields;
            }
        }

        public IEnumerable<IItemLanguage> UnversionedFields
        {
            get
            {
                if (_unversionedFields == null)
                {
                    EnsureFields();
                    // Each language copy has its own fields read before parsing, and languages
                    // with no unversioned fields are dropped. For example, an item in en and de
                    // where only en holds unversioned values yields a single entry for en.
                    _unversionedFields = GetAllLanguages().Select(language =>
                        {
                            language.Fields.ReadAll();
                            return new ItemLanguageValue(language.Language.Name)
                            {
                                Fields = _fieldReader.ParseFields(language, FieldReader.FieldReadType.Unversioned)
                            };
                        })
                        .Where(language => language.Fields.Any())
                        .ToArray();
                }

                return _unversionedFields;
            }
        }

        /// <inheritdoc />
        public IEnumerable<IItemVersion> Versions
        {
            get
            {
                // Built once from GetVersions, with each version wrapped together with the same
                // field reader.
                if (_versions == null)
                {
                    var versions = new List<IItemVersion>();
                    foreach (Item version in GetVersions())
                    {
                        versions.Add(new ItemVersionValue(version, _fieldReader));
                    }

                    _versions = versions;
                }

                return _versions;
            }
        }

        /// <summary>
        /// Not derived from the item; it stays null unless a caller sets it.
        /// </summary>
        public string DataSignature { get; set; }

        private void EnsureFields()
        {
            if (_fieldsLoaded)
            {
                return;
            }

            _item.Fields.ReadAll();
            _fieldsLoaded = true;
        }

        private Item[] GetVersions()
        {
            if (_itemVersions != null)
            {
                return _itemVersions;
            }

            // GetVersions(true) returns versions in every language, and fallback versions are
            // filtered out so only stored versions are serialized.
            _itemVersions = _item.Versions.GetVersions(true).Where(version => !version.IsFallback).ToArray();
            return _itemVersions;
        }

        private Item[] GetAllLanguages()
        {
            if (_itemLanguages == null)
            {
                // Fetches the item once for each language it has; languages for which GetItem
                // returns null are skipped.
                _itemLanguages = _item.Languages
                    .Select(lang => _item.Database.GetItem(_item.ID, lang))
                    .Where(item => item != null).ToArray();
            }

            return _itemLanguages;
        }
    }
}
