/*
 * Checks SignalGenerator's test patterns by filling a 1920x1080 10-bit YUV frame created by a stub
 * DeckLink device, then reading single pixels back as (luma, Cb, Cr) with FrameReader.V210. Each
 * test samples points inside and just outside a pattern's features, so a shifted edge or a wrong
 * level shows up as a mismatched triple.
 */
using DeckLinkAPI;
using DeckLinkStub;
using Xunit;

namespace ScreenLink.Tests
{
    public class SignalGeneratorTests
    {
        /// <summary>
        /// These are 10-bit video luma levels for black and white, and chroma 512 is neutral.
        /// </summary>
        const int kBlack = 64, kWhite = 940;

        static IDeckLinkMutableVideoFrame NewV210Frame()
        {
            var card = new StubDeckLink("Card");
            // v210 packs 48 pixels into 128 bytes, so row bytes round the width up to whole
            // groups: (1920+47)/48 = 40 groups, or 5120 bytes.
            card.CreateVideoFrame(1920, 1080, ((1920 + 47) / 48) * 128, _BMDPixelFormat.bmdFormat10BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out var frame);
            return frame;
        }

        static void AssertPixel(IDeckLinkMutableVideoFrame frame, int x, int y, int luma, int cb = 512, int cr = 512)
        {
            // Both chroma values default to 512, so passing only a luma value means an uncoloured
            // pixel.
            Assert.Equal((luma, cb, cr), FrameReader.V210(frame, x, y));
        }

        [Fact]
        public void ColorBars_EightBarsInOrder_AndReversed()
        {
            // The expected triples run left to right, from the brightest bar (luma 721) down to
            // black.
            var bars = new[] { (721, 512, 512), (674, 176, 543), (581, 589, 176), (534, 253, 207), (251, 771, 817), (204, 435, 848), (111, 848, 481), (64, 512, 512) };
            var frame = NewV210Frame();
            SignalGenerator.FillColorBars(frame, _BMDColorspace.bmdColorspaceRec709, false);
            for (int i = 0; i < 8; i++)
            {
                // Each bar is 1920/8 = 240 pixels wide. Column 120 + 240i is a bar centre on the
                // first line, and the odd column on the last line reads the other pixel of a 4:2:2
                // pair.
                Assert.Equal(bars[i], FrameReader.V210(frame, 120 + 240 * i, 0));
                Assert.Equal(bars[i], FrameReader.V210(frame, 121 + 240 * i, 1079));
            }

            SignalGenerator.FillColorBars(frame, _BMDColorspace.bmdColorspaceRec709, true);
            for (int i = 0; i < 8; i++)
                Assert.Equal(bars[7 - i], FrameReader.V210(frame, 120 + 240 * i, 540));
        }

        [Fact]
        public void SmpteBars_TopBarsReversedStripAndPluge()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillSMPTEBars(frame, _BMDColorspace.bmdColorspaceRec709);
            AssertPixel(frame, 137, 100, 721);
            AssertPixel(frame, 959, 100, 534, 253, 207);
            AssertPixel(frame, 1782, 722, 111, 848, 481);
            // Row 760 lies in the middle strip, which repeats the top bars in reverse order with
            // black between them: x=137 shows the seventh bar and x=685 the fifth.
            AssertPixel(frame, 137, 760, 111, 848, 481);
            AssertPixel(frame, 411, 760, kBlack);
            AssertPixel(frame, 685, 809, 251, 771, 817);
            AssertPixel(frame, 100, 1000, kBlack, 629, 406);
            AssertPixel(frame, 400, 1000, kWhite);
            AssertPixel(frame, 700, 1000, kBlack, 589, 650);
            AssertPixel(frame, 950, 1000, kBlack);
            AssertPixel(frame, 1200, 1000, 29);
            AssertPixel(frame, 1400, 1000, kBlack);
            AssertPixel(frame, 1600, 1079, 99);
            AssertPixel(frame, 1800, 1000, kBlack);
        }

        [Fact]
        public void BlackAndWhite_FillEveryPixel()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillBlack(frame);
            AssertPixel(frame, 0, 0, kBlack);
            AssertPixel(frame, 1919, 1079, kBlack);
            SignalGenerator.FillWhite(frame);
            AssertPixel(frame, 0, 0, kWhite);
            AssertPixel(frame, 1919, 1079, kWhite);
        }

        [Fact]
        public void Circle_CentreAndCornerCirclesOnBlack()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillCircle(frame);
            AssertPixel(frame, 960, 540, kWhite);
            // The centre circle's edge falls between rows 808 and 812, while (307,173) and
            // (1613,907) lie inside circles toward opposite corners.
            AssertPixel(frame, 960, 808, kWhite);
            AssertPixel(frame, 960, 812, kBlack);
            AssertPixel(frame, 307, 173, kWhite);
            AssertPixel(frame, 1613, 907, kWhite);
            AssertPixel(frame, 600, 173, kBlack);
            AssertPixel(frame, 0, 0, kBlack);
        }

        [Fact]
        public void Border_OnePixelFrame()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillBorder(frame);
            AssertPixel(frame, 0, 0, kWhite);
            AssertPixel(frame, 1919, 500, kWhite);
            AssertPixel(frame, 701, 1079, kWhite);
            // Pixels one step inside the edges are black, so the border is exactly one pixel wide.
            AssertPixel(frame, 1, 1, kBlack);
            AssertPixel(frame, 1918, 500, kBlack);
            AssertPixel(frame, 960, 540, kBlack);
        }

        [Fact]
        public void BorderAndCross_DiagonalsJoinTheCorners()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillBorderAndCross(frame);
            AssertPixel(frame, 0, 300, kWhite);
            AssertPixel(frame, 960, 540, kWhite);
            // The diagonal from (0,0) to (1919,1079) reaches row 100 at x = 100*1919/1079 ≈ 178,
            // and its mirror image at 1919-178 = 1741.
            AssertPixel(frame, 178, 100, kWhite);
            AssertPixel(frame, 1741, 100, kWhite);
            AssertPixel(frame, 963, 540, kBlack);
            AssertPixel(frame, 1000, 100, kBlack);
        }

        [Fact]
        public void ResolutionMatrix_GridRingsAndStripes()
        {
            var frame = NewV210Frame();
            SignalGenerator.FillResolutionMatrix(frame);
            AssertPixel(frame, 640, 360, kWhite);
            AssertPixel(frame, 640, 100, 502);
            AssertPixel(frame, 100, 720, 502);
            AssertPixel(frame, 960, 540, kWhite);
            // White, black and white at x 960 to 962 show one-pixel stripes at the centre; on row
            // 100, x=641 is white and x=660 is black.
            AssertPixel(frame, 961, 540, kBlack);
            AssertPixel(frame, 962, 540, kWhite);
            AssertPixel(frame, 641, 100, kWhite);
            AssertPixel(frame, 660, 100, kBlack);
        }
    }
}
