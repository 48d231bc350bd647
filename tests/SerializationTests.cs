/*
 * Tests the serialization API over the starter tree: serialize with its scopes and on-disk field
 * forms, the history of changes since a timestamp, and executeSerializationCommands for creating,
 * updating, renaming, moving and removing items. Most tests create a copy of Home under content
 * from Home's serialized data with a new ID, name and path. HomeId and ContentId serialize Home
 * anew on every read. With no minimum log level, a successful batch returns an empty result list.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sitecore;
using Sitecore.ContentSearch;
using Sitecore.Data;
using Xunit;

namespace Tests
{
    public class SerializationTests : ApiTest
    {
        private const string CopyId = "0000aaaa-0000-0000-0000-000000000001";

        /// <summary>
        /// Path is rewritten along with name, so the data describes an item directly under
        /// /sitecore/content.
        /// </summary>
        private JObject CopyOfHome(string id = CopyId, string name = "Home Copy")
        {
            var data = Serialize(HomePath);
            data["id"] = id;
            data["name"] = name;
            data["path"] = "/sitecore/content/" + name;
            return data;
        }

        private JObject CreateCopy(string id = CopyId, string name = "Home Copy", string level = null) =>
            Commands(level, Command("Create", id, ContentId, CopyOfHome(id, name)));

        private string HomeId => (string)Serialize(HomePath)["id"];

        private string ContentId => (string)Serialize(HomePath)["parentId"];

        [Fact]
        public void SerializeReturnsTheItemAndItsChildrenWithDataInOnDiskForm()
        {
            var items = (JArray)Data("{ serialize(path: \"/sitecore/content/Home\", scope: Children) { id path parentId hasChildren data dataSignature } }")["serialize"];

            Assert.Equal(new[] { HomePath, HomePath + "/About" }, items.Select(i => (string)i["path"]));
            Assert.True((bool)items[0]["hasChildren"]);
            var data = (JObject)items[0]["data"];
            Assert.Equal((string)items[0]["id"], (string)data["id"]);
            // Stored layout is compact XML, but in data it comes back indented by two spaces per
            // level.
            Assert.StartsWith("<r>" + Environment.NewLine + "  <d", (string)data["sharedFields"].Single(f => (string)f["nameHint"] == "__Renderings")["value"]);
            // Home has one en version whose only field is Title, and its unversioned Text is kept
            // under en.
            Assert.Equal("Home", (string)data["versions"].Single()["fields"].Single()["value"]);
            Assert.Equal("en", (string)data["unversionedFields"].Single()["language"]);
            Assert.Equal(new[] { "en", "da" }, items[1]["data"]["versions"].Select(v => (string)v["language"]));
            Assert.Matches("^[0-9a-f]{64}$", (string)items[0]["dataSignature"]);
        }

        [Fact]
        public void HistoryListsRenamesMovesRemovalsAndCreationsAtTheirLatestPathSinceATimestamp()
        {
            // Only the last character of CopyId is a 1, so Id('2') ends in 2, and so on.
            string Id(char last) => CopyId.Replace('1', last);
            CreateCopy(Id('1'), "One");
            CreateCopy(Id('2'), "Two");
            CreateCopy(Id('3'), "Three");
            // One to Three exist before the timestamp and Four after it; then each of the four
            // gets one change.
            var timestamp = (string)Data("{ history { currentTimestamp } }")["history"]["currentTimestamp"];
            CreateCopy(Id('4'), "Four");
            Commands(null, Command("Rename", Id('1'), ContentId, "Renamed"), Command("Move", Id('2'), ContentId, HomeId), Command("Remove", Id('3'), ContentId, ""), Command("Move", Id('4'), ContentId, HomeId));

            var entries = Data("query($t: String!) { history { entries(timestamp: $t) { id path database changeType } } }", new { t = timestamp })["history"]["entries"]
                .ToDictionary(e => (string)e["id"], e => $"{e["changeType"]} {e["database"]}:{e["path"]}");

            // Each item appears once, with its latest change and its path after it: Four was
            // created after the timestamp, so it shows as a creation at its moved path, and Three
            // keeps the path it had when removed.
            Assert.Equal(4, entries.Count);
            Assert.Equal("Rename master:/sitecore/content/Renamed", entries[Id('1')]);
            Assert.Equal("Move master:" + HomePath + "/Two", entries[Id('2')]);
            Assert.Equal("Remove master:/sitecore/content/Three", entries[Id('3')]);
            Assert.Equal("ItemCreation master:" + HomePath + "/Four", entries[Id('4')]);
        }

        [Fact]
        public void CommandsCreateUpdateRenameMoveAndRecycleAnItemThenUpdateLinksAndIndex()
        {
            const string id = "0000aaaa-0000-0000-0000-000000000009"; // used by no other test: the index keeps what earlier tests' jobs sent
            var title = FieldId("Title");
            // The copy carries Home's shared fields, including Related pointing at About, which
            // the link check at the end relies on.
            Assert.Empty(CreateCopy(id)["data"]["executeSerializationCommands"]);
            Assert.Equal(Serialize(HomePath)["sharedFields"].ToString(), Serialize(id)["sharedFields"].ToString());

            // Writing Title into da version 1, which the copy lacks, adds a da version next to
            // en#1; then the copy is renamed to Hjem and moved under Home.
            var results = Commands(null,
                Command("Update", id, ContentId, new[] { new { command = "FieldUpdate", data = new { fieldId = title, language = "da", version = 1, value = "Hjem" } } }),
                Command("Rename", id, ContentId, "Hjem"),
                Command("Move", id, ContentId, HomeId));

            Assert.Empty(results["data"]["executeSerializationCommands"]);
            Assert.Equal("Hjem", (string)Data("{ item(path: \"/sitecore/content/Home/Hjem\", language: \"da\") { isFallback field(name: \"Title\") { value } } }")["item"]["field"]["value"]);
            Assert.Equal(new[] { "en#1", "da#1" }, Serialize(id)["versions"].Select(v => $"{v["language"]}#{v["versionNumber"]}"));

            // Remove is given the current parent, Home, since the copy was just moved there.
            Commands(null, Command("Remove", id, HomeId, ""));
            Assert.Empty(Data("{ serialize(path: \"" + id + "\") { id } }")["serialize"]);
            var uri = new ItemUri(new ID(new Guid(id)), Sitecore.Configuration.Factory.GetDatabase("master")).ToString();
            // Index updates arrive in the background; five commands touched this item (create,
            // update, rename, move and remove), and the wait expects five updates of its URI.
            WaitFor(() => ContentSearchManager.Indexes.Single().Updated.Count(u => u.Value == uri) == 5);
            var about = new ID(new Guid((string)Serialize(HomePath + "/About")["id"]));
            // The link database must come to list About among the copy's references, taken from
            // the Related field copied from Home.
            WaitFor(() => Globals.LinkDatabase.References.TryGetValue(new ID(new Guid(id)), out var targets) && targets.Contains(about));
        }

        [Fact]
        public void ChangingTheTemplateOfAnItemWhoseTemplateWasRemovedSucceeds()
        {
            const string templateId = "0000aaaa-0000-0000-0000-00000000000a", itemId = "0000aaaa-0000-0000-0000-00000000000b";
            var templatesId = (string)Serialize("/sitecore/templates")["id"];
            var sampleId = (string)Serialize(HomePath)["templateId"];
            object Item(string id, string parent, object template, string path) =>
                new { id, parentId = parent, templateId = template, path, name = path.Split('/').Last(), sharedFields = new object[0], unversionedFields = new object[0], versions = new object[0] };
            // Creates template Gone and an item Orphan based on it, then removes Gone, so Orphan's
            // template no longer exists.
            Commands(null,
                Command("Create", templateId, templatesId, Item(templateId, templatesId, TemplateIDs.Template.Guid, "/sitecore/templates/Gone")),
                Command("Create", itemId, ContentId, Item(itemId, ContentId, templateId, "/sitecore/content/Orphan")),
                Command("Remove", templateId, templatesId, ""));

            // ChangeTemplate is given the Sample Item template's ID, read from Home.
            var result = Commands(null, Command("Update", itemId, ContentId, new[] { new { command = "ChangeTemplate", data = sampleId } }));

            Assert.Empty(result["data"]["executeSerializationCommands"]);
            Assert.Equal(sampleId, (string)Serialize(itemId)["templateId"]);
        }

        [Theory]
        [InlineData("empty item ID", "ItemId was not a valid GUID.")]
        [InlineData("empty database", "Database was null or empty")]
        [InlineData("parent mismatch", "did not match the database parent ID")]
        [InlineData("bad name", "characters that are invalid")]
        [InlineData("unknown template", "did not exist")]
        public void AFailingCommandFailsWithAnErrorAndStopsTheCommandsAfterIt(string fault, string message)
        {
            var data = CopyOfHome();
            // A random template ID that exists nowhere, used only by the unknown template case.
            data["templateId"] = Guid.NewGuid();
            // Each case breaks one thing: Guid.Empty as item ID, an empty database name, Home
            // given itself as parent, a name with a slash, or Create with the unknown template.
            var failing = fault == "empty item ID" ? Command("Rename", Guid.Empty.ToString(), ContentId, "Name")
                : fault == "empty database" ? Command("Rename", HomeId, ContentId, "Name", "")
                : fault == "parent mismatch" ? Command("Rename", HomeId, HomeId, "Name")
                : fault == "bad name" ? Command("Rename", HomeId, ContentId, "a/b")
                : Command("Create", CopyId, ContentId, data);

            // The second command renames Home; since Home keeps its name, the failing command
            // stopped the batch before it.
            var result = Commands(null, failing, Command("Rename", HomeId, ContentId, "Changed"));

            Assert.Contains(result["data"]["executeSerializationCommands"], r => !(bool)r["success"]);
            Assert.Contains(message, (string)result["errors"][0]["message"]);
            Assert.Equal("Home", (string)Serialize(HomeId)["name"]);
        }

        [Fact]
        public void SuccessMessagesAppearOnlyDownToTheMinimumLogLevel()
        {
            var messages = CreateCopy(level: "Debug")["data"]["executeSerializationCommands"].Single()["messages"];
            Assert.Equal("Created", (string)messages.Single()["eventID"]["name"]);

            // At Trace, renaming the copy reports a Debug message, while renaming Home to the name
            // it already has reports a Warning.
            var trace = Commands("Trace", Command("Rename", CopyId, ContentId, "Renamed"), Command("Rename", HomeId, ContentId, "Home"));
            Assert.Equal(new[] { "Debug", "Warning" }, trace["data"]["executeSerializationCommands"].Select(r => (string)r["messages"].Single()["logLevel"]));
        }

        [Fact]
        public void OnlyAdministratorsMayRunCommands()
        {
            var result = Run(CommandsMutation, new { c = new[] { Command("Rename", HomeId, ContentId, "Changed") } }, "sitecore\\editor");

            Assert.Equal("Deserialization can only be performed by Sitecore Administrators.", (string)result["errors"].Single()["message"]);
            Assert.Equal("Home", (string)Serialize(HomeId)["name"]);
        }

        [Fact]
        public void SerializeScopesAndMisses()
        {
            // Joins the last path segment of each result with commas.
            string Paths(string scope) => string.Join(",", Data("query($s: TreeScope) { serialize(path: \"/sitecore/content\", scope: $s) { path } }", new { s = scope })["serialize"].Select(i => ((string)i["path"]).Split('/').Last()));

            // No scope means the item alone; Descendants also reaches About under Home.
            Assert.Equal("content", Paths(null));
            Assert.Equal("content,Home", Paths("Children"));
            Assert.Equal("content,Home,About", Paths("Descendants"));
            // A path with no item gives an empty list, while an unknown database gives an error.
            Assert.Empty(Data("{ serialize(path: \"/sitecore/nothing\") { path } }")["serialize"]);
            var missing = Run("{ serialize(path: \"/sitecore\", database: \"nodb\") { path } }");
            Assert.Equal("Database did not exist.", (string)missing["errors"].Single()["message"]);
        }

        [Fact]
        public void FieldValuesAreStoredInStoredFormAndReadBackInOnDiskForm()
        {
            // Two new IDs in ID's string form, sent on separate lines as on disk.
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() }.Select(g => new ID(g).ToString()).ToArray();
            const string layout = "<r><d id=\"1\" /></r>";
            // The signature is taken before the updates to compare with at the end.
            var signature = (string)Data("{ serialize(path: \"/sitecore/content/Home\") { dataSignature(debug: true) } }")["serialize"][0]["dataSignature"];
            // Related and __Renderings are sent in on-disk form; Attachment carries base64 text
            // plus a blob ID.
            Commands(null, Command("Update", HomeId, ContentId, new[]
            {
                new { command = "FieldUpdate", data = new { fieldId = FieldId("Related"), value = string.Join(Environment.NewLine, ids), blobId = (Guid?)null } },
                new { command = "FieldUpdate", data = new { fieldId = FieldId("__Renderings"), value = "<r>" + Environment.NewLine + "  <d id=\"1\" />" + Environment.NewLine + "</r>", blobId = (Guid?)null } },
                new { command = "FieldUpdate", data = new { fieldId = FieldId("Attachment"), value = "aGVsbG8=", blobId = (Guid?)new Guid("0000bbbb-0000-0000-0000-000000000001") } }
            }));

            var stored = Data("{ item(path: \"/sitecore/content/Home\") { related: field(name: \"Related\") { value } layout: field(name: \"__Renderings\") { value } } }")["item"];
            // They are stored back as pipe-separated IDs and compact layout XML.
            Assert.Equal(string.Join("|", ids), (string)stored["related"]["value"]);
            Assert.Equal(layout, (string)stored["layout"]["value"]);
            var attachment = Serialize(HomePath)["sharedFields"].Single(f => (string)f["nameHint"] == "Attachment");
            // The attachment reads back as the same base64 text with its blob ID.
            Assert.Equal("aGVsbG8=", (string)attachment["value"]);
            Assert.Equal("0000bbbb-0000-0000-0000-000000000001", (string)attachment["blobId"]);
            // Changing these fields must change the signature.
            Assert.NotEqual(signature, (string)Data("{ serialize(path: \"/sitecore/content/Home\") { dataSignature(debug: true) } }")["serialize"][0]["dataSignature"]);
        }
    }
}
