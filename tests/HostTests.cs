/*
 * Checks that errors do not stop serving: an empty publishing-status ID yields a NotFound status
 * plus an error, an unknown field yields an error naming it, and a history query still succeeds.
 */
using Xunit;

namespace Tests
{
    public class HostTests : ApiTest
    {
        [Fact]
        public void EmptyPublishingStatusIdIsAnErrorAndUnknownFieldsDoNotStopServing()
        {
            var result = Run("{ publishingStatus(id: \"\") { id stateName } }");

            Assert.Equal("NotFound", (string)result["data"]["publishingStatus"]["stateName"]);
            Assert.Equal("ID cannot be null or empty.", (string)result["errors"][0]["message"]);
            Assert.Contains("nosuchfield", (string)Run("{ nosuchfield }")["errors"][0]["message"]);
            Assert.NotNull((string)Data("{ history { currentTimestamp } }")["history"]["currentTimestamp"]);
        }
    }
}
