/*
 * Turns a BGRA screen image into a UYVY 4:2:2 video-range frame, scaling it when the sizes differ,
 * and draws the mouse pointer onto a 4-byte-per-pixel buffer. CopyBGRAToYUVFrame takes the
 * destination size and pitch from the frame and gets the write pointer from a
 * SignalGenerator.BufferAccess. It then calls ConvertBGRAToUYVY for equal sizes, or
 * ConvertBGRAToUYVYScaled with source-over-destination ratios for any other size. Both converters
 * split rows across Parallel.For and write one output pixel pair per step with the same
 * fixed-point colour arithmetic. DrawCursorOnBuffer reads the monitor origin, m_cursorScale,
 * kBaseCursorSize and the one-shot m_cursorDebugLogged flag, and keeps every Win32 handle it opens
 * in nested finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using Format = SharpDX.DXGI.Format;

namespace ScreenLink
{
    public partial class ScreenCaptureDXGI : IDisposable
    {
        /// <summary>
        /// Source pixels are 4 bytes with B, G and R at offsets 0, 1 and 2; alpha is never read.
        /// xRatio and yRatio are source size over destination size, so 1920 to 1280 gives 1.5. Each
        /// Parallel.For iteration writes only its own destination row, so rows need no locking.
        /// Each step of x writes 4 bytes at x * 2 as Cb, Y0, Cr, Y1. Any m_scalingMode value not
        /// listed falls to the bilinear branch.
        /// </summary>
        private unsafe void ConvertBGRAToUYVYScaled(byte* src, byte* dst,
            int srcWidth, int srcHeight, int srcPitch,
            int dstWidth, int dstHeight, int dstPitch,
            float xRatio, float yRatio)
        {
            // Select interpolation mode
            switch (m_scalingMode)
            {
                // Samples the source pixel under each destination pixel centre: (x + 0.5) * ratio,
                // truncated. With ratio 1.5, x = 0, 1 and 2 map to source columns 0, 2 and 3, so
                // some columns are skipped.
                case ScalingMode.NearestNeighbor:
                    // Fastest but lowest quality - simple pixel sampling
                    // Process 2 pixels at a time for UYVY format
                    Parallel.For(0, dstHeight, y =>
                    {
                        int srcY = (int)((y + 0.5f) * yRatio);
                        // Keeps the row index inside the image if float rounding lands on
                        // srcHeight.
                        if (srcY >= srcHeight) srcY = srcHeight - 1;
                        byte* srcRow = src + srcY * srcPitch;
                        byte* dstRow = dst + y * dstPitch;

                        // x advances by 2 because one Cb/Cr pair is shared by two horizontally
                        // adjacent output pixels.
                        for (int x = 0; x < dstWidth; x += 2)
                        {
                            // Sample first pixel
                            int srcX1 = (int)((x + 0.5f) * xRatio);
                            // Same edge guard for the column. The source column becomes a byte
                            // offset by multiplying by 4.
                            if (srcX1 >= srcWidth) srcX1 = srcWidth - 1;

                            int srcIdx1 = srcX1 * 4;

                            // Pixel 1: BGRA to YUV
                            int b1 = srcRow[srcIdx1];
                            int g1 = srcRow[srcIdx1 + 1];
                            int r1 = srcRow[srcIdx1 + 2];

                            // For an odd dstWidth, the final step has no second pixel, so the
                            // first pixel's colour is reused. Its luma is then written twice and
                            // the chroma average equals that pixel alone.
                            int b2, g2, r2;

                            // Pixel 2: BGRA to YUV (if exists)
                            if (x + 1 < dstWidth)
                            {
                                int srcX2 = (int)((x + 1.5f) * xRatio);
                                if (srcX2 >= srcWidth) srcX2 = srcWidth - 1;

                                int srcIdx2 = srcX2 * 4;

                                b2 = srcRow[srcIdx2];
                                g2 = srcRow[srcIdx2 + 1];
                                r2 = srcRow[srcIdx2 + 2];
                            }
                            else
                            {
                                b2 = b1;
                                g2 = g1;
                                r2 = r1;
                            }

                            // Calculate YUV for both pixels
                            int y1 = 16 + ((11966 * r1 + 40254 * g1 + 4064 * b1 + 32768) >> 16);
                            // Luma uses fixed point with a 16-bit fraction. The three weights add
                            // up to 65536 * 219 / 255, so a grey input g gives 16 + g * 219 / 255
                            // (g = 100 gives 102, g = 255 gives 235). Adding 32768 before the shift
                            // rounds to nearest instead of down. The largest sum, 255 * 65536, is
                            // far inside int range.
                            int y2 = 16 + ((11966 * r2 + 40254 * g2 + 4064 * b2 + 32768) >> 16);

                            // Average for UV
                            int avgB = (b1 + b2 + 1) >> 1;
                            // Averaging with +1 before the shift rounds halves up: (100 + 101 + 1)
                            // >> 1 = 101.
                            int avgG = (g1 + g2 + 1) >> 1;
                            int avgR = (r1 + r2 + 1) >> 1;

                            // Each chroma weight set sums to zero, so any grey gives exactly 128.
                            // Pure blue gives u = 128 + 112 = 240. C# >> on a negative int rounds
                            // toward minus infinity, so pure yellow gives u = 128 - 112 = 16.
                            int u = 128 + ((-6595 * avgR - 22189 * avgG + 28784 * avgB + 32768) >> 16);
                            int v = 128 + ((28784 * avgR - 26145 * avgG - 2639 * avgB + 32768) >> 16);

                            // Clamping to 16..240 for chroma and 16..235 for luma happens before
                            // the byte cast, so an out-of-range value can never wrap around.
                            dstRow[x * 2] = (byte)Math.Max(16, Math.Min(240, u));
                            dstRow[x * 2 + 1] = (byte)Math.Max(16, Math.Min(235, y1));
                            dstRow[x * 2 + 2] = (byte)Math.Max(16, Math.Min(240, v));
                            dstRow[x * 2 + 3] = (byte)Math.Max(16, Math.Min(235, y2));
                        }
                    });
                    break;

                // Uses the 4x4 neighbourhood around each output pixel. The outer j and inner i
                // offsets run -1..2, so each output pixel costs 16 reads and each pair costs 32.
                case ScalingMode.Bicubic:
                    // Highest quality bicubic interpolation
                    Parallel.For(0, dstHeight, y =>
                    {
                        // The -0.5 aligns pixel centres. Math.Floor rather than a cast keeps
                        // negative positions correct near the top edge. With yRatio 0.5 and y = 0,
                        // srcYf = -0.25, srcY = -1 and fracY = 0.75.
                        float srcYf = (y + 0.5f) * yRatio - 0.5f;
                        int srcY = (int)Math.Floor(srcYf);
                        float fracY = srcYf - srcY;

                        byte* dstRow = dst + y * dstPitch;

                        for (int x = 0; x < dstWidth; x += 2)
                        {
                            // Computed per pixel, while srcY and fracY are shared by the whole
                            // row.
                            float srcXf1 = (x + 0.5f) * xRatio - 0.5f;

                            int srcX1 = (int)Math.Floor(srcXf1);
                            float fracX1 = srcXf1 - srcX1;

                            // Bicubic interpolation for first pixel
                            float b1 = 0, g1 = 0, r1 = 0;

                            for (int j = -1; j <= 2; j++)
                            {
                                // Out-of-image taps are clamped to the nearest edge row, so the
                                // border pixels are repeated.
                                int yCoord = Math.Max(0, Math.Min(srcY + j, srcHeight - 1));
                                float weightY = CubicWeight(j - fracY);
                                byte* srcRow = src + yCoord * srcPitch;

                                for (int i = -1; i <= 2; i++)
                                {
                                    float weight = CubicWeight(i - fracX1) * weightY;

                                    // Same edge clamping for columns, so a column index such as -1
                                    // reads column 0.
                                    int xCoord1 = Math.Max(0, Math.Min(srcX1 + i, srcWidth - 1));

                                    int idx1 = xCoord1 * 4;

                                    b1 += srcRow[idx1] * weight;
                                    g1 += srcRow[idx1 + 1] * weight;
                                    r1 += srcRow[idx1 + 2] * weight;
                                }
                            }

                            // The weighted sum is used as it stands, without the weight-sum
                            // division that the Lanczos branch applies. It is clamped to 0..255
                            // because the int cast alone would not bound it.
                            int bint = (int)Math.Max(0, Math.Min(255, b1));
                            int gint = (int)Math.Max(0, Math.Min(255, g1));
                            int rint = (int)Math.Max(0, Math.Min(255, r1));

                            int bint2, gint2, rint2;

                            // Second pixel (if exists)
                            if (x + 1 < dstWidth)
                            {
                                // Second pixel of the pair, computed exactly like the first one x
                                // step further on. The row values srcY and fracY are reused.
                                float srcXf2 = (x + 1.5f) * xRatio - 0.5f;
                                int srcX2 = (int)Math.Floor(srcXf2);
                                float fracX2 = srcXf2 - srcX2;

                                float b2 = 0, g2 = 0, r2 = 0;

                                for (int j = -1; j <= 2; j++)
                                {
                                    int yCoord = Math.Max(0, Math.Min(srcY + j, srcHeight - 1));
                                    float weightY = CubicWeight(j - fracY);
                                    byte* srcRow = src + yCoord * srcPitch;

                                    for (int i = -1; i <= 2; i++)
                                    {
                                        float weight = CubicWeight(i - fracX2) * weightY;

                                        int xCoord2 = Math.Max(0, Math.Min(srcX2 + i, srcWidth - 1));

                                        int idx2 = xCoord2 * 4;

                                        b2 += srcRow[idx2] * weight;
                                        g2 += srcRow[idx2 + 1] * weight;
                                        r2 += srcRow[idx2 + 2] * weight;
                                    }
                                }

                                bint2 = (int)Math.Max(0, Math.Min(255, b2));
                                gint2 = (int)Math.Max(0, Math.Min(255, g2));
                                rint2 = (int)Math.Max(0, Math.Min(255, r2));
                            }
                            else
                            {
                                // Odd-width tail, handled as in the other branches: the first
                                // pixel's colour is duplicated.
                                bint2 = bint;
                                gint2 = gint;
                                rint2 = rint;
                            }

                            // Convert to YUV
                            int yVal1 = 16 + ((11966 * rint + 40254 * gint + 4064 * bint + 32768) >> 16);
                            int yVal2 = 16 + ((11966 * rint2 + 40254 * gint2 + 4064 * bint2 + 32768) >> 16);

                            // Average colors for UV
                            int avgB = (bint + bint2 + 1) >> 1;
                            int avgG = (gint + gint2 + 1) >> 1;
                            int avgR = (rint + rint2 + 1) >> 1;

                            int u = 128 + ((-6595 * avgR - 22189 * avgG + 28784 * avgB + 32768) >> 16);
                            int v = 128 + ((28784 * avgR - 26145 * avgG - 2639 * avgB + 32768) >> 16);

                            dstRow[x * 2] = (byte)Math.Max(16, Math.Min(240, u));
                            dstRow[x * 2 + 1] = (byte)Math.Max(16, Math.Min(235, yVal1));
                            dstRow[x * 2 + 2] = (byte)Math.Max(16, Math.Min(240, v));
                            dstRow[x * 2 + 3] = (byte)Math.Max(16, Math.Min(235, yVal2));
                        }
                    });
                    break;

                // Uses the same centre-aligned mapping as bicubic, but over a 6x6 window. Weights
                // are summed and divided out, so the result is a normalised average even if the
                // kernel weights do not add to 1.
                case ScalingMode.Lanczos:
                    // Lanczos interpolation (very high quality)
                    Parallel.For(0, dstHeight, y =>
                    {
                        float srcYf = (y + 0.5f) * yRatio - 0.5f;
                        int srcY = (int)Math.Floor(srcYf);
                        float fracY = srcYf - srcY;

                        byte* dstRow = dst + y * dstPitch;

                        for (int x = 0; x < dstWidth; x += 2)
                        {
                            float srcXf1 = (x + 0.5f) * xRatio - 0.5f;

                            int srcX1 = (int)Math.Floor(srcXf1);
                            float fracX1 = srcXf1 - srcX1;

                            // a sets both the tap range, -a + 1 to a (here -2..3), and the window
                            // passed to LanczosWeight. Changing it changes the cost per pixel,
                            // which is (2a)^2 reads.
                            const int a = 3; // Lanczos kernel size
                            float b1 = 0, g1 = 0, r1 = 0, weightSum1 = 0;

                            for (int j = -a + 1; j <= a; j++)
                            {
                                // Rows outside the image are clamped to the edge, as in the
                                // bicubic branch.
                                int yCoord = Math.Max(0, Math.Min(srcY + j, srcHeight - 1));
                                float weightY = LanczosWeight(j - fracY, a);
                                byte* srcRow = src + yCoord * srcPitch;

                                for (int i = -a + 1; i <= a; i++)
                                {
                                    float weight = LanczosWeight(i - fracX1, a) * weightY;

                                    int xCoord1 = Math.Max(0, Math.Min(srcX1 + i, srcWidth - 1));

                                    int idx1 = xCoord1 * 4;

                                    b1 += srcRow[idx1] * weight;
                                    g1 += srcRow[idx1 + 1] * weight;
                                    r1 += srcRow[idx1 + 2] * weight;
                                    // Accumulates the raw weights for the normalisation step
                                    // below.
                                    weightSum1 += weight;
                                }
                            }

                            // If the sum is zero or negative, no division happens and the
                            // unnormalised sum goes to the clamp below.
                            if (weightSum1 > 0)
                            {
                                b1 /= weightSum1;
                                g1 /= weightSum1;
                                r1 /= weightSum1;
                            }

                            // The clamp to 0..255 also covers values above 255 or below 0 after
                            // normalisation.
                            int bint = (int)Math.Max(0, Math.Min(255, b1));
                            int gint = (int)Math.Max(0, Math.Min(255, g1));
                            int rint = (int)Math.Max(0, Math.Min(255, r1));

                            int bint2, gint2, rint2;

                            // Second pixel (if exists)
                            if (x + 1 < dstWidth)
                            {
                                // Second pixel of the pair, built from its own horizontal phase.
                                // It has its own weight sum and is normalised independently of the
                                // first.
                                float srcXf2 = (x + 1.5f) * xRatio - 0.5f;
                                int srcX2 = (int)Math.Floor(srcXf2);
                                float fracX2 = srcXf2 - srcX2;

                                float b2 = 0, g2 = 0, r2 = 0, weightSum2 = 0;

                                for (int j = -a + 1; j <= a; j++)
                                {
                                    int yCoord = Math.Max(0, Math.Min(srcY + j, srcHeight - 1));
                                    float weightY = LanczosWeight(j - fracY, a);
                                    byte* srcRow = src + yCoord * srcPitch;

                                    for (int i = -a + 1; i <= a; i++)
                                    {
                                        float weight = LanczosWeight(i - fracX2, a) * weightY;

                                        int xCoord2 = Math.Max(0, Math.Min(srcX2 + i, srcWidth - 1));

                                        int idx2 = xCoord2 * 4;

                                        b2 += srcRow[idx2] * weight;
                                        g2 += srcRow[idx2 + 1] * weight;
                                        r2 += srcRow[idx2 + 2] * weight;
                                        weightSum2 += weight;
                                    }
                                }

                                // Same guard as for the first pixel: the division happens only
                                // when the summed weights are positive.
                                if (weightSum2 > 0)
                                {
                                    b2 /= weightSum2;
                                    g2 /= weightSum2;
                                    r2 /= weightSum2;
                                }

                                bint2 = (int)Math.Max(0, Math.Min(255, b2));
                                gint2 = (int)Math.Max(0, Math.Min(255, g2));
                                rint2 = (int)Math.Max(0, Math.Min(255, r2));
                            }
                            else
                            {
                                bint2 = bint;
                                gint2 = gint;
                                rint2 = rint;
                            }

                            // Convert to YUV
                            int yVal1 = 16 + ((11966 * rint + 40254 * gint + 4064 * bint + 32768) >> 16);
                            int yVal2 = 16 + ((11966 * rint2 + 40254 * gint2 + 4064 * bint2 + 32768) >> 16);

                            // Average colors for UV
                            int avgB = (bint + bint2 + 1) >> 1;
                            int avgG = (gint + gint2 + 1) >> 1;
                            int avgR = (rint + rint2 + 1) >> 1;

                            int u = 128 + ((-6595 * avgR - 22189 * avgG + 28784 * avgB + 32768) >> 16);
                            int v = 128 + ((28784 * avgR - 26145 * avgG - 2639 * avgB + 32768) >> 16);

                            dstRow[x * 2] = (byte)Math.Max(16, Math.Min(240, u));
                            dstRow[x * 2 + 1] = (byte)Math.Max(16, Math.Min(235, yVal1));
                            dstRow[x * 2 + 2] = (byte)Math.Max(16, Math.Min(240, v));
                            dstRow[x * 2 + 3] = (byte)Math.Max(16, Math.Min(235, yVal2));
                        }
                    });
                    break;

                // Unlike the other modes, this branch maps destination pixel x to source x * ratio
                // with no half-pixel offset. Output is therefore anchored to the top-left source
                // pixel rather than centred. Switching modes can shift the picture by up to half a
                // source pixel.
                case ScalingMode.Bilinear:
                default:
                    // Bilinear interpolation (default, high quality)
                    Parallel.For(0, dstHeight, y =>
                    {
                        // Vertical interpolation parameters
                        float srcYf = y * yRatio;
                        // Truncation is enough here because y * yRatio is never negative. The last
                        // row index, (dstHeight - 1) * srcHeight / dstHeight, stays below
                        // srcHeight.
                        int srcY0 = (int)srcYf;
                        // At the last source row the second row falls back to the same row, so no
                        // read goes past the image.
                        int srcY1 = srcY0 + 1 < srcHeight ? srcY0 + 1 : srcY0;
                        // Example: yRatio 1.5 and y = 1 give srcYf 1.5, rows 1 and 2, and fy =
                        // 0.5.
                        float fy = srcYf - srcY0;
                        float fy_inv = 1.0f - fy;

                        // Precompute row pointers
                        byte* srcRow0 = src + srcY0 * srcPitch;
                        byte* srcRow1 = src + srcY1 * srcPitch;
                        byte* dstRow = dst + y * dstPitch;

                        // Process 2 pixels at a time for UYVY format
                        for (int x = 0; x < dstWidth; x += 2)
                        {
                            // Horizontal interpolation parameters for first pixel
                            float srcXf1 = x * xRatio;
                            int srcX1_0 = (int)srcXf1;
                            // At the right edge, the second column reuses the first.
                            int srcX1_1 = srcX1_0 + 1 < srcWidth ? srcX1_0 + 1 : srcX1_0;
                            float fx1 = srcXf1 - srcX1_0;
                            float fx1_inv = 1.0f - fx1;

                            // Precompute weights for first pixel
                            float w00_1 = fx1_inv * fy_inv;
                            float w10_1 = fx1 * fy_inv;
                            float w01_1 = fx1_inv * fy;
                            float w11_1 = fx1 * fy;

                            // Source pixel indices
                            int srcIdx1_0 = srcX1_0 * 4;
                            int srcIdx1_1 = srcX1_1 * 4;

                            // Pixel 1: BGRA to YUV with bilinear interpolation
                            int b1 = (int)(srcRow0[srcIdx1_0] * w00_1 + srcRow0[srcIdx1_1] * w10_1 +
                                          srcRow1[srcIdx1_0] * w01_1 + srcRow1[srcIdx1_1] * w11_1);
                            int g1 = (int)(srcRow0[srcIdx1_0 + 1] * w00_1 + srcRow0[srcIdx1_1 + 1] * w10_1 +
                                          srcRow1[srcIdx1_0 + 1] * w01_1 + srcRow1[srcIdx1_1 + 1] * w11_1);
                            int r1 = (int)(srcRow0[srcIdx1_0 + 2] * w00_1 + srcRow0[srcIdx1_1 + 2] * w10_1 +
                                          srcRow1[srcIdx1_0 + 2] * w01_1 + srcRow1[srcIdx1_1 + 2] * w11_1);

                            int b2, g2, r2;

                            // Second pixel (if exists)
                            if (x + 1 < dstWidth)
                            {
                                // Second pixel, using its own horizontal fraction with the row's
                                // vertical weights.
                                float srcXf2 = (x + 1) * xRatio;
                                int srcX2_0 = (int)srcXf2;
                                int srcX2_1 = srcX2_0 + 1 < srcWidth ? srcX2_0 + 1 : srcX2_0;
                                float fx2 = srcXf2 - srcX2_0;
                                float fx2_inv = 1.0f - fx2;

                                float w00_2 = fx2_inv * fy_inv;
                                float w10_2 = fx2 * fy_inv;
                                float w01_2 = fx2_inv * fy;
                                float w11_2 = fx2 * fy;

                                int srcIdx2_0 = srcX2_0 * 4;
                                int srcIdx2_1 = srcX2_1 * 4;

                                b2 = (int)(srcRow0[srcIdx2_0] * w00_2 + srcRow0[srcIdx2_1] * w10_2 +
                                          srcRow1[srcIdx2_0] * w01_2 + srcRow1[srcIdx2_1] * w11_2);
                                g2 = (int)(srcRow0[srcIdx2_0 + 1] * w00_2 + srcRow0[srcIdx2_1 + 1] * w10_2 +
                                          srcRow1[srcIdx2_0 + 1] * w01_2 + srcRow1[srcIdx2_1 + 1] * w11_2);
                                r2 = (int)(srcRow0[srcIdx2_0 + 2] * w00_2 + srcRow0[srcIdx2_1 + 2] * w10_2 +
                                          srcRow1[srcIdx2_0 + 2] * w01_2 + srcRow1[srcIdx2_1 + 2] * w11_2);
                            }
                            else
                            {
                                // Odd-width tail: the colour is duplicated as in the other
                                // branches.
                                b2 = b1;
                                g2 = g1;
                                r2 = r1;
                            }

                            // Convert BGRA interpolated values to YUV (inline, fixed-point)

                            // Calculate YUV for both pixels
                            int y1 = 16 + ((11966 * r1 + 40254 * g1 + 4064 * b1 + 32768) >> 16);
                            int y2 = 16 + ((11966 * r2 + 40254 * g2 + 4064 * b2 + 32768) >> 16);

                            // For UV, use average of both pixels
                            int avgB = (b1 + b2 + 1) >> 1;
                            int avgG = (g1 + g2 + 1) >> 1;
                            int avgR = (r1 + r2 + 1) >> 1;

                            int u = 128 + ((-6595 * avgR - 22189 * avgG + 28784 * avgB + 32768) >> 16);
                            int v = 128 + ((28784 * avgR - 26145 * avgG - 2639 * avgB + 32768) >> 16);

                            // Clamp to video range
                            y1 = y1 < 16 ? 16 : (y1 > 235 ? 235 : y1);
                            y2 = y2 < 16 ? 16 : (y2 > 235 ? 235 : y2);
                            u = u < 16 ? 16 : (u > 240 ? 240 : u);
                            v = v < 16 ? 16 : (v > 240 ? 240 : v);

                            // UYVY format: [Cb0 Y0 Cr0 Y1]
                            dstRow[x * 2] = (byte)u;
                            dstRow[x * 2 + 1] = (byte)y1;
                            dstRow[x * 2 + 2] = (byte)v;
                            dstRow[x * 2 + 3] = (byte)y2;
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Returns false, without touching the frame, when the object is disposed, the frame is
        /// null, either pointer is zero, or any exception escapes. The source must be tightly
        /// packed, with a pitch of exactly srcWidth * 4. The destination size and pitch are taken
        /// from the frame, never from the caller.
        /// </summary>
        public unsafe bool CopyBGRAToYUVFrame(IntPtr bgraPtr, int srcWidth, int srcHeight, DeckLinkAPI.IDeckLinkVideoFrame destFrame)
        {
            if (m_disposed || destFrame == null || bgraPtr == IntPtr.Zero)
                return false;

            int dstWidth = destFrame.GetWidth();
            int dstHeight = destFrame.GetHeight();
            int dstPitch = destFrame.GetRowBytes();

            try
            {
                IntPtr destPtr;
                // The conversion runs inside the using block, so destPtr is only dereferenced
                // while the access object is alive. It is disposed on every return path.
                using (var access = new SignalGenerator.BufferAccess(destFrame))
                {
                    destPtr = access.FrameBytePtr;
                    if (destPtr == IntPtr.Zero) return false;

                    byte* srcBGRA = (byte*)bgraPtr;
                    byte* dstUYVY = (byte*)destPtr;
                    // The source pitch is assumed to be srcWidth * 4 with no row padding; a padded
                    // source would shear the image.
                    int srcBgraPitch = srcWidth * 4;

                    // Same resolution: direct conversion
                    if (srcWidth == dstWidth && srcHeight == dstHeight)
                    {
                        ConvertBGRAToUYVY(srcBGRA, dstUYVY, dstWidth, dstHeight, srcBgraPitch, dstPitch);
                    }
                    else
                    {
                        // Scaling combined with UYVY conversion
                        float xRatio = (float)srcWidth / dstWidth;
                        float yRatio = (float)srcHeight / dstHeight;

                        ConvertBGRAToUYVYScaled(
                            srcBGRA, dstUYVY,
                            srcWidth, srcHeight, srcBgraPitch,
                            dstWidth, dstHeight, dstPitch,
                            xRatio, yRatio);
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The array must hold at least srcWidth * srcHeight * 4 bytes; its length is not compared
        /// with the dimensions. Pinning stops the garbage collector from moving the array while the
        /// pointer overload reads it. The handle is freed in finally on every path.
        /// </summary>
        public bool CopyBGRAToYUVFrame(byte[] bgraBuffer, int srcWidth, int srcHeight, DeckLinkAPI.IDeckLinkVideoFrame destFrame)
        {
            if (bgraBuffer == null)
                return false;

            GCHandle handle = GCHandle.Alloc(bgraBuffer, GCHandleType.Pinned);
            try
            {
                return CopyBGRAToYUVFrame(handle.AddrOfPinnedObject(), srcWidth, srcHeight, destFrame);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Draws the current system cursor into a buffer with 4 bytes per pixel. It is composited
        /// over an outline and written with opaque alpha. isARGB picks byte order A,R,G,B;
        /// otherwise the order is B,G,R,A. scaleX and scaleY map monitor coordinates to buffer
        /// coordinates, while m_cursorScale sizes the cursor image. Every failure returns without
        /// drawing.
        /// </summary>
        private unsafe void DrawCursorOnBuffer(byte* buffer, int width, int height, int pitch, bool isARGB = false, float scaleX = 1.0f, float scaleY = 1.0f)
        {
            try
            {
                CURSORINFO cursorInfo = new CURSORINFO();
                // GetCursorInfo requires cbSize to be set before the call.
                cursorInfo.cbSize = Marshal.SizeOf(typeof(CURSORINFO));

                if (!GetCursorInfo(ref cursorInfo))
                    return;

                if ((cursorInfo.flags & 1) == 0) // CURSOR_SHOWING
                    return; // Cursor is hidden

                // Get cursor position relative to this monitor
                int cursorX = cursorInfo.ptScreenPos.x - m_monitorLeft;
                int cursorY = cursorInfo.ptScreenPos.y - m_monitorTop;

                // Scale cursor position for high-resolution displays
                int scaledX = (int)(cursorX * scaleX);
                int scaledY = (int)(cursorY * scaleY);

                // Check if cursor is visible on this monitor (use scaled cursor size)
                int cursorSize = (int)(kBaseCursorSize * m_cursorScale);
                // Only rejects positions more than one cursor size outside the buffer. Partly
                // visible cursors pass, and each pixel is clipped later.
                if (scaledX < -cursorSize || scaledX >= width + cursorSize ||
                    scaledY < -cursorSize || scaledY >= height + cursorSize)
                    return; // Cursor not on this monitor

                // Copy cursor icon
                IntPtr hIcon = CopyIcon(cursorInfo.hCursor);
                if (hIcon == IntPtr.Zero)
                    return;

                try
                {
                    // Get cursor info
                    ICONINFO iconInfo;
                    // On success, GetIconInfo hands over mask and colour bitmaps; the innermost
                    // finally below deletes them. On failure there is nothing to delete, and the
                    // outer finally still destroys the icon.
                    if (!GetIconInfo(hIcon, out iconInfo))
                        return;

                    try
                    {
                        // Calculate cursor position (hotspot offset, with scaling)
                        int posX = scaledX - (int)(iconInfo.xHotspot * m_cursorScale);
                        int posY = scaledY - (int)(iconInfo.yHotspot * m_cursorScale);

                        // Scaled cursor size
                        int scaledCursorSize = (int)(kBaseCursorSize * m_cursorScale);

                        // Log cursor scaling (once)
                        if (!m_cursorDebugLogged)
                        {
                            // Set before logging, so the message appears at most once per instance
                            // in this method.
                            m_cursorDebugLogged = true;
                            Debug.LogEvent($"DrawCursor: size={scaledCursorSize}px (base={kBaseCursorSize}, scale={m_cursorScale:F2})");
                        }

                        // Create DIB section for alpha channel cursors
                        BITMAPINFO bmi = new BITMAPINFO();
                        bmi.bmiHeader.biSize = (uint)Marshal.SizeOf(typeof(BITMAPINFOHEADER));
                        bmi.bmiHeader.biWidth = scaledCursorSize;
                        bmi.bmiHeader.biHeight = -scaledCursorSize; // Top-down
                        bmi.bmiHeader.biPlanes = 1;
                        bmi.bmiHeader.biBitCount = 32;
                        bmi.bmiHeader.biCompression = 0; // BI_RGB

                        IntPtr bits;
                        // The bitmap must be selected into a DC for DrawIconEx to render into its
                        // bits.
                        IntPtr hdc = CreateCompatibleDC(IntPtr.Zero);
                        if (hdc == IntPtr.Zero)
                            return;

                        try
                        {
                            IntPtr hbitmap = CreateDIBSection(hdc, ref bmi, 0, out bits, IntPtr.Zero, 0);
                            if (hbitmap == IntPtr.Zero)
                                return;

                            try
                            {
                                // The previous bitmap is kept so it can be selected back before
                                // hbitmap is deleted.
                                IntPtr oldBitmap = SelectObject(hdc, hbitmap);

                                // Size of the cursor image in pixels (scaled)
                                int totalPixels = scaledCursorSize * scaledCursorSize;

                                // Draw cursor on black background
                                byte* bitmapData = (byte*)bits;

                                // Clear to black
                                for (int i = 0; i < totalPixels; i++)
                                {
                                    bitmapData[i * 4 + 0] = 0;   // B
                                    bitmapData[i * 4 + 1] = 0;   // G
                                    bitmapData[i * 4 + 2] = 0;   // R
                                    bitmapData[i * 4 + 3] = 255; // A
                                }

                                // Draw cursor on black background (with scaling)
                                DrawIconEx(hdc, 0, 0, hIcon, scaledCursorSize, scaledCursorSize, 0, IntPtr.Zero, 3); // DI_NORMAL

                                // Save RGB values from black background rendering
                                byte[] rBlack = new byte[totalPixels];
                                byte[] gBlack = new byte[totalPixels];
                                byte[] bBlack = new byte[totalPixels];

                                for (int i = 0; i < totalPixels; i++)
                                {
                                    bBlack[i] = bitmapData[i * 4 + 0];
                                    gBlack[i] = bitmapData[i * 4 + 1];
                                    rBlack[i] = bitmapData[i * 4 + 2];
                                }

                                // Fill with white
                                for (int i = 0; i < totalPixels; i++)
                                {
                                    bitmapData[i * 4 + 0] = 255; // B
                                    bitmapData[i * 4 + 1] = 255; // G
                                    bitmapData[i * 4 + 2] = 255; // R
                                    bitmapData[i * 4 + 3] = 255; // A
                                }

                                // Draw cursor on white background (with scaling)
                                DrawIconEx(hdc, 0, 0, hIcon, scaledCursorSize, scaledCursorSize, 0, IntPtr.Zero, 3); // DI_NORMAL

                                // Read RGB from white background rendering
                                byte[] rWhite = new byte[totalPixels];
                                byte[] gWhite = new byte[totalPixels];
                                byte[] bWhite = new byte[totalPixels];

                                for (int i = 0; i < totalPixels; i++)
                                {
                                    bWhite[i] = bitmapData[i * 4 + 0];
                                    gWhite[i] = bitmapData[i * 4 + 1];
                                    rWhite[i] = bitmapData[i * 4 + 2];
                                }

                                // Restore
                                SelectObject(hdc, oldBitmap);

                                // Compute alpha by color difference
                                // When blending colors on black background with alpha:
                                // C_black = color * alpha
                                // C_white = color * alpha + (1 - alpha) * 255
                                // Therefore: alpha = 255 - (C_white - C_black)

                                bool[] validAlpha = new bool[totalPixels];
                                byte[] alphaValues = new byte[totalPixels];
                                byte[] rColors = new byte[totalPixels];
                                byte[] gColors = new byte[totalPixels];
                                byte[] bColors = new byte[totalPixels];

                                // Example: black render R = 60 and white render R = 188 give delta
                                // 128 and alpha 127. The recovered colour is 60 * 255 / 127 = 120.
                                // Taking the largest channel delta gives the lowest alpha of the
                                // three channels.
                                for (int i = 0; i < totalPixels; i++)
                                {
                                    int deltaR = rWhite[i] - rBlack[i];
                                    int deltaG = gWhite[i] - gBlack[i];
                                    int deltaB = bWhite[i] - bBlack[i];

                                    // Use the largest difference of the 3 color channels
                                    int maxDelta = Math.Max(deltaR, Math.Max(deltaG, deltaB));
                                    int alpha = 255 - maxDelta;

                                    // Delta 255 means the background shows through fully. The
                                    // pixel is marked transparent, and its colour entries keep
                                    // their default 0.
                                    if (alpha <= 0)
                                    {
                                        validAlpha[i] = false;
                                        alphaValues[i] = 0;
                                        continue;
                                    }

                                    // Alpha 255 or more also catches negative deltas, where a
                                    // pixel renders lighter on black than on white. Such pixels
                                    // are drawn opaque with the black-background colour.
                                    if (alpha >= 255)
                                    {
                                        validAlpha[i] = true;
                                        alphaValues[i] = 255;
                                        rColors[i] = rBlack[i];
                                        gColors[i] = gBlack[i];
                                        bColors[i] = bBlack[i];
                                    }
                                    else
                                    {
                                        validAlpha[i] = true;
                                        alphaValues[i] = (byte)alpha;

                                        // Dividing by alpha removes the premultiplication.
                                        // Math.Min caps the result at 255 when integer rounding
                                        // overshoots.
                                        rColors[i] = (byte)Math.Min(255, (rBlack[i] * 255) / alpha);
                                        gColors[i] = (byte)Math.Min(255, (gBlack[i] * 255) / alpha);
                                        bColors[i] = (byte)Math.Min(255, (bBlack[i] * 255) / alpha);
                                    }
                                }

                                // First pass: Draw black outline (8-direction, 1px) with scaling
                                for (int cy = 0; cy < scaledCursorSize; cy++)
                                {
                                    int y = posY + cy;
                                    // Rows and columns outside the buffer are skipped one pixel at
                                    // a time, so a cursor at a screen edge is clipped instead of
                                    // written out of bounds.
                                    if (y < 0 || y >= height) continue;

                                    for (int cx = 0; cx < scaledCursorSize; cx++)
                                    {
                                        int x = posX + cx;
                                        if (x < 0 || x >= width) continue;

                                        int cursorIdx = cy * scaledCursorSize + cx;

                                        // Draw outline around transparent pixels
                                        if (!validAlpha[cursorIdx])
                                        {
                                            // Check if this is a transparent pixel (outline area)
                                            bool isOutline = false;

                                            // Check 8 neighbors
                                            for (int dy = -1; dy <= 1 && !isOutline; dy++)
                                            {
                                                for (int dx = -1; dx <= 1 && !isOutline; dx++)
                                                {
                                                    if (dx == 0 && dy == 0) continue;

                                                    int nx = cx + dx;
                                                    int ny = cy + dy;

                                                    // Neighbours outside the cursor square count as
                                                    // transparent, so the outline never extends past the
                                                    // square.
                                                    if (nx >= 0 && nx < scaledCursorSize &&
                                                        ny >= 0 && ny < scaledCursorSize)
                                                    {
                                                        int nidx = ny * scaledCursorSize + nx;
                                                        if (validAlpha[nidx])
                                                        {
                                                            isOutline = true;
                                                        }
                                                    }
                                                }
                                            }

                                            if (isOutline)
                                            {
                                                // pitch gives the row start and 4 bytes per pixel
                                                // give the column, for both byte orders.
                                                int idx = (y * pitch) + (x * 4);

                                                if (isARGB)
                                                {
                                                    buffer[idx + 0] = 255; // A
                                                    buffer[idx + 1] = 0;   // R
                                                    buffer[idx + 2] = 0;   // G
                                                    buffer[idx + 3] = 0;   // B
                                                }
                                                else
                                                {
                                                    buffer[idx + 0] = 0;   // B
                                                    buffer[idx + 1] = 0;   // G
                                                    buffer[idx + 2] = 0;   // R
                                                    buffer[idx + 3] = 255; // A
                                                }
                                            }
                                        }
                                    }
                                }

                                // Second pass: Draw actual cursor (all opaque pixels, scaled)
                                for (int cy = 0; cy < scaledCursorSize; cy++)
                                {
                                    int y = posY + cy;
                                    if (y < 0 || y >= height) continue;

                                    for (int cx = 0; cx < scaledCursorSize; cx++)
                                    {
                                        int x = posX + cx;
                                        if (x < 0 || x >= width) continue;

                                        int cursorIdx = cy * scaledCursorSize + cx;

                                        // Only pixels that were marked visible are drawn.
                                        // Transparent ones keep either the frame content or the
                                        // outline from the first pass.
                                        if (validAlpha[cursorIdx])
                                        {
                                            byte cr = rColors[cursorIdx];
                                            byte cg = gColors[cursorIdx];
                                            byte cb = bColors[cursorIdx];
                                            byte alpha = alphaValues[cursorIdx];

                                            int idx = (y * pitch) + (x * 4);

                                            if (alpha == 255)
                                            {
                                                // Opaque: direct assignment
                                                if (isARGB)
                                                {
                                                    buffer[idx + 0] = 255;
                                                    buffer[idx + 1] = cr;
                                                    buffer[idx + 2] = cg;
                                                    buffer[idx + 3] = cb;
                                                }
                                                else
                                                {
                                                    buffer[idx + 0] = cb;
                                                    buffer[idx + 1] = cg;
                                                    buffer[idx + 2] = cr;
                                                    buffer[idx + 3] = 255;
                                                }
                                            }
                                            else
                                            {
                                                // Alpha blend
                                                byte destB, destG, destR;

                                                // Reads the existing pixel in the buffer's own
                                                // channel order before blending.
                                                if (isARGB)
                                                {
                                                    destR = buffer[idx + 1];
                                                    destG = buffer[idx + 2];
                                                    destB = buffer[idx + 3];
                                                }
                                                else
                                                {
                                                    destB = buffer[idx + 0];
                                                    destG = buffer[idx + 1];
                                                    destR = buffer[idx + 2];
                                                }

                                                int a = alpha;
                                                int invA = 255 - a;

                                                // Integer blend divided by 255, with truncation. cr
                                                // 200 at alpha 128 over destR 0 gives 25600 / 255 =
                                                // 100. The output alpha is always written as 255.
                                                byte newR = (byte)((cr * a + destR * invA) / 255);
                                                byte newG = (byte)((cg * a + destG * invA) / 255);
                                                byte newB = (byte)((cb * a + destB * invA) / 255);

                                                if (isARGB)
                                                {
                                                    buffer[idx + 0] = 255;
                                                    buffer[idx + 1] = newR;
                                                    buffer[idx + 2] = newG;
                                                    buffer[idx + 3] = newB;
                                                }
                                                else
                                                {
                                                    buffer[idx + 0] = newB;
                                                    buffer[idx + 1] = newG;
                                                    buffer[idx + 2] = newR;
                                                    buffer[idx + 3] = 255;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                DeleteObject(hbitmap);
                            }
                        }
                        finally
                        {
                            DeleteDC(hdc);
                        }
                    }
                    finally
                    {
                        // Either bitmap from GetIconInfo may be zero, for example when the cursor
                        // has no colour bitmap, so each is deleted only when present.
                        if (iconInfo.hbmMask != IntPtr.Zero)
                            DeleteObject(iconInfo.hbmMask);
                        if (iconInfo.hbmColor != IntPtr.Zero)
                            DeleteObject(iconInfo.hbmColor);
                    }
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
            catch
            {
                // Silently fail if cursor drawing fails
            }
        }

        /// <summary>
        /// Same-size BGRA to UYVY with the arithmetic of ConvertBGRAToUYVYScaled: luma per pixel,
        /// one Cb and Cr per pair from the pair's average, clamped to video range.
        /// </summary>
        private unsafe void ConvertBGRAToUYVY(byte* src, byte* dst, int width, int height, int srcPitch, int dstPitch)
        {
            // Same layout and rounding as the scaled converter, but pixel (x, y) reads source
            // pixel (x, y) directly. srcPitch is srcWidth * 4 when called from CopyBGRAToYUVFrame.
            Parallel.For(0, height, y =>
            {
                byte* srcRow = src + y * srcPitch;
                byte* dstRow = dst + y * dstPitch;

                for (int x = 0; x < width; x += 2)
                {
                    // px1[0], px1[1] and px1[2] are B, G and R; byte 3 is ignored.
                    byte* px1 = srcRow + x * 4;
                    // An odd width repeats the last pixel, as the scaled conversion does.
                    byte* px2 = (x + 1 < width) ? px1 + 4 : px1;

                    // Both luma values and both chroma values use the same fixed-point weights and
                    // +32768 rounding as every branch of the scaled converter, so equal-size and
                    // scaled output match in colour.
                    int y1 = 16 + ((11966 * px1[2] + 40254 * px1[1] + 4064 * px1[0] + 32768) >> 16);
                    int y2 = 16 + ((11966 * px2[2] + 40254 * px2[1] + 4064 * px2[0] + 32768) >> 16);

                    // Rounded average of the pair, so one Cb and one Cr value represent both
                    // pixels.
                    int avgB = (px1[0] + px2[0] + 1) >> 1;
                    int avgG = (px1[1] + px2[1] + 1) >> 1;
                    int avgR = (px1[2] + px2[2] + 1) >> 1;

                    int u = 128 + ((-6595 * avgR - 22189 * avgG + 28784 * avgB + 32768) >> 16);
                    int v = 128 + ((28784 * avgR - 26145 * avgG - 2639 * avgB + 32768) >> 16);

                    // Clamped to video range before the byte cast and written in the order Cb, Y0,
                    // Cr, Y1.
                    dstRow[x * 2] = (byte)Math.Max(16, Math.Min(240, u));
                    dstRow[x * 2 + 1] = (byte)Math.Max(16, Math.Min(235, y1));
                    dstRow[x * 2 + 2] = (byte)Math.Max(16, Math.Min(240, v));
                    dstRow[x * 2 + 3] = (byte)Math.Max(16, Math.Min(235, y2));
                }
            });
        }
    }
}
