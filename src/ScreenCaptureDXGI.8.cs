namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : System.IDisposable
    {
        /// <summary>
        /// ARGB8 is the A, R, G, B byte order that iq and ir write.
        /// </summary>
        public enum OutputPixelFormat
        {
            ARGB8 = 0
        }
        private sealed unsafe partial class bb
        {
            /// <summary>
            /// Fills destination row y with a Lanczos (a = 3) resample using 6×6 source taps per
            /// pixel, with j and k running from -2 to 3 around the floor of the mapped position.
            /// Each call writes only row y, so rows do not depend on each other.
            /// </summary>
            internal void iq(int y)
            {
                // Pixel centres map to pixel centres. Example: with yRatio 2, y = 0 gives srcY
                // 0.5, halfway between source rows 0 and 1.
                var srcY = (y + 0.5f) * this.yRatio - 0.5f;
                var dstRow = this.im.dstBase + y * this.im.destRowBytes;
                for (var i = 0; i < this.im.destWidth; i++)
                {
                    var srcX = (i + 0.5f) * this.xRatio - 0.5f;
                    var baseX = (int)global::System.Math.Floor(srcX);
                    var baseY = (int)global::System.Math.Floor(srcY);
                    var fracX = srcX - baseX;
                    var fracY = srcY - baseY;
                    var red = 0f;
                    var green = 0f;
                    var blue = 0f;
                    var weightSum = 0f;
                    for (var j = -2; j <= 3; j++)
                    {
                        // Taps past the edge reuse the nearest border row. Columns below are
                        // handled the same way.
                        var rowIndex = global::System.Math.Max(0, global::System.Math.Min(baseY + j, this.im.srcHeight - 1));
                        var weightY = global::ScreenLink.ScreenCaptureDXGI.LanczosWeight(j - fracY, 3);
                        var srcRow = this.im.srcBase + rowIndex * this.im.srcPitch;
                        for (var k = -2; k <= 3; k++)
                        {
                            var colIndex = global::System.Math.Max(0, global::System.Math.Min(baseX + k, this.im.srcWidth - 1));
                            var weight = global::ScreenLink.ScreenCaptureDXGI.LanczosWeight(k - fracX, 3) * weightY;
                            var offset = colIndex * 4;
                            // The source is read as B, G, R at byte offsets 0, 1 and 2. The byte
                            // at offset 3 is never read.
                            blue += srcRow[offset] * weight;
                            green += srcRow[offset + 1] * weight;
                            red += srcRow[offset + 2] * weight;
                            weightSum += weight;
                        }
                    }
                    // The six taps, and the repeated edge taps, need not sum to exactly 1.
                    // Dividing by their sum keeps flat areas at their level. A zero or negative
                    // sum leaves the totals unscaled.
                    if (weightSum > 0f)
                    {
                        red /= weightSum;
                        green /= weightSum;
                        blue /= weightSum;
                    }
                    var dstPixel = dstRow + i * 4;
                    // Output is A, R, G, B in memory, with alpha forced to opaque. The clamps are
                    // needed because negative Lanczos lobes can push values below 0 or above 255
                    // near sharp edges.
                    dstPixel[0] = byte.MaxValue;
                    dstPixel[1] = (byte)global::System.Math.Max(0f, global::System.Math.Min(255f, red));
                    dstPixel[2] = (byte)global::System.Math.Max(0f, global::System.Math.Min(255f, green));
                    dstPixel[3] = (byte)global::System.Math.Max(0f, global::System.Math.Min(255f, blue));
                }
            }
            /// <summary>
            /// Bilinear resample of destination row y from the two source rows around its mapped
            /// position.
            /// </summary>
            internal void ir(int y)
            {
                // Unlike iq, there is no half-pixel offset, so destination pixel 0 lands exactly
                // on source pixel 0. y0 and x0 are not clamped, so y * yRatio and i * xRatio must
                // stay inside the source.
                var srcY = y * this.yRatio;
                var y0 = (int)srcY;
                // Only the second neighbour is clamped, so the last row and column blend with
                // themselves.
                var y1 = global::System.Math.Min(y0 + 1, this.im.srcHeight - 1);
                var fracY = srcY - y0;
                var invFracY = 1f - fracY;
                var row0 = this.im.srcBase + y0 * this.im.srcPitch;
                var row1 = this.im.srcBase + y1 * this.im.srcPitch;
                var dstRow = this.im.dstBase + y * this.im.destRowBytes;
                for (var i = 0; i < this.im.destWidth; i++)
                {
                    var srcX = i * this.xRatio;
                    var x0 = (int)srcX;
                    var x1 = global::System.Math.Min(x0 + 1, this.im.srcWidth - 1);
                    // Example: srcX 1.25 gives x0 1, x1 2 and fracX 0.25, so x0 weighs 0.75 and x1
                    // weighs 0.25.
                    var fracX = srcX - x0;
                    var invFracX = 1f - fracX;
                    var offset0 = x0 * 4;
                    var offset1 = x1 * 4;
                    var w00 = invFracX * invFracY;
                    var w10 = fracX * invFracY;
                    var w01 = invFracX * fracY;
                    var w11 = fracX * fracY;
                    // The four weights sum to 1, so the result stays within 0..255 and needs no
                    // clamp. The byte cast truncates rather than rounds.
                    var blue = (byte)(row0[offset0] * w00 + row0[offset1] * w10 + row1[offset0] * w01 + row1[offset1] * w11);
                    var green = (byte)(row0[offset0 + 1] * w00 + row0[offset1 + 1] * w10 + row1[offset0 + 1] * w01 + row1[offset1 + 1] * w11);
                    var red = (byte)(row0[offset0 + 2] * w00 + row0[offset1 + 2] * w10 + row1[offset0 + 2] * w01 + row1[offset1 + 2] * w11);
                    var dstPixel = dstRow + i * 4;
                    dstPixel[0] = byte.MaxValue;
                    dstPixel[1] = red;
                    dstPixel[2] = green;
                    dstPixel[3] = blue;
                }
            }
        }
        /// <summary>
        /// This is the Win32 GDI layout, and the fields are laid out in declaration order, so their
        /// order must not change. bmiColors holds the first colour-table entry.
        /// </summary>
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public uint bmiColors;
        }
        private struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }
        /// <summary>
        /// cbSize must be set to the struct size before the Win32 call reads it. The same holds for
        /// MONITORINFO.
        /// </summary>
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public global::System.IntPtr hCursor;
            public POINT ptScreenPos;
        }
        /// <summary>
        /// Eight 4-byte fields make 32 bytes. The padding keeps the size a multiple of 16, which
        /// Direct3D 11 requires of constant buffers.
        /// </summary>
        private struct GpuConstants
        {
            public uint srcWidth;
            public uint srcHeight;
            public uint dstWidth;
            public uint dstHeight;
            public float xRatio;
            public float yRatio;
            public uint padding0;
            public uint padding1;
        }
        /// <summary>
        /// The bitmaps that GetIconInfo returns in hbmMask and hbmColor belong to the caller and
        /// must be deleted.
        /// </summary>
        private struct ICONINFO
        {
            public int fIcon;
            public int xHotspot;
            public int yHotspot;
            public global::System.IntPtr hbmMask;
            public global::System.IntPtr hbmColor;
        }
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }
        /// <summary>
        /// A 16-byte header is followed by four 32-byte per-monitor blocks, 144 bytes in all. There
        /// are slots for four monitors only, and padding keeps each block on a 16-byte boundary.
        /// </summary>
        private struct MultiMonitorConstants
        {
            public uint destWidth;
            public uint destHeight;
            public uint monitorCount;
            public uint padding1;
            public uint src1Width;
            public uint src1Height;
            public uint dst1X;
            public uint dst1Y;
            public uint dst1Width;
            public uint dst1Height;
            public uint padding2;
            public uint padding3;
            public uint src2Width;
            public uint src2Height;
            public uint dst2X;
            public uint dst2Y;
            public uint dst2Width;
            public uint dst2Height;
            public uint padding4;
            public uint padding5;
            public uint src3Width;
            public uint src3Height;
            public uint dst3X;
            public uint dst3Y;
            public uint dst3Width;
            public uint dst3Height;
            public uint padding6;
            public uint padding7;
            public uint src4Width;
            public uint src4Height;
            public uint dst4X;
            public uint dst4Y;
            public uint dst4Width;
            public uint dst4Height;
            public uint padding8;
            public uint padding9;
        }
        private struct POINT
        {
            public int x;
            public int y;
        }
        /// <summary>
        /// Same shape: a 32-byte header, then four 32-byte monitor blocks, 160 bytes in all. Field
        /// order is the byte layout.
        /// </summary>
        private struct PanoramicConstants
        {
            public uint destWidth;
            public uint destHeight;
            public float viewportX;
            public float invOutputScale;
            public uint monitorCount;
            public uint padding1;
            public uint padding2;
            public uint padding3;
            public float mon1NormLeft;
            public float mon1NormRight;
            public float mon1InvScale;
            public uint mon1SrcWidth;
            public uint mon1SrcHeight;
            public uint mon1Padding1;
            public uint mon1Padding2;
            public uint mon1Padding3;
            public float mon2NormLeft;
            public float mon2NormRight;
            public float mon2InvScale;
            public uint mon2SrcWidth;
            public uint mon2SrcHeight;
            public uint mon2Padding1;
            public uint mon2Padding2;
            public uint mon2Padding3;
            public float mon3NormLeft;
            public float mon3NormRight;
            public float mon3InvScale;
            public uint mon3SrcWidth;
            public uint mon3SrcHeight;
            public uint mon3Padding1;
            public uint mon3Padding2;
            public uint mon3Padding3;
            public float mon4NormLeft;
            public float mon4NormRight;
            public float mon4InvScale;
            public uint mon4SrcWidth;
            public uint mon4SrcHeight;
            public uint mon4Padding1;
            public uint mon4Padding2;
            public uint mon4Padding3;
        }
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        public enum ScalingMode
        {
            NearestNeighbor = 0,
            Bilinear = 1,
            Bicubic = 2,
            Lanczos = 3
        }
    }
}
