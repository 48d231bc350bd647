/*
 * Tests publishing from master to web, publishing status, and the item flags isPublishable and
 * isFallback through the API. They run over the starter tree, where Home holds About, Home has
 * only an en version and About has en and da. Publish starts a publish and polls until it
 * completes, Item reads an item in a chosen database, language and preview, and SetField changes a
 * field through an Update command. One test builds its own schema around a manager that reports a
 * fixed status.
 */
using System;
using System.Linq;
using GraphQL.Types;
using Newtonsoft.Json.Linq;
using Sitecore.Abstractions;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Jobs;
using Sitecore.Publishing;
using Sitecore.Services.GraphQL.Publishing.GraphQL.Queries;
using Xunit;

namespace Tests
{
    public class PublishingTests : ApiTest
    {
        private const string PublishMutation = "mutation($p: String, $l: [String]) { publish(path: $p, languages: $l) { id stateName } }";

        /// <summary>
        /// The mutation must report Running at once; done keeps the last polled status, so its
        /// publishedCount can be returned as a string after WaitFor.
        /// </summary>
        private string Publish(string path, string[] languages)
        {
            var status = Data(PublishMutation, new { p = path, l = languages })["publish"];
            Assert.Equal("Running", (string)status["stateName"]);
            var id = (string)status["id"];
            JToken done = null;
            WaitFor(() => (string)(done = Data("query($id: String) { publishingStatus(id: $id) { stateName publishedCount } }", new { id })["publishingStatus"])["stateName"] == "Completed");
            return (string)done["publishedCount"];
        }

        private JToken Item(string path, string fields, string database = "master", string language = "en", string preview = null) =>
            Run($"query($p: String!, $d: String, $l: String) {{ item(path: $p, database: $d, language: $l) {{ {fields} }} }}", new { p = path, d = database, l = language }, preview: preview)["data"]["item"];

        /// <summary>
        /// Reads the item's id and parentId from its serialized form, then sends an Update holding
        /// one FieldUpdate; a null language and version suit shared fields, and any GraphQL error
        /// fails the test.
        /// </summary>
        private void SetField(string path, string field, string value, string language = null, int? version = null)
        {
            var item = Serialize(path);
            var result = Commands(null, Command("Update", (string)item["id"], (string)item["parentId"], new[]
            {
                new { command = "FieldUpdate", data = new { fieldId = FieldId(field), language, version, value } }
            }));
            Assert.Null(result["errors"]);
        }

        [Fact]
        public void PublishingAnItemCopiesItToWebWhereUnderscoreFieldsAreHidden()
        {
            // web has no Home until it is published; publishing Home in en counts two items, Home
            // and About.
            Assert.Equal(JTokenType.Null, Item(HomePath, "name", "web").Type);

            Assert.Equal("2", Publish(HomePath, new[] { "en" }));

            var web = Item(HomePath, "name fields { name } children { name }", "web");
            Assert.Equal("About", (string)web["children"].Single()["name"]);
            Assert.DoesNotContain(web["fields"], f => ((string)f["name"]).StartsWith("__"));
            Assert.Contains(Item(HomePath, "fields { name }")["fields"], f => (string)f["name"] == "__Renderings");
            // Only en reached web, so About in da there has no version of its own and falls back.
            Assert.True((bool)Item(HomePath + "/About", "isFallback", "web", "da")["isFallback"]);
        }

        [Fact]
        public void PublishingWithoutLanguagesOrPathPublishesAllLanguagesOfTheWholeDatabase()
        {
            // With no path and no languages, About's da version, whose Title is Om, reaches web
            // too, so it is no longer a fallback.
            Publish(null, null);

            var about = Item(HomePath + "/About", "isFallback field(name: \"Title\") { value }", "web", "da");
            Assert.False((bool)about["isFallback"]);
            Assert.Equal("Om", (string)about["field"]["value"]);
        }

        [Fact]
        public void PublishFailsForAnUnknownItemOrLanguage()
        {
            // Both aliased publishes run in one request; each fails with its own error, listed in
            // the order of the fields.
            var result = Run("mutation { a: publish(path: \"/elsewhere\") { stateName } b: publish(path: \"/sitecore/content/Home\", languages: [\"en\", \"no-such-language\"]) { stateName } }");

            Assert.Equal("Failed", (string)result["data"]["a"]["stateName"]);
            Assert.Equal("Failed", (string)result["data"]["b"]["stateName"]);
            Assert.Equal(new[] { "The '/elsewhere' is not a valid item path or ID, or you do not have access to it.", "Language value no-such-language was not a valid language." },
                result["errors"].Select(e => (string)e["message"]));
        }

