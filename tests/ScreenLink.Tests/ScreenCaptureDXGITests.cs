using System.Linq;
using DeckLinkAPI;
using DeckLinkStub;
using Xunit;

namespace ScreenLink.Tests
{
    /// <summary>
    /// The CPU conversion the capture signals use when GPU capture is off.
    /// </summary>
    public class ScreenCaptureDXGITests
    {
        static IDeckLinkMutableVideoFrame NewUYVYFrame(int width, int height)
        {
            new StubDeckLink("Card").CreateVideoFrame(width, height, width * 2, _BMDPixelFormat.bmdFormat8BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out var frame);
            return frame;
        }

        /// <summary>
        /// A one-row BGRA buffer of the given (B, G, R) pixels.
        /// </summary>
        static byte[] Bgra(params (byte b, byte g, byte r)[] pixels)
        {
            return pixels.SelectMany(p => new byte[] { p.b, p.g, p.r, 255 }).ToArray();
        }

        [Fact]
        public void SameSize_ConvertsEachPairToVideoRangeUYVY()
        {
            var black = ((byte)0, (byte)0, (byte)0);
            var white = ((byte)255, (byte)255, (byte)255);
            var red = ((byte)0, (byte)0, (byte)255);
            var frame = NewUYVYFrame(8, 1);

            Assert.True(new ScreenCaptureDXGI().CopyBGRAToYUVFrame(Bgra(black, black, white, white, red, red, black, white), 8, 1, frame));

            Assert.Equal((16, 128, 128), FrameReader.UYVY(frame, 0, 0));
            Assert.Equal((235, 128, 128), FrameReader.UYVY(frame, 3, 0));
            Assert.Equal((63, 102, 240), FrameReader.UYVY(frame, 4, 0));
            Assert.Equal((16, 128, 128), FrameReader.UYVY(frame, 6, 0));
            Assert.Equal((235, 128, 128), FrameReader.UYVY(frame, 7, 0));
        }

        [Fact]
        public void Scaled_EachModeTreatsAnEdgeItsOwnWay()
        {
            // A black-to-grey edge between source pixels 1 and 2, doubled in width.
            var dark = ((byte)0, (byte)0, (byte)0);
            var grey = ((byte)200, (byte)200, (byte)200);
            var source = Bgra(dark, dark, grey, grey);

            int LumaAt(ScreenCaptureDXGI.ScalingMode mode, int x)
            {
                var capture = new ScreenCaptureDXGI { OutputScalingMode = mode };
                var frame = NewUYVYFrame(8, 1);
                Assert.True(capture.CopyBGRAToYUVFrame(source, 4, 1, frame));
                Assert.Equal(128, FrameReader.UYVY(frame, x, 0).Cb);
                return FrameReader.UYVY(frame, x, 0).Y;
            }

            // Nearest neighbour keeps the edge hard; bilinear blends half way at source 1.5.
            Assert.Equal(16, LumaAt(ScreenCaptureDXGI.ScalingMode.NearestNeighbor, 3));
            Assert.Equal(188, LumaAt(ScreenCaptureDXGI.ScalingMode.NearestNeighbor, 4));
            Assert.Equal(102, LumaAt(ScreenCaptureDXGI.ScalingMode.Bilinear, 3));
            Assert.Equal(188, LumaAt(ScreenCaptureDXGI.ScalingMode.Bilinear, 4));
            // Bicubic and Lanczos sample pixel centres (source 1.25 and 1.75) with wider kernels.
            foreach (var mode in new[] { ScreenCaptureDXGI.ScalingMode.Bicubic, ScreenCaptureDXGI.ScalingMode.Lanczos })
            {
                Assert.InRange(LumaAt(mode, 3), 40, 80);
                Assert.InRange(LumaAt(mode, 4), 150, 200);
            }
        }
    }
}
