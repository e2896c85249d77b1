/*
 * Runs a dedicated capture loop that grabs two to four monitors through their DXGI capture objects
 * and composites them into one shared output frame in RGB or YUV form. It draws the cursor and an
 * optional FPS overlay, passes the frame to ScheduleFrameDirectly and queues a preview copy. Each
 * pass picks a path: GPU textures composited on the GPU when every active monitor shares one
 * accelerated device, otherwise pinned CPU buffers composited on the GPU or the CPU. Fields such
 * as m_screenCaptureRunning, m_forceBlackFill and m_needsYUVConversion are read on every pass.
 * Timing statistics and FPS counters are updated after each scheduled frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using DeckLinkAPI;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ScreenLink
{
    public partial class MainWindow : Window
    {
        #region Multi-Monitor Capture

        /// <summary>
        /// Expects m_screenCaptureDXGI, m_screenCaptureDXGI2 and m_videoFrameScreenCapture to be
        /// set before the thread starts, because the first two are read for GpuDevice before any
        /// null test. The multi-monitor buffers are expected to hold at least SourceWidth *
        /// SourceHeight * 4 bytes for their monitor, since they are pinned once and written through
        /// raw pointers.
        /// </summary>
        private void MultiMonitorCaptureThreadProc()
        {
            // Boost thread priority for capture - run as high as safely possible
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // Capture local references to avoid race condition when threads are stopped
            var captureDXGI = m_screenCaptureDXGI;
            var captureDXGI2 = m_screenCaptureDXGI2;
            var captureDXGI3 = m_screenCaptureDXGI3;
            var captureDXGI4 = m_screenCaptureDXGI4;
            // Every composite, cursor draw and schedule call below writes into this single frame
            // object, which is reused on every pass.
            var targetFrame = m_videoFrameScreenCapture;

            // GPU path is determined dynamically per-frame since GPU can recover from temporary failures

            // Initial GPU device check
            bool allMonitorsOnSameGpu = captureDXGI.GpuDevice == captureDXGI2.GpuDevice &&
                                        (captureDXGI3 == null || captureDXGI3.GpuDevice == captureDXGI.GpuDevice) &&
                                        (captureDXGI4 == null || captureDXGI4.GpuDevice == captureDXGI.GpuDevice);
            // Checks for a shared device before it looks at any acceleration flag. A null third or
            // fourth capture passes both tests, so two monitors on one accelerated GPU are enough
            // to allow the texture path.
            bool allMonitorsHaveGpu = allMonitorsOnSameGpu &&
                                      captureDXGI.UseGpuAcceleration && captureDXGI2.UseGpuAcceleration &&
                                      (captureDXGI3 == null || captureDXGI3.UseGpuAcceleration) &&
                                      (captureDXGI4 == null || captureDXGI4.UseGpuAcceleration);

            // Pinned buffer pointers for CPU capture path
            GCHandle handle1 = default(GCHandle);
            GCHandle handle2 = default(GCHandle);
            GCHandle handle3 = default(GCHandle);
            GCHandle handle4 = default(GCHandle);
            // These pointers stay IntPtr.Zero when the matching buffer is null or its monitor is
            // beyond m_multiMonitorCount. The CPU path tests pBuffer3 and pBuffer4 for this before
            // capturing.
            IntPtr pBuffer1 = IntPtr.Zero;
            IntPtr pBuffer2 = IntPtr.Zero;
            IntPtr pBuffer3 = IntPtr.Zero;
            IntPtr pBuffer4 = IntPtr.Zero;

            // Pinning once for the whole life of the thread keeps each array at a fixed address,
            // so the pointers passed to CaptureToBuffer stay valid across passes. The finally
            // block at the end releases the pins.
            if (m_multiMonitorBuffer1 != null)
            {
                handle1 = GCHandle.Alloc(m_multiMonitorBuffer1, GCHandleType.Pinned);
                pBuffer1 = handle1.AddrOfPinnedObject();
            }
            if (m_multiMonitorBuffer2 != null)
            {
                handle2 = GCHandle.Alloc(m_multiMonitorBuffer2, GCHandleType.Pinned);
                pBuffer2 = handle2.AddrOfPinnedObject();
            }
            // Buffers 3 and 4 are pinned only when m_multiMonitorCount, as read at this point,
            // includes that monitor.
            if (m_multiMonitorBuffer3 != null && m_multiMonitorCount >= 3)
            {
                handle3 = GCHandle.Alloc(m_multiMonitorBuffer3, GCHandleType.Pinned);
                pBuffer3 = handle3.AddrOfPinnedObject();
            }
            if (m_multiMonitorBuffer4 != null && m_multiMonitorCount >= 4)
            {
                handle4 = GCHandle.Alloc(m_multiMonitorBuffer4, GCHandleType.Pinned);
                pBuffer4 = handle4.AddrOfPinnedObject();
            }

            bool needYUVClear = true;  // Clear YUV buffer on first frame

            try
            {
                // The local references are never reassigned. Inside the loop, only
                // m_screenCaptureRunning turning false or a break in the handlers below can end
                // it.
                while (m_screenCaptureRunning && captureDXGI != null && captureDXGI2 != null && targetFrame != null)
                {
                    try
                    {
                        // Check if reconfiguration requested black fill
                        if (m_forceBlackFill)
                        {
                            // A request from elsewhere to blank the output becomes a one-time
                            // clear for the next composite. The flag is consumed here, so each
                            // request triggers a single clear.
                            needYUVClear = true;
                            m_forceBlackFill = false;
                        }
                        // Marks the start of the capture phase, and convertStart marks its end.
                        // Both are m_debugTimer ticks, converted to milliseconds further down with
                        // Stopwatch.Frequency.
                        long captureStart = m_debugTimer.ElapsedTicks;

                        bool frame1Updated;
                        bool frame2Updated;
                        // Frames 3 and 4 start as false, so unused monitors count as unchanged in
                        // the skip test below.
                        bool frame3Updated = false;
                        bool frame4Updated = false;
                        bool usingGPU;

                        // Capture frames - dynamically check GPU availability each iteration
                        // This allows recovery from transient GPU copy failures
                        bool gpuAvailable1 = captureDXGI.UseGpuAcceleration;
                        bool gpuAvailable2 = captureDXGI2.UseGpuAcceleration;

                        // Monitors 3 and 4 count through allMonitorsHaveGpu (one device, GPU
                        // capture on), which is checked once when the thread starts.
                        if (allMonitorsHaveGpu && gpuAvailable1 && gpuAvailable2)
                        {
                            // GPU path: frames captured as GPU textures
                            bool cap1 = captureDXGI.CaptureToGpuTexture();
                            bool cap2 = captureDXGI2.CaptureToGpuTexture();
                            // The && short-circuits, so CaptureToGpuTexture is not called for a
                            // monitor outside m_multiMonitorCount or without a capture object, and
                            // its flag stays false.
                            bool cap3 = (m_multiMonitorCount >= 3 && captureDXGI3 != null) && captureDXGI3.CaptureToGpuTexture();
                            bool cap4 = (m_multiMonitorCount >= 4 && captureDXGI4 != null) && captureDXGI4.CaptureToGpuTexture();
                            frame1Updated = cap1;
                            frame2Updated = cap2;
                            frame3Updated = cap3;
                            frame4Updated = cap4;
                            // Tells the composite stage that this pass's pixels exist only as GPU
                            // textures and not in the pinned buffers.
                            usingGPU = true;
                        }
                        else
                        {
                            // CPU fallback: frames captured to pinned buffers
                            int buffer1Size = captureDXGI.SourceWidth * captureDXGI.SourceHeight * 4;
                            // Uses four bytes per pixel. For example, a 1920x1080 source gives
                            // 1920 * 1080 * 4 = 8,294,400 bytes, which is the amount
                            // CaptureToBuffer is allowed to write through the pinned pointer.
                            int buffer2Size = captureDXGI2.SourceWidth * captureDXGI2.SourceHeight * 4;

                            bool cap1 = captureDXGI.CaptureToBuffer(pBuffer1, buffer1Size);
                            bool cap2 = captureDXGI2.CaptureToBuffer(pBuffer2, buffer2Size);

                            // Monitor 3 is captured only if it is in use, has a capture object and
                            // its buffer was pinned at start. The same rule applies to monitor 4
                            // below.
                            if (m_multiMonitorCount >= 3 && captureDXGI3 != null && pBuffer3 != IntPtr.Zero)
                            {
                                int buffer3Size = captureDXGI3.SourceWidth * captureDXGI3.SourceHeight * 4;
                                frame3Updated = captureDXGI3.CaptureToBuffer(pBuffer3, buffer3Size);
                            }

                            if (m_multiMonitorCount >= 4 && captureDXGI4 != null && pBuffer4 != IntPtr.Zero)
                            {
                                int buffer4Size = captureDXGI4.SourceWidth * captureDXGI4.SourceHeight * 4;
                                frame4Updated = captureDXGI4.CaptureToBuffer(pBuffer4, buffer4Size);
                            }

                            frame1Updated = cap1;
                            frame2Updated = cap2;
                            usingGPU = false;
                        }

                        // Skip if neither frame was captured (DXGI returns false when desktop unchanged)
                        if (!frame1Updated && !frame2Updated && !frame3Updated && !frame4Updated)
                        {
                            // A skipped pass schedules nothing and adds no timing samples; the
                            // loop goes straight to the next capture attempt.
                            continue;
                        }

                        // Track conversion time (includes composite + convert)
                        long convertStart = m_debugTimer.ElapsedTicks;

                        // Stays false unless a GPU composite succeeds. It decides whether the CPU
                        // fallback runs.
                        bool usedGPUDirect = false;

                        // m_needsYUVConversion is read on every pass and chooses between the RGB
                        // branch and the YUV branch. Both branches end with the same schedule and
                        // preview steps.
                        if (!m_needsYUVConversion)
                        {
                            // RGB targets
                            if (usingGPU)
                            {
                                // Unused slots get a null view and zero width and height. The same
                                // pattern is repeated for every composite and cursor call below.
                                var gpuSrv3 = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.GpuCapturedSRV : null;
                                int gpu3W = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceWidth : 0;
                                int gpu3H = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceHeight : 0;
                                var gpuSrv4 = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.GpuCapturedSRV : null;
                                int gpu4W = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceWidth : 0;
                                int gpu4H = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceHeight : 0;

                                // Composites directly from the captured textures on captureDXGI's
                                // device. This path is taken only when allMonitorsHaveGpu holds,
                                // and that requires all the views to come from one shared device.
                                usedGPUDirect = captureDXGI.CompositeMultiMonitorGPUDirect(
                                    targetFrame,
                                    captureDXGI.GpuCapturedSRV, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                    captureDXGI2.GpuCapturedSRV, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                    gpuSrv3, gpu3W, gpu3H,
                                    gpuSrv4, gpu4W, gpu4H);

                                // Draw cursor on multi-monitor composite
                                if (usedGPUDirect && m_captureCursor)
                                {
                                    // The layout is rebuilt from the same sizes and monitor count
                                    // that were given to the composite, so the cursor is placed
                                    // against the tiles that were just drawn.
                                    var layout = CalculateMultiMonitorLayout(
                                        m_frameWidth, m_frameHeight,
                                        captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        gpu3W, gpu3H, gpu4W, gpu4H, m_multiMonitorCount);
                                    // Each monitor's desktop origin and source size are passed
                                    // next to its layout rectangle. For monitors 3 and 4, a
                                    // missing capture object gives an origin of 0,0, and the sizes
                                    // are zero when the monitor is not in use.
                                    captureDXGI.DrawCursorOnMultiMonitorARGB(targetFrame,
                                        captureDXGI.MonitorLeft, captureDXGI.MonitorTop, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        layout.x1, layout.y1, layout.w1, layout.h1,
                                        captureDXGI2.MonitorLeft, captureDXGI2.MonitorTop, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        layout.x2, layout.y2, layout.w2, layout.h2,
                                        captureDXGI3 != null ? captureDXGI3.MonitorLeft : 0,
                                        captureDXGI3 != null ? captureDXGI3.MonitorTop : 0,
                                        gpu3W, gpu3H, layout.x3, layout.y3, layout.w3, layout.h3,
                                        captureDXGI4 != null ? captureDXGI4.MonitorLeft : 0,
                                        captureDXGI4 != null ? captureDXGI4.MonitorTop : 0,
                                        gpu4W, gpu4H, layout.x4, layout.y4, layout.w4, layout.h4,
                                        m_multiMonitorCount);
                                }
                            }
                            else if (captureDXGI.UseGpuAcceleration)
                            {
                                // Reached when capture went to the CPU buffers but captureDXGI
                                // itself has acceleration, for example when the monitors sit on
                                // different devices. The pinned arrays are handed to a GPU
                                // composite on captureDXGI, together with needYUVClear.
                                int frame3W = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceWidth : 0;
                                int frame3H = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceHeight : 0;
                                int frame4W = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceWidth : 0;
                                int frame4H = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceHeight : 0;
                                usedGPUDirect = captureDXGI.CompositeMultiMonitorGPU(
                                    targetFrame,
                                    m_multiMonitorBuffer1, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                    m_multiMonitorBuffer2, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                    (m_multiMonitorCount >= 3 ? m_multiMonitorBuffer3 : null), frame3W, frame3H,
                                    (m_multiMonitorCount >= 4 ? m_multiMonitorBuffer4 : null), frame4W, frame4H,
                                    (needYUVClear));

                                // Draw cursor on multi-monitor composite
                                if (usedGPUDirect && m_captureCursor)
                                {
                                    var layout = CalculateMultiMonitorLayout(
                                        m_frameWidth, m_frameHeight,
                                        captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        frame3W, frame3H, frame4W, frame4H, m_multiMonitorCount);
                                    captureDXGI.DrawCursorOnMultiMonitorARGB(targetFrame,
                                        captureDXGI.MonitorLeft, captureDXGI.MonitorTop,
                                        captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        layout.x1, layout.y1, layout.w1, layout.h1,
                                        captureDXGI2.MonitorLeft, captureDXGI2.MonitorTop,
                                        captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        layout.x2, layout.y2, layout.w2, layout.h2,
                                        captureDXGI3 != null ? captureDXGI3.MonitorLeft : 0,
                                        captureDXGI3 != null ? captureDXGI3.MonitorTop : 0,
                                        frame3W, frame3H, layout.x3, layout.y3, layout.w3, layout.h3,
                                        captureDXGI4 != null ? captureDXGI4.MonitorLeft : 0,
                                        captureDXGI4 != null ? captureDXGI4.MonitorTop : 0,
                                        frame4W, frame4H, layout.x4, layout.y4, layout.w4, layout.h4,
                                        m_multiMonitorCount);
                                }
                            }

                            // Also reached when neither GPU composite applied, that is when
                            // captureDXGI has no acceleration, because usedGPUDirect is still
                            // false.
                            if (!usedGPUDirect)
                            {
                                // A failed texture composite drops this frame, because the pinned
                                // buffers were not filled on this pass. Dropped frames also skip
                                // the timing statistics and the FPS counter.
                                if (usingGPU) continue; // can't rescue GPU textures on CPU path

                                // Composite frames on CPU
                                CompositeMultiMonitor(
                                    targetFrame,
                                    m_multiMonitorBuffer1,
                                    m_multiMonitorBuffer2,
                                    (m_multiMonitorCount >= 3 ? m_multiMonitorBuffer3 : null),
                                    (m_multiMonitorCount >= 4 ? m_multiMonitorBuffer4 : null),
                                    needYUVClear);
                                // The clear request has been handed to CompositeMultiMonitor, so
                                // later passes skip it until m_forceBlackFill sets it again.
                                needYUVClear = false;

                                // Draw cursor on CPU composite
                                if (m_captureCursor)
                                {
                                    int f3w = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceWidth : 0;
                                    int f3h = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceHeight : 0;
                                    int f4w = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceWidth : 0;
                                    int f4h = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceHeight : 0;
                                    var layout = CalculateMultiMonitorLayout(
                                        m_frameWidth, m_frameHeight,
                                        captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        f3w, f3h, f4w, f4h, m_multiMonitorCount);
                                    captureDXGI.DrawCursorOnMultiMonitorARGB(targetFrame,
                                        captureDXGI.MonitorLeft, captureDXGI.MonitorTop, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        layout.x1, layout.y1, layout.w1, layout.h1,
                                        captureDXGI2.MonitorLeft, captureDXGI2.MonitorTop, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        layout.x2, layout.y2, layout.w2, layout.h2,
                                        captureDXGI3 != null ? captureDXGI3.MonitorLeft : 0,
                                        captureDXGI3 != null ? captureDXGI3.MonitorTop : 0,
                                        f3w, f3h, layout.x3, layout.y3, layout.w3, layout.h3,
                                        captureDXGI4 != null ? captureDXGI4.MonitorLeft : 0,
                                        captureDXGI4 != null ? captureDXGI4.MonitorTop : 0,
                                        f4w, f4h, layout.x4, layout.y4, layout.w4, layout.h4,
                                        m_multiMonitorCount);
                                }
                            }

                            // Drawn after the composite and the cursor so that it sits on top. It
                            // shows values computed by the FPS counter at the end of earlier
                            // passes.
                            if (m_showFpsOverlay && m_fpsStopwatch != null)
                            {
                                DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                            }

                            // Runs whichever RGB composite produced the frame. A failed texture
                            // composite never reaches this point because of the continue above.
                            ScheduleFrameDirectly(targetFrame);

                            // Queue preview copy - no need to wait, preview can be slightly behind
                            ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                        }
                        else
                        {
                            // YUV targets - prefer GPU-direct path
                            if (usingGPU)
                            {
                                var gpuSrv3 = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.GpuCapturedSRV : null;
                                int gpu3W = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceWidth : 0;
                                int gpu3H = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceHeight : 0;
                                var gpuSrv4 = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.GpuCapturedSRV : null;
                                int gpu4W = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceWidth : 0;
                                int gpu4H = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceHeight : 0;

                                // Composites the captured textures into the YUV target frame on
                                // the GPU. On success, cursor, overlay, scheduling and preview are
                                // all handled inside this block, and the shared fallback below is
                                // skipped.
                                usedGPUDirect = captureDXGI.CompositeMultiMonitorGPUDirectYUV(
                                    targetFrame,
                                    captureDXGI.GpuCapturedSRV, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                    captureDXGI2.GpuCapturedSRV, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                    gpuSrv3, gpu3W, gpu3H,
                                    gpuSrv4, gpu4W, gpu4H);

                                if (usedGPUDirect)
                                {
                                    // Draw cursor on YUV multi-monitor composite
                                    if (m_captureCursor)
                                    {
                                        var layout = CalculateMultiMonitorLayout(
                                            m_frameWidth, m_frameHeight,
                                            captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                            captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                            gpu3W, gpu3H, gpu4W, gpu4H, m_multiMonitorCount);
                                        // The UYVY cursor routine writes into the frame that the
                                        // composite has just filled, so it has to run after
                                        // CompositeMultiMonitorGPUDirectYUV.
                                        captureDXGI.DrawCursorOnMultiMonitorUYVY(targetFrame,
                                            captureDXGI.MonitorLeft, captureDXGI.MonitorTop, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                            layout.x1, layout.y1, layout.w1, layout.h1,
                                            captureDXGI2.MonitorLeft, captureDXGI2.MonitorTop, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                            layout.x2, layout.y2, layout.w2, layout.h2,
                                            captureDXGI3 != null ? captureDXGI3.MonitorLeft : 0,
                                            captureDXGI3 != null ? captureDXGI3.MonitorTop : 0,
                                            gpu3W, gpu3H, layout.x3, layout.y3, layout.w3, layout.h3,
                                            captureDXGI4 != null ? captureDXGI4.MonitorLeft : 0,
                                            captureDXGI4 != null ? captureDXGI4.MonitorTop : 0,
                                            gpu4W, gpu4H, layout.x4, layout.y4, layout.w4, layout.h4,
                                            m_multiMonitorCount);
                                    }
                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        // YUV frames use the YUV overlay routine rather than
                                        // DrawFpsOverlay.
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                    ScheduleFrameDirectly(targetFrame);
                                    ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                                }
                            }

                            if (!usedGPUDirect)
                            {
                                // As in the RGB branch, a failed texture composite drops the
                                // frame. Otherwise the BGRA scratch buffer is allocated only when
                                // it is missing or the frame size has changed, and it is reused
                                // across passes. For example, 3840x1080 needs 16,588,800 bytes.
                                if (usingGPU) continue; // can't rescue GPU textures on CPU path

                                // CPU fallback: composite to BGRA then convert to YUV
                                if (m_multiMonitorCompositeBuffer == null || m_multiMonitorCompositeBuffer.Length != m_frameWidth * m_frameHeight * 4)
                                    m_multiMonitorCompositeBuffer = new byte[m_frameWidth * m_frameHeight * 4];

                                int cpuFrame3W = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceWidth : 0;
                                int cpuFrame3H = (m_multiMonitorCount >= 3 && captureDXGI3 != null) ? captureDXGI3.SourceHeight : 0;
                                int cpuFrame4W = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceWidth : 0;
                                int cpuFrame4H = (m_multiMonitorCount >= 4 && captureDXGI4 != null) ? captureDXGI4.SourceHeight : 0;

                                // Builds the whole frame in BGRA first, using the same tile sizes
                                // the cursor layout uses below. The finished buffer is then
                                // converted into targetFrame in a single call.
                                CompositeMultiMonitorToBGRA(
                                    m_multiMonitorCompositeBuffer, m_frameWidth, m_frameHeight,
                                    m_multiMonitorBuffer1, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                    m_multiMonitorBuffer2, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                    m_multiMonitorCount >= 3 ? m_multiMonitorBuffer3 : null, cpuFrame3W, cpuFrame3H,
                                    m_multiMonitorCount >= 4 ? m_multiMonitorBuffer4 : null, cpuFrame4W, cpuFrame4H);

                                // Takes the first non-null capture field, in order 1 to 4, to
                                // perform the conversion. If all four are null, targetFrame keeps
                                // its previous contents and is still scheduled below.
                                var anyCapture = m_screenCaptureDXGI ?? m_screenCaptureDXGI2 ?? m_screenCaptureDXGI3 ?? m_screenCaptureDXGI4;
                                if (anyCapture != null)
                                    anyCapture.CopyBGRAToYUVFrame(m_multiMonitorCompositeBuffer, m_frameWidth, m_frameHeight, targetFrame);

                                // Draw cursor on YUV CPU composite
                                if (m_captureCursor)
                                {
                                    var layout = CalculateMultiMonitorLayout(
                                        m_frameWidth, m_frameHeight,
                                        captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        cpuFrame3W, cpuFrame3H, cpuFrame4W, cpuFrame4H, m_multiMonitorCount);
                                    // The cursor goes onto the converted YUV frame and not onto
                                    // the BGRA buffer, so this call has to come after
                                    // CopyBGRAToYUVFrame.
                                    captureDXGI.DrawCursorOnMultiMonitorUYVY(targetFrame,
                                        captureDXGI.MonitorLeft, captureDXGI.MonitorTop, captureDXGI.SourceWidth, captureDXGI.SourceHeight,
                                        layout.x1, layout.y1, layout.w1, layout.h1,
                                        captureDXGI2.MonitorLeft, captureDXGI2.MonitorTop, captureDXGI2.SourceWidth, captureDXGI2.SourceHeight,
                                        layout.x2, layout.y2, layout.w2, layout.h2,
                                        captureDXGI3 != null ? captureDXGI3.MonitorLeft : 0,
                                        captureDXGI3 != null ? captureDXGI3.MonitorTop : 0,
                                        cpuFrame3W, cpuFrame3H, layout.x3, layout.y3, layout.w3, layout.h3,
                                        captureDXGI4 != null ? captureDXGI4.MonitorLeft : 0,
                                        captureDXGI4 != null ? captureDXGI4.MonitorTop : 0,
                                        cpuFrame4W, cpuFrame4H, layout.x4, layout.y4, layout.w4, layout.h4,
                                        m_multiMonitorCount);
                                }

                                // Show FPS overlay
                                if (m_showFpsOverlay && m_fpsStopwatch != null)
                                {
                                    DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                }

                                ScheduleFrameDirectly(targetFrame);

                                // Queue preview copy
                                ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                            }
                        }

                        // Ends the composite phase. This phase covers composite, conversion,
                        // cursor, overlay, scheduling and queuing the preview.
                        long convertEnd = m_debugTimer.ElapsedTicks;

                        // Calculate timing in milliseconds
                        double captureMs = (convertStart - captureStart) * 1000.0 / Stopwatch.Frequency;
                        // For example, 300,000 ticks at a frequency of 10,000,000 gives 30 ms.
                        double convertMs = (convertEnd - convertStart) * 1000.0 / Stopwatch.Frequency;

                        // Track stats
                        m_debugCaptureCount++;
                        // Exponential moving average with a weight of 0.05, over GPU and CPU
                        // composites alike. For example, an average of 10 ms and a new sample of
                        // 30 ms gives 11 ms. Dropped frames leave the loop before this point.
                        m_debugAvgCaptureMs = m_debugAvgCaptureMs * 0.95 + captureMs * 0.05;
                        m_debugAvgConvertMs = m_debugAvgConvertMs * 0.95 + convertMs * 0.05;
                        // These are maxima since the last report; both are set back to zero when
                        // the report block runs.
                        if (captureMs > m_debugMaxCaptureMs) m_debugMaxCaptureMs = captureMs;
                        if (convertMs > m_debugMaxConvertMs) m_debugMaxConvertMs = convertMs;
                        // Set on every scheduled pass.
                        m_debugRawFrameMs = captureMs + convertMs;

                        // Detect frame congestion (raw frame time exceeds target frame duration)
                        double targetFrameMs = m_frameDuration * 1000.0 / m_frameTimescale;
                        // m_frameDuration over m_frameTimescale is the frame period in seconds. A
                        // duration of 1001 on a timescale of 60000 gives about 16.68 ms, so a 12
                        // ms capture plus a 6 ms composite counts as a slow frame.
                        if (captureMs + convertMs > targetFrameMs)
                        {
                            // Incremented atomically. The count is shown in the overlays and in
                            // the log line.
                            Interlocked.Increment(ref m_debugSlowFrameCount);
                        }

                        // Periodic debug report - use stopwatch milliseconds for consistency
                        long nowMs = m_debugTimer.ElapsedMilliseconds;
                        // Checked only on passes that schedule a frame, so an idle desktop can
                        // stretch the interval beyond kDebugReportIntervalMs. For that reason the
                        // rates below use the actual elapsed time.
                        if (nowMs - m_debugLastReportTime >= kDebugReportIntervalMs)
                        {
                            // GPU-DIRECT means the frame was composited from GPU textures. GPU
                            // means CPU-captured buffers composited on the GPU, and CPU means the
                            // CPU compositor ran.
                            string pipelineMode = usedGPUDirect ? "GPU" : "CPU";
                            if (usingGPU && usedGPUDirect) pipelineMode = "GPU-DIRECT";
                            string colorFmt = m_needsYUVConversion ? "YUV" : "RGB";
                            // Counts frames scheduled since the last report, from the shared total
                            // read atomically. For example, 120 frames over an actual 2.0 s
                            // interval gives 60 fps.
                            long scheduledDelta = Interlocked.Read(ref m_totalFramesScheduled) - m_debugLastTotalScheduled;
                            // Calculate actual report interval
                            double actualIntervalSec = (nowMs - m_debugLastReportTime) / 1000.0;
                            // Calculate FPS based on actual elapsed time
                            double actualFps = actualIntervalSec > 0 ? scheduledDelta / actualIntervalSec : 0;
                            // Calculate expected frames based on frame rate
                            double frameRate = (double)m_frameTimescale / m_frameDuration;
                            // At 1001/60000, the frame rate is about 59.94 fps, so a 2.0 s
                            // interval expects Math.Round(119.88) = 120 frames. The log shows this
                            // as scheduled:expected, for example 120:120.
                            long expectedFrames = (long)Math.Round(actualIntervalSec * frameRate);
                            // Both values are stored on every report, whether or not the log line
                            // below is written.
                            m_debugScheduledDelta = scheduledDelta;
                            m_debugExpectedFrames = expectedFrames;

                            // Only log when FPS overlay is enabled
                            if (m_showFpsOverlay)
                            {
                                Debug.LogEvent($"Multi-monitor {m_multiMonitorCount}x | {colorFmt} {actualFps,3:F0}fps | cap={m_debugAvgCaptureMs,2:F0}ms conv={m_debugAvgConvertMs,2:F0}ms | {pipelineMode} | F:{m_fpsOverlayTotalFrames} S:{m_debugSlowFrameCount} {scheduledDelta}:{expectedFrames}");
                            }

                            // Moving the baseline by scheduledDelta keeps
                            // m_debugLastTotalScheduled equal to the total read above. Frames
                            // scheduled after that read are then counted in the next report
                            // instead of being lost.
                            m_debugLastReportTime = nowMs;
                            m_debugCaptureCount = 0;
                            m_debugLastTotalScheduled += scheduledDelta;
                            // These counters are reset atomically with Interlocked.Exchange, in
                            // keeping with the Interlocked access used for the shared counters.
                            Interlocked.Exchange(ref m_debugCompletedCount, 0);
                            Interlocked.Exchange(ref m_debugFlushedCount, 0);
                            m_debugMaxCaptureMs = 0;
                            m_debugMaxConvertMs = 0;
                        }

                        // Update FPS counter
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            // Counts scheduled frames only, because skipped and dropped passes
                            // have already left the loop body.
                            m_fpsFrameCount++;
                            m_fpsOverlayTotalFrames++;
                            double elapsedSec = m_fpsStopwatch.Elapsed.TotalSeconds;
                            // Averages over windows of at least 2 s. For example, 118 frames over
                            // 2.01 s sets m_currentFps to about 58.7, and then counting restarts.
                            if (elapsedSec >= 2.0)
                            {
                                m_currentFps = m_fpsFrameCount / elapsedSec;
                                m_fpsFrameCount = 0;
                                m_fpsStopwatch.Restart();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Resources disposed during shutdown - exit loop cleanly
                        break;
                    }
                    catch (AccessViolationException)
                    {
                        // Logged and fatal for the thread; unlike the COM and general cases, it is
                        // not retried.
                        Debug.LogError("Multi-monitor capture: AccessViolationException - exiting");
                        break;
                    }
                    catch (COMException comEx)
                    {
                        // E_ACCESSDENIED
                        if (comEx.HResult == unchecked((int)0x80070005))
                        {
                            // Access denied ends the thread without writing a log line.
                            break;
                        }
                        // Any other COM error is retried after the same 1 ms pause as below.
                        Thread.Sleep(1);
                    }
                    catch (Exception ex)
                    {
                        // An error raised while a stop is already under way ends the loop without
                        // logging.
                        if (!m_screenCaptureRunning)
                        {
                            break;
                        }
                        // Messages containing E_FAIL or Access is denied are retried quietly. Any
                        // other message is logged before the 1 ms pause and the next attempt.
                        if (!ex.Message.Contains("E_FAIL") && !ex.Message.Contains("Access is denied"))
                        {
                            Debug.LogError($"Multi-monitor capture error: {ex.Message}");
                        }
                        Thread.Sleep(1);
                    }
                }
            }
            finally
            {
                // Runs however the loop exits, including an exception that escapes the per-pass
                // handlers. IsAllocated is false for handles that were never pinned, so only real
                // pins are freed.
                if (handle1.IsAllocated) handle1.Free();
                if (handle2.IsAllocated) handle2.Free();
                if (handle3.IsAllocated) handle3.Free();
                if (handle4.IsAllocated) handle4.Free();
            }

            // Not reached if an exception escapes the outer try. In that case the pins are still
            // freed, but this line is not logged.
            Debug.LogEvent("Multi-monitor capture thread exited");
        }
        #endregion
    }
}
