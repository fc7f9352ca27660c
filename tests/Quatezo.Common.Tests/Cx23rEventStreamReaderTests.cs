/*
 * Checks how Cx23rEventStreamReader turns in-memory event-stream text into events: data lines are
 * joined across line endings, comments and other fields are skipped, the end of input is reported,
 * and malformed event data is rejected.
 */
using System.IO;
using System.Text;
using Quatezo.Common.IO.CX23R;
using Xunit;

namespace Quatezo.Common.Tests
{
    public class Cx23rEventStreamReaderTests
    {
        private static Cx23rEventStreamReader Reader(string text)
        {
            return new Cx23rEventStreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void ReadsEventsAcrossLinesCommentsAndLineEndings()
        {
            // The first event's two data lines join into [["a",{"v": 1}]], giving name a and data
            // v = 1. The extra blank line has no data and is skipped, and the CR CR pair ends the
            // second event.
            var reader = Reader(": comment\nevent: x\ndata: [[\"a\",\r\ndata:{\"v\": 1}]]\r\n\r\n\ndata: [[\"b\"]]\r\r");

            var first = reader.ReadEvent();
            Assert.Equal("a", first.EventName);
            Assert.Equal(1, (int) first.Data["v"]);
            var second = reader.ReadEvent();
            Assert.Equal("b", second.EventName);
            Assert.Null(second.Data);
            Assert.Throws<EndOfStreamException>(() => reader.ReadEvent());
        }

        /// <summary>
        /// Truncated JSON, two entries and a non-string first element must each give
        /// InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("data: [[\"a\"\n\n")]
        [InlineData("data: [[\"a\"], [\"b\"]]\n\n")]
        [InlineData("data: [[1, \"a\"]]\n\n")]
        public void BadDataGivesInvalidDataException(string text)
        {
            Assert.Throws<InvalidDataException>(() => Reader(text).ReadEvent());
        }
    }
}
