// Stand-in for GraphQL.NET 2.x: the schema and a small executor (queries, mutations, variables, arguments, aliases, lists, errors).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GraphQLParser;
using GraphQLParser.AST;
using Newtonsoft.Json.Linq;

namespace GraphQL.Types
{
    public class Schema
    {
        private readonly Dictionary<Type, GraphType> _types = new Dictionary<Type, GraphType>();

        /// <summary>
        /// Query starts here as an empty object type named "Query", whereas in GraphQL.NET a
        /// schema's Query is null until it is set.
        /// </summary>
        public ObjectGraphType Query { get; set; } = new ObjectGraphType { Name = "Query" };

        public ObjectGraphType Mutation { get; set; } = new ObjectGraphType { Name = "Mutation" };

        public void RegisterType(GraphType instance)
        {
            lock (_types)
            {
                _types[instance.GetType()] = instance;
            }
        }

        internal GraphType Instance(Type type)
        {
            lock (_types)
            {
                GraphType instance;
                if (!_types.TryGetValue(type, out instance))
                {
                    instance = (GraphType)Activator.CreateInstance(type, true);
                    _types[type] = instance;
                }
                return instance;
            }
        }

        public JObject Execute(string query, JObject variables, string operationName = null)
        {
            var executor = new Executor { Schema = this };
            JToken data = null;
            try
            {
                var operations = Parser.Parse(query).Definitions.OfType<GraphQLOperationDefinition>()
                    .Where(o => operationName == null || o.Name?.StringValue == operationName).ToList();
                if (operations.Count != 1)
                {
                    throw new ExecutionError(operationName == null ? "The query must hold exactly one operation, or an operation name must be given." : $"Unknown operation '{operationName}'.");
                }
                var operation = operations[0];
                foreach (var definition in operation.Variables ?? Enumerable.Empty<GraphQLVariableDefinition>())
                {
                    var name = definition.Variable.Name.StringValue;
                    executor.Variables[name] = variables?[name] ?? (definition.DefaultValue == null ? null : executor.ToToken(definition.DefaultValue));
                }
                if (operation.Operation == OperationType.Subscription)
                {
                    // Subscriptions are refused here; GraphQL.NET 2.x can execute subscription
                    // operations.
                    throw new NotImplementedException("Subscriptions are not supported.");
                }
                data = executor.ExecuteSet(operation.Operation == OperationType.Mutation ? Mutation : Query, null, operation.SelectionSet, new List<object>());
            }
            catch (Exception e)
            {
                executor.AddError(e);
            }
            var result = new JObject { ["data"] = data };
            if (executor.Errors.Count > 0)
            {
                result["errors"] = new JArray(executor.Errors.Select(e => e.Path == null
                    ? new JObject { ["message"] = e.Message }
                    : new JObject { ["message"] = e.Message, ["path"] = JArray.FromObject(e.Path) }));
            }
            return result;
        }
    }

    // The state of one request.
    internal class Executor
    {
        public Schema Schema;
        public readonly Dictionary<string, JToken> Variables = new Dictionary<string, JToken>();
        public readonly ExecutionErrors Errors = new ExecutionErrors();

        public void AddError(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null)
            {
                e = e.InnerException;
            }
            Errors.Add(e as ExecutionError ?? new ExecutionError(e.Message, e));
        }

        public JObject ExecuteSet(GraphType type, object source, GraphQLSelectionSet set, List<object> path)
        {
            var result = new JObject();
            // Directives such as @skip and @include are not read here, so every selected field
            // runs; GraphQL.NET honors them.
            foreach (var selection in set.Selections)
            {
                var field = selection as GraphQLField;
                if (field == null)
                {
                    // Fragment spreads and inline fragments are rejected here, while GraphQL.NET
                    // executes both.
                    throw new NotImplementedException("Fragments are not supported.");
                }
                var key = field.Alias?.Name.StringValue ?? field.Name.StringValue;
                result[key] = ResolveField(type, source, field, new List<object>(path) { key });
            }
            return result;
        }

        // Resolves and completes one field; its errors (thrown or added to context.Errors) get the field's path.
        private JToken ResolveField(GraphType parent, object source, GraphQLField field, List<object> path)
        {
            var start = Errors.Count;
            JToken value = JValue.CreateNull();
            try
            {
                var name = field.Name.StringValue;
                // No validation pass runs before execution here. An unknown field, including
                // __typename, only nulls that one field and adds an error, whereas GraphQL.NET
                // validates the whole document first and answers __typename.
                var definition = parent.Fields.FirstOrDefault(f => f.Name == name)
                    ?? throw new ExecutionError($"Cannot query field '{name}' on type '{parent.Name}'.");
                var context = new ResolveFieldContext { Source = source, Arguments = Arguments(definition, field), Errors = Errors };
                var result = definition.Resolver != null ? definition.Resolver.Resolve(context) : ReadProperty(source, name);
                value = Complete(Schema.Instance(definition.Type), result, field, path);
            }
            catch (Exception e)
            {
                AddError(e);
            }
            for (var i = start; i < Errors.Count; i++)
            {
                Errors[i].Path = Errors[i].Path ?? path;
            }
            return value;
        }

