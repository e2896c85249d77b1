/*
 * Draws the live mouse cursor into captured frames and also holds the capture class's monitor
 * description, resampling weight functions and teardown. Every drawing routine renders the Win32
 * cursor twice with GDI into a top-down 32-bit DIB section, once over opaque black and once over
 * opaque white. It then derives per-pixel alpha and un-premultiplied colour from the difference
 * between the two renders and blends the result, clipped per pixel, into a BGRA, ARGB or UYVY
 * buffer. The multi-monitor entry points find the monitor whose desktop rectangle holds the
 * cursor, map its position into that monitor's region of the frame and hand off to the ARGB or
 * UYVY drawer. GDI handles are released in nested finally blocks in the reverse order of
 * acquisition, and Cleanup nulls each field before disposing its object.
 */
#pragma warning disable CS0162 // Unreachable code detected
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace ScreenLink
{
    /// <summary>
    /// Screen capture using DXGI Desktop Duplication API for zero-copy capture, downscale, and color conversion.
    /// Captures the screen directly to GPU and performs all processing there before final readback.
    /// </summary>
    public partial class ScreenCaptureDXGI : IDisposable
    {
        /// <summary>
        /// Information about a monitor that can be captured with DXGI (display only, no tuners)
        /// </summary>
        public class DXGIMonitorInfo
        {
            public int AdapterIndex { get; set; }      // GPU adapter index
            public int OutputIndex { get; set; }       // Output index on that adapter
            public string DeviceName { get; set; }     // GDI device name (e.g., "\\.\DISPLAY1")
            public int Width { get; set; }             // Native monitor width
            public int Height { get; set; }            // Native monitor height
            public int Left { get; set; }              // Desktop X position
            public int Top { get; set; }               // Desktop Y position
            public int Index { get; set; }             // GDI index (for .NET Screen compatibility)
            public bool IsPrimary { get; set; }        // True if this is the primary monitor

            public override string ToString()
            {
                // Yields for example "Screen 1 (1920x1080) [Primary]" for a primary monitor with
                // Index 1; the suffix is left off for any other monitor.
                return $"Screen {Index} ({Width}x{Height})" + (IsPrimary ? " [Primary]" : "");
            }
        }

        /// <summary>
        /// Cleanup disposes m_device only while this is true; when it is false the device is left
        /// to its owner and only the reference is dropped.
        /// </summary>
        private bool m_ownsDevice = true;
        private ScalingMode m_scalingMode = ScalingMode.Bilinear;
        private ScalingMode m_multiMonitorScalingMode = ScalingMode.Bicubic;
        private bool m_useGpuAcceleration = true;
        private bool m_captureCursor = true;
        /// <summary>
        /// Multiplies kBaseCursorSize and the hotspot offsets in DrawCursorOnUYVYBuffer, and
        /// multiplies the per-monitor horizontal scale in DrawCursorOnMultiMonitor; at 1.0 the
        /// cursor square is kBaseCursorSize on a side.
        /// </summary>
        private float m_cursorScale = 1.0f;  // Global cursor scale multiplier

        /// <summary>
        /// Draw cursor directly onto a UYVY 422 buffer.
        /// Uses CPU-based drawing since UYVY is a packed format that's harder to draw via GDI.
        /// </summary>
        private unsafe void DrawCursorOnUYVYBuffer(byte* buffer, int width, int height, int pitch, float scaleX = 1.0f, float scaleY = 1.0f)
        {
            // Any exception inside is swallowed by the outer catch, so a failed draw can leave the
            // frame untouched or partly drawn but never reaches the caller.
            try
            {
                CURSORINFO cursorInfo = new CURSORINFO();
                // cbSize must hold the marshalled size of the struct before GetCursorInfo is
                // called, which uses it to recognise the structure.
                cursorInfo.cbSize = Marshal.SizeOf(typeof(CURSORINFO));

                // A failed query simply draws nothing.
                if (!GetCursorInfo(ref cursorInfo))
                    return;

                // A hidden cursor, with the CURSOR_SHOWING bit clear, draws nothing.
                if ((cursorInfo.flags & CURSOR_SHOWING) == 0)
                    return;

                // Desktop coordinates are made relative to the captured monitor through
                // m_monitorLeft and m_monitorTop. For example, a cursor at desktop x 2500 on a
                // monitor starting at 1920 gives cursorX 580.
                int cursorX = cursorInfo.ptScreenPos.x - m_monitorLeft;
                int cursorY = cursorInfo.ptScreenPos.y - m_monitorTop;

                // scaleX and scaleY map monitor pixels to output pixels, so 580 at scaleX 0.5
                // lands at destX 290, and the defaults of 1 leave the position unchanged. The
                // cursor image itself is sized by m_cursorScale alone, not by these factors.
                int destX = (int)(cursorX * scaleX);
                int destY = (int)(cursorY * scaleY);

                // Returns early when the cursor point lies more than one cursor size outside the
                // buffer on any side, because no part of the image could then overlap it. Pixels
                // inside that margin are clipped one by one later.
                int maxCursorSize = (int)(kBaseCursorSize * m_cursorScale);
                if (destX < -maxCursorSize || destX >= width + maxCursorSize ||
                    destY < -maxCursorSize || destY >= height + maxCursorSize)
                    return;

                // Works on a copy of the system cursor handle so the copy can be destroyed in the
                // finally without touching the live cursor.
                IntPtr hCursor = CopyIcon(cursorInfo.hCursor);
                if (hCursor == IntPtr.Zero)
                    return;

                try
                {
                    ICONINFO iconInfo;
                    // GetIconInfo supplies the hotspot and creates mask and colour bitmaps that
                    // the caller must delete, which the matching finally does.
                    if (!GetIconInfo(hCursor, out iconInfo))
                        return;

                    try
                    {
                        // Shifts the top-left corner so the hotspot, scaled by m_cursorScale,
                        // lands on the cursor point. For example, hotspot (10,5) at scale 2 moves
                        // the image 20 left and 10 up.
                        int drawX = destX - (int)(iconInfo.xHotspot * m_cursorScale);
                        int drawY = destY - (int)(iconInfo.yHotspot * m_cursorScale);
                        // The cursor is rendered into a square of this side, kBaseCursorSize times
                        // m_cursorScale truncated to int; at scale 1.5 the side is one and a half
                        // base sizes.
                        int cursorSizeUYVY = (int)(kBaseCursorSize * m_cursorScale);

                        BITMAPINFO bmi = new BITMAPINFO();
                        bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                        bmi.bmiHeader.biWidth = cursorSizeUYVY;
                        // A negative height makes the DIB top-down, so row 0 of the bits is the
                        // top row and the cy * size + cx indexing below follows screen order.
                        bmi.bmiHeader.biHeight = -cursorSizeUYVY;
                        bmi.bmiHeader.biPlanes = 1;
                        // 32 bits per pixel with compression 0 (BI_RGB) gives four bytes per pixel
                        // in B, G, R, reserved order, which the loops address with i * 4.
                        bmi.bmiHeader.biBitCount = 32;
                        bmi.bmiHeader.biCompression = 0;

                        // A memory DC compatible with the screen; selecting the DIB into it lets
                        // DrawIconEx render into memory whose bits can be read directly.
                        IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
                        // Returning here still runs the enclosing finally blocks, so the icon
                        // bitmaps and the cursor copy are released.
                        if (hdc == IntPtr.Zero)
                            return;

                        try
                        {
                            // bits receives a pointer to the DIB pixel memory, which stays usable
                            // until the bitmap is deleted in its finally.
                            IntPtr hBitmap = CreateDIBSection(hdc, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
                            if (hBitmap == IntPtr.Zero)
                                return;

                            try
                            {
                                // The previous bitmap is kept so it can be selected back in before
                                // the DIB is deleted.
                                IntPtr oldBitmap = SelectObject(hdc, hBitmap);

                                // Number of pixels in the square render, which sets the length of
                                // every per-pixel array below.
                                int cursorPixels = cursorSizeUYVY * cursorSizeUYVY;

                                byte* pBits = (byte*)bits;

                                // Each array holds one channel (B, G or R). buffer1* hold the
                                // draw over black, buffer2* the draw over white.
                                byte[] buffer1R = new byte[cursorPixels];
                                byte[] buffer1G = new byte[cursorPixels];
                                byte[] buffer1B = new byte[cursorPixels];
                                byte[] buffer2R = new byte[cursorPixels];
                                byte[] buffer2G = new byte[cursorPixels];
                                byte[] buffer2B = new byte[cursorPixels];

                                // Draw 1: Black background
                                for (int i = 0; i < cursorPixels; i++)
                                {
                                    pBits[i * 4 + 0] = 0;
                                    pBits[i * 4 + 1] = 0;
                                    pBits[i * 4 + 2] = 0;
                                    pBits[i * 4 + 3] = 255;
                                }
                                // DI_IMAGE | DI_MASK applies the AND mask and then the XOR image.
                                // Transparent cursor pixels therefore keep the background,
                                // inverting pixels flip it, and opaque pixels replace it.
                                DrawIconEx(hdc, 0, 0, hCursor, cursorSizeUYVY, cursorSizeUYVY, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);
                                // Copied out before the white fill overwrites the same DIB memory.
                                for (int i = 0; i < cursorPixels; i++)
                                {
                                    buffer1B[i] = pBits[i * 4 + 0];
                                    buffer1G[i] = pBits[i * 4 + 1];
                                    buffer1R[i] = pBits[i * 4 + 2];
                                }

                                // Draw 2: White background
                                for (int i = 0; i < cursorPixels; i++)
                                {
                                    pBits[i * 4 + 0] = 255;
                                    pBits[i * 4 + 1] = 255;
                                    pBits[i * 4 + 2] = 255;
                                    pBits[i * 4 + 3] = 255;
                                }
                                // Second render of the same cursor over white; comparing it with
                                // the black render isolates how much each pixel covers.
                                DrawIconEx(hdc, 0, 0, hCursor, cursorSizeUYVY, cursorSizeUYVY, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);
                                for (int i = 0; i < cursorPixels; i++)
                                {
                                    buffer2B[i] = pBits[i * 4 + 0];
                                    buffer2G[i] = pBits[i * 4 + 1];
                                    buffer2R[i] = pBits[i * 4 + 2];
                                }

                                // Restores the DC's original bitmap once both renders are read;
                                // everything after this works on the managed copies.
                                SelectObject(hdc, oldBitmap);

                                // Calculate alpha using RGB difference
                                byte[] alpha = new byte[cursorPixels];
                                byte[] fgB = new byte[cursorPixels];
                                byte[] fgG = new byte[cursorPixels];
                                byte[] fgR = new byte[cursorPixels];

                                for (int i = 0; i < cursorPixels; i++)
                                {
                                    // A pixel with coverage α and colour C renders as α·C over
                                    // black and as α·C + (1 − α)·255 over white, so the difference
                                    // is (1 − α)·255 and 255 minus it recovers α on a 0-255 scale.
                                    int diffR = buffer2R[i] - buffer1R[i];
                                    int diffG = buffer2G[i] - buffer1G[i];
                                    int diffB = buffer2B[i] - buffer1B[i];

                                    // Taking the largest channel difference keeps a pixel
                                    // transparent if any channel follows the background. Inverting
                                    // pixels render brighter over black than over white, so their
                                    // differences are negative and a exceeds 255; the opaque
                                    // branch then takes them with the over-black colour.
                                    int maxDiff = Math.Max(diffR, Math.Max(diffG, diffB));
                                    int a = 255 - maxDiff;

                                    // a <= 0 means the render followed the background fully. Alpha
                                    // 0 marks the pixel as skipped, and its fg values stay 0 and
                                    // are never read.
                                    if (a <= 0)
                                    {
                                        alpha[i] = 0;
                                    }
                                    else if (a >= 255)
                                    {
                                        // An opaque pixel is unaffected by the background, so the
                                        // over-black render is its colour.
                                        alpha[i] = 255;
                                        fgR[i] = buffer1R[i];
                                        fgG[i] = buffer1G[i];
                                        fgB[i] = buffer1B[i];
                                    }
                                    else
                                    {
                                        // For partial coverage the over-black value is C·a/255, so
                                        // dividing by a/255 un-premultiplies it. For example, a
                                        // 128 with a black-render value of 64 gives 64·255/128 =
                                        // 127. Math.Min keeps rounding from passing 255.
                                        alpha[i] = (byte)a;
                                        fgR[i] = (byte)Math.Min(255, (buffer1R[i] * 255) / a);
                                        fgG[i] = (byte)Math.Min(255, (buffer1G[i] * 255) / a);
                                        fgB[i] = (byte)Math.Min(255, (buffer1B[i] * 255) / a);
                                    }
                                }

                                // Draw cursor outline (black) then cursor (colored) on UYVY
                                // First pass: outline
                                for (int cy = 0; cy < cursorSizeUYVY; cy++)
                                {
                                    // Rows outside the frame are skipped; drawY can be negative
                                    // when the cursor hangs off the top edge.
                                    int screenY = drawY + cy;
                                    if (screenY < 0 || screenY >= height)
                                        continue;

                                    for (int cx = 0; cx < cursorSizeUYVY; cx++)
                                    {
                                        int screenX = drawX + cx;
                                        if (screenX < 0 || screenX >= width)
                                            continue;

                                        int cursorIdx = cy * cursorSizeUYVY + cx;
                                        // An outline pixel is a transparent cursor pixel with at
                                        // least one covered 8-neighbour. It gets black luma,
                                        // giving a one-pixel dark edge that the colour pass below
                                        // does not overwrite.
                                        if (alpha[cursorIdx] == 0)
                                        {
                                            // The loops stop at the first covered neighbour, and
                                            // neighbours beyond the edge of the square count as
                                            // transparent.
                                            bool hasNeighbor = false;
                                            for (int dy = -1; dy <= 1 && !hasNeighbor; dy++)
                                            {
                                                for (int dx = -1; dx <= 1 && !hasNeighbor; dx++)
                                                {
                                                    if (dx == 0 && dy == 0)
                                                        continue;
                                                    int nx = cx + dx;
                                                    int ny = cy + dy;
                                                    if (nx >= 0 && nx < cursorSizeUYVY && ny >= 0 && ny < cursorSizeUYVY)
                                                    {
                                                        int nIdx = ny * cursorSizeUYVY + nx;
                                                        if (alpha[nIdx] > 0)
                                                            hasNeighbor = true;
                                                    }
                                                }
                                            }
                                            if (hasNeighbor)
                                            {
                                                // Black outline
                                                int pixelPairX = screenX & ~1;
                                                // UYVY packs two pixels into four bytes U, Y0, V,
                                                // Y1, so the pair starts at x rounded down to even,
                                                // times two bytes. For example, x 7 gives the pair
                                                // at x 6, byte offset 12, and that pixel's luma is
                                                // byte 3.
                                                byte* pixel = buffer + screenY * pitch + pixelPairX * 2;
                                                bool isEvenPixel = (screenX & 1) == 0;
                                                // Only luma is written, so the chroma shared by the
                                                // pair is left as it was; 16 is black in limited
                                                // range.
                                                if (isEvenPixel)
                                                    pixel[1] = 16; // Black Y
                                                else
                                                    pixel[3] = 16; // Black Y
                                            }
                                        }
                                    }
                                }

                                // Second pass: colored cursor
                                for (int cy = 0; cy < cursorSizeUYVY; cy++)
                                {
                                    // The colour pass repeats the same clipping as the outline
                                    // pass.
                                    int screenY = drawY + cy;
                                    if (screenY < 0 || screenY >= height)
                                        continue;

                                    for (int cx = 0; cx < cursorSizeUYVY; cx++)
                                    {
                                        int screenX = drawX + cx;
                                        if (screenX < 0 || screenX >= width)
                                            continue;

                                        int cursorIdx = cy * cursorSizeUYVY + cx;
                                        // Pixels with zero alpha were handled only by the outline
                                        // pass.
                                        if (alpha[cursorIdx] == 0)
                                            continue;

                                        byte r = fgR[cursorIdx];
                                        byte g = fgG[cursorIdx];
                                        byte b = fgB[cursorIdx];
                                        byte a = alpha[cursorIdx];

                                        // Position in UYVY
                                        int pixelPairX = screenX & ~1;
                                        byte* pixel = buffer + screenY * pitch + pixelPairX * 2;
                                        bool isEvenPixel = (screenX & 1) == 0;

                                        // Decode background pixel back to RGB
                                        int uBg = pixel[0] - 128;
                                        int y0Bg = pixel[1] - 16;
                                        int vBg = pixel[2] - 128;
                                        int y1Bg = pixel[3] - 16;
                                        // Only this pixel's own luma is used, while U and V are
                                        // shared with its pair partner. For example, a stored Y of
                                        // 235 gives (219·298) >> 8 = 254.
                                        int yBg = ((isEvenPixel ? y0Bg : y1Bg) * 298) >> 8;
                                        // Limited range back to 0-255, 8.8 fixed-point factors:
                                        // 298/256 ≈ 255/219, 459/256 ≈ 1.793, 55/256 ≈ 0.213,
                                        // 137/256 ≈ 0.533, 541/256 ≈ 2.112. Out-of-gamut
                                        // combinations can leave 0-255, hence the clamps.
                                        int bgR = yBg + ((vBg * 459) >> 8);
                                        // With neutral stored chroma (U and V of 128), u and v are
                                        // 0 and all three channels equal the expanded luma.
                                        int bgG = yBg - ((uBg * 55) >> 8) - ((vBg * 137) >> 8);
                                        int bgB = yBg + ((uBg * 541) >> 8);
                                        bgR = Math.Max(0, Math.Min(255, bgR));
                                        bgG = Math.Max(0, Math.Min(255, bgG));
                                        bgB = Math.Max(0, Math.Min(255, bgB));

                                        // Blend with background in RGB
                                        int outR, outG, outB;
                                        // An opaque pixel takes the cursor colour without using
                                        // the decoded background.
                                        if (a == 255)
                                        {
                                            outR = r;
                                            outG = g;
                                            outB = b;
                                        }
                                        else
                                        {
                                            int invAlpha = 255 - a;
                                            // Straight alpha blend on a 0-255 scale. For example,
                                            // cursor red 255 at a 128 over background red 0 gives
                                            // 255·128/255 = 128.
                                            outR = (r * a + bgR * invAlpha) / 255;
                                            outG = (g * a + bgG * invAlpha) / 255;
                                            outB = (b * a + bgB * invAlpha) / 255;
                                        }

                                        // Convert to YCbCr 709 limited range (16.16 fixed point)
                                        int yOut = 16 + ((11966 * outR + 40254 * outG + 4064 * outB + 32768) >> 16);
                                        // The luma weights sum to 65536 * 219 / 255, so a grey of
                                        // value v gives Y = 16 + v * 219 / 255, 235 for white.
                                        // Adding 32768 rounds to nearest before the shift.
                                        yOut = Math.Max(16, Math.Min(235, yOut));
                                        // The Cb and Cr weights each sum to zero, so greys give
                                        // 128. 28784 is 0.5·224/255 in 16.16 fixed point, which
                                        // scales chroma to the limited 224-step range.
                                        int cbOut = 128 + ((-6595 * outR - 22189 * outG + 28784 * outB + 32768) >> 16);
                                        int crOut = 128 + ((28784 * outR - 26145 * outG - 2639 * outB + 32768) >> 16);
                                        // Clamped to the legal limited-range chroma span of
                                        // 16-240.
                                        cbOut = Math.Max(16, Math.Min(240, cbOut));
                                        crOut = Math.Max(16, Math.Min(240, crOut));

                                        // Luma is per pixel, so only this pixel's Y byte is
                                        // replaced.
                                        if (isEvenPixel)
                                            pixel[1] = (byte)yOut;
                                        else
                                            pixel[3] = (byte)yOut;

                                        // Chroma is shared by the pixel pair, so average with what is there
                                        pixel[0] = (byte)((cbOut + pixel[0]) / 2);
                                        // Because the average is taken once per drawn pixel, a
                                        // pair with both pixels covered ends up with half the
                                        // second pixel's chroma, a quarter of the first's and a
                                        // quarter of the original value.
                                        pixel[2] = (byte)((crOut + pixel[2]) / 2);
                                    }
                                }
                            }
                            finally
                            {
                                // On the normal path SelectObject has already put the old bitmap
                                // back, so the DIB is no longer selected when it is deleted.
                                DeleteObject(hBitmap);
                            }
                        }
                        finally
                        {
                            DeleteDC(hdc);
                        }
                    }
                    finally
                    {
                        // Either bitmap can be absent; a monochrome cursor has no colour bitmap,
                        // hence the checks for a zero handle.
                        if (iconInfo.hbmMask != IntPtr.Zero)
                            DeleteObject(iconInfo.hbmMask);
                        if (iconInfo.hbmColor != IntPtr.Zero)
                            DeleteObject(iconInfo.hbmColor);
                    }
                }
                finally
                {
                    // Destroys only the copy made by CopyIcon, never the system cursor.
                    DestroyIcon(hCursor);
                }
            }
            catch
            {
                // Fail silently
            }
        }

        /// <summary>
        /// Draw cursor at specific position with given scale - used for ProRes pipeline
        /// </summary>
        private unsafe void DrawCursorAtPositionScaled(byte* buffer, int width, int height, int pitch, int cursorX, int cursorY, IntPtr hCursor, float cursorScale, bool isARGB)
        {
            // Copy cursor
            IntPtr hCursorCopy = CopyIcon(hCursor);
            // Unlike DrawCursorOnUYVYBuffer, this takes the cursor handle and a position already
            // mapped into the frame, draws no outline and has no catch of its own. Exceptions go
            // to the caller, and DrawCursorOnMultiMonitor swallows them.
            if (hCursorCopy == IntPtr.Zero)
                return;

            try
            {
                ICONINFO iconInfo;
                if (!GetIconInfo(hCursorCopy, out iconInfo))
                    return;

                try
                {
                    // Calculate cursor position with hotspot offset
                    int cursorSize = (int)(kBaseCursorSize * cursorScale);
                    // When called from DrawCursorOnMultiMonitor, cursorScale already combines the
                    // frame scale with m_cursorScale. For example, a 3840-wide monitor shown 1920
                    // wide with m_cursorScale 1 gives 0.5, which halves both the square and the
                    // hotspot offset.
                    int drawX = cursorX - (int)(iconInfo.xHotspot * cursorScale);
                    int drawY = cursorY - (int)(iconInfo.yHotspot * cursorScale);

                    // Create device context for cursor rendering
                    BITMAPINFO bmi = new BITMAPINFO();
                    bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                    bmi.bmiHeader.biWidth = cursorSize;
                    bmi.bmiHeader.biHeight = -cursorSize; // Top-down
                    bmi.bmiHeader.biPlanes = 1;
                    bmi.bmiHeader.biBitCount = 32;
                    bmi.bmiHeader.biCompression = 0;

                    IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
                    // Returning here still runs the finally blocks that delete the icon bitmaps
                    // and destroy the cursor copy.
                    if (hdc == IntPtr.Zero)
                        return;

                    try
                    {
                        IntPtr hBitmap = CreateDIBSection(hdc, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
                        if (hBitmap == IntPtr.Zero)
                            return;

                        try
                        {
                            IntPtr oldBitmap = SelectObject(hdc, hBitmap);

                            // Clear to opaque black first
                            int totalPixels = cursorSize * cursorSize;
                            // The pixel loops address the DIB as four bytes per pixel in B, G, R,
                            // reserved order, because the DIB is top-down, 32-bit and
                            // uncompressed.
                            byte* pBits = (byte*)bits;
                            for (int i = 0; i < totalPixels; i++)
                            {
                                pBits[i * 4 + 0] = 0;     // B
                                pBits[i * 4 + 1] = 0;     // G
                                pBits[i * 4 + 2] = 0;     // R
                                pBits[i * 4 + 3] = 255;   // Alpha = 255 ensures no premultiplication darkening
                            }

                            // Draw cursor to get mask
                            DrawIconEx(hdc, 0, 0, hCursorCopy, cursorSize, cursorSize, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);

                            // Copy first draw
                            byte[] buffer1B = new byte[totalPixels];
                            byte[] buffer1G = new byte[totalPixels];
                            byte[] buffer1R = new byte[totalPixels];
                            // Snapshot of the over-black render; the same DIB memory is reused for
                            // the white render next.
                            for (int i = 0; i < totalPixels; i++)
                            {
                                buffer1B[i] = pBits[i * 4 + 0];
                                buffer1G[i] = pBits[i * 4 + 1];
                                buffer1R[i] = pBits[i * 4 + 2];
                            }

                            // Clear with white to get different mask
                            for (int i = 0; i < totalPixels; i++)
                            {
                                pBits[i * 4 + 0] = 255;   // B
                                pBits[i * 4 + 1] = 255;   // G
                                pBits[i * 4 + 2] = 255;   // R
                                pBits[i * 4 + 3] = 255;   // Alpha = 255
                            }

                            // Draw cursor to get mask variation
                            DrawIconEx(hdc, 0, 0, hCursorCopy, cursorSize, cursorSize, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);

                            // Copy second draw
                            byte[] buffer2B = new byte[totalPixels];
                            byte[] buffer2G = new byte[totalPixels];
                            byte[] buffer2R = new byte[totalPixels];
                            for (int i = 0; i < totalPixels; i++)
                            {
                                buffer2B[i] = pBits[i * 4 + 0];
                                buffer2G[i] = pBits[i * 4 + 1];
                                buffer2R[i] = pBits[i * 4 + 2];
                            }

                            // Puts the DC's original bitmap back before the DIB is deleted; the
                            // rest of the method reads only the managed copies.
                            SelectObject(hdc, oldBitmap);

                            // Calculate alpha and foreground
                            byte[] alpha = new byte[totalPixels];
                            byte[] fgB = new byte[totalPixels];
                            byte[] fgG = new byte[totalPixels];
                            byte[] fgR = new byte[totalPixels];

                            for (int i = 0; i < totalPixels; i++)
                            {
                                // Same black-and-white difference as DrawCursorOnUYVYBuffer: alpha
                                // is 255 minus the largest channel difference, and partial pixels
                                // are un-premultiplied by dividing the over-black value by a/255.
                                int diffR = buffer2R[i] - buffer1R[i];
                                int diffG = buffer2G[i] - buffer1G[i];
                                int diffB = buffer2B[i] - buffer1B[i];

                                int maxDiff = Math.Max(diffR, Math.Max(diffG, diffB));
                                int a = 255 - maxDiff;

                                if (a <= 0)
                                {
                                    alpha[i] = 0;
                                }
                                else if (a >= 255)
                                {
                                    alpha[i] = 255;
                                    fgB[i] = buffer1B[i];
                                    fgG[i] = buffer1G[i];
                                    fgR[i] = buffer1R[i];
                                }
                                else
                                {
                                    alpha[i] = (byte)a;
                                    fgB[i] = (byte)Math.Min(255, (buffer1B[i] * 255) / a);
                                    fgG[i] = (byte)Math.Min(255, (buffer1G[i] * 255) / a);
                                    fgR[i] = (byte)Math.Min(255, (buffer1R[i] * 255) / a);
                                }
                            }

                            // Blend cursor onto frame using calculated alpha
                            for (int cy = 0; cy < cursorSize; cy++)
                            {
                                // Clipping is done per pixel against the frame, so a cursor partly
                                // off an edge draws only its visible part.
                                int destY = drawY + cy;
                                if (destY < 0 || destY >= height)
                                    continue;

                                for (int cx = 0; cx < cursorSize; cx++)
                                {
                                    int destX = drawX + cx;
                                    if (destX < 0 || destX >= width)
                                        continue;

                                    int cursorIdx = cy * cursorSize + cx;
                                    byte a = alpha[cursorIdx];

                                    if (a == 0)
                                        continue; // Fully transparent

                                    // Four bytes per pixel with pitch bytes per row, so rows are
                                    // addressed by pitch rather than by width·4.
                                    byte* destPixel = buffer + destY * pitch + destX * 4;

                                    // isARGB picks the byte order, A, R, G, B for ARGB frames and
                                    // B, G, R, A otherwise; the destination alpha is set to 255
                                    // either way.
                                    if (a == 255)
                                    {
                                        // Fully opaque - handle both ARGB and BGRA formats
                                        if (isARGB)
                                        {
                                            destPixel[0] = 255;              // A
                                            destPixel[1] = fgR[cursorIdx];   // R
                                            destPixel[2] = fgG[cursorIdx];   // G
                                            destPixel[3] = fgB[cursorIdx];   // B
                                        }
                                        else
                                        {
                                            destPixel[0] = fgB[cursorIdx];   // B
                                            destPixel[1] = fgG[cursorIdx];   // G
                                            destPixel[2] = fgR[cursorIdx];   // R
                                            destPixel[3] = 255;              // A
                                        }
                                    }
                                    else
                                    {
                                        // Alpha blend
                                        int invAlpha = 255 - a;
                                        // Weights the stored channel by 255 − a. For example,
                                        // foreground 200 over 100 at a 64 gives (200·64 +
                                        // 100·191)/255 = 125.
                                        if (isARGB)
                                        {
                                            destPixel[0] = 255;
                                            destPixel[1] = (byte)((fgR[cursorIdx] * a + destPixel[1] * invAlpha) / 255);
                                            destPixel[2] = (byte)((fgG[cursorIdx] * a + destPixel[2] * invAlpha) / 255);
                                            destPixel[3] = (byte)((fgB[cursorIdx] * a + destPixel[3] * invAlpha) / 255);
                                        }
                                        else
                                        {
                                            destPixel[0] = (byte)((fgB[cursorIdx] * a + destPixel[0] * invAlpha) / 255);
                                            destPixel[1] = (byte)((fgG[cursorIdx] * a + destPixel[1] * invAlpha) / 255);
                                            destPixel[2] = (byte)((fgR[cursorIdx] * a + destPixel[2] * invAlpha) / 255);
                                            destPixel[3] = 255;
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Frees the DIB and with it the memory that bits pointed to.
                            DeleteObject(hBitmap);
                        }
                    }
                    finally
                    {
                        DeleteDC(hdc);
                    }
                }
                finally
                {
                    // The mask and colour bitmaps created by GetIconInfo are deleted whichever way
                    // the block is left.
                    if (iconInfo.hbmMask != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmMask);
                    if (iconInfo.hbmColor != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmColor);
                }
            }
            finally
            {
                DestroyIcon(hCursorCopy);
            }
        }

        /// <summary>
        /// Draw cursor directly onto UYVY output buffer in scaled space
        /// </summary>
        private unsafe void DrawCursorAtPositionUYVYScaled(byte* buffer, int width, int height, int pitch, int cursorX, int cursorY, IntPtr hCursor, float cursorScale)
        {
            // Copy cursor
            IntPtr hCursorCopy = CopyIcon(hCursor);
            // Same two-render alpha extraction as DrawCursorAtPositionScaled, but the result is
            // blended straight into UYVY in Y'CbCr space, without decoding the background to RGB
            // and without an outline.
            if (hCursorCopy == IntPtr.Zero)
                return;

            try
            {
                ICONINFO iconInfo;
                if (!GetIconInfo(hCursorCopy, out iconInfo))
                    return;

                try
                {
                    // Calculate cursor position with hotspot offset
                    int cursorSize = (int)(kBaseCursorSize * cursorScale);
                    // Hotspot offset scaled by cursorScale, as in DrawCursorAtPositionScaled.
                    int drawX = cursorX - (int)(iconInfo.xHotspot * cursorScale);
                    int drawY = cursorY - (int)(iconInfo.yHotspot * cursorScale);

                    // Create device context for cursor rendering
                    BITMAPINFO bmi = new BITMAPINFO();
                    bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                    bmi.bmiHeader.biWidth = cursorSize;
                    bmi.bmiHeader.biHeight = -cursorSize; // Top-down
                    bmi.bmiHeader.biPlanes = 1;
                    bmi.bmiHeader.biBitCount = 32;
                    bmi.bmiHeader.biCompression = 0;

                    IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
                    if (hdc == IntPtr.Zero)
                        return;

                    try
                    {
                        IntPtr hBitmap = CreateDIBSection(hdc, ref bmi, 0, out IntPtr bits, IntPtr.Zero, 0);
                        if (hBitmap == IntPtr.Zero)
                            return;

                        try
                        {
                            IntPtr oldBitmap = SelectObject(hdc, hBitmap);

                            // Clear to opaque black first
                            int totalPixels = cursorSize * cursorSize;
                            byte* pBits = (byte*)bits;
                            // Opaque black fill for the first render; the second render fills the
                            // same memory with white.
                            for (int i = 0; i < totalPixels; i++)
                            {
                                pBits[i * 4 + 0] = 0;     // B
                                pBits[i * 4 + 1] = 0;     // G
                                pBits[i * 4 + 2] = 0;     // R
                                pBits[i * 4 + 3] = 255;   // Alpha = 255 ensures no premultiplication darkening
                            }

                            // Draw cursor to get mask
                            DrawIconEx(hdc, 0, 0, hCursorCopy, cursorSize, cursorSize, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);

                            // Copy first draw
                            byte[] buffer1B = new byte[totalPixels];
                            byte[] buffer1G = new byte[totalPixels];
                            byte[] buffer1R = new byte[totalPixels];
                            for (int i = 0; i < totalPixels; i++)
                            {
                                buffer1B[i] = pBits[i * 4 + 0];
                                buffer1G[i] = pBits[i * 4 + 1];
                                buffer1R[i] = pBits[i * 4 + 2];
                            }

                            // Clear with white to get different mask
                            for (int i = 0; i < totalPixels; i++)
                            {
                                pBits[i * 4 + 0] = 255;   // B
                                pBits[i * 4 + 1] = 255;   // G
                                pBits[i * 4 + 2] = 255;   // R
                                pBits[i * 4 + 3] = 255;   // Alpha = 255
                            }

                            // Draw cursor to get mask variation
                            DrawIconEx(hdc, 0, 0, hCursorCopy, cursorSize, cursorSize, 0, IntPtr.Zero, DI_IMAGE | DI_MASK);

                            // Copy second draw
                            byte[] buffer2B = new byte[totalPixels];
                            byte[] buffer2G = new byte[totalPixels];
                            byte[] buffer2R = new byte[totalPixels];
                            for (int i = 0; i < totalPixels; i++)
                            {
                                buffer2B[i] = pBits[i * 4 + 0];
                                buffer2G[i] = pBits[i * 4 + 1];
                                buffer2R[i] = pBits[i * 4 + 2];
                            }

                            SelectObject(hdc, oldBitmap);

                            // Calculate alpha and foreground
                            byte[] alpha = new byte[totalPixels];
                            byte[] fgB = new byte[totalPixels];
                            byte[] fgG = new byte[totalPixels];
                            byte[] fgR = new byte[totalPixels];

                            // Alpha and un-premultiplied colour are derived exactly as in the ARGB
                            // routine.
                            for (int i = 0; i < totalPixels; i++)
                            {
                                int diffR = buffer2R[i] - buffer1R[i];
                                int diffG = buffer2G[i] - buffer1G[i];
                                int diffB = buffer2B[i] - buffer1B[i];

                                int maxDiff = Math.Max(diffR, Math.Max(diffG, diffB));
                                int a = 255 - maxDiff;

                                if (a <= 0)
                                {
                                    alpha[i] = 0;
                                }
                                else if (a >= 255)
                                {
                                    alpha[i] = 255;
                                    fgB[i] = buffer1B[i];
                                    fgG[i] = buffer1G[i];
                                    fgR[i] = buffer1R[i];
                                }
                                else
                                {
                                    alpha[i] = (byte)a;
                                    fgB[i] = (byte)Math.Min(255, (buffer1B[i] * 255) / a);
                                    fgG[i] = (byte)Math.Min(255, (buffer1G[i] * 255) / a);
                                    fgR[i] = (byte)Math.Min(255, (buffer1R[i] * 255) / a);
                                }
                            }

                            // Blend cursor directly onto UYVY output at screen position
                            for (int cy = 0; cy < cursorSize; cy++)
                            {
                                // Rows and columns outside the frame are skipped one by one, so
                                // cursors overlapping an edge are cut off cleanly.
                                int screenY = drawY + cy;
                                if (screenY < 0 || screenY >= height)
                                    continue;

                                for (int cx = 0; cx < cursorSize; cx++)
                                {
                                    int screenX = drawX + cx;
                                    if (screenX < 0 || screenX >= width)
                                        continue;

                                    int cursorIdx = cy * cursorSize + cx;
                                    byte a = alpha[cursorIdx];
                                    if (a == 0)
                                        continue;

                                    byte b = fgB[cursorIdx];
                                    byte g = fgG[cursorIdx];
                                    byte r = fgR[cursorIdx];

                                    // Convert cursor color to YCbCr 709 limited range
                                    // Match FFmpeg's formula: Kr=0.2126, Kb=0.0722, Kg=0.7152
                                    int yCursor = 16 + (int)((0.2126f * r + 0.7152f * g + 0.0722f * b) * (219f / 255f));
                                    // Chroma is scaled by 224/255 around 128, matching the limited
                                    // chroma range of 16-240.
                                    int cbCursor = 128 + (int)((-0.1146f * r - 0.3854f * g + 0.5f * b) * (224f / 255f));
                                    int crCursor = 128 + (int)((0.5f * r - 0.4542f * g - 0.0458f * b) * (224f / 255f));
                                    yCursor = Math.Max(16, Math.Min(235, yCursor));
                                    cbCursor = Math.Max(16, Math.Min(240, cbCursor));
                                    crCursor = Math.Max(16, Math.Min(240, crCursor));

                                    // UYVY position
                                    int pixelPairX = screenX & ~1;
                                    // Pair offset as in DrawCursorOnUYVYBuffer: x rounded down to
                                    // even, two bytes per pixel, with the odd pixel's luma in byte
                                    // 3.
                                    byte* pixel = buffer + screenY * pitch + pixelPairX * 2;
                                    bool isEvenPixel = (screenX & 1) == 0;

                                    // An opaque pixel overwrites the pair's shared U and V
                                    // outright, so the neighbouring pixel's chroma also becomes
                                    // the cursor's.
                                    if (a == 255)
                                    {
                                        // Opaque - replace
                                        *pixel = (byte)cbCursor;
                                        *(pixel + 2) = (byte)crCursor;
                                        if (isEvenPixel)
                                            *(pixel + 1) = (byte)yCursor;
                                        else
                                            *(pixel + 3) = (byte)yCursor;
                                    }
                                    else
                                    {
                                        // Alpha blend at 2-pixel granularity
                                        int invAlpha = 255 - a;
                                        *pixel = (byte)((cbCursor * a + *pixel * invAlpha) / 255);
                                        *(pixel + 2) = (byte)((crCursor * a + *(pixel + 2) * invAlpha) / 255);
                                        // Chroma is blended with the same alpha as luma, so a
                                        // partly covered pixel pulls the pair's shared chroma
                                        // towards the cursor colour.
                                        if (isEvenPixel)
                                            *(pixel + 1) = (byte)((yCursor * a + *(pixel + 1) * invAlpha) / 255);
                                        else
                                            *(pixel + 3) = (byte)((yCursor * a + *(pixel + 3) * invAlpha) / 255);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            DeleteObject(hBitmap);
                        }
                    }
                    finally
                    {
                        DeleteDC(hdc);
                    }
                }
                finally
                {
                    if (iconInfo.hbmMask != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmMask);
                    if (iconInfo.hbmColor != IntPtr.Zero)
                        DeleteObject(iconInfo.hbmColor);
                }
            }
            finally
            {
                // Destroys only the copy made at the start.
                DestroyIcon(hCursorCopy);
            }
        }

        /// <summary>
        /// Calculate Catmull-Rom cubic weight for downscaling
        /// </summary>
        private static float CubicWeight(float x)
        {
            // The absolute value makes the kernel symmetric about 0.
            x = Math.Abs(x);
            // Catmull-Rom kernel (a = −0.5): 1 at 0, 0 at 1 and 2, and 0 beyond 2. For example, x
            // 0.5 gives (0.75 − 2.5)·0.25 + 1 = 0.5625, and x 1.5 gives the negative lobe value
            // −0.0625.
            if (x < 1)
                return (1.5f * x - 2.5f) * x * x + 1;
            else if (x < 2)
                return ((-0.5f * x + 2.5f) * x - 4) * x + 2;
            return 0;
        }

        /// <summary>
        /// Calculate Lanczos weight (windowed sinc) for high-quality scaling.
        /// a = number of lobes (typically 3 for Lanczos-3)
        /// </summary>
        private static float LanczosWeight(float x, int a)
        {
            // Handled separately because both sinc factors would otherwise divide 0 by 0.
            if (x == 0) return 1f;
            // The support is |x| < a; with a = 3 the weight is 0 from 3 outward.
            if (Math.Abs(x) >= a) return 0f;
            float pi_x = x * (float)Math.PI;
            float pi_x_over_a = pi_x / a;
            // Product of normalised sinc(x) and sinc(x/a). For example, x 0.5 and a 3 give about
            // 0.637 · 0.955 ≈ 0.608.
            return (float)(Math.Sin(pi_x) / pi_x * Math.Sin(pi_x_over_a) / pi_x_over_a);
        }

        /// <summary>
        /// Release GPU resources safely - set to null first then dispose
        /// </summary>
        private void Cleanup()
        {
            // Called from Dispose; each resource below is released after its field has been
            // cleared.
            Debug.LogEvent("Screen capture: Cleanup starting");

            // Clean up all GPU resources first
            CleanupGpuResources();

            // Now clean up capture-specific resources
            var scaledTex = m_scaledTexture;
            // The field is cleared before the local copy is disposed, a pattern repeated for each
            // resource below, so a reader of the field sees null rather than a disposed object.
            m_scaledTexture = null;
            scaledTex?.Dispose();

            var stagingTex = m_stagingTexture;
            m_stagingTexture = null;
            stagingTex?.Dispose();

            var regionStagingTex = m_regionStagingTexture;
            m_regionStagingTexture = null;
            // The cached size is reset together with the texture so the two stay consistent.
            m_regionStagingWidth = 0;
            m_regionStagingHeight = 0;
            regionStagingTex?.Dispose();

            var dup = m_outputDuplication;
            m_outputDuplication = null;
            // The duplication is released before the device is disposed below.
            dup?.Dispose();
            m_context = null; // Don't dispose - we don't own it

            // A device supplied from outside is not disposed here; see m_ownsDevice.
            if (m_ownsDevice)
            {
                m_device?.Dispose();
            }
            // Cleared whether or not it was disposed, so a borrowed device is no longer
            // referenced.
            m_device = null;

            // Reset DeckLink pitch
            m_deckLinkRowBytes = 0;

            // Clear lookup tables
            m_srcX0 = m_srcX1 = m_srcY0 = m_srcY1 = null;
            // Dropping the references lets the lookup arrays be collected.
            m_xLerp = m_yLerp = null;

            Debug.LogEvent("Screen capture: Cleanup complete");
        }

        public void Dispose()
        {
            // m_disposed makes Dispose idempotent; a second call does nothing.
            if (!m_disposed)
            {
                // Set before Cleanup runs, so a re-entrant Dispose during teardown returns at
                // once.
                m_disposed = true;
                Cleanup();
            }
        }

        /// <summary>
        /// Draws the live cursor into a multi-monitor ARGB composite: the cursor goes on the first
        /// monitor whose desktop area holds it, at its place in that monitor's region of the frame
        /// and scaled with it. Any failure leaves the frame without a cursor.
        /// </summary>
        public void DrawCursorOnMultiMonitorARGB(DeckLinkAPI.IDeckLinkVideoFrame frame,
            int mon1Left, int mon1Top, int src1Width, int src1Height, int x1, int y1, int w1, int h1,
            int mon2Left, int mon2Top, int src2Width, int src2Height, int x2, int y2, int w2, int h2,
            int mon3Left, int mon3Top, int src3Width, int src3Height, int x3, int y3, int w3, int h3,
            int mon4Left, int mon4Top, int src4Width, int src4Height, int x4, int y4, int w4, int h4,
            int monitorCount)
        {
            // Packs the four monitors' eight values each into one array in the order
            // DrawCursorOnMultiMonitor reads them; false selects the ARGB path.
            DrawCursorOnMultiMonitor(frame, false, monitorCount, new[] {
                mon1Left, mon1Top, src1Width, src1Height, x1, y1, w1, h1,
                mon2Left, mon2Top, src2Width, src2Height, x2, y2, w2, h2,
                mon3Left, mon3Top, src3Width, src3Height, x3, y3, w3, h3,
                mon4Left, mon4Top, src4Width, src4Height, x4, y4, w4, h4 });
        }

        /// <summary>
        /// The UYVY twin of DrawCursorOnMultiMonitorARGB.
        /// </summary>
        public void DrawCursorOnMultiMonitorUYVY(DeckLinkAPI.IDeckLinkVideoFrame frame,
            int mon1Left, int mon1Top, int src1Width, int src1Height, int x1, int y1, int w1, int h1,
            int mon2Left, int mon2Top, int src2Width, int src2Height, int x2, int y2, int w2, int h2,
            int mon3Left, int mon3Top, int src3Width, int src3Height, int x3, int y3, int w3, int h3,
            int mon4Left, int mon4Top, int src4Width, int src4Height, int x4, int y4, int w4, int h4,
            int monitorCount)
        {
            // Same packing as the ARGB entry point; true selects the UYVY path.
            DrawCursorOnMultiMonitor(frame, true, monitorCount, new[] {
                mon1Left, mon1Top, src1Width, src1Height, x1, y1, w1, h1,
                mon2Left, mon2Top, src2Width, src2Height, x2, y2, w2, h2,
                mon3Left, mon3Top, src3Width, src3Height, x3, y3, w3, h3,
                mon4Left, mon4Top, src4Width, src4Height, x4, y4, w4, h4 });
        }

        /// <summary>
        /// monitors holds eight values a monitor: desktop left and top, source width and height,
        /// and the region x, y, width and height it fills in the frame.
        /// </summary>
        private unsafe void DrawCursorOnMultiMonitor(DeckLinkAPI.IDeckLinkVideoFrame frame, bool isUYVY, int monitorCount, int[] monitors)
        {
            // Exceptions from here and from the drawers it calls are swallowed, leaving the frame
            // without a cursor.
            try
            {
                CURSORINFO cursorInfo = new CURSORINFO();
                cursorInfo.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
                // Thanks to short-circuiting, the flags are read only after GetCursorInfo
                // succeeds; a hidden cursor draws nothing.
                if (!GetCursorInfo(ref cursorInfo) || (cursorInfo.flags & CURSOR_SHOWING) == 0)
                    return;

                // At most four monitors are examined, matching the 32 packed values, even if
                // monitorCount is larger; a count of zero or less draws nothing.
                for (int i = 0; i < Math.Min(monitorCount, 4); i++)
                {
                    int left = monitors[i * 8], top = monitors[i * 8 + 1];
                    int srcWidth = monitors[i * 8 + 2], srcHeight = monitors[i * 8 + 3];
                    int localX = cursorInfo.ptScreenPos.x - left;
                    int localY = cursorInfo.ptScreenPos.y - top;
                    // The hit test uses the rectangle from left and top of size srcWidth by
                    // srcHeight. An entry with a non-positive size is skipped, which also keeps
                    // the divisions below from dividing by zero.
                    if (srcWidth <= 0 || srcHeight <= 0 || localX < 0 || localY < 0 || localX >= srcWidth || localY >= srcHeight)
                        continue;

                    // Region size over source size. For example, a 2560x1440 monitor in a 1280x720
                    // region gives 0.5, so local (1000, 400) maps to the region origin plus (500,
                    // 200).
                    float scaleX = (float)monitors[i * 8 + 6] / srcWidth;
                    float scaleY = (float)monitors[i * 8 + 7] / srcHeight;
                    int cursorX = monitors[i * 8 + 4] + (int)(localX * scaleX);
                    int cursorY = monitors[i * 8 + 5] + (int)(localY * scaleY);

                    // Frame memory is used only inside this using block, and the pointer is not
                    // kept beyond it.
                    using (var access = new SignalGenerator.BufferAccess(frame))
                    {
                        byte* buffer = (byte*)access.FrameBytePtr;
                        // A null buffer pointer ends the call without drawing.
                        if (buffer == null)
                            return;
                        // The cursor size follows scaleX alone, times m_cursorScale, while the
                        // frame's own width, height and row bytes bound the clipping.
                        if (isUYVY)
                            DrawCursorAtPositionUYVYScaled(buffer, frame.GetWidth(), frame.GetHeight(), frame.GetRowBytes(), cursorX, cursorY, cursorInfo.hCursor, scaleX * m_cursorScale);
                        else
                            DrawCursorAtPositionScaled(buffer, frame.GetWidth(), frame.GetHeight(), frame.GetRowBytes(), cursorX, cursorY, cursorInfo.hCursor, scaleX * m_cursorScale, true);
                    }
                    // Returns after drawing on the first monitor that holds the cursor, so
                    // overlapping entries resolve in array order and the cursor appears only once.
                    return;
                }
            }
            catch
            {
                // Fail silently
            }
        }
    }
}
