/*
 * Narrows the content GraphQL item resolver in two ways. Only items whose full path starts with
 * sitecore survive a resolve call, and in preview mode each item is swapped for its version valid
 * at the preview date, or dropped when no such version exists or it is not publishable then.
 * Preview mode is keyed on a Hashtable in the current HTTP context items, read through
 * SitecoreContextWrapper. Fields are filtered too: outside the master database, names starting
 * with two underscores are hidden. Most overrides call the base resolver, then check the path,
 * then apply preview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Services.GraphQL.Content.GraphTypes.ContentSearch;
using Sitecore.Diagnostics;
using Sitecore.Services.GraphQL.Content.GraphTypes;
using Sitecore.Globalization;
using Sitecore.Services.GraphQL.Publishing.GraphQL.ExtensionProviders;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Wrappers;

namespace Sitecore.Services.GraphQL.Publishing.GraphQL.GraphTypes
{
    internal class LimitedGraphQLItemResolver : GraphQLItemResolver
    {
        /// <summary>
        /// Supplies the publishability check applied to preview versions.
        /// </summary>
        private readonly PublishableExtensionProvider _publishableExtensionProvider;
        private readonly SitecoreContextWrapper _sitecoreContext;

        public LimitedGraphQLItemResolver(PublishableExtensionProvider publishableExtensionProvider, SitecoreContextWrapper sitecoreContext)
        {
            _sitecoreContext = sitecoreContext;
            _publishableExtensionProvider = publishableExtensionProvider;
        }

        public override Item ResolveItem(Database database, ID itemId)
        {
            var item = base.ResolveItem(database, itemId);

            if (!IsPathValid(item))
            {
                return null;
            }

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        public override Item ResolveItem(Database database, string path)
        {
            // The path string is checked before base resolution, so a path outside the tree is
            // never looked up; null or empty returns null.
            if (string.IsNullOrEmpty(path) || !IsPathValid(path))
            {
                return null;
            }

            var item = base.ResolveItem(database, path);

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        public override Item ResolveItem(ContentSearchResult searchResult)
        {
            var item = base.ResolveItem(searchResult);
            if (!IsPathValid(item))
            {
                return null;
            }

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        public virtual Item ResolveItem(Database database, string pathOrID, Language language, int? version = null)
        {
            Item item;
            // A null path with a language resolves to the database root in that language.
            if (pathOrID == null && language != null)
            {
                item = database.GetRootItem(language);
            }
            else if (!IdHelper.TryResolveItem(database, pathOrID, language, version, out item))
            {
                return null;
            }

            // An item with no versions in the requested language is treated as missing, before the
            // path and preview checks run.
            if (item != null && item.Versions.Count == 0)
            {
                return null;
            }

            if (!IsPathValid(item))
            {
                return null;
            }

            if (IsPreview())
            {
                return GetPreviewVersion(item);
            }

            return item;
        }

        /// <summary>
        /// Within this class it is called only after IsPreview is true. When no preview Hashtable
        /// is stored, it returns null rather than the input item.
        /// </summary>
        public Item GetPreviewVersion(Item item)
        {
            if (item == null)
            {
                return null;
            }

            if (!(_sitecoreContext.HttpContext?.Items[Constants.PreviewHeaderName] is Hashtable previewParameters))
            {
                return null;
            }

            // The stored preview date is converted to server time before version selection, and
            // the same converted date drives the publishability check.
            var previewDate = DateUtil.ToServerTime((DateTime)previewParameters[Constants.PreviewDateParameterName]);
            var validVersionItem = item.Publishing.GetValidVersion(previewDate, true);

            if (validVersionItem == null)
            {
                return null;
            }

            // Passing default makes skipAncestors false, so every ancestor must also be
            // publishable at the preview date.
            if (!_publishableExtensionProvider.IsPublishable(validVersionItem, default, previewDate))
            {
                return null;
            }

            return validVersionItem;
        }

        public override IEnumerable<Item> ResolveChildren(Item item)
        {
            // The path filter runs before preview mapping, and preview results that come back null
            // are removed, so the sequence can shrink.
            var children = base.ResolveChildren(item).Where(IsPathValid);

            if (IsPreview())
            {
                return children.Select(GetPreviewVersion).Where(i => i != null);
            }

            return children;
        }

        public override IEnumerable<Item> ResolveItems(MultilistField multilistField)
        {
            var references = base.ResolveItems(multilistField).Where(IsPathValid);

            if (IsPreview())
            {
                return references.Select(GetPreviewVersion).Where(i => i != null);
            }

            return references;
        }

        public override Item ResolveTargetItem(ReferenceField referenceField)
        {
            var item = base.ResolveTargetItem(referenceField);

            if (!IsPathValid(item))
            {
                return null;
            }

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        public override Item ResolveTargetItem(LookupField lookupField)
        {
            var item = base.ResolveTargetItem(lookupField);

            if (!IsPathValid(item))
            {
                return null;
            }

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        public override Item ResolveTargetItem(LinkField linkField)
        {
            var item = base.ResolveTargetItem(linkField);
            if (!IsPathValid(item))
            {
                return null;
            }

            if (!IsPreview())
            {
                return item;
            }

            return GetPreviewVersion(item);
        }

        /// <summary>
        /// Fields rejected by IsFieldAllowed, including a missing one, come back as null.
        /// </summary>
        public override Field ResolveField(Item item, string fieldName)
        {
            var field = base.ResolveField(item, fieldName);
            if (!IsFieldAllowed(field))
            {
                return null;
            }

            return field;
        }

        public override Field ResolveField(Item item, ID fieldId)
        {
            var field = base.ResolveField(item, fieldId);
            if (!IsFieldAllowed(field))
            {
                return null;
            }

            return field;
        }

        public override IEnumerable<Field> ResolveFields(Item item) => base.ResolveFields(item).Where(IsFieldAllowed);

        /// <summary>
        /// Null items fail, which lets callers pass base results straight in without their own null
        /// check.
        /// </summary>
        public virtual bool IsPathValid(Item item) => item != null && IsPathValid(item.Paths.FullPath);

        /// <summary>
        /// Preview is on whenever the HTTP context items hold the preview key, whatever its value;
        /// with no HTTP context there is no preview.
        /// </summary>
        public virtual bool IsPreview() => _sitecoreContext.HttpContext != null && _sitecoreContext.HttpContext.Items.Contains(Constants.PreviewHeaderName);

        /// <summary>
        /// Leading slashes are stripped and the rest is compared case-insensitively:
        /// /sitecore/content/Home becomes sitecore/content/Home and passes, while /other/x fails.
        /// </summary>
        private static bool IsPathValid(string path)
        {
            path = path.TrimStart('/');
            return path.StartsWith("sitecore", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsFieldAllowed(Field field)
        {
            if (field == null)
            {
                return false;
            }

            // On the master database every field is allowed, including those starting with two
            // underscores. A field without an item or database falls through to the name test.
            if (string.Equals(field.Item?.Database?.Name, "master", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Example: outside master, __Updated is hidden while Title is kept.
            return !field.Name.StartsWith("__", StringComparison.Ordinal);
        }
    }
}
