/*
 * Win32 imports and memory layouts for ScreenCaptureDXGI: cursor-drawing, monitor-lookup and GDI
 * bitmap calls, plus two constant-buffer structs. The cursor calls chain in a fixed order.
 * GetCursorInfo gives the handle, CopyIcon makes a private copy that DestroyIcon frees, and
 * GetIconInfo returns mask and color bitmaps the caller frees with DeleteObject. DrawIconEx then
 * draws into a DIB section selected into a DC from CreateCompatibleDC, released with DeleteObject
 * and DeleteDC. All structs use C#'s default sequential layout, matching the native field order.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : System.IDisposable
    {
        /// <summary>
        /// The cursor bitmap's side at scale 1.0, in pixels.
        /// </summary>
        private const int kBaseCursorSize = 32;
        /// <summary>
        /// Bit in CURSORINFO.flags that is set when the cursor is visible.
        /// </summary>
        private const int CURSOR_SHOWING = 0x00000001;
        /// <summary>
        /// DI_MASK together with DI_IMAGE (0x0003) draws the cursor with both its mask and its
        /// image.
        /// </summary>
        private const int DI_MASK = 0x0001;
        private const int DI_IMAGE = 0x0002;

        /// <summary>
        /// bool returns marshal as a 4-byte Win32 BOOL by default.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")]
        private static extern IntPtr CopyIcon(IntPtr hIcon);
        [DllImport("user32.dll")]
        private static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
        [DllImport("user32.dll")]
        private static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon, int cxWidth, int cyWidth, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr ho);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// One header plus a single 4-byte color entry.
        /// </summary>
        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            public uint bmiColors;
        }
        /// <summary>
        /// biSize must hold the header size, 40 bytes. A negative biHeight makes the DIB top-down.
        /// </summary>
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
        /// cbSize must be set to this struct's marshalled size before GetCursorInfo.
        /// </summary>
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public global::System.IntPtr hCursor;
            public POINT ptScreenPos;
        }
        /// <summary>
        /// For a monochrome cursor, hbmColor is zero and hbmMask holds both the AND and XOR masks
        /// stacked, so it is twice the cursor height.
        /// </summary>
        private struct ICONINFO
        {
            public int fIcon;
            public int xHotspot;
            public int yHotspot;
            public global::System.IntPtr hbmMask;
            public global::System.IntPtr hbmColor;
        }
        /// <summary>
        /// cbSize must be set before GetMonitorInfo. rcMonitor is the full monitor area; rcWork
        /// excludes the taskbar.
        /// </summary>
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }
        /// <summary>
        /// 36 four-byte fields, 144 bytes: a 16-byte header and four 32-byte per-monitor blocks.
        /// The padding keeps each block on a 16-byte boundary and the total a multiple of 16, as
        /// Direct3D constant buffers require.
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
        /// 40 four-byte fields, 160 bytes: a 32-byte header and four 32-byte per-monitor blocks,
        /// each padded to 16-byte boundaries like MultiMonitorConstants.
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
        /// <summary>
        /// Right and Bottom are exclusive, so width is Right - Left; a monitor spanning 1920 to
        /// 3840 is 1920 wide.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Explicit values keep each mode's integer stable when it is cast.
        /// </summary>
        public enum ScalingMode
        {
            NearestNeighbor = 0,
            Bilinear = 1,
            Bicubic = 2,
            Lanczos = 3
        }
    }
}