        private static object ReadProperty(object source, string name)
        {
            var property = source?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ExecutionError($"Field '{name}' has no resolver and its source has no property of that name.");
            return property.GetValue(source);
        }

        private Dictionary<string, object> Arguments(FieldType definition, GraphQLField field)
        {
            var declared = definition.Arguments ?? new QueryArguments();
            var given = field.Arguments?.ToList() ?? new List<GraphQLArgument>();
            var unknown = given.FirstOrDefault(g => declared.All(a => a.Name != g.Name.StringValue));
            if (unknown != null)
            {
                throw new ExecutionError($"Unknown argument '{unknown.Name.StringValue}' on field '{definition.Name}'.");
            }
            var arguments = new Dictionary<string, object>();
            foreach (var argument in declared)
            {
                var literal = given.FirstOrDefault(g => g.Name.StringValue == argument.Name);
                var token = literal == null ? null : ToToken(literal.Value);
                var type = Schema.Instance(argument.Type);
                var value = token == null ? argument.DefaultValue : Coerce(type, token);
                if (value == null && Inner(type, typeof(NonNullGraphType<>)) != null)
                {
                    throw new ExecutionError($"Argument '{argument.Name}' of field '{definition.Name}' is required.");
                }
                arguments[argument.Name] = value;
            }
            return arguments;
        }

        // A literal as JSON, with variables put in; null (not JSON null) for a variable that was not given.
        public JToken ToToken(GraphQLValue value)
        {
            JToken token;
            switch (value)
            {
                case GraphQLVariable variable:
                    Variables.TryGetValue(variable.Name.StringValue, out token);
                    return token;
                case GraphQLStringValue text:
                    return new JValue((string)text.Value);
                case GraphQLIntValue number:
                    return JToken.Parse((string)number.Value);
                case GraphQLFloatValue number:
                    return JToken.Parse((string)number.Value);
                case GraphQLBooleanValue boolean:
                    return new JValue(boolean.BoolValue);
                case GraphQLEnumValue name:
                    return new JValue(name.Name.StringValue);
                case GraphQLListValue list:
                    return new JArray((list.Values ?? new List<GraphQLValue>()).Select(v => ToToken(v) ?? JValue.CreateNull()));
                case GraphQLObjectValue obj:
                    var result = new JObject();
                    foreach (var field in obj.Fields ?? new List<GraphQLObjectField>())
                    {
                        token = ToToken(field.Value);
                        if (token != null)
                        {
                            result[field.Name.StringValue] = token;
                        }
                    }
                    return result;
                default:
                    return JValue.CreateNull();
            }
        }

        // Input coercion through the argument's graph type.
        private object Coerce(GraphType type, JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            var inner = Inner(type, typeof(NonNullGraphType<>));
            if (inner != null)
            {
                return Coerce(inner, token);
            }
            inner = Inner(type, typeof(ListGraphType<>));
            if (inner != null)
            {
                return (token as JArray ?? new JArray(token)).Select(t => Coerce(inner, t)).ToList();
            }
            if (type is ScalarGraphType scalar)
            {
                return scalar.ParseValue(token);
            }
            if (type is EnumerationGraphType enumeration)
            {
                return enumeration.ValueOf((string)token);
            }
            return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Coerce(FieldTypeOf(type, p.Name), p.Value));
        }

        private GraphType FieldTypeOf(GraphType type, string name)
        {
            var field = type.Fields.FirstOrDefault(f => f.Name == name) ?? throw new ExecutionError($"Unknown field '{name}' on input type '{type.Name}'.");
            return Schema.Instance(field.Type);
        }

        // Output completion: lists, non-null, scalars, enums and objects (whose selection runs against the value).
        private JToken Complete(GraphType type, object value, GraphQLField field, List<object> path)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            var inner = Inner(type, typeof(NonNullGraphType<>));
            if (inner != null)
            {
                return Complete(inner, value, field, path);
            }
            inner = Inner(type, typeof(ListGraphType<>));
            if (inner != null)
            {
                var items = value is string ? new[] { value } : (IEnumerable)value;
                var result = new JArray();
                foreach (var item in items)
                {
                    result.Add(Complete(inner, item, field, new List<object>(path) { result.Count }));
                }
                return result;
            }
            if (type is ScalarGraphType scalar)
            {
                return scalar.Serialize(value);
            }
            if (type is EnumerationGraphType enumeration)
            {
                return new JValue(enumeration.NameOf(value));
            }
            if (field.SelectionSet == null)
            {
                throw new ExecutionError($"Field '{field.Name.StringValue}' of type '{type.Name}' must have a selection of subfields.");
            }
            return ExecuteSet(type, value, field.SelectionSet, path);
        }

        private GraphType Inner(GraphType type, Type wrapper)
        {
            var t = type.GetType();
            return t.IsGenericType && t.GetGenericTypeDefinition() == wrapper ? Schema.Instance(t.GetGenericArguments()[0]) : null;
        }
    }
}
