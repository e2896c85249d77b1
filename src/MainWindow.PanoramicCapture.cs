/*
 * Produces the panoramic output: all monitors are stitched side by side into one strip scaled to
 * the primary monitor's height, and a viewport with the output's size pans across it to follow the
 * mouse, writing each result into a DeckLink video frame as ARGB or UYVY. Each pass of
 * PanoramicScreenCaptureThreadProc finds the monitors under the viewport and captures them, either
 * as GPU textures combined by ComposePanoramicGPU or into pinned CPU buffers combined by
 * ComposePanoramicFrameDirect. It then draws the cursor and FPS overlay, schedules the frame and
 * queues a preview update. The CPU composer resamples through SamplePixel and its nearest,
 * bilinear, bicubic and Lanczos helpers. Pan state lives in m_panoramic* fields that persist
 * between passes, and a negative column or viewport value there means no position has been set
 * yet.
 */
using DeckLinkAPI;
using Microsoft.Win32;
using SharpDX.DXGI;
using SharpDX.Direct3D11;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace ScreenLink
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Scales a packed BGRA buffer of srcWidth×srcHeight pixels into destFrame by nearest
        /// neighbour, writing four bytes per destination pixel in A, R, G, B order with alpha
        /// forced to 255. srcBuffer must hold at least srcWidth*srcHeight*4 bytes with no row
        /// padding. Destination rows are addressed through GetRowBytes, so any padding in the frame
        /// is stepped over and left untouched.
        /// </summary>
        private void CopyBGRABufferToARGBFrame(byte[] srcBuffer, int srcWidth, int srcHeight, IDeckLinkMutableVideoFrame destFrame)
        {
            // Every write to the frame happens inside this using block, through the pointer
            // obtained from it.
            using (var bufferAccess = new SignalGenerator.BufferAccess(destFrame))
            {
                System.IntPtr framePtr = bufferAccess.FrameBytePtr;
                // With no frame pointer the method returns without writing anything.
                if (framePtr == System.IntPtr.Zero)
                    return;

                int destWidth = destFrame.GetWidth();
                int destHeight = destFrame.GetHeight();
                int destRowBytes = destFrame.GetRowBytes();

                // Calculate scale factors
                float scaleX = (float)srcWidth / destWidth;
                // Source pixels per destination pixel. For 3840×2160 into 1920×1080 both are 2.0,
                // so destination column 5 reads source column 10 and destination row 3 reads
                // source row 6.
                float scaleY = (float)srcHeight / destHeight;

                // The managed array is pinned so the raw pointer taken below stays at a fixed
                // address while Parallel.For workers read it. The finally block unpins it even if
                // a worker throws.
                GCHandle srcHandle = GCHandle.Alloc(srcBuffer, GCHandleType.Pinned);
                try
                {
                    unsafe
                    {
                        byte* dest = (byte*)framePtr;
                        byte* src = (byte*)srcHandle.AddrOfPinnedObject();

                        // Scale each pixel
                        Parallel.For(0, destHeight, y =>
                        {
                            byte* destRow = dest + (y * destRowBytes);
                            // Truncation picks the source row at or above the exact position. Min
                            // keeps a float result that rounds up on the last destination row from
                            // indexing past row srcHeight-1.
                            int srcY = Math.Min((int)(y * scaleY), srcHeight - 1);

                            for (int x = 0; x < destWidth; x++)
                            {
                                int srcX = Math.Min((int)(x * scaleX), srcWidth - 1);
                                // Byte offset of the BGRA source pixel, assuming rows of exactly
                                // srcWidth*4 bytes.
                                int srcIndex = (srcY * srcWidth + srcX) * 4;

                                int destPixel = x * 4;
                                destRow[destPixel] = 255;           // A
                                destRow[destPixel + 1] = src[srcIndex + 2]; // R (BGR -> RGB)
                                destRow[destPixel + 2] = src[srcIndex + 1]; // G
                                destRow[destPixel + 3] = src[srcIndex];     // B
                            }
                        });
                    }
                }
                finally
                {
                    srcHandle.Free();
                }
            }
        }

        /// <summary>
        /// Body of the panoramic capture thread. It returns at once if the shared capture setup is
        /// missing. Otherwise it builds the normalized layout, the X lookup table and the pinned
        /// buffers once, then loops one output frame per pass. The loop ends when
        /// m_screenCaptureRunning or m_panoramicMode becomes false, or on ObjectDisposedException
        /// or AccessViolationException. Pass timings come from m_debugTimer.
        /// </summary>
        void PanoramicScreenCaptureThreadProc()
        {
            // Every output frame is produced on this thread, so it runs above normal priority.
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
            Debug.LogEvent("Panoramic Screen capture thread started");

            // Capture references to avoid race conditions during shutdown
            IDeckLinkMutableVideoFrame targetFrame = m_videoFrameScreenCapture;
            // captures, monitorsSorted and the per-monitor arrays built below are paired by index.
            // Capture m must belong to monitorsSorted[m], and monitorsSorted needs at least
            // captures.Count entries.
            List<ScreenCaptureDXGI> captures = m_panoramicCaptures;
            List<ScreenCaptureDXGI.DXGIMonitorInfo> monitorsSorted = m_panoramicMonitorsSorted;

            if (captures == null || captures.Count == 0 || monitorsSorted == null || targetFrame == null)
            {
                // This return comes before any buffer is pinned, so there is nothing to free on
                // this path.
                Debug.LogError("Panoramic Screen: Invalid initialization state");
                return;
            }

            // Get primary monitor info
            var primaryMonitor = monitorsSorted.FirstOrDefault(m => m.IsPrimary) ?? monitorsSorted[0];
            // primaryHeight is both the height every monitor is scaled to and the height of the
            // whole normalized panorama.
            int primaryHeight = primaryMonitor.Height;

            Debug.LogEvent($"Panoramic Screen: Primary monitor {primaryMonitor.Index} ({primaryMonitor.Width}x{primaryMonitor.Height})");

            // Pre-compute normalized layout (calculated once, used every frame)
            var normMonitors = new List<NormalizedMonitorInfo>();
            // normalizedX accumulates the scaled widths. Monitors are therefore placed left to
            // right in monitorsSorted order with no gaps, whatever their desktop Left and Top
            // values are.
            float normalizedX = 0;

            foreach (var mon in monitorsSorted)
            {
                // Example: a 1920×1080 primary and a 2560×1440 monitor give scale 1080/1440 = 0.75
                // and normWidth 1920. Placed second, that monitor spans normalized X 1920 to 3840.
                // A monitor as tall as the primary gets scale 1 and keeps its width.
                float scale = (float)primaryHeight / mon.Height;
                float normWidth = mon.Width * scale;

                // InvScale maps normalized units back to native monitor pixels. SrcRowBytes
                // assumes tightly packed 4-byte pixels.
                normMonitors.Add(new NormalizedMonitorInfo
                {
                    Original = mon,
                    Scale = scale,
                    InvScale = 1.0f / scale,
                    NormalizedLeft = normalizedX,
                    NormalizedRight = normalizedX + normWidth,
                    NormalizedWidth = normWidth,
                    NormalizedHeight = primaryHeight,
                    SrcWidth = mon.Width,
                    SrcHeight = mon.Height,
                    SrcRowBytes = mon.Width * 4
                });

                Debug.LogEvent($"Panoramic Screen: Monitor {mon.Index} ({mon.Width}x{mon.Height}) -> " +
                    $"Scale {scale:F3}, Normalized {normWidth:F0}x{primaryHeight} at X={normalizedX:F0}");

                normalizedX += normWidth;
            }

            float totalNormalizedWidth = normalizedX;
            // The panorama size is published rounded down for other code; the loop itself keeps
            // using the float width.
            m_panoramicTotalWidth = (int)totalNormalizedWidth;
            m_panoramicTotalHeight = primaryHeight;

            // Calculate timing and scaling for output
            int outputWidth = m_frameWidth;
            int outputHeight = m_frameHeight;

            // Output scale: how much we scale the normalized panorama to fit output height
            float outputScale = (float)outputHeight / primaryHeight;
            // With primaryHeight 1080, a 1920×1080 output gives outputScale 1. A 3840×2160 output
            // gives 2 and invOutputScale 0.5, so each output pixel steps half a normalized unit.
            float invOutputScale = 1.0f / outputScale;

            // Viewport width in normalized coordinates (what we show at a time)
            float viewportWidthNormalized = outputWidth * invOutputScale;

            // Pan range in normalized coordinates
            float panRangeNormalized = totalNormalizedWidth - viewportWidthNormalized;
            // The viewport width is outputWidth divided by outputScale. For the 3840-wide example
            // with a 1920×1080 output, the viewport is 1920 wide and the pan range is 1920. A
            // panorama narrower than the viewport gets range 0, which pins the viewport at X 0.
            if (panRangeNormalized < 0) panRangeNormalized = 0;

            Debug.LogEvent($"Panoramic Screen: Normalized desktop {totalNormalizedWidth:F0}x{primaryHeight}, " +
                $"Output {outputWidth}x{outputHeight}, OutputScale {outputScale:F3}, " +
                $"ViewportWidth {viewportWidthNormalized:F0}, PanRange {panRangeNormalized:F0}px");

            // Pre-build lookup table: normalizedX -> monitor array index
            // This avoids per-pixel loop through monitors
            int[] monitorForNormalizedX = new int[(int)Math.Ceiling(totalNormalizedWidth) + 1];
            // There is one entry per whole normalized X from 0 to ceil(total). Each holds the
            // index of the first monitor whose [NormalizedLeft, NormalizedRight) contains that
            // integer, or -1 if none does. In the 3840-wide example the table has 3841 entries:
            // 0–1919 map to monitor 0, 1920–3839 to monitor 1, and entry 3840 is -1. Lookups use
            // the integer part of X, so within one unit of a fractional boundary the left-hand
            // monitor is chosen.
            for (int mx = 0; mx < monitorForNormalizedX.Length; mx++)
            {
                monitorForNormalizedX[mx] = -1;
                for (int m = 0; m < normMonitors.Count; m++)
                {
                    var nm = normMonitors[m];
                    if (mx >= nm.NormalizedLeft && mx < nm.NormalizedRight)
                    {
                        monitorForNormalizedX[mx] = m;
                        break;
                    }
                }
            }
            Debug.LogEvent($"Panoramic Screen: Built X lookup table ({monitorForNormalizedX.Length} entries)");

            // Pre-allocate capture buffers per monitor (pinned memory for performance)
            var captureBuffers = new byte[captures.Count][];
            var pinnedHandles = new GCHandle[captures.Count];
            var capturePtrs = new IntPtr[captures.Count];
            for (int m = 0; m < captures.Count; m++)
            {
                // Each buffer is sized for the monitor's full frame at 4 bytes per pixel, which is
                // large enough for both full and region captures. It stays pinned for the thread's
                // lifetime, so capturePtrs can go to the capture calls and be read by Parallel.For
                // workers. The outer finally unpins them.
                int bufSize = monitorsSorted[m].Width * monitorsSorted[m].Height * 4;
                captureBuffers[m] = new byte[bufSize];
                pinnedHandles[m] = GCHandle.Alloc(captureBuffers[m], GCHandleType.Pinned);
                capturePtrs[m] = pinnedHandles[m].AddrOfPinnedObject();
            }

            // Convert normMonitors to array for faster access
            var normMonArray = normMonitors.ToArray();

            try
            {
                // The flags are read again on every pass, so clearing either one stops the thread
                // after the current frame.
                while (m_screenCaptureRunning && m_panoramicMode && targetFrame != null)
                {
                    try
                    {
                        long iterStart = m_debugTimer.ElapsedTicks;
                        // === DYNAMIC PAN: FOLLOW MOUSE ===
                        POINT cursorPos;
                        // If the cursor position can't be read, the pass is skipped after a 1 ms
                        // sleep and no frame is sent.
                        if (!GetCursorPos(out cursorPos))
                        {
                            Thread.Sleep(1);
                            continue;
                        }

                        // === FIND WHICH MONITOR THE CURSOR IS ON ===
                        float cursorNormalizedX = 0;
                        float cursorNormalizedY = 0;
                        bool cursorFound = false;

                        // The hit test uses each monitor's native desktop rectangle, then converts
                        // to normalized space. X becomes NormalizedLeft plus the scaled offset; Y
                        // becomes the scaled offset from that monitor's own top. Example: native X
                        // 600 on the 0.75-scale monitor at NormalizedLeft 1920 gives 1920 +
                        // 600×0.75 = 2370.
                        for (int m = 0; m < normMonArray.Length; m++)
                        {
                            var nm = normMonArray[m];
                            var mon = nm.Original;
                            if (cursorPos.X >= mon.Left && cursorPos.X < mon.Left + mon.Width &&
                                cursorPos.Y >= mon.Top && cursorPos.Y < mon.Top + mon.Height)
                            {
                                // Cursor is on this monitor - compute position in NORMALIZED space
                                float posInMonX = cursorPos.X - mon.Left;
                                float posInMonY = cursorPos.Y - mon.Top;
                                cursorNormalizedX = nm.NormalizedLeft + posInMonX * nm.Scale;
                                cursorNormalizedY = posInMonY * nm.Scale;
                                cursorFound = true;
                                break;
                            }
                        }

                        // With cursorNormalizedX set to half the viewport width, continuous mode
                        // produces targetViewportX 0, the left end of the panorama.
                        // cursorNormalizedY is set to the vertical middle.
                        if (!cursorFound)
                        {
                            // Cursor not on any monitor - center on desktop
                            cursorNormalizedX = viewportWidthNormalized / 2f;
                            cursorNormalizedY = primaryHeight / 2f;
                        }

                        // === COMPUTE VIEWPORT POSITION ===
                        float targetViewportX;

                        // m_panoramicPanThreshold is a percentage of the panorama width. Zero or
                        // less selects continuous following, where each pass centres the viewport
                        // on the cursor before clamping.
                        if (m_panoramicPanThreshold <= 0)
                        {
                            // Continuous: center viewport on cursor (maximum responsiveness)
                            targetViewportX = cursorNormalizedX - (viewportWidthNormalized / 2f);
                        }
                        else
                        {
                            // Column-based: viewport moves in discrete column jumps
                            // When cursor crosses a column boundary, viewport jumps to center on the cursor
                            // Column width is the threshold percentage of the normalized desktop width
                            float thresholdPixels = totalNormalizedWidth * m_panoramicPanThreshold / 100f;

                            // Current column the cursor is in (0 = leftmost, increases going right)
                            int cursorColumn = (int)(cursorNormalizedX / thresholdPixels);

                            // If cursor moved to a different column, jump viewport to center on the cursor
                            if (cursorColumn != m_panoramicCurrentColumn || m_panoramicCurrentColumn < 0)
                            {
                                // Example: threshold 25 on a 3840-wide panorama gives 960-unit
                                // columns. A cursor at 2370 falls in column 2, so the viewport
                                // centres on it (target 1410) and then holds still while the
                                // cursor stays between 1920 and 2879. A negative
                                // m_panoramicCurrentColumn forces a jump on the first pass. The
                                // stored target is unclamped and is clamped again on every pass
                                // below.
                                m_panoramicCurrentColumn = cursorColumn;

                                // Viewport centers on cursor position
                                targetViewportX = cursorNormalizedX - (viewportWidthNormalized / 2f);

                                // Update target for transition
                                m_panoramicTargetViewportX = targetViewportX;
                            }
                            else
                            {
                                // Staying in same column - keep viewport stable (no panning)
                                targetViewportX = m_panoramicTargetViewportX;
                            }
                        }

                        // Clamp target to valid range
                        if (targetViewportX < 0) targetViewportX = 0;
                        // The viewport stays inside [0, panRangeNormalized]. With pan range 1920,
                        // a target of 2000 becomes 1920, which shows the right-hand 1920 units.
                        if (targetViewportX > panRangeNormalized) targetViewportX = panRangeNormalized;

                        // === SMOOTH TRANSITION BETWEEN VIEWPORTS ===
                        float currentViewportX;
                        // A negative m_panoramicCurrentViewportX means no position has been set
                        // yet, so the first pass snaps to the target instead of sliding from an
                        // unset value.
                        if (m_panoramicTransitionMs <= 0 || m_panoramicCurrentViewportX < 0)
                        {
                            // Instant: no smooth transition
                            m_panoramicCurrentViewportX = targetViewportX;
                            currentViewportX = targetViewportX;
                        }
                        else
                        {
                            // Exponential chase towards the target viewport
                            float frameTimeMs = 1000.0f / 60.0f; // Assume 60fps base
                            // Each pass covers the fraction factor of the remaining distance. With
                            // m_panoramicTransitionMs 200, factor = (16.67/200)×6 = 0.5, so the
                            // gap halves every pass; at 100 ms or less the factor reaches 1 and
                            // the move is instant. The rate is per pass, not per elapsed time, so
                            // a slower loop makes the slide take longer.
                            float factor = (float)Math.Min(1.0, (frameTimeMs / m_panoramicTransitionMs) * 6.0);
                            m_panoramicCurrentViewportX += (targetViewportX - m_panoramicCurrentViewportX) * factor;
                            currentViewportX = m_panoramicCurrentViewportX;
                        }

                        // Cursor position relative to viewport (in output pixel coords)
                        int cursorInOutputX = (int)((cursorNormalizedX - currentViewportX) * outputScale);
                        // Cursor position in output pixels. With outputScale 1, a viewport at 1410
                        // and the cursor at normalized 2370, X is 960, the middle of a 1920-wide
                        // frame. The values can fall outside the frame while the viewport is
                        // clamped or still sliding, and they are passed on unchanged to the cursor
                        // drawing.
                        int cursorInOutputY = (int)(cursorNormalizedY * outputScale);

                        // === CALCULATE VIEWPORT IN NORMALIZED COORDINATES ===
                        float viewportNormLeft = currentViewportX;
                        // The viewport spans [left, right) in normalized units, and only this part
                        // of the panorama reaches the frame.
                        float viewportNormRight = currentViewportX + viewportWidthNormalized;

                        // === DETERMINE WHICH MONITORS INTERSECT THE VIEWPORT ===
                        int intersectCount = 0;

                        // For each monitor that overlaps the viewport, the overlap is converted to
                        // native pixels, widened outward to whole pixels and clipped to the
                        // monitor. Example: viewport 1410–3330 overlaps the primary at 1410–1920,
                        // giving RegionX 1410 and width 510. It overlaps the 0.75-scale monitor at
                        // 1920–3330, which is native 0 to 1880, so RegionX 0 and width 1880. The
                        // capture and compose steps read NeedsCapture and the Region fields of
                        // these same entries.
                        for (int m = 0; m < normMonArray.Length; m++)
                        {
                            var nm = normMonArray[m];

                            float intersectLeft = Math.Max(viewportNormLeft, nm.NormalizedLeft);
                            float intersectRight = Math.Min(viewportNormRight, nm.NormalizedRight);

                            if (nm.NormalizedRight <= viewportNormLeft || nm.NormalizedLeft >= viewportNormRight)
                            {
                                nm.NeedsCapture = false;
                                continue;
                            }

                            nm.NeedsCapture = true;
                            intersectCount++;

                            // Convert to source coordinates
                            float srcLeft = (intersectLeft - nm.NormalizedLeft) * nm.InvScale;
                            float srcRight = (intersectRight - nm.NormalizedLeft) * nm.InvScale;

                            nm.RegionX = (int)Math.Floor(srcLeft);
                            nm.RegionWidth = (int)Math.Ceiling(srcRight) - nm.RegionX;
                            // Regions always cover the monitor's full height; only the horizontal
                            // extent is narrowed.
                            nm.RegionHeight = nm.SrcHeight;

                            // Clamp to bounds
                            if (nm.RegionX < 0) nm.RegionX = 0;
                            if (nm.RegionX + nm.RegionWidth > nm.SrcWidth)
                                nm.RegionWidth = nm.SrcWidth - nm.RegionX;
                        }

                        // Exactly one overlapping monitor selects region capture on the CPU path.
                        // With two or more, every overlapping monitor is captured in full. Zero
                        // overlaps also gives false.
                        bool singleMonitorOnly = intersectCount == 1;

                        // === CHECK IF GPU PATH CAN BE USED ===
                        bool useGpuPath = m_preferGpuCapture;
                        string gpuFallbackReason = null;

                        // The GPU path is used only if it is preferred and every overlapping
                        // capture has GPU acceleration on and a captured shader resource view. The
                        // first failing check ends the scan, and its reason is kept for the log.
                        if (useGpuPath)
                        {
                            // Check each capture state
                            for (int m = 0; m < captures.Count && useGpuPath; m++)
                            {
                                // Null or disposed captures, and monitors outside the viewport,
                                // are skipped by this check, so they never rule out the GPU path.
                                if (captures[m] != null && !captures[m].IsDisposed && normMonArray[m].NeedsCapture)
                                {
                                    if (!captures[m].UseGpuAcceleration)
                                    {
                                        useGpuPath = false;
                                        gpuFallbackReason = $"Monitor {m} GPU acceleration disabled";
                                    }
                                    else if (captures[m].GpuCapturedSRV == null)
                                    {
                                        useGpuPath = false;
                                        gpuFallbackReason = $"Monitor {m} GpuCapturedSRV is null";
                                    }
                                }
                            }

                            // Also verify same GPU
                            if (useGpuPath && captures.Count > 1)
                            {
                                // Every capture, overlapping or not, must report the same device
                                // object as captures[0], compared by reference. A null capture
                                // yields null through the null-conditional, fails the test, and so
                                // selects the CPU path.
                                var device0 = captures[0].GpuDevice;
                                for (int m = 1; m < captures.Count && useGpuPath; m++)
                                {
                                    if (captures[m]?.GpuDevice != device0)
                                    {
                                        useGpuPath = false;
                                        gpuFallbackReason = $"Monitor {m} has different GPU device";
                                    }
                                }
                            }
                        }
                        else
                        {
                            gpuFallbackReason = "GPU capture preference disabled";
                        }

                        // Log path selection on first iteration
                        if (!m_panoramicGpuPathLogged)
                        {
                            // The flag is never cleared here, so only the first pass's choice is
                            // logged, even if later passes switch paths.
                            m_panoramicGpuPathLogged = true;
                            if (useGpuPath)
                            {
                                Debug.LogEvent("Panoramic Screen: Using GPU composite path");
                            }
                            else
                            {
                                Debug.LogEvent($"Panoramic Screen: Using CPU composite path ({gpuFallbackReason})");
                            }
                        }

                        // === CAPTURE FROM INTERSECTING MONITORS ONLY ===
                        long captureStart = m_debugTimer.ElapsedTicks;
                        // Only entries flagged by the overlap test are captured, in monitor order.
                        for (int m = 0; m < captures.Count; m++)
                        {
                            if (captures[m] == null || captures[m].IsDisposed) continue;

                            var nm = normMonArray[m];
                            if (!nm.NeedsCapture) continue;

                            if (useGpuPath)
                            {
                                // GPU path: always capture full frame to GPU texture
                                nm.RegionX = 0;
                                // On the GPU path the region is reset to the whole monitor and the
                                // full frame goes to a texture, so the debug report counts whole
                                // monitors.
                                nm.RegionWidth = nm.SrcWidth;
                                nm.RegionHeight = nm.SrcHeight;
                                captures[m].CaptureToGpuTexture(); // Full frame capture
                            }
                            else if (singleMonitorOnly)
                            {
                                // Single-monitor regime: capture only region
                                int regionBufSize = nm.RegionWidth * nm.RegionHeight * 4;
                                // The byte count passed is RegionWidth×RegionHeight×4.
                                // ComposePanoramicFrameDirect reads this buffer with regionWidth
                                // as its row length and RegionX as its left edge.
                                captures[m].CaptureRegionToBuffer(
                                    capturePtrs[m],
                                    regionBufSize,
                                    nm.RegionX, 0,
                                    nm.RegionWidth, nm.RegionHeight);
                            }
                            else
                            {
                                // Multi-monitor regime: capture full frame
                                nm.RegionX = 0;
                                // Resetting the region to the full monitor tells the composer that
                                // this buffer's row length is SrcWidth.
                                nm.RegionWidth = nm.SrcWidth;
                                nm.RegionHeight = nm.SrcHeight;
                                int fullBufSize = nm.SrcWidth * nm.SrcHeight * 4;
                                captures[m].CaptureToBuffer(capturePtrs[m], fullBufSize);
                            }
                        }

                        long captureEnd = m_debugTimer.ElapsedTicks;
                        long composeStart = m_debugTimer.ElapsedTicks;

                        // === COMPOSE FRAME ===
                        bool gpuComposeSuccess = false;
                        if (useGpuPath)
                        {
                            // Get SRVs directly from ScreenCapture objects
                            SharpDX.Direct3D11.ShaderResourceView srv0 = normMonArray.Length > 0 ? captures[0].GpuCapturedSRV : null;
                            SharpDX.Direct3D11.ShaderResourceView srv1 = normMonArray.Length > 1 ? captures[1].GpuCapturedSRV : null;
                            SharpDX.Direct3D11.ShaderResourceView srv2 = normMonArray.Length > 2 ? captures[2].GpuCapturedSRV : null;
                            SharpDX.Direct3D11.ShaderResourceView srv3 = normMonArray.Length > 3 ? captures[3].GpuCapturedSRV : null;

                            // Only the first four monitors' views and layouts are passed, padded
                            // with null views and zero sizes, while the count argument is
                            // normMonArray.Length. The call is made on captures[0], whose device
                            // every capture shares on this path. It receives targetFrame, the
                            // viewport's left edge, invOutputScale, the YUV flag and the scaling
                            // mode.
                            gpuComposeSuccess = captures[0].ComposePanoramicGPU(
                                targetFrame,
                                currentViewportX,
                                invOutputScale,
                                srv0, normMonArray.Length > 0 ? normMonArray[0].NormalizedLeft : 0, normMonArray.Length > 0 ? normMonArray[0].NormalizedRight : 0, normMonArray.Length > 0 ? normMonArray[0].InvScale : 1, normMonArray.Length > 0 ? normMonArray[0].SrcWidth : 0, normMonArray.Length > 0 ? normMonArray[0].SrcHeight : 0,
                                srv1, normMonArray.Length > 1 ? normMonArray[1].NormalizedLeft : 0, normMonArray.Length > 1 ? normMonArray[1].NormalizedRight : 0, normMonArray.Length > 1 ? normMonArray[1].InvScale : 1, normMonArray.Length > 1 ? normMonArray[1].SrcWidth : 0, normMonArray.Length > 1 ? normMonArray[1].SrcHeight : 0,
                                srv2, normMonArray.Length > 2 ? normMonArray[2].NormalizedLeft : 0, normMonArray.Length > 2 ? normMonArray[2].NormalizedRight : 0, normMonArray.Length > 2 ? normMonArray[2].InvScale : 1, normMonArray.Length > 2 ? normMonArray[2].SrcWidth : 0, normMonArray.Length > 2 ? normMonArray[2].SrcHeight : 0,
                                srv3, normMonArray.Length > 3 ? normMonArray[3].NormalizedLeft : 0, normMonArray.Length > 3 ? normMonArray[3].NormalizedRight : 0, normMonArray.Length > 3 ? normMonArray[3].InvScale : 1, normMonArray.Length > 3 ? normMonArray[3].SrcWidth : 0, normMonArray.Length > 3 ? normMonArray[3].SrcHeight : 0,
                                normMonArray.Length,
                                m_needsYUVConversion,
                                m_outputScalingMode
                            );

                            // A failed composite is logged only the first time; the frame is then
                            // skipped below.
                            if (!gpuComposeSuccess && !m_panoramicGpuCompositeFailLogged)
                            {
                                m_panoramicGpuCompositeFailLogged = true;
                                Debug.LogEvent("Panoramic Screen: GPU composite failed, frame dropped");
                            }

                            // Draw cursor on panoramic frame
                            // Only needed if GPU composite succeeded - CPU path draws cursor in ComposePanoramicFrameDirect
                            if (gpuComposeSuccess && m_captureCursor)
                            {
                                // After a successful GPU composite, the cursor is drawn on the CPU
                                // through the frame's byte pointer. It uses the output cursor
                                // position computed earlier and the same YUV flag.
                                using (var bufferAccess = new SignalGenerator.BufferAccess(targetFrame))
                                {
                                    IntPtr framePtr = bufferAccess.FrameBytePtr;
                                    if (framePtr != IntPtr.Zero)
                                    {
                                        unsafe
                                        {
                                            byte* dest = (byte*)framePtr;
                                            int destRowBytes = targetFrame.GetRowBytes();
                                            DrawCursorOnPanoramicFrameDirect(
                                                dest, outputWidth, outputHeight, destRowBytes,
                                                cursorInOutputX, cursorInOutputY, m_needsYUVConversion);
                                        }
                                    }
                                }
                            }
                        }
                        if (!gpuComposeSuccess)
                        {
                            // The GPU path filled no CPU buffers this pass, so its frame is dropped.
                            if (useGpuPath) continue;
                            // This call is reached only when the GPU path was not chosen. A GPU
                            // failure skips to the next pass instead, so nothing is scheduled or
                            // timed for that frame.
                            ComposePanoramicFrameDirect(
                                targetFrame,
                                outputWidth, outputHeight,
                                currentViewportX, invOutputScale,
                                normMonArray, capturePtrs, monitorForNormalizedX,
                                cursorInOutputX, cursorInOutputY,
                                m_outputScalingMode);
                        }

                        long composeEnd = m_debugTimer.ElapsedTicks;
                        // Stopwatch ticks are converted to milliseconds as ticks × 1000 /
                        // Frequency.
                        double captureMs = (captureEnd - captureStart) * 1000.0 / Stopwatch.Frequency;
                        double composeMs = (composeEnd - composeStart) * 1000.0 / Stopwatch.Frequency;

                        // === DRAW FPS OVERLAY (if enabled) ===
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            // Use appropriate overlay function based on output format
                            if (!m_needsYUVConversion)
                            {
                                // BGRA format
                                DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                            }
                            else
                            {
                                // YUV format
                                DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                            }
                        }

                        // Send frame
                        ScheduleFrameDirectly(targetFrame);

                        // Update preview
                        ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));

                        // Debug output - every second
                        long iterEnd = m_debugTimer.ElapsedTicks;
                        // totalMs spans the whole pass, including the overlay, scheduling and
                        // queueing of the preview update. The update itself runs later on a pool
                        // thread.
                        double totalMs = (iterEnd - iterStart) * 1000.0 / Stopwatch.Frequency;

                        m_debugCaptureCount++;
                        // This is an exponential moving average with weight 0.05 per pass. From an
                        // average of 10 ms, one 30 ms pass raises it to 10×0.95 + 30×0.05 = 11 ms.
                        m_debugAvgCaptureMs = (m_debugAvgCaptureMs * 0.95) + (totalMs * 0.05);
                        if (totalMs > m_debugMaxCaptureMs) m_debugMaxCaptureMs = totalMs;
                        m_debugRawFrameMs = totalMs;

                        // The frame interval comes from the output timing: duration 1001 over
                        // timescale 60000 gives 16.68 ms. A pass longer than this counts as slow,
                        // and the counter is incremented atomically.
                        double intervalMs = m_frameDuration * 1000.0 / m_frameTimescale;
                        if (totalMs > intervalMs)
                        {
                            Interlocked.Increment(ref m_debugSlowFrameCount);
                        }

                        long now = m_debugTimer.ElapsedMilliseconds;
                        // The periodic report is written only while the FPS overlay is on, and at
                        // most once per kDebugReportIntervalMs.
                        if (m_showFpsOverlay && now - m_debugLastReportTime >= kDebugReportIntervalMs)
                        {
                            // Count actual monitors captured and total pixels
                            int capturedPixels = 0;
                            int totalPixels = 0;
                            for (int m = 0; m < normMonArray.Length; m++)
                            {
                                totalPixels += normMonArray[m].SrcWidth * normMonArray[m].SrcHeight;
                                if (normMonArray[m].NeedsCapture)
                                    capturedPixels += normMonArray[m].RegionWidth * normMonArray[m].RegionHeight;
                            }
                            // Share of desktop pixels not captured this pass. Example: only the
                            // 1920×1080 primary, captured in full, out of 1920×1080 plus 2560×1440
                            // gives 2,073,600×100/5,760,000 = 36 by integer division, reported as
                            // -64%. The Region fields hold the last capture's extent, which is
                            // full size on the GPU and multi-monitor paths.
                            int reductionPct = totalPixels > 0 ? 100 - (capturedPixels * 100 / totalPixels) : 0;
                            string captureMode = singleMonitorOnly ? "REGION" : "FULL";
                            Debug.LogEvent(
                                $"PAN: total={totalMs:F1}ms (cap={captureMs:F1} comp={composeMs:F1}) " +
                                $"avg={m_debugAvgCaptureMs:F1}ms interval={intervalMs:F1}ms " +
                                $"slow={m_debugSlowFrameCount} fps={m_currentFps:F1} " +
                                $"{captureMode} {capturedPixels / 1000}K/{totalPixels / 1000}K px (-{reductionPct}%)");
                            m_debugLastReportTime = now;
                        }

                        // Update FPS tracking (once per captured frame, after overlay is drawn)
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            m_fpsFrameCount++;
                            m_fpsOverlayTotalFrames++;

                            // Recalculate FPS every 500ms
                            if (m_fpsStopwatch.ElapsedMilliseconds >= 500)
                            {
                                // FPS is recomputed once at least 500 ms have passed. For example,
                                // 31 frames over 510 ms gives 60.8 fps; the count and stopwatch
                                // then restart.
                                m_currentFps = (m_fpsFrameCount * 1000.0) / m_fpsStopwatch.ElapsedMilliseconds;
                                m_fpsFrameCount = 0;
                                m_fpsStopwatch.Restart();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Any ObjectDisposedException raised during a pass ends the loop.
                        break;
                    }
                    catch (AccessViolationException)
                    {
                        Debug.LogError("Panoramic Screen: AccessViolationException - exiting thread");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other errors end the loop only if capture has been stopped. Otherwise,
                        // messages containing E_FAIL or Access is denied are not logged, and the
                        // next pass starts after 1 ms.
                        if (!m_screenCaptureRunning) break;
                        if (!ex.Message.Contains("E_FAIL") && !ex.Message.Contains("Access is denied"))
                        {
                            Debug.LogError($"Panoramic Screen error: {ex.Message}");
                        }
                        Thread.Sleep(1);
                    }
                }
            }
            finally
            {
                // Cleanup pinned memory
                for (int m = 0; m < pinnedHandles.Length; m++)
                {
                    // The handles are freed only after the loop ends, so the buffers stay at fixed
                    // addresses for every capture and compose call.
                    if (pinnedHandles[m].IsAllocated)
                        pinnedHandles[m].Free();
                }
            }

            Debug.LogEvent("Panoramic Screen capture thread exited");
        }

        /// <summary>
        /// Renders the viewport from the pinned CPU buffers into destFrame. Output pixel (outX,
        /// outY) maps to normalized X = viewportXNormalized + outX×invOutputScale and normalized
        /// row outY×invOutputScale. The lookup table picks the monitor, and the position is
        /// converted into that monitor's buffer and sampled. Pixels that fall outside the panorama,
        /// a monitor or its buffer are not written and keep the frame's previous bytes. Output is
        /// ARGB, or UYVY when m_needsYUVConversion is set, and the cursor is drawn last.
        /// </summary>
        private void ComposePanoramicFrameDirect(
            IDeckLinkMutableVideoFrame destFrame,
            int outputWidth, int outputHeight,
            float viewportXNormalized, float invOutputScale,
            NormalizedMonitorInfo[] normMonArray, IntPtr[] capturePtrs, int[] monitorForNormalizedX,
            int cursorInOutputX, int cursorInOutputY,
            ScreenCaptureDXGI.ScalingMode scalingMode)
        {
            using (var bufferAccess = new SignalGenerator.BufferAccess(destFrame))
            {
                IntPtr framePtr = bufferAccess.FrameBytePtr;
                // With no frame pointer the method returns before composing or drawing the cursor.
                if (framePtr == IntPtr.Zero)
                    return;

                unsafe
                {
                    byte* dest = (byte*)framePtr;
                    int destRowBytes = destFrame.GetRowBytes();

                    // Determine if YUV conversion is needed
                    bool isYUV = m_needsYUVConversion;

                    int lookupLen = monitorForNormalizedX.Length;

                // Process pixels - for each destination pixel, determine source pixel
                Parallel.For(0, outputHeight, outY =>
                {
                    // Rows are split across Parallel.For workers, and each row is written by
                    // exactly one worker. The UYVY pair handling below stays within the row, so
                    // workers never write the same bytes.
                    byte* destRow = dest + (outY * destRowBytes);

                    for (int outX = 0; outX < outputWidth; outX++)
                    {
                        // Convert output position to normalized X position
                        // normalizedX spans the entire desktop width
                        float normalizedX = viewportXNormalized + (outX * invOutputScale);

                        // Find which monitor this X belongs to using lookup table
                        int lookupIdx = (int)normalizedX;
                        if (lookupIdx < 0 || lookupIdx >= lookupLen)
                            continue; // Outside desktop bounds, leave black

                        // Example: a viewport at 1410 with invOutputScale 1 puts outX 600 at
                        // normalized 2010, whose table entry selects monitor 1.
                        int monIdx = monitorForNormalizedX[lookupIdx];
                        if (monIdx < 0)
                            continue; // No monitor covers this position

                        var nm = normMonArray[monIdx];

                        // Check if monitor has captured buffer data
                        if (capturePtrs[monIdx] == IntPtr.Zero)
                            continue;

                        var mon = nm.Original;
                        int srcWidth = nm.SrcWidth;
                        int srcHeight = nm.SrcHeight;

                        // Convert normalized X back to native monitor X
                        float posInMonNormalizedX = normalizedX - nm.NormalizedLeft;
                        // Native X within the monitor: 2010 - 1920 = 90 normalized units × 1.3333
                        // gives native 120. srcX is recomputed from posInMonNormalizedX after the
                        // branches below.
                        int srcX = (int)(posInMonNormalizedX * nm.InvScale);

                        // === VERTICAL POSITION: Where is this output pixel relative to monitor region? ===
                        float posFromRegionTop;
                        // regionX and regionWidth describe the buffer's layout: the captured
                        // region's left edge and its row length in pixels.
                        int regionX = nm.RegionX;
                        int regionWidth = nm.RegionWidth;

                        // The three branches produce the vertical source position for full-buffer
                        // monitors and for the one-monitor region buffer. The region buffer holds
                        // the monitor's full height, so all three take the same row.
                        if (!nm.NeedsCapture)
                        {
                            // Monitor NOT in capture region: center on primary monitor height
                            // Calculate vertical offset so the desktop is centered vertically
                            float normalizedTop = 0;
                            // The buffer row is found by taking the normalized row
                            // outY×invOutputScale, subtracting the monitor's top scaled to
                            // normalized units and truncated, then multiplying by InvScale.
                            // Example: a 0.75-scale monitor at desktop Top -360 has offset -270.
                            // Output row 0 at invOutputScale 1 then reads native row 270/0.75 =
                            // 360, the row level with desktop Y 0.
                            float nativeTopInNormalized = mon.Top * nm.Scale;

                            // The primary monitor top is at normalized Y = 0
                            // This monitor's top is at nativeTopInNormalized
                            // Offset = difference between them (positive means this monitor is below primary)
                            float verticalOffset = nativeTopInNormalized - normalizedTop;

                            // posFromRegionTop = normalized row - verticalOffset gives position within this monitor's content
                            posFromRegionTop = outY * invOutputScale - (int)verticalOffset;
                            // A monitor outside the viewport this pass is read with full-monitor
                            // layout: origin 0 and row length SrcWidth.
                            regionX = 0;
                            regionWidth = srcWidth;
                        }
                        else if (regionWidth < srcWidth)
                        {
                            // Single-monitor regime: capture buffer contains only the intersection region
                            // The region is horizontally centered within the monitor's normalized bounds
                            // Vertical position is relative to region top (float to preserve sub-pixel precision)
                            posFromRegionTop = outY * invOutputScale - (int)(mon.Top * nm.Scale);
                            posInMonNormalizedX = normalizedX - nm.NormalizedLeft;
                        }
                        else
                        {
                            // Multi-monitor regime: full capture buffer for this monitor
                            // Use custom vertical centering for all non-capture monitors
                            float normalizedTop = 0;
                            float nativeTopInNormalized = mon.Top * nm.Scale;
                            float verticalOffset = nativeTopInNormalized - normalizedTop;
                            posFromRegionTop = outY * invOutputScale - (int)verticalOffset;
                        }

                        srcX = (int)(posInMonNormalizedX * nm.InvScale);
                        // Both casts truncate, so the native pixel at or left of, and at or above,
                        // the exact position is used.
                        int srcY = (int)(posFromRegionTop * nm.InvScale);

                        // Clamp to buffer bounds (use region dimensions, not full monitor dimensions)
                        if (srcX < regionX) srcX = regionX;
                        // A position left of the region is clamped to the region's first column,
                        // while one right of it is skipped. Rows above the monitor clamp to row 0,
                        // so the area above a lower-placed monitor repeats its top row; rows below
                        // the monitor are skipped.
                        if (srcX >= regionX + regionWidth) continue;
                        if (srcY < 0) srcY = 0;
                        if (srcY >= srcHeight) continue;

                        // Sample source pixel
                        byte* pixelSrc = (byte*)capturePtrs[monIdx];

                        // Compute buffer index relative to region origin
                        // Single-monitor: srcX=2450, regionX=2400, bufferX=50 → index at byte 200ish
                        // Multi-monitor: srcX=0, regionX=0, bufferX=0 → index at byte 0
                        int bufferX = srcX - regionX;
                        // Index within the packed buffer. For a region at RegionX 1410 with width
                        // 510, srcX 1500 gives bufferX 90 and a row length of 510 pixels.
                        int srcIdx = (srcY * regionWidth + bufferX) * 4;

                        // Safety check against buffer bounds
                        int pixelBufSize = regionWidth * srcHeight * 4;
                        // Last guard against reading past regionWidth×srcHeight pixels of this
                        // buffer.
                        if (srcIdx < 0 || srcIdx + 3 >= pixelBufSize)
                        {
                            // Skip pixel if out of bounds
                            continue;
                        }

                        int pixelDestBase = outX * 4;

                        int finalB, finalG, finalR;

                        // Nearest neighbour reads the pixel already located. The other modes go
                        // through SamplePixel with fractional coordinates relative to the buffer.
                        if (scalingMode == ScreenCaptureDXGI.ScalingMode.NearestNeighbor)
                        {
                            // Fast path: direct pixel copy
                            finalB = pixelSrc[srcIdx];
                            finalG = pixelSrc[srcIdx + 1];
                            finalR = pixelSrc[srcIdx + 2];
                        }
                        else
                        {
                            // Sample with scaling mode - need float source coordinates
                            // Calculate full float position for accurate sub-pixel sampling
                            float floatSrcX = bufferX + (posInMonNormalizedX * nm.InvScale - (int)(posInMonNormalizedX * nm.InvScale));
                            // floatSrcX is bufferX plus the fractional part of the native X, and
                            // floatSrcY keeps the fraction of the native row. The samplers clamp
                            // taps to this buffer's edges, so taps near a region edge repeat its
                            // border pixels rather than reading the neighbouring monitor.
                            float floatSrcY = posFromRegionTop * nm.InvScale;

                            SamplePixel(pixelSrc, regionWidth, srcHeight, floatSrcX, floatSrcY,
                                scalingMode, out finalR, out finalG, out finalB);
                        }

                        if (isYUV)
                        {
                            // Convert to UYVY for DeckLink
                            int pairX = outX & ~1; // Align to pair
                            // UYVY uses two bytes per pixel, so outX 5 belongs to the pair at 4,
                            // whose 4-byte group starts at byte 8. With an odd outputWidth the
                            // last pixel's partner is itself, because pX1 is clamped to
                            // outputWidth-1.
                            int pairOffset = pairX * 2;

                            // Get pixels for conversion
                            int pX0 = pairX, pX1 = Math.Min(pairX + 1, outputWidth - 1);

                            // Gather both pixels of this pair
                            int b0, g0, r0, b1, g1, r1;
                            // The other pixel in the pair is fetched directly from its source
                            if (outX == pX0 || outX == pX1)
                            {
                                // This pixel
                                if (outX == pX0) { b0 = finalB; g0 = finalG; r0 = finalR; }
                                else { b0 = pixelSrc[srcIdx]; g0 = pixelSrc[srcIdx + 1]; r0 = pixelSrc[srcIdx + 2]; }

                                // Other pixel in pair - fetch directly
                                int otherX = (outX == pX0) ? pX1 : pX0;
                                // Both pixels of a pair write the whole group, and the odd pixel,
                                // processed later in the row, writes last. When outX is the odd
                                // pixel, its own colour is read from the buffer directly rather
                                // than from finalR/G/B. The partner repeats the main pixel's
                                // lookup, branch choice and bounds checks, but always samples by
                                // nearest neighbour; if any check fails the partner is black.
                                float otherNormX = viewportXNormalized + (otherX * invOutputScale);
                                int otherLookupIdx = (int)otherNormX;
                                if (otherLookupIdx >= 0 && otherLookupIdx < lookupLen)
                                {
                                    int otherMonIdx = monitorForNormalizedX[otherLookupIdx];
                                    if (otherMonIdx >= 0 && capturePtrs[otherMonIdx] != IntPtr.Zero)
                                    {
                                        var otherNm = normMonArray[otherMonIdx];
                                        var otherMon = otherNm.Original;
                                        int otherSrcWidth = otherNm.SrcWidth;
                                        int otherSrcHeight = otherNm.SrcHeight;
                                        float otherPosInMonNormalizedX = otherNormX - otherNm.NormalizedLeft;
                                        int otherSrcX = (int)(otherPosInMonNormalizedX * otherNm.InvScale);
                                        float otherPosFromRegionTop;
                                        int otherRegionX = otherNm.RegionX;
                                        int otherRegionWidth = otherNm.RegionWidth;

                                        if (!otherNm.NeedsCapture)
                                        {
                                            float otherNormalizedTop = 0;
                                            float otherNativeTopInNormalized = otherMon.Top * otherNm.Scale;
                                            float otherVerticalOffset = otherNativeTopInNormalized - otherNormalizedTop;
                                            otherPosFromRegionTop = outY * invOutputScale - (int)otherVerticalOffset;
                                            otherRegionX = 0;
                                            otherRegionWidth = otherSrcWidth;
                                        }
                                        else if (otherRegionWidth < otherSrcWidth)
                                        {
                                            otherPosFromRegionTop = outY * invOutputScale - (int)(otherMon.Top * otherNm.Scale);
                                            otherPosInMonNormalizedX = otherNormX - otherNm.NormalizedLeft;
                                            otherSrcX = (int)(otherPosInMonNormalizedX * otherNm.InvScale);
                                        }
                                        else
                                        {
                                            float otherNormalizedTop = 0;
                                            float otherNativeTopInNormalized = otherMon.Top * otherNm.Scale;
                                            float otherVerticalOffset = otherNativeTopInNormalized - otherNormalizedTop;
                                            otherPosFromRegionTop = outY * invOutputScale - (int)otherVerticalOffset;
                                        }

                                        int otherSrcY = (int)(otherPosFromRegionTop * otherNm.InvScale);

                                        if (otherSrcX >= otherRegionX && otherSrcX < otherRegionX + otherRegionWidth &&
                                            otherSrcY >= 0 && otherSrcY < otherSrcHeight)
                                        {
                                            byte* otherPixelSrc = (byte*)capturePtrs[otherMonIdx];
                                            int otherBufferX = otherSrcX - otherRegionX;
                                            int otherSrcIdx = (otherSrcY * otherRegionWidth + otherBufferX) * 4;
                                            int otherPixelBufSize = otherRegionWidth * otherSrcHeight * 4;
                                            if (otherSrcIdx >= 0 && otherSrcIdx + 3 < otherPixelBufSize)
                                            {
                                                b1 = otherPixelSrc[otherSrcIdx];
                                                g1 = otherPixelSrc[otherSrcIdx + 1];
                                                r1 = otherPixelSrc[otherSrcIdx + 2];
                                            }
                                            else { b1 = g1 = r1 = 0; }
                                        }
                                        else { b1 = g1 = r1 = 0; }
                                    }
                                    else { b1 = g1 = r1 = 0; }
                                }
                                else { b1 = g1 = r1 = 0; }
                            }
                            else continue;

                            // Convert to UYVY (Y U Y V), BT.709 limited range as in the GPU composite
                            int py0 = 16 + (int)(0.1826 * r0 + 0.6142 * g0 + 0.0620 * b0);
                            // Luma is 16 + 0.1826R + 0.6142G + 0.0620B, truncated, so black gives
                            // 16 and white gives 16 + 218 = 234. Chroma uses the summed
                            // contributions of both pixels times 0.5 plus 128, so any grey pair
                            // gives 128 for both cb and cr.
                            int py1 = 16 + (int)(0.1826 * r1 + 0.6142 * g1 + 0.0620 * b1);
                            int cb = (int)((-0.1006 * (r0 + r1) - 0.3386 * (g0 + g1) + 0.4392 * (b0 + b1)) * 0.5 + 128);
                            int cr = (int)((0.4392 * (r0 + r1) - 0.3989 * (g0 + g1) - 0.0403 * (b0 + b1)) * 0.5 + 128);

                            // UYVY: Cb Y0 Cr Y1
                            // Layout: [U][Y0][V][Y1]
                            // Byte index:  0   1   2   3
                            // Pixel 0 occupies bytes 0,1. Pixel 1 occupies bytes 2,3.

                            // Write all 4 bytes at once if this is the pair start
                            if (outX == pairX)
                            {
                                destRow[pairOffset] = (byte)cb;       // U
                                destRow[pairOffset + 1] = (byte)py0;  // Y0
                                destRow[pairOffset + 2] = (byte)cr;  // V
                                destRow[pairOffset + 3] = (byte)py1; // Y1
                            }
                            else
                            {
                                // Second pixel of the pair: this pixel is Y1, the other pixel is Y0
                                destRow[pairOffset] = (byte)cb;       // U
                                // Here r0/g0/b0 came from this odd pixel and r1/g1/b1 from its
                                // even partner, so the lumas are swapped back to keep the even
                                // pixel in Y0.
                                destRow[pairOffset + 1] = (byte)py1;  // Y0
                                destRow[pairOffset + 2] = (byte)cr;  // V
                                destRow[pairOffset + 3] = (byte)py0; // Y1
                            }
                        }
                        else
                        {
                            // ARGB output, bytes A, R, G, B
                            destRow[pixelDestBase] = 255; // Alpha
                            destRow[pixelDestBase + 1] = (byte)finalR;
                            destRow[pixelDestBase + 2] = (byte)finalG;
                            destRow[pixelDestBase + 3] = (byte)finalB;
                        }
                    }
                });

                    // The cursor is drawn only after Parallel.For has finished every row, so it
                    // lies over the composed image.
                    if (m_captureCursor)
                    {
                        DrawCursorOnPanoramicFrameDirect(dest, outputWidth, outputHeight, destRowBytes,
                            cursorInOutputX, cursorInOutputY, isYUV);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches to the sampler for the given mode; any mode other than the three listed falls
        /// back to nearest neighbour. Every sampler reads BGRA at 4 bytes per pixel with rows of
        /// width pixels, and returns R, G and B in 0–255.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void SamplePixel(byte* src, int width, int height, float x, float y,
            ScreenCaptureDXGI.ScalingMode mode, out int r, out int g, out int b)
        {
            switch (mode)
            {
                case ScreenCaptureDXGI.ScalingMode.Bilinear:
                    SampleBilinear(src, width, height, x, y, out r, out g, out b);
                    break;
                case ScreenCaptureDXGI.ScalingMode.Bicubic:
                    SampleBicubic(src, width, height, x, y, out r, out g, out b);
                    break;
                case ScreenCaptureDXGI.ScalingMode.Lanczos:
                    SampleLanczos(src, width, height, x, y, out r, out g, out b);
                    break;
                default: // NearestNeighbor
                    SampleNearest(src, width, height, x, y, out r, out g, out b);
                    break;
            }
        }

        /// <summary>
        /// Truncates to the pixel containing (x, y) and clamps it to the buffer, so (10.9, -0.3)
        /// reads pixel (10, 0).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void SampleNearest(byte* src, int width, int height, float x, float y, out int r, out int g, out int b)
        {
            int ix = (int)x;
            int iy = (int)y;
            if (ix < 0) ix = 0;
            if (ix >= width) ix = width - 1;
            if (iy < 0) iy = 0;
            if (iy >= height) iy = height - 1;

            int idx = (iy * width + ix) * 4;
            b = src[idx];
            g = src[idx + 1];
            r = src[idx + 2];
        }

        /// <summary>
        /// Blends the 2×2 block at (x0, y0) with area weights. Example x = 10.25, y = 4.5: columns
        /// 10 and 11 are weighted 0.75 and 0.25, rows 4 and 5 are weighted 0.5 each, so w00 =
        /// 0.375. Taps past the last column or row clamp to the edge pixel, and x or y at or below
        /// -1 snaps to index 0 with no blend. Adding 0.5 before truncation rounds to the nearest
        /// integer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe void SampleBilinear(byte* src, int width, int height, float x, float y, out int r, out int g, out int b)
        {
            int x0 = (int)x;
            int y0 = (int)y;
            float fx = x - x0;
            float fy = y - y0;

            int x1 = x0 + 1;
            int y1 = y0 + 1;
            if (x0 < 0) { x0 = 0; fx = 0; }
            if (y0 < 0) { y0 = 0; fy = 0; }
            if (x1 >= width) x1 = width - 1;
            if (y1 >= height) y1 = height - 1;
            if (x0 >= width) x0 = width - 1;
            if (y0 >= height) y0 = height - 1;

            // Sample 4 pixels (BGRA format, 4 bytes per pixel)
            int stride = width * 4;
            byte* p00 = src + y0 * stride + x0 * 4;
            byte* p10 = src + y0 * stride + x1 * 4;
            byte* p01 = src + y1 * stride + x0 * 4;
            byte* p11 = src + y1 * stride + x1 * 4;

            // Bilinear blend each channel (BGRA: 0=B, 1=G, 2=R)
            float w00 = (1 - fx) * (1 - fy);
            float w10 = fx * (1 - fy);
            float w01 = (1 - fx) * fy;
            float w11 = fx * fy;

            b = (int)(p00[0] * w00 + p10[0] * w10 + p01[0] * w01 + p11[0] * w11 + 0.5f);
            g = (int)(p00[1] * w00 + p10[1] * w10 + p01[1] * w01 + p11[1] * w11 + 0.5f);
            r = (int)(p00[2] * w00 + p10[2] * w10 + p01[2] * w01 + p11[2] * w11 + 0.5f);

            // Clamp
            if (r < 0) r = 0; else if (r > 255) r = 255;
            if (g < 0) g = 0; else if (g > 255) g = 255;
            if (b < 0) b = 0; else if (b > 255) b = 255;
        }

        /// <summary>
        /// Catmull-Rom cubic kernel (Keys, a = -0.5). It is 1 at distance 0 and 0 at distance 1 and
        /// from 2 outward, and negative between 1 and 2; for example 0.5625 at 0.5 and -0.0625 at
        /// 1.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float CubicWeight(float x)
        {
            x = Math.Abs(x);
            if (x < 1)
                return ((1.5f * x - 2.5f) * x * x + 1);
            else if (x < 2)
                return ((-0.5f * x + 2.5f) * x - 4) * x + 2;
            return 0;
        }

        /// <summary>
        /// Weighted sum over the 4×4 neighbourhood from (x0-1, y0-1) to (x0+2, y0+2) using
        /// separable CubicWeight, divided by the total weight so the weights sum to 1. Taps outside
        /// the buffer clamp to the edge pixel. At whole-number coordinates only the centre tap has
        /// weight, so the pixel comes back unchanged.
        /// </summary>
        private static unsafe void SampleBicubic(byte* src, int width, int height, float x, float y, out int r, out int g, out int b)
        {
            int x0 = (int)x;
            int y0 = (int)y;
            float dx = x - x0;
            float dy = y - y0;

            float sumR = 0, sumG = 0, sumB = 0, sumW = 0;
            int stride = width * 4;

            for (int m = -1; m <= 2; m++)
            {
                int yy = y0 + m;
                if (yy < 0) yy = 0;
                if (yy >= height) yy = height - 1;

                float wy = CubicWeight(dy - m);

                for (int n = -1; n <= 2; n++)
                {
                    int xx = x0 + n;
                    if (xx < 0) xx = 0;
                    if (xx >= width) xx = width - 1;

                    float w = CubicWeight(dx - n) * wy;
                    byte* p = src + yy * stride + xx * 4;
                    sumB += p[0] * w;
                    sumG += p[1] * w;
                    sumR += p[2] * w;
                    sumW += w;
                }
            }

            // If the weights sum to zero or less, black is returned. The negative lobes can push
            // results outside 0–255, which is why the clamp follows.
            if (sumW > 0)
            {
                r = (int)(sumR / sumW + 0.5f);
                g = (int)(sumG / sumW + 0.5f);
                b = (int)(sumB / sumW + 0.5f);
            }
            else
            {
                r = g = b = 0;
            }

            if (r < 0) r = 0; else if (r > 255) r = 255;
            if (g < 0) g = 0; else if (g > 255) g = 255;
            if (b < 0) b = 0; else if (b > 255) b = 255;
        }

        /// <summary>
        /// Lanczos kernel sinc(x)·sinc(x/a), with sinc(t) = sin(πt)/(πt). It is 1 at 0, and 0 at
        /// every other integer and wherever |x| ≥ a.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float LanczosWeight(float x, int a)
        {
            if (x == 0) return 1;
            if (Math.Abs(x) >= a) return 0;
            float pix = x * (float)Math.PI;
            float pixOverA = pix / a;
            return (float)(Math.Sin(pix) / pix * Math.Sin(pixOverA) / pixOverA);
        }

        /// <summary>
        /// Lanczos-3 resampling over 6×6 taps at offsets -2 to 3 around (x0, y0). The result is
        /// normalized by the weight sum and clamped at buffer edges, as in the bicubic sampler. The
        /// tap at offset 3 has weight only when the fraction is above zero, since dx - 3 equals -3
        /// when dx is 0.
        /// </summary>
        private static unsafe void SampleLanczos(byte* src, int width, int height, float x, float y, out int r, out int g, out int b)
        {
            int x0 = (int)x;
            int y0 = (int)y;
            float dx = x - x0;
            float dy = y - y0;

            float sumR = 0, sumG = 0, sumB = 0, sumW = 0;
            const int a = 3;
            int stride = width * 4;

            for (int m = -a + 1; m <= a; m++)
            {
                int yy = y0 + m;
                if (yy < 0) yy = 0;
                if (yy >= height) yy = height - 1;

                float wy = LanczosWeight(dy - m, a);

                for (int n = -a + 1; n <= a; n++)
                {
                    int xx = x0 + n;
                    if (xx < 0) xx = 0;
                    if (xx >= width) xx = width - 1;

                    float w = LanczosWeight(dx - n, a) * wy;
                    byte* p = src + yy * stride + xx * 4;
                    sumB += p[0] * w;
                    sumG += p[1] * w;
                    sumR += p[2] * w;
                    sumW += w;
                }
            }

            // If the weights sum to zero or less, black is returned; otherwise each channel is
            // rounded and then clamped to 0–255.
            if (sumW > 0)
            {
                r = (int)(sumR / sumW + 0.5f);
                g = (int)(sumG / sumW + 0.5f);
                b = (int)(sumB / sumW + 0.5f);
            }
            else
            {
                r = g = b = 0;
            }

            if (r < 0) r = 0; else if (r > 255) r = 255;
            if (g < 0) g = 0; else if (g > 255) g = 255;
            if (b < 0) b = 0; else if (b > 255) b = 255;
        }
    }
}
