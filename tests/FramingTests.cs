using System.Linq;
using System.Text;
using Communication.Message;
using Xunit;

namespace Communication.Tests
{
    public class FramingTests
    {
        [Fact]
        public void TextFrameIsRebuiltFromSeveralReadsAndSeveralFramesFromOneRead()
        {
            var frame = MessageEncoder.SerializeText("{\"type\":7,\"key\":\"中\"}");
            Assert.Equal(9 + Encoding.UTF8.GetByteCount("{\"type\":7,\"key\":\"中\"}"), frame.Length);

            var decoder = new MessageDecoder();
            Assert.False(decoder.DecodeData(frame.Take(12).ToArray()));
            Assert.False(decoder.DecodeData(frame.Skip(12).Take(5).ToArray()));
            Assert.True(decoder.DecodeData(frame.Skip(17).ToArray()));
            Assert.Equal("{\"type\":7,\"key\":\"中\"}", decoder.PopData().GetText());
            Assert.False(decoder.CanPop);

            var two = MessageEncoder.SerializeText("a").Concat(MessageEncoder.SerializeText("bc")).ToArray();
            Assert.True(decoder.DecodeData(two));
            Assert.Equal("a", decoder.PopData().GetText());
            Assert.Equal("bc", decoder.PopData().GetText());
        }

        [Fact]
        public void HeaderSplitAcrossReadsAndAFrameAtAnOffsetAreDecoded()
        {
            var frame = MessageEncoder.SerializeText("hello");
            var decoder = new MessageDecoder();
            Assert.False(decoder.DecodeData(frame.Take(4).ToArray()));
            Assert.True(decoder.DecodeData(frame.Skip(4).ToArray()));
            Assert.Equal("hello", decoder.PopData().GetText());

            var buffer = new byte[] { 0xff, 0xff, 0xff }.Concat(frame).Concat(new byte[] { 0xff }).ToArray();
            Assert.True(decoder.DecodeData(buffer, 3, frame.Length));
            Assert.Equal("hello", decoder.PopData().GetText());
            Assert.False(decoder.CanPop);
        }
    }
}