        [Fact]
        public void StatusOfAnIdNeverIssuedIsNotFoundAndOfAMalformedIdAnError()
        {
            // An ID that parses but was never issued gives NotFound with no error; one that does
            // not parse gives NotFound plus the single Invalid ID error.
            var result = Run("{ a: publishingStatus(id: \"0123456789abcdef0123456789abcdef\") { stateName } b: publishingStatus(id: \"not an id\") { stateName } }");

            Assert.Equal("NotFound", (string)result["data"]["a"]["stateName"]);
            Assert.Equal("NotFound", (string)result["data"]["b"]["stateName"]);
            Assert.Equal("Invalid ID.", (string)result["errors"].Single()["message"]);
        }

        [Theory]
        [InlineData(JobState.Running, false, "Running")]
        [InlineData(JobState.Error, false, "Failed")]
        [InlineData(JobState.Finished, true, "Failed")]
        public void JobStatesMapToPublishingStates(JobState state, bool failed, string expected)
        {
            // A bare schema holding only the status query; publishedCount comes from Processed,
            // and a Finished job flagged Failed still maps to Failed.
            var schema = new Schema();
            schema.Query.AddField(new PublishingStatusQuery(new FixedStatusManager(new PublishStatus { State = state, Failed = failed, Processed = 3 })));

            var status = schema.Execute("{ publishingStatus(id: \"0123456789abcdef0123456789abcdef\") { stateName publishedCount } }", null)["data"]["publishingStatus"];

            Assert.Equal(expected, (string)status["stateName"]);
            Assert.Equal(3, (int)status["publishedCount"]);
        }

        [Fact]
        public void AnItemIsPublishableOnlyWhenItAndItsAncestorsAre()
        {
            const string query = "about: isPublishable aboutAlone: isPublishable(skipAncestors: true)";
            Assert.True((bool)Item(HomePath + "/About", query)["about"]);

            // Never publish on Home blocks About only when ancestors are checked, and makes Home
            // itself unpublishable.
            SetField(HomePath, "__Never publish", "1");

            var about = Item(HomePath + "/About", query);
            Assert.False((bool)about["about"]);
            Assert.True((bool)about["aboutAlone"]);
            Assert.False((bool)Item(HomePath, "isPublishable")["isPublishable"]);
            // Hiding About's only en version makes it unpublishable even on its own.
            SetField(HomePath + "/About", "__Hide version", "1", "en", 1);
            Assert.False((bool)Item(HomePath + "/About", query)["aboutAlone"]);
        }

        [Fact]
        public void AnItemWithoutItsOwnVersionInALanguageIsAFallback()
        {
            Assert.True((bool)Item(HomePath, "isFallback", language: "da")["isFallback"]);
            Assert.False((bool)Item(HomePath + "/About", "isFallback", language: "da")["isFallback"]);
        }

        [Fact]
        public void PreviewResolvesTheVersionValidAtThePreviewDateAndItemsOutsideSitecoreAreNull()
        {
            // Valid from falls between the two preview dates, so only the later preview sees
            // About, and under the earlier one Home shows no children.
            SetField(HomePath + "/About", "__Valid from", "20300101T000000Z", "en", 1);

            Assert.Equal("About", (string)Item(HomePath + "/About", "name", preview: "previewDate=2030-06-01T00:00:00Z")["name"]);
            Assert.Equal(JTokenType.Null, Item(HomePath + "/About", "name", preview: "previewDate=2029-06-01T00:00:00Z").Type);
            Assert.Empty(Item(HomePath, "children { name } related: field(name: \"Related\") { targetItems { name } }", preview: "previewDate=2029-06-01T00:00:00Z")["children"]);
            // A path that does not start at /sitecore finds no item.
            Assert.Equal(JTokenType.Null, Item("/content/Home", "name").Type);
        }

        /// <summary>
        /// Returns the same status for every handle; the publish methods throw, as only status
        /// reads reach this manager.
        /// </summary>
        private class FixedStatusManager : BasePublishManager
        {
            private readonly PublishStatus _status;

            public FixedStatusManager(PublishStatus status) => _status = status;

            public override PublishStatus GetStatus(Handle handle) => _status;

            public override Handle PublishItem(Item item, Database[] targets, Language[] languages, bool deep, bool compareRevisions, bool publishRelatedItems) => throw new NotSupportedException();

            public override Handle PublishSmart(Database source, Database[] targets, Language[] languages) => throw new NotSupportedException();
        }
    }
}
