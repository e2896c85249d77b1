/*
 * Renders the pixels that go into outgoing video frames: a mouse cursor blended into a captured
 * frame, two to four monitor images scaled side by side or in a 2+1 or 2+2 grid, and a text panel
 * of frame-rate statistics. The compositors first ask CalculateMultiMonitorLayout for each
 * monitor's rectangle. They then draw each source buffer into that rectangle with
 * nearest-neighbour or bilinear sampling, chosen by m_outputScalingMode, and split the rows across
 * Parallel.For. Two 4-byte orders are handled: DeckLink frames with alpha in byte 0 followed by R,
 * G, B, and plain BGRA arrays; the cursor and overlay code also handle 8-bit UYVY.
 * CreateOutputVideoFrame has a caller fill a 10-bit YUV scratch frame and converts it to the
 * selected output format, while the overlay's glyph table and logging flags live in static fields
 * shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DeckLinkAPI;
using DeckLinkAPIVideoConversion = DeckLinkAPI.CDeckLinkVideoConversion;
using Color = System.Windows.Media.Color;

namespace ScreenLink
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Draw cursor on panoramic frame by direct copy into the frame buffer.
        /// </summary>
        private unsafe void DrawCursorOnPanoramicFrameDirect(byte* dest, int width, int height, int rowBytes, int cursorX, int cursorY, bool isYUV)
        {
            // Reads the current cursor through the CURSORINFO helper; as the Win32 cursor API
            // expects, the structure's cbSize must hold its own size before the call.
            CURSORINFO ci = new CURSORINFO();
            ci.cbSize = Marshal.SizeOf<CURSORINFO>(ci);

            // A failure to read cursor state leaves the frame untouched; nothing has been
            // allocated yet, so a plain return is enough.
            if (!GetCursorInfoForPanoramic(ref ci))
            {
                return; // No cursor info
            }

            // CURSOR_SHOWING = 0x00000001
            if ((ci.flags & 0x00000001) == 0)
            {
                return; // Cursor not visible
            }

            // Get cursor icon info (for hotspot offset)
            if (!GetIconInfoForPanoramic(ci.hCursor, out ICONINFO_PANORAMIC iconInfo))
            {
                // Without icon info there is no hotspot and there are no bitmaps to free, so the
                // method exits before the try whose finally deletes hbmMask and hbmColor.
                return;
            }

            // Everything after this point runs inside this try, so the icon's mask and colour
            // bitmaps are deleted on every exit, including the early returns below.
            try
            {
                // Calculate cursor position with hotspot offset
                int posX = cursorX - iconInfo.xHotspot;
                // Subtracting the hotspot puts the cursor's active point, not its top-left corner,
                // at (cursorX, cursorY); e.g. hotspot (10, 4) at (500, 300) starts drawing at
                // (490, 296). Near the top-left edge this gives negative positions, which the
                // per-pixel clipping below skips.
                int posY = cursorY - iconInfo.yHotspot;

                // Standard cursor size
                int cursorW = 32;
                // The cursor is rendered into a fixed 32x32 bitmap, and DrawIconEx is asked for
                // that size, so every cursor is drawn at 32x32 whatever its native size.
                int cursorH = 32;

                // Create temp DC for drawing
                IntPtr hdcScreen = CreateCompatibleDCForPanoramic(IntPtr.Zero);
                // A memory DC hosts the DIB; a zero handle means none could be made, and the
                // cursor is skipped.
                if (hdcScreen == IntPtr.Zero) return;

                try
                {
                    // Create 32-bit DIB section for cursor render
                    BITMAPINFO_PANORAMIC bmi = new BITMAPINFO_PANORAMIC();
                    bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER_PANORAMIC));
                    bmi.bmiHeader.biWidth = cursorW;
                    // A negative height makes row 0 the top row, so the copy loop can walk the
                    // bits top to bottom in the same order as the destination frame.
                    bmi.bmiHeader.biHeight = -cursorH; // Top-down
                    bmi.bmiHeader.biPlanes = 1;
                    bmi.bmiHeader.biBitCount = 32;
                    bmi.bmiHeader.biCompression = 0; // BI_RGB

                    // The DIB section exposes its pixels at pCursorBits as 32 x 32 x 4 = 4096
                    // bytes in B, G, R, A order, which the code reads directly after drawing.
                    IntPtr hCursorBmp = CreateDIBSectionForPanoramic(hdcScreen, ref bmi, 0, out IntPtr pCursorBits, IntPtr.Zero, 0);
                    if (hCursorBmp == IntPtr.Zero || pCursorBits == IntPtr.Zero)
                    {
                        // The outer finally block releases the DC.
                        return;
                    }

                    try
                    {
                        // The DIB must be selected into the DC for DrawIconEx to draw into it; the
                        // previous object is kept so it can be put back before the bitmap is
                        // deleted.
                        IntPtr oldBmp = SelectObjectForPanoramic(hdcScreen, hCursorBmp);

                        // Clear to transparent black
                        byte* cursorPtr = (byte*)pCursorBits;
                        // Every byte is zeroed, alpha included, so any pixel DrawIconEx leaves
                        // alone keeps alpha 0 and the copy loop skips it as transparent.
                        for (int i = 0; i < cursorW * cursorH * 4; i += 4)
                        {
                            cursorPtr[i] = 0;     // B
                            cursorPtr[i + 1] = 0; // G
                            cursorPtr[i + 2] = 0; // R
                            cursorPtr[i + 3] = 0; // A
                        }

                        // Draw cursor with DI_NORMAL (has alpha info for overlay)
                        DrawIconExForPanoramic(hdcScreen, 0, 0, ci.hCursor, cursorW, cursorH, 0, IntPtr.Zero, 0x0003);

                        // Putting the original object back deselects the DIB before DeleteObject
                        // in the finally frees it; its bits stay readable until then.
                        SelectObjectForPanoramic(hdcScreen, oldBmp);

                        // DIRECT COPY with alpha blending
                        int height_d = cursorH;
                        int width_d = cursorW;
                        // Each cursor row lands on destY = posY + row; rows above or below the
                        // frame are skipped, which clips the cursor at the top and bottom edges.
                        for (int row = 0; row < height_d; row++)
                        {
                            int destY = posY + row;
                            if (destY < 0 || destY >= height) continue;

                            // Source rows are packed at 32 x 4 = 128 bytes, while destination rows
                            // step by the frame's rowBytes, which can include padding.
                            byte* srcRow = cursorPtr + row * width_d * 4;
                            byte* destRow = dest + destY * rowBytes;

                            for (int col = 0; col < width_d; col++)
                            {
                                int destX = posX + col;
                                // Columns are clipped the same way, so a cursor partly off the
                                // left or right edge still draws its visible part.
                                if (destX < 0 || destX >= width) continue;

                                int srcIdx = col * 4;
                                byte b = srcRow[srcIdx];
                                byte g = srcRow[srcIdx + 1];
                                byte r = srcRow[srcIdx + 2];
                                byte a = srcRow[srcIdx + 3];

                                // Alpha 0 covers both the cleared background and the cursor's own
                                // transparent areas, and leaves the frame pixel as it was.
                                if (a == 0) continue; // Transparent

                                // In the 4-byte path the frame holds alpha in byte 0 followed by
                                // R, G, B, so the cursor's B, G, R channels are reordered as they
                                // are written.
                                if (!isYUV)
                                {
                                    // ARGB: direct with alpha
                                    int destIdx = destX * 4;
                                    // Fully opaque cursor pixels replace the frame pixel outright
                                    // and set its alpha byte to 255.
                                    if (a == 255)
                                    {
                                        destRow[destIdx] = 255;
                                        destRow[destIdx + 1] = r;
                                        destRow[destIdx + 2] = g;
                                        destRow[destIdx + 3] = b;
                                    }
                                    else
                                    {
                                        // Partial alpha blends each colour as (src*a +
                                        // dst*(255-a))/255 and leaves the frame's alpha byte
                                        // alone; e.g. a=128 and r=255 over dst=0 gives 32640/255 =
                                        // 128.
                                        int invA = 255 - a;
                                        destRow[destIdx + 1] = (byte)((r * a + destRow[destIdx + 1] * invA) / 255);
                                        destRow[destIdx + 2] = (byte)((g * a + destRow[destIdx + 2] * invA) / 255);
                                        destRow[destIdx + 3] = (byte)((b * a + destRow[destIdx + 3] * invA) / 255);
                                    }
                                }
                                else if (a > 128)
                                {
                                    // UYVY: write luma only
                                    int lum = (int)(16 + 0.183 * r + 0.614 * g + 0.062 * b);
                                    // In UYVY only pixels more than half opaque are drawn, with no
                                    // blending, and chroma is not touched, so the cursor shows as
                                    // brightness over the underlying colour. The weights are
                                    // BT.709 luma scaled to the 16-235 video range, and the result
                                    // is clamped to that range.
                                    if (lum < 16) lum = 16;
                                    else if (lum > 235) lum = 235;
                                    // UYVY stores two pixels in four bytes as U, Y0, V, Y1, so the
                                    // pair starts at (destX & ~1) * 2 and the luma byte is at +1
                                    // for even and +3 for odd columns; e.g. destX = 5 gives base 8
                                    // and writes byte 11.
                                    int baseIdx = (destX & ~1) * 2;
                                    if ((destX & 1) == 0) destRow[baseIdx + 1] = (byte)lum;
                                    else destRow[baseIdx + 3] = (byte)lum;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Deleting the DIB frees the memory behind cursorPtr, so the copy loop has
                        // to finish before this point.
                        DeleteObjectForPanoramic(hCursorBmp);
                    }
                }
                finally
                {
                    // The DC is deleted after the DIB it hosted, matching the nesting of the try
                    // blocks.
                    DeleteDCForPanoramic(hdcScreen);
                }
            }
            finally
            {
                // Clean up icon bitmaps
                if (iconInfo.hbmMask != IntPtr.Zero) DeleteObjectForPanoramic(iconInfo.hbmMask);
                // Both bitmaps from the icon info are freed on every exit once the icon info was
                // obtained; a zero handle is skipped, as with a monochrome cursor that has no
                // colour bitmap.
                if (iconInfo.hbmColor != IntPtr.Zero) DeleteObjectForPanoramic(iconInfo.hbmColor);
            }
        }

        /// <summary>
        /// Calculate the layout for up to three monitors using the current stacking setting.
        /// </summary>
        private MultiMonitorLayout CalculateMultiMonitorLayout(int destWidth, int destHeight,
            int src1W, int src1H, int src2W, int src2H, int src3W, int src3H, int monitorCount)
        {
            // Passes zeros for monitor 4's size, so its slot ends up 0x0. The stacking choice is
            // read from m_multiMonitorStacked at call time.
            return CalculateMultiMonitorLayout(destWidth, destHeight,
                src1W, src1H, src2W, src2H, src3W, src3H, 0, 0, monitorCount, m_multiMonitorStacked);
        }

        /// <summary>
        /// Calculate the layout for up to four monitors using the current stacking setting.
        /// </summary>
        private MultiMonitorLayout CalculateMultiMonitorLayout(int destWidth, int destHeight,
            int src1W, int src1H, int src2W, int src2H, int src3W, int src3H, int src4W, int src4H, int monitorCount)
        {
            // Reads m_multiMonitorStacked on every call, so changing that field changes the next
            // layout either compositor computes.
            return CalculateMultiMonitorLayout(destWidth, destHeight,
                src1W, src1H, src2W, src2H, src3W, src3H, src4W, src4H, monitorCount, m_multiMonitorStacked);
        }

        /// <summary>
        /// Calculate multi-monitor layout with explicit stacking mode.
        /// Supports 2, 3 (2+1), or 4 (2+2) monitor arrangements when stacked.
        /// </summary>
        private MultiMonitorLayout CalculateMultiMonitorLayout(int destWidth, int destHeight,
            int src1W, int src1H, int src2W, int src2H, int src3W, int src3H, int src4W, int src4H, int monitorCount, bool stacked)
        {
            // 2 monitors or explicit horizontal mode: side by side
            if (!stacked || monitorCount <= 2)
            {
                // Side-by-side mode, also used when stacking is set but there are only two
                // monitors: each monitor gets a slot destWidth / monitorCount wide and is fitted
                // into it with its aspect ratio kept. For a 1920x1080 frame and two 1920x1080
                // sources, the slot is 960, the scale is min(0.5, 1.0) = 0.5, and each image is
                // 960x540.
                int halfWidth = destWidth / monitorCount;

                // Monitor 1 (left or first)
                float scale1 = Math.Min((float)halfWidth / src1W, (float)destHeight / src1H);
                // Truncating to int can leave an image a pixel short of its slot; the centring
                // below absorbs the remainder.
                int w1 = (int)(src1W * scale1);
                int h1 = (int)(src1H * scale1);

                // Monitor 2 (middle)
                float scale2 = Math.Min((float)halfWidth / src2W, (float)destHeight / src2H);
                int w2 = (int)(src2W * scale2);
                int h2 = (int)(src2H * scale2);

                // Monitor 3 (if exists)
                int w3 = 0, h3 = 0;
                // Monitor 3 is sized only when it is counted and has a positive width; otherwise
                // w3 and h3 stay 0, which also avoids dividing by a zero width.
                if (monitorCount >= 3 && src3W > 0)
                {
                    float scale3 = Math.Min((float)halfWidth / src3W, (float)destHeight / src3H);
                    w3 = (int)(src3W * scale3);
                    h3 = (int)(src3H * scale3);
                }

                // Monitor 4 (if exists)
                int w4 = 0, h4 = 0;
                // Monitor 4 follows the same rule; a 0-size monitor adds nothing to the total
                // width, and its x is simply the next free position.
                if (monitorCount >= 4 && src4W > 0)
                {
                    float scale4 = Math.Min((float)halfWidth / src4W, (float)destHeight / src4H);
                    w4 = (int)(src4W * scale4);
                    h4 = (int)(src4H * scale4);
                }

                // The row of images is centred horizontally as a whole, and each image is centred
                // vertically. In the example 960 + 960 = 1920 gives offsetX 0, and y1 = (1080 -
                // 540) / 2 = 270.
                int totalWidth = w1 + w2 + w3 + w4;
                int offsetX = (destWidth - totalWidth) / 2;

                // Each monitor starts where the previous one ends, so slots of zero width
                // collapse; y3 and y4 are forced to 0 when those monitors are not counted.
                return new MultiMonitorLayout
                {
                    x1 = offsetX, y1 = (destHeight - h1) / 2, w1 = w1, h1 = h1,
                    x2 = offsetX + w1, y2 = (destHeight - h2) / 2, w2 = w2, h2 = h2,
                    x3 = offsetX + w1 + w2, y3 = (monitorCount >= 3) ? (destHeight - h3) / 2 : 0, w3 = w3, h3 = h3,
                    x4 = offsetX + w1 + w2 + w3, y4 = (monitorCount >= 4) ? (destHeight - h4) / 2 : 0, w4 = w4, h4 = h4
                };
            }

            // Vertical mode: top/bottom halves, each half has equal split
            {
                // Stacked mode is reached only with three or more monitors. The frame is split
                // into top and bottom halves, and every monitor is fitted into a cell (destWidth /
                // 2) wide and halfHeight tall.
                int halfHeight = destHeight / 2;

                // Calculate scaled sizes (all within half height)
                float scale1 = Math.Min((float)(destWidth / 2) / src1W, (float)halfHeight / src1H);
                // destWidth / 2 is integer division done before the cast, so an odd width drops
                // half a pixel. With a 1920x1080 frame and 1920x1080 sources the cell is 960x540,
                // the scale is 0.5, and each image is 960x540.
                int w1 = (int)(src1W * scale1);
                int h1 = (int)(src1H * scale1);

                float scale2 = Math.Min((float)(destWidth / 2) / src2W, (float)halfHeight / src2H);
                int w2 = (int)(src2W * scale2);
                int h2 = (int)(src2H * scale2);

                int w3 = 0, h3 = 0;
                // Monitor 3 goes in the bottom half; a non-positive width leaves it 0x0.
                if (monitorCount >= 3 && src3W > 0)
                {
                    // Monitor 3 is in bottom half together with monitor 4
                    float scale3 = Math.Min((float)(destWidth / 2) / src3W, (float)halfHeight / src3H);
                    w3 = (int)(src3W * scale3);
                    h3 = (int)(src3H * scale3);
                }

                int w4 = 0, h4 = 0;
                if (monitorCount >= 4 && src4W > 0)
                {
                    float scale4 = Math.Min((float)(destWidth / 2) / src4W, (float)halfHeight / src4H);
                    w4 = (int)(src4W * scale4);
                    h4 = (int)(src4H * scale4);
                }

                // Top half: monitor1 on left, monitor2 on right (horizontally adjacent)
                int topRowWidth = w1 + w2;
                // The top pair is centred as a unit; with two 960-wide images, topRowWidth is 1920
                // and topOffsetX is 0.
                int topOffsetX = (destWidth - topRowWidth) / 2;
                int topOffsetY = 0;

                // Bottom half: monitor3 centered alone, or monitor3 left and monitor4 right
                int bottomOffsetY = halfHeight;
                int bottomOffsetX = 0;
                // With three monitors bottomSecondX stays 0, so monitor 4's 0x0 slot sits at x 0.
                int bottomSecondX = 0;
                // With exactly three monitors the lone bottom image is centred, e.g. (1920 - 960)
                // / 2 = 480. With four, the bottom pair is centred and monitor 4 starts right
                // after monitor 3.
                if (monitorCount == 3)
                {
                    bottomOffsetX = (destWidth - w3) / 2;
                }
                else if (monitorCount >= 4)
                {
                    int bottomRowWidth = w3 + w4;
                    bottomOffsetX = (destWidth - bottomRowWidth) / 2;
                    bottomSecondX = bottomOffsetX + w3;
                }

                // Each image is centred vertically within its own half: the top row within
                // 0..halfHeight, the bottom row within halfHeight..destHeight. y4 falls back to 0
                // when there is no fourth monitor.
                return new MultiMonitorLayout
                {
                    // Top row: monitor1 (left), monitor2 (right)
                    x1 = topOffsetX, y1 = topOffsetY + (halfHeight - h1) / 2, w1 = w1, h1 = h1,
                    x2 = topOffsetX + w1, y2 = topOffsetY + (halfHeight - h2) / 2, w2 = w2, h2 = h2,
                    // Bottom row: monitor3 (left), monitor4 (right)
                    x3 = bottomOffsetX, y3 = bottomOffsetY + (halfHeight - h3) / 2, w3 = w3, h3 = h3,
                    x4 = bottomSecondX, y4 = (monitorCount >= 4) ? bottomOffsetY + (halfHeight - h4) / 2 : 0, w4 = w4, h4 = h4
                };
            }
        }

        /// <summary>
        /// Composite 2 to 4 monitor buffers onto destination frame using arbitrary scaling.
        /// Uses parallelized scaling for better performance.
        /// </summary>
        private unsafe void CompositeMultiMonitor(IDeckLinkVideoFrame destFrame,
            byte[] buffer1, byte[] buffer2, byte[] buffer3, byte[] buffer4, bool fillBlack)
        {
            // Size and stride come from the DeckLink frame, so any padding at the end of each row
            // is respected when rows are addressed.
            int destWidth = destFrame.GetWidth();
            int destHeight = destFrame.GetHeight();
            int destRowBytes = destFrame.GetRowBytes();

            // Source sizes are read from the capture objects rather than from the buffers;
            // monitors 3 and 4 report 0x0 when their capture object is null.
            int src1Width = m_screenCaptureDXGI.SourceWidth;
            int src1Height = m_screenCaptureDXGI.SourceHeight;
            int src2Width = m_screenCaptureDXGI2.SourceWidth;
            int src2Height = m_screenCaptureDXGI2.SourceHeight;
            int src3Width = m_screenCaptureDXGI3 != null ? m_screenCaptureDXGI3.SourceWidth : 0;
            int src3Height = m_screenCaptureDXGI3 != null ? m_screenCaptureDXGI3.SourceHeight : 0;
            int src4Width = m_screenCaptureDXGI4 != null ? m_screenCaptureDXGI4.SourceWidth : 0;
            int src4Height = m_screenCaptureDXGI4 != null ? m_screenCaptureDXGI4.SourceHeight : 0;

            // The count follows the buffers: a non-null buffer4 gives 4 even when buffer3 is null.
            int monitorCount = 2;
            if (buffer3 != null) monitorCount = 3;
            if (buffer4 != null) monitorCount = 4;

            // Uses the overload that reads m_multiMonitorStacked, so the current stacking setting
            // applies.
            MultiMonitorLayout layout = CalculateMultiMonitorLayout(destWidth, destHeight,
                src1Width, src1Height, src2Width, src2Height, src3Width, src3Height, src4Width, src4Height, monitorCount);

            // The using block disposes BufferAccess at its end, so all writes through dest happen
            // inside it.
            using (SignalGenerator.BufferAccess destBuf = new SignalGenerator.BufferAccess(destFrame))
            {
                IntPtr destPtr = destBuf.FrameBytePtr;
                byte* dest = (byte*)destPtr;

                // Fill with black if requested (parallelized for speed)
                if (fillBlack)
                {
                    // Black here is alpha 255 in byte 0 with zero colour, matching the frame's A,
                    // R, G, B order. Rows run in parallel because each iteration writes only its
                    // own row. Without fillBlack, areas outside the monitor rectangles keep
                    // whatever the frame already held.
                    Parallel.For(0, destHeight, y =>
                    {
                        byte* row = dest + y * destRowBytes;
                        for (int x = 0; x < destWidth; x++)
                        {
                            int i = x * 4;
                            row[i] = 255;     // A
                            row[i + 1] = 0;   // R
                            row[i + 2] = 0;   // G
                            row[i + 3] = 0;   // B
                        }
                    });
                }

                // Compose monitor 1 (parallelized for speed)
                fixed (byte* src1Ptr = buffer1)
                {
                    // fixed pins buffer1 for the length of the call, so the garbage collector
                    // cannot move it while ScaleAndDrawMonitor reads through the pointer.
                    ScaleAndDrawMonitor(dest, destRowBytes, destWidth, destHeight, src1Ptr, src1Width, src1Height,
                        layout.x1, layout.y1, layout.w1, layout.h1);
                }

                // Compose monitor 2 (parallelized for speed)
                fixed (byte* src2Ptr = buffer2)
                {
                    ScaleAndDrawMonitor(dest, destRowBytes, destWidth, destHeight, src2Ptr, src2Width, src2Height,
                        layout.x2, layout.y2, layout.w2, layout.h2);
                }

                // Compose monitor 3 (if exists)
                if (buffer3 != null)
                {
                    // Monitors 3 and 4 are drawn only when their buffers exist; a 0-size slot in
                    // the layout makes the draw loops run zero times.
                    fixed (byte* src3Ptr = buffer3)
                    {
                        ScaleAndDrawMonitor(dest, destRowBytes, destWidth, destHeight, src3Ptr, src3Width, src3Height,
                            layout.x3, layout.y3, layout.w3, layout.h3);
                    }
                }

                // Compose monitor 4 (if exists)
                if (buffer4 != null)
                {
                    fixed (byte* src4Ptr = buffer4)
                    {
                        ScaleAndDrawMonitor(dest, destRowBytes, destWidth, destHeight, src4Ptr, src4Width, src4Height,
                            layout.x4, layout.y4, layout.w4, layout.h4);
                    }
                }
            }
        }

        /// <summary>
        /// Scale and draw a single BGRA monitor buffer onto an ARGB destination using arbitrary scaling.
        /// </summary>
        private unsafe void ScaleAndDrawMonitor(byte* dest, int destRowBytes, int destWidth, int destHeight,
            byte* src, int srcWidth, int srcHeight, int destX, int destY, int scaledWidth, int scaledHeight)
        {
            // The ratios map each output pixel back to a source coordinate; e.g. 1920 source
            // pixels drawn 960 wide gives xRatio 2, so output x = 10 samples source x = 20. A
            // scaled size of 0 gives an infinite ratio, but the loops then do not run.
            float xRatio = (float)srcWidth / scaledWidth;
            float yRatio = (float)srcHeight / scaledHeight;

            // Use nearest-neighbor for speed in high-res scaling
            if (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.NearestNeighbor)
            {
                // Rows are processed in parallel; each iteration writes one destination row, so
                // iterations never share output bytes.
                Parallel.For(0, scaledHeight, y =>
                {
                    int destRow = destY + y;
                    // Rows outside the frame are skipped, which clips the image when its rectangle
                    // extends past the frame.
                    if (destRow < 0 || destRow >= destHeight) return;

                    int srcY = (int)(y * yRatio);
                    // The clamp keeps the sampled row inside the source even if float rounding
                    // pushes y * yRatio up to srcHeight.
                    if (srcY >= srcHeight) srcY = srcHeight - 1;

                    byte* destLine = dest + destRow * destRowBytes;

                    for (int x = 0; x < scaledWidth; x++)
                    {
                        int destCol = destX + x;
                        if (destCol < 0 || destCol >= destWidth) continue;

                        int srcX = (int)(x * xRatio);
                        if (srcX >= srcWidth) srcX = srcWidth - 1;

                        // Source rows are read as tightly packed, srcWidth * 4 bytes each, with no
                        // padding.
                        int srcPixel = (srcY * srcWidth + srcX) * 4;
                        int destPixel = destCol * 4;

                        // BGRA to ARGB
                        destLine[destPixel] = 255;     // A
                        destLine[destPixel + 1] = src[srcPixel + 2]; // R
                        destLine[destPixel + 2] = src[srcPixel + 1]; // G
                        destLine[destPixel + 3] = src[srcPixel];     // B
                    }
                });
            }
            else
            {
                // Bilinear interpolation for better quality (parallelized)
                Parallel.For(0, scaledHeight, y =>
                {
                    int destRow = destY + y;
                    if (destRow < 0 || destRow >= destHeight) return;

                    // Each output row maps to a fractional source row srcYf. Its neighbours are
                    // srcY0 and srcY1, with srcY1 clamped to the last row, and yWeight is how far
                    // srcYf lies toward srcY1. Upscaling 720 rows to 1080 gives yRatio 0.667, so y
                    // = 1 maps to 0.667: rows 0 and 1, with weight 0.667 on row 1.
                    float srcYf = y * yRatio;
                    int srcY0 = (int)srcYf;
                    int srcY1 = Math.Min(srcY0 + 1, srcHeight - 1);
                    float yWeight = srcYf - srcY0;

                    byte* destLine = dest + destRow * destRowBytes;

                    for (int x = 0; x < scaledWidth; x++)
                    {
                        int destCol = destX + x;
                        if (destCol < 0 || destCol >= destWidth) continue;

                        // Columns use the same scheme. At an exact 2:1 downscale every weight is
                        // 0, so each output pixel copies a single source pixel instead of
                        // averaging its neighbours.
                        float srcXf = x * xRatio;
                        int srcX0 = (int)srcXf;
                        int srcX1 = Math.Min(srcX0 + 1, srcWidth - 1);
                        float xWeight = srcXf - srcX0;

                        // The four neighbours are p00 and p10 on the upper row and p01 and p11 on
                        // the lower one; at the right or bottom edge the second neighbour repeats
                        // the first.
                        int p00 = (srcY0 * srcWidth + srcX0) * 4;
                        int p10 = (srcY0 * srcWidth + srcX1) * 4;
                        int p01 = (srcY1 * srcWidth + srcX0) * 4;
                        int p11 = (srcY1 * srcWidth + srcX1) * 4;

                        // Bilinear interpolation
                        float b = (src[p00] * (1 - xWeight) + src[p10] * xWeight) * (1 - yWeight) +
                                  (src[p01] * (1 - xWeight) + src[p11] * xWeight) * yWeight;
                        float g = (src[p00 + 1] * (1 - xWeight) + src[p10 + 1] * xWeight) * (1 - yWeight) +
                                  (src[p01 + 1] * (1 - xWeight) + src[p11 + 1] * xWeight) * yWeight;
                        float r = (src[p00 + 2] * (1 - xWeight) + src[p10 + 2] * xWeight) * (1 - yWeight) +
                                  (src[p01 + 2] * (1 - xWeight) + src[p11 + 2] * xWeight) * yWeight;

                        // Channels are blended in float and truncated when cast to byte; the
                        // weights sum to 1, so the result stays within 0-255. Alpha is forced to
                        // opaque.
                        int destPixel = destCol * 4;
                        destLine[destPixel] = 255;
                        destLine[destPixel + 1] = (byte)r; // R
                        destLine[destPixel + 2] = (byte)g; // G
                        destLine[destPixel + 3] = (byte)b; // B
                    }
                });
            }
        }

        /// <summary>
        /// Composite 2 to 4 monitor buffers onto BGRA destination buffer.
        /// </summary>
        private unsafe void CompositeMultiMonitorToBGRA(byte[] destBuffer, int destWidth, int destHeight,
            byte[] buffer1, int src1Width, int src1Height,
            byte[] buffer2, int src2Width, int src2Height,
            byte[] buffer3, int src3Width, int src3Height,
            byte[] buffer4, int src4Width, int src4Height)
        {
            // As in CompositeMultiMonitor, the count comes from which buffers are non-null, but
            // here the caller passes the source sizes instead of them being read from the capture
            // objects.
            int monitorCount = 2;
            if (buffer3 != null) monitorCount = 3;
            if (buffer4 != null) monitorCount = 4;

            // The destination is a plain array of tightly packed BGRA rows, so the stride is width
            // * 4; destBuffer must hold at least destWidth * destHeight * 4 bytes.
            int destRowBytes = destWidth * 4;
            MultiMonitorLayout layout = CalculateMultiMonitorLayout(destWidth, destHeight,
                src1Width, src1Height, src2Width, src2Height, src3Width, src3Height, src4Width, src4Height, monitorCount);

            fixed (byte* destBytes = destBuffer)
            {
                // A fixed local cannot be used inside a lambda, so the pinned address is copied to
                // an IntPtr that the Parallel.For body can capture.
                IntPtr destPtr = (IntPtr)destBytes;

                // Fill with black (BGRA: B=0, G=0, R=0, A=255)
                Parallel.For(0, destHeight, y =>
                {
                    // This path always clears to opaque black first, unlike CompositeMultiMonitor,
                    // where clearing is optional.
                    byte* row = (byte*)destPtr + y * destRowBytes;
                    for (int x = 0; x < destWidth; x++)
                    {
                        int i = x * 4;
                        row[i] = 0;     // B
                        row[i + 1] = 0; // G
                        row[i + 2] = 0; // R
                        row[i + 3] = 255; // A
                    }
                });

                // Compose monitor 1
                fixed (byte* src1Ptr = buffer1)
                {
                    // The pinned destBytes pointer can be passed directly here because it is used
                    // outside any lambda.
                    ScaleAndDrawMonitorBGRA(destBytes, destRowBytes, destWidth, destHeight, src1Ptr, src1Width, src1Height,
                        layout.x1, layout.y1, layout.w1, layout.h1);
                }

                // Compose monitor 2
                fixed (byte* src2Ptr = buffer2)
                {
                    ScaleAndDrawMonitorBGRA(destBytes, destRowBytes, destWidth, destHeight, src2Ptr, src2Width, src2Height,
                        layout.x2, layout.y2, layout.w2, layout.h2);
                }

                // Compose monitor 3
                if (buffer3 != null)
                {
                    fixed (byte* src3Ptr = buffer3)
                    {
                        ScaleAndDrawMonitorBGRA(destBytes, destRowBytes, destWidth, destHeight, src3Ptr, src3Width, src3Height,
                            layout.x3, layout.y3, layout.w3, layout.h3);
                    }
                }

                // Compose monitor 4
                if (buffer4 != null)
                {
                    fixed (byte* src4Ptr = buffer4)
                    {
                        ScaleAndDrawMonitorBGRA(destBytes, destRowBytes, destWidth, destHeight, src4Ptr, src4Width, src4Height,
                            layout.x4, layout.y4, layout.w4, layout.h4);
                    }
                }
            }
        }

        /// <summary>
        /// Scale and draw a BGRA monitor buffer onto BGRA destination.
        /// </summary>
        private unsafe void ScaleAndDrawMonitorBGRA(byte* dest, int destRowBytes, int destWidth, int destHeight,
            byte* src, int srcWidth, int srcHeight, int destX, int destY, int scaledWidth, int scaledHeight)
        {
            // Sampling is the same as in ScaleAndDrawMonitor; only the byte order differs, since
            // source and destination are both B, G, R, A.
            float xRatio = (float)srcWidth / scaledWidth;
            float yRatio = (float)srcHeight / scaledHeight;

            if (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.NearestNeighbor)
            {
                Parallel.For(0, scaledHeight, y =>
                {
                    int destRow = destY + y;
                    if (destRow < 0 || destRow >= destHeight) return;

                    int srcY = (int)(y * yRatio);
                    if (srcY >= srcHeight) srcY = srcHeight - 1;

                    byte* destLine = dest + destRow * destRowBytes;

                    for (int x = 0; x < scaledWidth; x++)
                    {
                        int destCol = destX + x;
                        if (destCol < 0 || destCol >= destWidth) continue;

                        int srcX = (int)(x * xRatio);
                        if (srcX >= srcWidth) srcX = srcWidth - 1;

                        int srcPixel = (srcY * srcWidth + srcX) * 4;
                        int destPixel = destCol * 4;

                        // Colour bytes are copied in place, and the source's alpha byte is
                        // replaced by 255.
                        destLine[destPixel] = src[srcPixel];       // B
                        destLine[destPixel + 1] = src[srcPixel + 1]; // G
                        destLine[destPixel + 2] = src[srcPixel + 2]; // R
                        destLine[destPixel + 3] = 255;             // A
                    }
                });
            }
            else
            {
                Parallel.For(0, scaledHeight, y =>
                {
                    int destRow = destY + y;
                    if (destRow < 0 || destRow >= destHeight) return;

                    float srcYf = y * yRatio;
                    int srcY0 = (int)srcYf;
                    int srcY1 = Math.Min(srcY0 + 1, srcHeight - 1);
                    float yWeight = srcYf - srcY0;

                    byte* destLine = dest + destRow * destRowBytes;

                    for (int x = 0; x < scaledWidth; x++)
                    {
                        int destCol = destX + x;
                        if (destCol < 0 || destCol >= destWidth) continue;

                        float srcXf = x * xRatio;
                        int srcX0 = (int)srcXf;
                        int srcX1 = Math.Min(srcX0 + 1, srcWidth - 1);
                        float xWeight = srcXf - srcX0;

                        int p00 = (srcY0 * srcWidth + srcX0) * 4;
                        int p10 = (srcY0 * srcWidth + srcX1) * 4;
                        int p01 = (srcY1 * srcWidth + srcX0) * 4;
                        int p11 = (srcY1 * srcWidth + srcX1) * 4;

                        float b = (src[p00] * (1 - xWeight) + src[p10] * xWeight) * (1 - yWeight) +
                                  (src[p01] * (1 - xWeight) + src[p11] * xWeight) * yWeight;
                        float g = (src[p00 + 1] * (1 - xWeight) + src[p10 + 1] * xWeight) * (1 - yWeight) +
                                  (src[p01 + 1] * (1 - xWeight) + src[p11 + 1] * xWeight) * yWeight;
                        float r = (src[p00 + 2] * (1 - xWeight) + src[p10 + 2] * xWeight) * (1 - yWeight) +
                                  (src[p01 + 2] * (1 - xWeight) + src[p11 + 2] * xWeight) * yWeight;

                        // Truncates float to byte the same way as the ARGB path.
                        int destPixel = destCol * 4;
                        destLine[destPixel] = (byte)b;     // B
                        destLine[destPixel + 1] = (byte)g; // G
                        destLine[destPixel + 2] = (byte)r; // R
                        destLine[destPixel + 3] = 255;     // A
                    }
                });
            }
        }

        /// <summary>
        /// Row bytes for a video frame in the given pixel format.
        /// </summary>
        private int GetRowBytesForPixelFormat(_BMDPixelFormat pixelFormat, int width)
        {
            // The stride per format has to match what CreateVideoFrame expects for the given
            // width.
            switch (pixelFormat)
            {
                case _BMDPixelFormat.bmdFormat8BitYUV:
                    // 8-bit YUV uses two bytes per pixel, e.g. 1920 wide gives 3840 bytes.
                    return width * 2;
                // v210 packs 6 pixels into 16 bytes and rounds rows up to 48-pixel blocks of 128
                // bytes. 1920 gives (1967 / 48) * 128 = 40 * 128 = 5120, and 1280 gives 27 * 128 =
                // 3456.
                case _BMDPixelFormat.bmdFormat10BitYUV:
                    // 10-bit YUV (v210): Stride = ((width+47)/48)*128
                    return ((width + 47) / 48) * 128;
                case _BMDPixelFormat.bmdFormat8BitARGB:
                case _BMDPixelFormat.bmdFormat8BitBGRA:
                    return width * 4;
                // These 10-bit RGB formats take 4 bytes per pixel, rounded up to 64-pixel blocks
                // of 256 bytes; 1920 gives 30 * 256 = 7680.
                case _BMDPixelFormat.bmdFormat10BitRGBX:
                case _BMDPixelFormat.bmdFormat10BitRGBXLE:
                case _BMDPixelFormat.bmdFormat10BitRGB:
                    // Stride = ((width+63)/64)*256.
                    return ((width + 63) / 64) * 256;
                default:
                    return width * 4;  // Default to 32-bit alignment
            }
        }

        // Helper to create a video frame in the selected output format
        private IDeckLinkMutableVideoFrame CreateOutputVideoFrame(FillFrameDelegate fillFrame)
        {
            // The output frame uses m_selectedPixelFormat and the current frame size, with a
            // stride from GetRowBytesForPixelFormat.
            var rowBytes = GetRowBytesForPixelFormat(m_selectedPixelFormat, m_frameWidth);
            m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
                m_frameWidth, m_frameHeight, rowBytes, m_selectedPixelFormat, _BMDFrameFlags.bmdFrameFlagDefault, out IDeckLinkMutableVideoFrame outputVideoFrame);

            DeckLinkAPIVideoConversion decklinkConversion = new DeckLinkAPIVideoConversion();

            // Always fill a scratch 10-bit YUV frame, then convert to the selected output format
            int scratchRowBytes = GetRowBytesForPixelFormat(_BMDPixelFormat.bmdFormat10BitYUV, m_frameWidth);
            m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
                m_frameWidth, m_frameHeight, scratchRowBytes, _BMDPixelFormat.bmdFormat10BitYUV, _BMDFrameFlags.bmdFrameFlagDefault, out IDeckLinkMutableVideoFrame scratchFrame);

            // The delegate receives the 10-bit YUV scratch frame, not the output frame, so fill
            // callbacks must write v210 data; ConvertFrame then writes it into outputVideoFrame in
            // the selected format.
            fillFrame(scratchFrame);

            decklinkConversion.ConvertFrame(scratchFrame, outputVideoFrame);

            return outputVideoFrame;
        }

        /// <summary>
        /// Draw FPS counter overlay using an inline 12x18 bitmap font on a darkened background panel.
        /// No GDI/System.Drawing allocations per frame.
        /// </summary>
        private unsafe void DrawFpsOverlay(IDeckLinkVideoFrame frame, double fps, long totalFrames, long slowFrames, bool isUYVY = false)
        {
            // The overlay assumes the frame is 4 bytes per pixel with alpha in byte 0, or 8-bit
            // UYVY when isUYVY is set. Any exception is swallowed, so a failure here never stops frame output. It is logged
            // only the first time.
            if (frame == null) return;

            try
            {
                int width = frame.GetWidth();
                int height = frame.GetHeight();
                int rowBytes = frame.GetRowBytes();

                // The capture reference is read once, so the log check and the text use the same
                // object. With no capture object, usingGpu defaults to true and the CPU-mode line
                // is not logged.
                ScreenCaptureDXGI captureSrc = m_screenCaptureDXGI;
                bool usingGpu = captureSrc?.UseGpuAcceleration ?? true;
                // The static flags make each log line appear once per process, whichever window
                // draws.
                if (!s_overlaySuccessLogged && !usingGpu)
                {
                    s_overlaySuccessLogged = true;
                    Debug.LogEvent($"DrawFpsOverlay (CPU mode): frame={width}x{height}, rowBytes={rowBytes}");
                }

                using (SignalGenerator.BufferAccess buffer = new SignalGenerator.BufferAccess(frame))
                {
                    IntPtr buffPtr = buffer.FrameBytePtr;
                    // A zero buffer pointer is logged once and the overlay is skipped rather than
                    // written through it.
                    if (buffPtr == IntPtr.Zero)
                    {
                        if (!s_overlayErrorLogged) { s_overlayErrorLogged = true; Debug.LogEvent($"DrawFpsOverlay: buffer is null"); }
                        return;
                    }

                    // Build text with source resolution info
                    string overlayText;
                    // Panoramic mode takes precedence: it reports the GPU flag of the first
                    // panoramic capture and the combined panoramic size mapped to the frame size.
                    if (m_panoramicMode && m_panoramicCaptures != null && m_panoramicCaptures.Count > 0)
                    {
                        string gpu = m_panoramicCaptures[0].UseGpuAcceleration ? "GPU" : "CPU";
                        string fmt = m_needsYUVConversion ? "YUV" : "RGB";
                        string timing = $"{m_debugAvgCaptureMs,3:F0}ms";
                        string src = $"{m_debugRawFrameMs,3:F0}ms";
                        string res = $"{m_panoramicTotalWidth}x{m_panoramicTotalHeight}>{width}x{height}";
                        // The scheduling pair is appended only when m_debugExpectedFrames is
                        // positive.
                        string debug = (m_debugExpectedFrames > 0 ? $" {m_debugScheduledDelta}:{m_debugExpectedFrames}" : "");
                        overlayText = $"PAN {gpu} {fmt} {fps,3:F0}fps {timing} {res} [{src}] F:{totalFrames} S:{slowFrames}{debug}";
                    }
                    else if (captureSrc != null)
                    {
                        string gpu = captureSrc.UseGpuAcceleration ? "GPU" : "CPU";
                        string fmt = m_needsYUVConversion ? "YUV" : "RGB";
                        string timing = $"{m_debugAvgCaptureMs,3:F0}ms";
                        string src = $"{m_debugRawFrameMs,3:F0}ms";
                        // The resolution shows source>output only when the capture scales, and the
                        // source size alone otherwise.
                        string res = captureSrc.NeedsScaling
                            ? $"{captureSrc.SourceWidth}x{captureSrc.SourceHeight}>{captureSrc.OutputWidth}x{captureSrc.OutputHeight}"
                            : $"{captureSrc.SourceWidth}x{captureSrc.SourceHeight}";
                        string debug = (m_debugExpectedFrames > 0 ? $" {m_debugScheduledDelta}:{m_debugExpectedFrames}" : "");
                        overlayText = $"{gpu} {fmt} {fps,3:F0}fps {timing} {res} [{src}] F:{totalFrames} S:{slowFrames}{debug}";
                    }
                    else
                    {
                        // With no capture source the text falls back to fps, frame size and the
                        // two counters.
                        string debug = (m_debugExpectedFrames > 0 ? $" {m_debugScheduledDelta}:{m_debugExpectedFrames}" : "");
                        overlayText = $"{fps,3:F0}fps {width}x{height} F:{totalFrames} S:{slowFrames}{debug}";
                    }

                    // Font: 12 wide × 18 tall, spaced 13px apart, semi-transparent dark background
                    var glyphs = GetFpsGlyphs();
                    // Each character advances 13 pixels while glyphs are 12 wide, which leaves a
                    // 1-pixel gap. Characters with no glyph, such as spaces, still take their 13
                    // pixels.
                    const int charW = 13;
                    const int charH = 18;
                    int textW = overlayText.Length * charW;
                    int marginRight = 15;
                    // The panel is right-aligned 15 pixels from the right edge and 15 from the
                    // top. A 40-character text is 520 wide, so on a 1920-wide frame panelX is 1385
                    // and the background spans x 1379-1910 and y 9-38.
                    int panelX = width - textW - marginRight;
                    int panelY = 15;
                    int pad = 6;
                    int bgL = panelX - pad;
                    int bgT = panelY - pad;
                    int bgW = textW + pad * 2;
                    int bgH = charH + pad * 2;

                    // Draw semi-transparent dark background
                    byte* dest = (byte*)buffPtr;
                    // The loop bounds clip the panel on the right and bottom, and the x < 0 and y
                    // < 0 checks clip it on the left and top, so text wider than the frame is cut
                    // off rather than written outside the buffer.
                    for (int y = bgT; y < bgT + bgH && y < height; y++)
                    {
                        if (y < 0) continue;
                        for (int x = bgL; x < bgL + bgW && x < width; x++)
                        {
                            if (x < 0) continue;
                            if (isUYVY)
                            {
                                // Luma toward black and, once per pair, chroma toward neutral
                                int yuvIdx = y * rowBytes + x * 2;
                                // In UYVY each pixel's luma is at +1 of its 2-byte slot, and
                                // moving it two thirds of the way to 16 darkens it, e.g. 235
                                // becomes 16 + 219 / 3 = 89. For even x the slot starts the pair,
                                // so +0 and +2 are the shared U and V, pulled toward 128 once per
                                // pair.
                                dest[yuvIdx + 1] = (byte)(16 + (dest[yuvIdx + 1] - 16) / 3);
                                if ((x & 1) == 0)
                                {
                                    dest[yuvIdx] = (byte)(128 + (dest[yuvIdx] - 128) / 3);
                                    dest[yuvIdx + 2] = (byte)(128 + (dest[yuvIdx + 2] - 128) / 3);
                                }
                                continue;
                            }
                            // In the 4-byte path only bytes 1-3 (R, G, B) are divided by 3; byte
                            // 0, the alpha, is kept.
                            int idx = y * rowBytes + x * 4;
                            // Multiply color channels by 0.33 (approximate black at 67% alpha)
                            dest[idx + 1] = (byte)(dest[idx + 1] / 3);
                            dest[idx + 2] = (byte)(dest[idx + 2] / 3);
                            dest[idx + 3] = (byte)(dest[idx + 3] / 3);
                        }
                    }

                    // Draw text glyphs
                    for (int c = 0; c < overlayText.Length; c++)
                    {
                        char ch = overlayText[c];
                        // Characters missing from the glyph table are skipped but keep their
                        // place, because baseX is computed from the character index c.
                        if (glyphs.TryGetValue(ch, out var glyph))
                        {
                            int baseX = panelX + c * charW;
                            for (int row = 0; row < 18; row++)
                            {
                                ushort rowBits = glyph[row];
                                for (int col = 0; col < 12; col++)
                                {
                                    // 32768 >> col tests bit 15 - col, so column 0 is the top bit
                                    // of the row, matching how GetFpsGlyphs packs the rows.
                                    if ((rowBits & (32768 >> col)) != 0)
                                    {
                                        int fx = baseX + col;
                                        int fy = panelY + row;
                                        // Only set bits are drawn, so the darkened background
                                        // shows between strokes; pixels outside the frame are
                                        // skipped.
                                        if (fx >= 0 && fx < width && fy >= 0 && fy < height && isUYVY)
                                        {
                                            // The same mid grey in video-range YUV
                                            int pair = fy * rowBytes + (fx & ~1) * 2;
                                            // pair addresses the U and V shared by the 2-pixel
                                            // group, which are set to neutral 128, while only this
                                            // pixel's luma is set to 126; the other pixel of the
                                            // pair keeps its luma.
                                            dest[pair] = 128;
                                            dest[pair + 2] = 128;
                                            dest[fy * rowBytes + fx * 2 + 1] = 126;
                                        }
                                        else if (fx >= 0 && fx < width && fy >= 0 && fy < height)
                                        {
                                            // In the 4-byte path a glyph pixel becomes opaque,
                                            // with R, G and B all 128.
                                            int offset = fy * rowBytes + fx * 4;
                                            dest[offset] = 255;
                                            dest[offset + 1] = 128;
                                            dest[offset + 2] = 128;
                                            dest[offset + 3] = 128;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first exception is logged; later ones are swallowed silently so frame
                // output carries on.
                if (!s_overlayErrorLogged) { s_overlayErrorLogged = true; Debug.LogError($"DrawFpsOverlay exception: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Set once the CPU-mode frame description has been logged.
        /// </summary>
        private static bool s_overlaySuccessLogged;
        /// <summary>
        /// Shared by the null-buffer and exception paths, so only the first of either is ever
        /// logged.
        /// </summary>
        private static bool s_overlayErrorLogged;
        /// <summary>
        /// Glyph table cached by the first GetFpsGlyphs call.
        /// </summary>
        private static Dictionary<char, ushort[]> s_fpsGlyphs;

        /// <summary>
        /// The 2vuy twin of DrawFpsOverlay.
        /// </summary>
        private void DrawFpsOverlayOnYUV(IDeckLinkVideoFrame frame, double fps, long totalFrames, long slowFrames)
        {
            // Forwards with isUYVY set, so the frame must be 8-bit UYVY with two bytes per pixel.
            DrawFpsOverlay(frame, fps, totalFrames, slowFrames, isUYVY: true);
        }

        /// <summary>
        /// The 12x18 glyphs of the characters the overlay text uses: each 5x7 pattern below is
        /// drawn at double size from column 1 and row 2, and each row is 16 bits with bit 15 as
        /// column 0.
        /// </summary>
        private static Dictionary<char, ushort[]> GetFpsGlyphs()
        {
            // The table is built on the first call, and later calls return the same dictionary.
            if (s_fpsGlyphs != null)
                return s_fpsGlyphs;

            // Each string is read as 7 rows of 5 cells, with '#' marking a lit cell; the loop
            // below reads 35 characters, so every string must be at least that long.
            var patterns = new Dictionary<char, string>
            {
                { '0', " ### #   ##  ### # ###  ##   # ### " }, { '1', "  #   ##    #    #    #    #   ### " },
                { '2', " ### #   #    #   #   #   #   #####" }, { '3', "#####   #   #     #     ##   # ### " },
                { '4', "   #   ##  # # #  # #####   #    # " }, { '5', "######    ####     #    ##   # ### " },
                { '6', "  ##  #   #    #### #   ##   # ### " }, { '7', "#####    #   #   #   #    #    #   " },
                { '8', " ### #   ##   # ### #   ##   # ### " }, { '9', " ### #   ##   # ####    #   #  ##  " },
                { 'A', " ### #   ##   #######   ##   ##   #" }, { 'B', "#### #   ##   ##### #   ##   ##### " },
                { 'C', " ### #   ##    #    #    #   # ### " }, { 'F', "######    #    #### #    #    #    " },
                { 'G', " ### #   ##    # ####   ##   # ####" }, { 'N', "#   ###  ## # ##  ###   ##   ##   #" },
                { 'P', "#### #   ##   ##### #    #    #    " }, { 'R', "#### #   ##   ##### # #  #  # #   #" },
                { 'S', " #####    #     ###     #    ##### " }, { 'U', "#   ##   ##   ##   ##   ##   # ### " },
                { 'V', "#   ##   ##   ##   ##   # # #   #  " }, { 'Y', "#   ##   # # #   #    #    #    #  " },
                { 'f', "  ##  #  # #   ###   #    #    #   " }, { 'p', "          #### #   ##### #    #    " },
                { 's', "           #####     ###     ##### " }, { 'm', "          ## # # # ## # ##   ##   #" },
                { 'x', "          #   # # #   #   # # #   #" }, { '>', " #     #     #     #   #   #   #   " },
                { '[', " ###  #    #    #    #    #    ### " }, { ']', " ###    #    #    #    #    #  ### " },
                { ':', "      ##   ##        ##   ##       " }
            };

            var glyphs = new Dictionary<char, ushort[]>();
            foreach (var pattern in patterns)
            {
                var rows = new ushort[18];
                // Cell i lies in pattern row i / 5 and column i % 5, and each lit cell becomes a
                // 2x2 block in the glyph.
                for (int i = 0; i < 35; i++)
                {
                    if (pattern.Value[i] != '#')
                        continue;
                    // Pattern row r fills glyph rows 2 + 2r and 3 + 2r, so the 7 pattern rows
                    // cover rows 2 to 15 of the 18.
                    int row = 2 + (i / 5) * 2;
                    // 0xC000 holds two adjacent bits; shifting by 1 + 2c puts them in glyph
                    // columns 1 + 2c and 2 + 2c. c = 0 gives 0x6000 (columns 1-2), and c = 4 gives
                    // 0x0060 (columns 9-10).
                    ushort bits = (ushort)(0xC000 >> (1 + (i % 5) * 2));
                    rows[row] |= bits;
                    rows[row + 1] |= bits;
                }
                glyphs[pattern.Key] = rows;
            }
            // The cache is assigned only after every pattern has been converted, so a reader never
            // sees a partly built table.
            s_fpsGlyphs = glyphs;
            return glyphs;
        }
    }
}
