/*
 * Checks the round trip between stored and on-disk field values. A Multilist of IDs becomes one ID
 * per line and goes back to pipes, even with a trailing newline and a lower-case type name. Layout
 * XML is indented and compacted back, while other types, text that does not parse and pipes
 * between non-IDs stay as they are. The assembly attribute here stops xUnit from running test
 * classes of this assembly in parallel.
 */
using System;
using Sitecore.Services.GraphQL.Serialization.Formatting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class FieldFormatTests
    {
        private const string First = "{11111111-1111-1111-1111-111111111111}";
        private const string Second = "{22222222-2222-2222-2222-222222222222}";

        [Fact]
        public void MultilistOfTwoIdsBecomesTwoLinesAndBackToPipes()
        {
            var onDisk = FieldFormat.Format(First.ToLowerInvariant() + "|" + Second, "Multilist");

            Assert.Equal(First + Environment.NewLine + Second, onDisk);
            Assert.Equal(First + "|" + Second, FieldFormat.Unformat(onDisk + Environment.NewLine, "multilist"));
        }

        [Fact]
        public void LayoutXmlIsIndentedAndCompactedBack()
        {
            const string compact = "<r><d id=\"1\"><r id=\"2\" /></d></r>";

            var onDisk = FieldFormat.Format(compact, "Layout");

            Assert.Contains(Environment.NewLine + "  <d id=\"1\">", onDisk);
            Assert.Equal(compact, FieldFormat.Unformat(onDisk, "Layout"));
        }

        [Theory]
        [InlineData("<a><b /></a>", "Single-Line Text")]
        [InlineData("not <xml", "Layout")]
        [InlineData("a|b", "Multilist")]
        public void OtherTypesAndTextThatDoesNotParseAreUntouched(string value, string fieldType)
        {
            Assert.Equal(value, FieldFormat.Format(value, fieldType));
            Assert.Equal(value, FieldFormat.Unformat(value, fieldType));
        }
    }
}
