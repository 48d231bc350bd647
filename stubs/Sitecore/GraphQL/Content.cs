// Stand-in for the host's content schema: the root query `item` of type Item (with its fields and
// their target items), the item resolver that does the plain lookups, and IdHelper.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GraphQL;
using GraphQL.Types;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Globalization;
using Sitecore.Services.GraphQL.Content.GraphTypes;
using Sitecore.Services.GraphQL.Content.GraphTypes.ContentSearch;
using Sitecore.Services.GraphQL.Schemas;

namespace Sitecore.Services.GraphQL.Content
{
    public interface IContentSchemaRootFieldType
    {
        Database Database { get; set; }
    }

    /// <summary>
    /// The content schema: the item query and the Item type (handed to the extender before use),
    /// plus the extra root fields it is given; content root fields read from master.
    /// </summary>
    public class ContentSchemaProvider : SchemaProviderBase
    {
        private readonly ItemGraphType _itemType;
        private readonly ItemFieldGraphType _fieldType;
        private readonly IEnumerable<FieldType> _queries;
        private readonly IEnumerable<FieldType> _mutations;

        public ContentSchemaProvider(GraphQLItemResolver resolver, Action<IComplexGraphType> extendItemType, IEnumerable<FieldType> queries, IEnumerable<FieldType> mutations)
        {
            _itemType = new ItemGraphType(resolver);
            _fieldType = new ItemFieldGraphType(resolver);
            extendItemType(_itemType);
            _queries = new FieldType[] { new ItemQuery(resolver) }.Concat(queries).ToList();
            _mutations = mutations.ToList();
            foreach (var field in _queries.Concat(_mutations).OfType<IContentSchemaRootFieldType>())
            {
                field.Database = Factory.GetDatabase("master");
            }
        }

        public override IEnumerable<FieldType> CreateRootQueries() => _queries;

        public override IEnumerable<FieldType> CreateRootMutations() => _mutations;

        public override IEnumerable<GraphType> CreateTypes() => new GraphType[] { _itemType, _fieldType };
    }

    internal class ItemQuery : RootFieldType<ItemGraphType, Item>
    {
        private readonly GraphQLItemResolver _resolver;

        public ItemQuery(GraphQLItemResolver resolver)
            : base("item", "An item by path or ID.")
        {
            _resolver = resolver;
            Arguments = new QueryArguments(
                new QueryArgument<NonNullGraphType<StringGraphType>> { Name = "path" },
                new QueryArgument<StringGraphType> { Name = "language" },
                new QueryArgument<StringGraphType> { Name = "database", DefaultValue = "master" });
        }

        protected override Item Resolve(ResolveFieldContext context)
        {
            var database = Factory.GetDatabase(context.GetArgument("database", "master"), false);
            var languageName = context.GetArgument<string>("language");
            Language language = LanguageManager.DefaultLanguage;
            if (database == null || (languageName != null && !Language.TryParse(languageName, out language)))
            {
                context.Errors.Add(new ExecutionError(database == null ? "Database did not exist." : $"Language '{languageName}' was not a valid language."));
                return null;
            }

            Context.Language = language;
            var path = context.GetArgument<string>("path");
            return Guid.TryParse(path, out var id) ? _resolver.ResolveItem(database, new ID(id)) : _resolver.ResolveItem(database, path);
        }
    }
}

namespace Sitecore.Services.GraphQL.Content.GraphTypes.ContentSearch
{
    /// <summary>A search hit; the stand-in has no content search, so none is ever made.</summary>
    public class ContentSearchResult
    {
    }
}

namespace Sitecore.Services.GraphQL.Content.GraphTypes
{
    public class ItemGraphType : ObjectGraphType<Item>
    {
        public ItemGraphType(GraphQLItemResolver resolver)
        {
            Name = "Item";
            Field<IdGraphType>("id", resolve: c => c.Source.ID.ToString());
            Field<StringGraphType>("name", resolve: c => c.Source.Name);
            Field<StringGraphType>("path", resolve: c => c.Source.Paths.FullPath);
            Field<StringGraphType>("language", resolve: c => c.Source.Language.Name);
            Field<IntGraphType>("version", resolve: c => c.Source.Version.Number);
            Field<ListGraphType<ItemGraphType>>("children", resolve: c => resolver.ResolveChildren(c.Source));
            Field<ItemFieldGraphType>("field", arguments: new QueryArguments(new QueryArgument<NonNullGraphType<StringGraphType>> { Name = "name" }),
                resolve: c => resolver.ResolveField(c.Source, c.GetArgument<string>("name")));
            Field<ListGraphType<ItemFieldGraphType>>("fields", resolve: c => resolver.ResolveFields(c.Source));
        }
    }

