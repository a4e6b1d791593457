/*
 * Tests that ResponseException.Check lets replies ending in OK pass and throws for an error status
 * at the end of a reply, ignoring any prefix.
 */
using IxbeNia.Ports;
using Xunit;

namespace IxbeNia.Tests
{
    public class ResponseExceptionTests
    {
        [Fact]
        public void CheckPassesAnOKReply()
        {
            // A trailing \x1E separator after OK still counts as a passing reply.
            ResponseException.Check("00120034:OK\x1E");
            ResponseException.Check("0012OK");
        }

        [Fact]
        public void CheckThrowsTheErrorCodeAtTheEnd()
        {
            Assert.Equal(StatusCode.E3, Assert.Throws<ResponseException>(() => ResponseException.Check("0012E3")).StatusCode);
            Assert.Equal(StatusCode.E7, Assert.Throws<ResponseException>(() => ResponseException.Check("E7")).StatusCode);
        }

        [Fact]
        public void CheckGivesUnknownForAnUnreadableReply()
        {
            // A reply with no recognised status ends in StatusCode.Unknown rather than an unthrown
            // error.
            Assert.Equal(StatusCode.Unknown, Assert.Throws<ResponseException>(() => ResponseException.Check("garbage")).StatusCode);
        }
    }
}
