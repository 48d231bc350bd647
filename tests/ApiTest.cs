/*
 * Base for the API tests. Each helper serializes a query and its variables to JSON and sends them
 * through the host's Execute with a user (the admin by default) and an optional preview string. It
 * then returns the parsed response or part of it. Serialize and FieldId read through the serialize
 * query, and Commands runs the serialization-command mutation on objects built by Command. xUnit
 * makes a new instance for every test, so each test gets its own schema from BuildSchema.
 */
using System;
using System.Linq;
using System.Threading;
using GraphQL.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>Each test runs against a schema that the example host builds, over fresh starter content.</summary>
    public abstract class ApiTest
    {
        protected const string Admin = "sitecore\\admin";
        protected const string HomePath = "/sitecore/content/Home";
        protected const string CommandsMutation = "mutation($c: [ItemCommand!]!, $level: SerializationResultLogLevel) { executeSerializationCommands(commands: $c, minimumLogLevel: $level) { success name messages { message logLevel eventID { name } } } }";

        private readonly Schema _schema = Host.Program.BuildSchema();

        protected JObject Run(string query, object variables = null, string user = Admin, string preview = null) =>
            Host.Program.Execute(_schema, JsonConvert.SerializeObject(new { query, variables }), user, preview);

        protected JToken Data(string query, object variables = null) => Run(query, variables)["data"];

        protected JObject Serialize(string path, string database = "master") =>
            (JObject)Data("query($p: String!, $db: String) { serialize(path: $p, database: $db) { data } }", new { p = path, db = database })["serialize"][0]["data"];

        protected string FieldId(string name) => (string)Data("{ serialize(path: \"/sitecore/templates\", scope: Descendants) { id path } }")["serialize"]
            .First(i => ((string)i["path"]).EndsWith("/" + name))["id"];

        protected JObject Commands(string level, params object[] commands) => Run(CommandsMutation, new { c = commands, level });

        protected static object Command(string command, string itemId, string parentId, object data, string database = "master") =>
            new { itemID = itemId, parentID = parentId, database, command, data };

        protected static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds in all, then asserts once more,
            // so a condition that is still false fails the test.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }

            Xunit.Assert.True(condition());
        }
    }
}