    public class ItemFieldGraphType : ObjectGraphType<Field>
    {
        private static readonly string[] MultilistTypes = { "Checklist", "Multilist", "Multilist with Search", "Treelist", "Treelist with Search", "TreelistEx" };

        public ItemFieldGraphType(GraphQLItemResolver resolver)
        {
            Name = "ItemField";
            Field<StringGraphType>("name", resolve: c => c.Source.Name);
            Field<StringGraphType>("value", resolve: c => c.Source.Value);
            Field<ListGraphType<ItemGraphType>>("targetItems", resolve: c => IsType(c.Source, MultilistTypes) ? resolver.ResolveItems(new MultilistField(c.Source)) : null);
            Field<ItemGraphType>("targetItem", resolve: c =>
                IsType(c.Source, "General Link") ? resolver.ResolveTargetItem(new LinkField(c.Source))
                : IsType(c.Source, "Droptree", "Reference") ? resolver.ResolveTargetItem(new ReferenceField(c.Source))
                : IsType(c.Source, "Droplink", "Grouped Droplink") ? resolver.ResolveTargetItem(new LookupField(c.Source))
                : null);
        }

        private static bool IsType(Field field, params string[] types) => types.Contains(field.Type, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The plain lookups; the host's configuration may hand the schema a subclass.</summary>
    public class GraphQLItemResolver
    {
        public virtual Item ResolveItem(Database database, ID itemId) => database.GetItem(itemId);

        public virtual Item ResolveItem(Database database, string path) => database.GetItem(path);

        /// <summary>
        /// This overload always throws here, whereas the host's resolver turns a content search hit
        /// into its item.
        /// </summary>
        public virtual Item ResolveItem(ContentSearchResult searchResult) => throw new NotImplementedException("The stand-in has no content search.");

        public virtual IEnumerable<Item> ResolveChildren(Item item) => item.Children;

        public virtual IEnumerable<Item> ResolveItems(MultilistField multilistField) => ID.ParseArray(multilistField.InnerField.Value)
            .Select(id => multilistField.InnerField.Item.Database.GetItem(id, multilistField.InnerField.Item.Language)).Where(item => item != null).ToList();

        public virtual Item ResolveTargetItem(ReferenceField referenceField) => Target(referenceField.InnerField, referenceField.InnerField.Value);

        public virtual Item ResolveTargetItem(LookupField lookupField) => Target(lookupField.InnerField, lookupField.InnerField.Value);

        public virtual Item ResolveTargetItem(LinkField linkField) => Target(linkField.InnerField, Regex.Match(linkField.InnerField.Value, "\\bid=\"([^\"]*)\"").Groups[1].Value);

        public virtual Field ResolveField(Item item, string fieldName) => item.Fields[fieldName];

        public virtual Field ResolveField(Item item, ID fieldId) => item.Fields[fieldId];

        public virtual IEnumerable<Field> ResolveFields(Item item) => item.Fields.ToList();

        private static Item Target(Field field, string pathOrId) => IdHelper.TryResolveItem(field.Item.Database, pathOrId, field.Item.Language, null, out var item) ? item : null;
    }

    public static class IdHelper
    {
        public static bool TryResolveItem(Database database, string pathOrId, out Item item) => TryResolveItem(database, pathOrId, null, null, out item);

        /// <summary>Takes a path or an ID (with or without braces), in a language (default: the context one) and optionally a version.</summary>
        public static bool TryResolveItem(Database database, string pathOrId, Language language, int? version, out Item item)
        {
            language = language ?? Context.Language ?? LanguageManager.DefaultLanguage;
            item = string.IsNullOrEmpty(pathOrId) ? null
                : Guid.TryParse(pathOrId, out var id) ? database.GetItem(new ID(id), language)
                : database.GetItem(pathOrId, language);
            if (item != null && version.HasValue)
            {
                item = item.Versions[Data.Version.Parse(version.Value)];
            }

            return item != null;
        }
    }
}
