// Stand-in for GraphQL.NET 2.x: errors, graph types, fields, arguments, resolve contexts and resolvers.
using System;
using System.Collections.Generic;
using System.Globalization;
using GraphQL.Resolvers;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class ExecutionError : Exception
    {
        public ExecutionError(string message) : base(message)
        {
        }

        public ExecutionError(string message, Exception inner) : base(message, inner)
        {
        }

        public List<object> Path { get; set; }
    }

    public class ExecutionErrors : List<ExecutionError>
    {
    }
}

namespace GraphQL.Resolvers
{
    using GraphQL.Types;

    public interface IFieldResolver
    {
        object Resolve(ResolveFieldContext context);
    }

    public class FuncFieldResolver<TSource, TReturn> : IFieldResolver
    {
        private readonly Func<ResolveFieldContext<TSource>, TReturn> _resolver;

        public FuncFieldResolver(Func<ResolveFieldContext<TSource>, TReturn> resolver)
        {
            _resolver = resolver;
        }

        public object Resolve(ResolveFieldContext context)
        {
            return _resolver(new ResolveFieldContext<TSource> { Source = (TSource)context.Source, Arguments = context.Arguments, Errors = context.Errors });
        }
    }
}

namespace GraphQL.Types
{
    public abstract class GraphType
    {
        public string Name { get; set; }

        // Set by the complex types (object and input object): their fields in declaration order.
        internal List<FieldType> Fields;
    }

    public abstract class ScalarGraphType : GraphType
    {
        public abstract JToken Serialize(object value);

        public abstract object ParseValue(JToken value);
    }

    public class StringGraphType : ScalarGraphType
    {
        public StringGraphType()
        {
            Name = "String";
        }

        public override JToken Serialize(object value) => new JValue(Convert.ToString(value, CultureInfo.InvariantCulture));

        public override object ParseValue(JToken value) => value.ToObject<string>();
    }

    public class IdGraphType : StringGraphType
    {
        public IdGraphType()
        {
            Name = "ID";
        }
    }

    public class IntGraphType : ScalarGraphType
    {
        public IntGraphType()
        {
            Name = "Int";
        }

        public override JToken Serialize(object value) => new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));

        public override object ParseValue(JToken value) => value.ToObject<int>();
    }

    public class BooleanGraphType : ScalarGraphType
    {
        public BooleanGraphType()
        {
            Name = "Boolean";
        }

        public override JToken Serialize(object value) => new JValue(Convert.ToBoolean(value, CultureInfo.InvariantCulture));

        public override object ParseValue(JToken value) => value.ToObject<bool>();
    }

    public class EnumerationGraphType : GraphType
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void AddValue(string name, string description, object value)
        {
            // The description is dropped here; GraphQL.NET keeps it on the enum value.
            _values[name] = value;
        }

        // An enum and its number match each other, so the type may store either.
        private static object Key(object value) => value is Enum || value is int || value is long || value is short || value is byte ? Convert.ToInt64(value) : value;

        internal string NameOf(object value)
        {
            foreach (var pair in _values)
            {
                if (Equals(Key(pair.Value), Key(value)))
                {
                    return pair.Key;
                }
            }
            throw new ExecutionError($"Unable to serialize '{value}' to enum '{Name}'.");
        }

        internal object ValueOf(string name)
        {
            object value;
            if (name == null || !_values.TryGetValue(name, out value))
            {
                throw new ExecutionError($"'{name}' is not a value of enum '{Name}'.");
            }
            return value;
        }
    }

    public class EnumerationGraphType<TEnum> : EnumerationGraphType
    {
        public EnumerationGraphType()
        {
            Name = typeof(TEnum).Name;
            foreach (var value in Enum.GetValues(typeof(TEnum)))
            {
                AddValue(value.ToString(), null, value);
            }
        }
    }

    /// <summary>
    /// Both wrappers are empty here. In GraphQL.NET they also expose the wrapped type, which the
    /// executor here reads from the generic argument instead.
    /// </summary>
    public class ListGraphType<T> : GraphType where T : GraphType
    {
    }

    public class NonNullGraphType<T> : GraphType where T : GraphType
    {
    }

    public interface IComplexGraphType
    {
        void AddField(FieldType fieldType);
    }

    public abstract class ComplexGraphType<TSource> : GraphType, IComplexGraphType
    {
        protected ComplexGraphType()
        {
            Fields = new List<FieldType>();
        }

        public void AddField(FieldType fieldType)
        {
            Fields.Add(fieldType);
        }
    }

    public class ObjectGraphType<TSource> : ComplexGraphType<TSource>
    {
        public FieldType Field<TGraphType>(string name, string description = null, QueryArguments arguments = null, Func<ResolveFieldContext<TSource>, object> resolve = null)
            where TGraphType : GraphType
        {
            var field = new FieldType
            {
                Name = name,
                Description = description,
                Type = typeof(TGraphType),
                Arguments = arguments,
                Resolver = resolve == null ? null : new FuncFieldResolver<TSource, object>(resolve)
            };
            AddField(field);
            return field;
        }
    }

    public class ObjectGraphType : ObjectGraphType<object>
    {
    }

    public class InputObjectGraphType<TSource> : ComplexGraphType<TSource>
    {
        public FieldType Field<TGraphType>(string name) where TGraphType : GraphType
        {
            var field = new FieldType { Name = name, Type = typeof(TGraphType) };
            AddField(field);
            return field;
        }
    }

    public class FieldType
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public Type Type { get; set; }

        public QueryArguments Arguments { get; set; }

        public IFieldResolver Resolver { get; set; }
    }

    public class QueryArgument
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public object DefaultValue { get; set; }

        public Type Type { get; set; }
    }

    public class QueryArgument<TType> : QueryArgument where TType : GraphType
    {
        public QueryArgument()
        {
            Type = typeof(TType);
        }
    }

    public class QueryArguments : List<QueryArgument>
    {
        public QueryArguments()
        {
        }

        public QueryArguments(params QueryArgument[] arguments) : base(arguments)
        {
        }
    }

    public class ResolveFieldContext<TSource>
    {
        public TSource Source { get; set; }

        public Dictionary<string, object> Arguments { get; set; }

        public ExecutionErrors Errors { get; set; }

        public T GetArgument<T>(string name, T defaultValue = default(T))
        {
            object value;
            return Arguments != null && Arguments.TryGetValue(name, out value) && value != null ? JToken.FromObject(value).ToObject<T>() : defaultValue;
        }
    }

    public class ResolveFieldContext : ResolveFieldContext<object>
    {
    }
}
