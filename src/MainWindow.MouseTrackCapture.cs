using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DeckLinkAPI;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace ScreenLink
{
    public partial class MainWindow : Window
    {
        //-----------------------------------------------------------------------
        // MouseTrackCaptureThreadProc
        //-----------------------------------------------------------------------
        private void MouseTrackCaptureThreadProc()
        {
            // Highest priority lets this thread be scheduled ahead of normal-priority work, which
            // keeps capture timing steadier against the output frame rate.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            Debug.LogEvent("Active Screen capture thread started");

            // The frame reference is read once. Every iteration refills this same object and
            // passes it to ScheduleFrameDirectly and to the preview worker. A later change to
            // m_videoFrameScreenCapture is not seen while the loop runs, and a null here ends the
            // loop at once.
            IDeckLinkMutableVideoFrame targetFrame = m_videoFrameScreenCapture;

            // Single reusable buffer with pinned handle
            byte[] reusableBuffer = null;
            // bufferHandle pins reusableBuffer so bufferPtr stays a valid address for the native
            // capture and conversion calls. It is freed and re-pinned only when the source size
            // changes, and it is released in the finally block.
            GCHandle bufferHandle = default;
            IntPtr bufferPtr = IntPtr.Zero;

            // Track last captured monitor
            int lastCapturedMonitor = -1;

            // Pre-allocated buffers for animation compositing
            byte[] compositeBuffer = null;
            // These handles are passed by ref into CompositeSlideAnimationToBufferOptimized, which
            // re-pins only when it is given a different array. The loop owns them, and they are
            // freed only when the thread exits.
            GCHandle oldHandle = default;
            GCHandle newHandle = default;
            GCHandle destHandle = default;

            // The try/finally releases every pinned handle however the loop ends, whether through
            // a flag change or an exception escaping the inner handler.
            try
            {
                // The loop ends when capture is stopped, mouse-track mode is turned off, or there
                // is no target frame. Each flag is read once per iteration without a lock.
                while (m_screenCaptureRunning && m_mouseTrackMode && targetFrame != null)
                {
                    // The capture object and monitor index are copied into locals, so the rest of
                    // the iteration works with one consistent object and monitor even if another
                    // thread replaces the fields.
                    ScreenCaptureDXGI dxgi = m_screenCaptureDXGI;
                    int catchupMonitor = m_mouseTrackCurrentMonitor;

                    // Get animation state once at the start of each frame
                    bool isAnimating = m_activeScreenAnimating;
                    // These unlocked reads only choose between the fast path and the animation
                    // path. The animation path reads both flags again under m_animationLock before
                    // acting on them.
                    bool animationPending = m_animationPending;

                    // With no usable capture object, the thread polls every millisecond instead of
                    // exiting, so capture resumes as soon as a new object is assigned.
                    if (dxgi == null || dxgi.IsDisposed)
                    {
                        Thread.Sleep(1);
                        continue;
                    }

                    try
                    {
                        // Start timestamp for this frame's capture time. It is taken in
                        // m_debugTimer ticks and converted to milliseconds with
                        // Stopwatch.Frequency after the frame is scheduled.
                        long captureStartTicks = m_debugTimer.ElapsedTicks;

                        int width = dxgi.SourceWidth;
                        int height = dxgi.SourceHeight;
                        // Byte count of one 4-byte-per-pixel BGRA frame at the source resolution.
                        // For example, 1920x1080 gives 1920 * 1080 * 4 = 8,294,400 bytes.
                        int bufferSize = width * height * 4;

                        // Check for monitor change
                        bool monitorChanged = lastCapturedMonitor != -1 && lastCapturedMonitor != catchupMonitor;
                        // monitorChanged (above) is false while lastCapturedMonitor is still -1,
                        // so no slide can start before a first frame has been captured. The
                        // duration is read once per frame; zero or less cancels a pending slide
                        // inside the lock below.
                        double animationDurationMs = m_animationDurationMs;

                        // FAST PATH: Normal capture when NOT animating and NOT pending
                        if (!isAnimating && !animationPending)
                        {
                            // The monitor is recorded here so that a later switch is measured
                            // against the monitor of the last frame actually produced.
                            lastCapturedMonitor = catchupMonitor;

                            // ALWAYS capture to buffer when warm buffer might need it (within 500ms of animation end)
                            bool inWarmBufferWindow = m_animationEndedTicks > 0 &&
                                                      (DateTime.UtcNow.Ticks - m_animationEndedTicks) < kWarmBufferTimeoutTicks;

                            // The warm window opens when a slide ends (m_animationEndedTicks is
                            // set under the lock) and lasts kWarmBufferTimeoutTicks in DateTime
                            // ticks. A value of 0 means no slide has ended yet. Inside the window,
                            // every frame passes through the CPU buffer so that
                            // m_lastCapturedFrame stays current.
                            if (inWarmBufferWindow)
                            {
                                // In warm buffer window - must capture to CPU buffer
                                if (reusableBuffer == null || reusableBuffer.Length != bufferSize)
                                {
                                    // The buffer is reallocated only when the source size changes.
                                    // The old pin is released first so the previous array is no
                                    // longer held in place.
                                    if (bufferHandle.IsAllocated)
                                        bufferHandle.Free();

                                    reusableBuffer = new byte[bufferSize];
                                    bufferHandle = GCHandle.Alloc(reusableBuffer, GCHandleType.Pinned);
                                    bufferPtr = bufferHandle.AddrOfPinnedObject();
                                }

                                // RGB output: the screen is captured as BGRA into the pinned
                                // buffer, then converted on the CPU into the ARGB DeckLink frame.
                                if (!m_needsYUVConversion)
                                {
                                    // A failed capture skips scheduling and metrics for this
                                    // iteration. The loop retries at once, without sleeping.
                                    if (!dxgi.CaptureToBuffer(bufferPtr, bufferSize))
                                        continue;

                                    CopyBGRABufferToARGBFrame(reusableBuffer, width, height, targetFrame);

                                    // The overlay is drawn after the image is written, so it sits
                                    // on top. It shows values that were computed at the end of
                                    // earlier iterations.
                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                                else
                                {
                                    // YUV output also goes through the CPU buffer here, not the
                                    // GPU path, because the BGRA bytes are needed for the
                                    // warm-buffer copy below.
                                    if (!dxgi.CaptureToBuffer(bufferPtr, bufferSize))
                                        continue;

                                    dxgi.CopyBGRAToYUVFrame(bufferPtr, width, height, targetFrame);

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }

                                // Store in warm buffer
                                lock (m_animationLock)
                                {
                                    // The copy is made under the lock because a slide start reads
                                    // m_lastCapturedFrame under the same lock. The array is
                                    // replaced only when the frame size changes.
                                    if (m_lastCapturedFrame == null || m_lastCapturedFrame.Length != bufferSize)
                                    {
                                        m_lastCapturedFrame = new byte[bufferSize];
                                    }
                                    Buffer.BlockCopy(reusableBuffer, 0, m_lastCapturedFrame, 0, bufferSize);
                                    m_lastCapturedWidth = width;
                                    m_lastCapturedHeight = height;
                                }
                            }
                            else
                            {
                                // Outside warm buffer window - use direct capture (fastest)
                                if (!m_needsYUVConversion)
                                {
                                    // Outside the warm window, no CPU copy is needed, so the
                                    // capture writes straight into the DeckLink frame.
                                    if (!dxgi.CaptureDirectToFrame(targetFrame))
                                        continue;

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                                else if (dxgi.UseGpuAcceleration)
                                {
                                    // GPU-accelerated capture converts to YUV and writes the
                                    // result directly into the frame.
                                    if (!dxgi.CaptureDirectToYUVFrameGPU(targetFrame))
                                        continue;

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                                else
                                {
                                    // CPU YUV fallback: the pinned buffer is needed as the source
                                    // for CopyBGRAToYUVFrame.
                                    if (reusableBuffer == null || reusableBuffer.Length != bufferSize)
                                    {
                                        if (bufferHandle.IsAllocated)
                                            bufferHandle.Free();

                                        reusableBuffer = new byte[bufferSize];
                                        bufferHandle = GCHandle.Alloc(reusableBuffer, GCHandleType.Pinned);
                                        bufferPtr = bufferHandle.AddrOfPinnedObject();
                                    }

                                    if (!dxgi.CaptureToBuffer(bufferPtr, bufferSize))
                                        continue;

                                    dxgi.CopyBGRAToYUVFrame(bufferPtr, width, height, targetFrame);

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                            }

                            // Common exit point for fast path
                            ScheduleFrameDirectly(targetFrame);
                            // The preview update runs on the thread pool so it does not delay the
                            // next capture. It receives the same targetFrame object that this loop
                            // keeps refilling.
                            ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                        }
                        else
                        {
                            // ANIMATION/PENDING PATH: Need to capture to buffer for compositing or warm buffer

                            // Re-read animation state from lock (it might have changed)
                            double animProgress = 0;
                            // These locals take a snapshot of the animation state inside the lock.
                            // Compositing can then run outside the lock using only the snapshot.
                            int animationDirection = 0;
                            byte[] animOldBuffer = null;
                            byte[] animNewBuffer = null;
                            int animOldW = 0, animOldH = 0, animNewW = 0, animNewH = 0;

                            // Under the lock, the flags are recomputed and one of three things
                            // happens: a pending slide with no duration is cancelled, a finished
                            // slide is ended, or the progress of a running slide is computed.
                            lock (m_animationLock)
                            {
                                isAnimating = m_activeScreenAnimating;
                                // A pending switch counts only when the duration is positive.
                                // Otherwise the shared flag is cleared, so following frames take
                                // the fast path.
                                animationPending = m_animationPending && animationDurationMs > 0;

                                // Clear pending flag if duration is 0 (no animation)
                                if (m_animationPending && animationDurationMs <= 0)
                                {
                                    m_animationPending = false;
                                }

                                // Check if animation should end (time-based)
                                if (m_activeScreenAnimating && m_animationStopwatch != null)
                                {
                                    // Elapsed time is measured from the Restart that started the
                                    // slide.
                                    double elapsedMs = m_animationStopwatch.Elapsed.TotalMilliseconds;

                                    // Ending the slide sets m_animationEndedTicks, which opens the
                                    // warm window that the fast path checks.
                                    if (elapsedMs >= animationDurationMs)
                                    {
                                        // Animation complete
                                        m_activeScreenAnimating = false;
                                        m_animationStopwatch.Stop();
                                        m_animationHasNewFrame = false;
                                        m_animationEndedTicks = DateTime.UtcNow.Ticks;
                                        Debug.LogEvent("Active Screen: Slide animation complete - warm buffer active for 500ms");

                                        // Normal capture from now on
                                        isAnimating = false;
                                    }
                                    else
                                    {
                                        // Calculate animation progress
                                        isAnimating = true;
                                        // t is in [0, 1) here because elapsed is below the
                                        // duration. Cubic ease-out example: t = 0.5 gives 1 -
                                        // 0.5^3 = 0.875, so the slide is 87.5% done at half time.
                                        double t = elapsedMs / animationDurationMs;
                                        animProgress = 1.0 - Math.Pow(1.0 - t, 3); // Cubic ease-out

                                        // Capture animation state for compositing
                                        animationDirection = m_animationDirection;
                                        // Array references are taken, not copies. The old buffer's
                                        // contents are rewritten only when a new slide starts, and
                                        // that happens on this thread.
                                        animOldBuffer = m_animationOldFrameBuffer;
                                        animOldW = m_animationOldWidth;
                                        animOldH = m_animationOldHeight;

                                        // When no new frame has been stored yet, animNewBuffer
                                        // stays null, and the composite step falls back to another
                                        // source.
                                        if (m_animationHasNewFrame)
                                        {
                                            animNewBuffer = m_animationNewFrameBuffer;
                                            animNewW = m_animationNewWidth;
                                            animNewH = m_animationNewHeight;
                                        }
                                    }
                                }
                            }

                            // DOUBLE CHECK: If we're not animating after all, take fast path
                            if (!isAnimating && !animationPending)
                            {
                                // Now SAFE to capture direct - no animation
                                lastCapturedMonitor = catchupMonitor;

                                // This branch runs when the lock found the slide just ended or the
                                // pending flag cleared. It makes the same capture choices as
                                // outside the warm window and makes no warm-buffer copy.
                                if (!m_needsYUVConversion)
                                {
                                    if (!dxgi.CaptureDirectToFrame(targetFrame))
                                        continue;

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                                else if (dxgi.UseGpuAcceleration)
                                {
                                    if (!dxgi.CaptureDirectToYUVFrameGPU(targetFrame))
                                        continue;

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }
                                else
                                {
                                    // YUV CPU path - need buffer
                                    if (reusableBuffer == null || reusableBuffer.Length != bufferSize)
                                    {
                                        if (bufferHandle.IsAllocated)
                                            bufferHandle.Free();

                                        reusableBuffer = new byte[bufferSize];
                                        bufferHandle = GCHandle.Alloc(reusableBuffer, GCHandleType.Pinned);
                                        bufferPtr = bufferHandle.AddrOfPinnedObject();
                                    }

                                    if (!dxgi.CaptureToBuffer(bufferPtr, bufferSize))
                                        continue;

                                    dxgi.CopyBGRAToYUVFrame(bufferPtr, width, height, targetFrame);

                                    if (m_showFpsOverlay && m_fpsStopwatch != null)
                                    {
                                        DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                    }
                                }

                                // Scheduling and the preview hand-off match the fast path's exit.
                                ScheduleFrameDirectly(targetFrame);
                                ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                            }
                            else
                            {
                                // SKIP GPU path during animation - we need CPU buffer for compositing
                                // Ensure output buffer is allocated for compositing
                                int frameBufferSize = m_frameWidth * m_frameHeight * 4;
                                // The composite buffer is sized to the output frame (m_frameWidth
                                // x m_frameHeight), not the source, because the compositor scales
                                // both images to output size.
                                if (compositeBuffer == null || compositeBuffer.Length != frameBufferSize)
                                {
                                    compositeBuffer = new byte[frameBufferSize];
                                }

                                // ALWAYS allocate reusableBuffer for CPU path (used for warm buffer too)
                                if (reusableBuffer == null || reusableBuffer.Length != bufferSize)
                                {
                                    // The pinned source buffer is needed for both the composite
                                    // input and the warm-buffer and new-frame copies.
                                    if (bufferHandle.IsAllocated)
                                        bufferHandle.Free();

                                    reusableBuffer = new byte[bufferSize];
                                    bufferHandle = GCHandle.Alloc(reusableBuffer, GCHandleType.Pinned);
                                    bufferPtr = bufferHandle.AddrOfPinnedObject();
                                }

                                // The capture result is kept rather than ending the iteration on
                                // failure, so a slide can still start and keep drawing from stored
                                // frames.
                                bool captureSucceeded = dxgi.CaptureToBuffer(bufferPtr, bufferSize);

                                // Check for animation start
                                if (animationPending && monitorChanged)
                                {
                                    // A slide starts only when a switch is pending, the monitor
                                    // changed since the last captured frame, and a warm frame
                                    // exists. Without a warm frame, the pending flag is simply
                                    // cleared and no slide plays.
                                    lock (m_animationLock)
                                    {
                                        if (m_animationPending && m_lastCapturedFrame != null && m_lastCapturedWidth > 0)
                                        {
                                            m_animationPending = false;

                                            // The outgoing image is copied out of the warm buffer
                                            // at that buffer's own size. After this,
                                            // m_lastCapturedFrame can be overwritten without
                                            // changing the outgoing image.
                                            int oldBufferSize = m_lastCapturedWidth * m_lastCapturedHeight * 4;
                                            if (m_animationOldFrameBuffer == null || m_animationOldFrameBuffer.Length != oldBufferSize)
                                            {
                                                m_animationOldFrameBuffer = new byte[oldBufferSize];
                                            }
                                            Buffer.BlockCopy(m_lastCapturedFrame, 0, m_animationOldFrameBuffer, 0, oldBufferSize);
                                            m_animationOldWidth = m_lastCapturedWidth;
                                            m_animationOldHeight = m_lastCapturedHeight;

                                            if (m_animationNewFrameBuffer == null || m_animationNewFrameBuffer.Length != bufferSize)
                                            {
                                                m_animationNewFrameBuffer = new byte[bufferSize];
                                            }
                                            // If this frame's capture failed,
                                            // m_animationHasNewFrame is false. The composite then
                                            // uses the old image on both sides until a new frame
                                            // is captured.
                                            if (captureSucceeded)
                                            {
                                                Buffer.BlockCopy(reusableBuffer, 0, m_animationNewFrameBuffer, 0, bufferSize);
                                                m_animationNewWidth = width;
                                                m_animationNewHeight = height;
                                                m_animationHasNewFrame = true;
                                            }
                                            else
                                            {
                                                m_animationHasNewFrame = false;
                                            }

                                            if (m_animationStopwatch == null)
                                                m_animationStopwatch = new Stopwatch();
                                            // Restarting the stopwatch defines t = 0. Later
                                            // iterations compute progress from it inside the lock.
                                            m_animationStopwatch.Restart();
                                            m_activeScreenAnimating = true;
                                            isAnimating = true;

                                            animationDirection = m_animationDirection;
                                            animOldBuffer = m_animationOldFrameBuffer;
                                            animOldW = m_animationOldWidth;
                                            animOldH = m_animationOldHeight;
                                            animNewBuffer = m_animationHasNewFrame ? m_animationNewFrameBuffer : null;
                                            animNewW = m_animationNewWidth;
                                            animNewH = m_animationNewHeight;
                                            // Progress 0 makes the first composited frame show the
                                            // outgoing image in full.
                                            animProgress = 0;

                                            Debug.LogEvent($"Active Screen: Animation STARTED - direction={animationDirection}");
                                        }
                                        else
                                        {
                                            m_animationPending = false;
                                        }
                                    }
                                }
                                else if (isAnimating && captureSucceeded)
                                {
                                    // During animation, capture the NEW frame for compositing
                                    lock (m_animationLock)
                                    {
                                        // During a slide, each successful capture is stored as the
                                        // shared new frame. A later iteration whose capture fails
                                        // can still draw the latest image.
                                        if (m_animationNewFrameBuffer == null || m_animationNewFrameBuffer.Length != bufferSize)
                                        {
                                            m_animationNewFrameBuffer = new byte[bufferSize];
                                        }
                                        Buffer.BlockCopy(reusableBuffer, 0, m_animationNewFrameBuffer, 0, bufferSize);
                                        m_animationNewWidth = width;
                                        m_animationNewHeight = height;
                                        m_animationHasNewFrame = true;
                                    }
                                    // The composite reads this iteration's pinned buffer directly
                                    // instead of the stored copy.
                                    animNewBuffer = reusableBuffer;
                                    animNewW = width;
                                    animNewH = height;
                                }

                                // The monitor is updated after the start check, so monitorChanged
                                // was compared against the previous frame's monitor.
                                lastCapturedMonitor = catchupMonitor;

                                // Store frame for warm buffer
                                if (animationPending && captureSucceeded)
                                {
                                    // animationPending is the local snapshot. On the frame that
                                    // starts a slide, this block also overwrites the warm buffer
                                    // with the new monitor's image.
                                    lock (m_animationLock)
                                    {
                                        if (m_lastCapturedFrame == null || m_lastCapturedFrame.Length != bufferSize)
                                        {
                                            m_lastCapturedFrame = new byte[bufferSize];
                                        }
                                        Buffer.BlockCopy(reusableBuffer, 0, m_lastCapturedFrame, 0, bufferSize);
                                        m_lastCapturedWidth = width;
                                        m_lastCapturedHeight = height;
                                    }
                                }

                                // We should be animating here - verify and handle
                                if (isAnimating && animOldBuffer != null)
                                {
                                    // Source order for the incoming side: this frame's capture,
                                    // then the last stored new frame, then the old image itself.
                                    byte[] newSource = captureSucceeded ? reusableBuffer : animNewBuffer;
                                    int srcW = captureSucceeded ? width : animNewW;
                                    int srcH = captureSucceeded ? height : animNewH;

                                    if (newSource == null)
                                    {
                                        newSource = animOldBuffer;
                                        srcW = animOldW;
                                        srcH = animOldH;
                                    }

                                    // The compositor writes an opaque BGRA image at output size.
                                    // For example, destWidth 1920 and progress 0.25 give a slide
                                    // offset of 480 pixels.
                                    CompositeSlideAnimationToBufferOptimized(compositeBuffer, m_frameWidth, m_frameHeight,
                                                                            animOldBuffer, animOldW, animOldH,
                                                                            newSource, srcW, srcH,
                                                                            animProgress, animationDirection,
                                                                            ref destHandle, ref oldHandle, ref newHandle);

                                    if (!m_needsYUVConversion)
                                    {
                                        CopyBGRABufferToARGBFrame(compositeBuffer, m_frameWidth, m_frameHeight, targetFrame);

                                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                                        {
                                            DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                        }
                                    }
                                    else
                                    {
                                        // The YUV conversion needs a raw pointer. destHandle is
                                        // normally already pinned to compositeBuffer by the
                                        // compositor, and it is re-pinned only if compositeBuffer
                                        // has been replaced.
                                        if (!destHandle.IsAllocated || destHandle.Target != compositeBuffer)
                                        {
                                            if (destHandle.IsAllocated)
                                                destHandle.Free();
                                            destHandle = GCHandle.Alloc(compositeBuffer, GCHandleType.Pinned);
                                        }
                                        dxgi.CopyBGRAToYUVFrame(destHandle.AddrOfPinnedObject(), m_frameWidth, m_frameHeight, targetFrame);

                                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                                        {
                                            DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                        }
                                    }

                                    ScheduleFrameDirectly(targetFrame);
                                    ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                                }
                                else if (captureSucceeded)
                                {
                                    // During warm buffer window - capture must have happened
                                    if (!m_needsYUVConversion)
                                    {
                                        // This branch runs when no slide is drawn but this frame
                                        // was captured, for example when a switch is pending but
                                        // the monitor has not changed yet. The frame is output
                                        // normally from the CPU buffer.
                                        CopyBGRABufferToARGBFrame(reusableBuffer, width, height, targetFrame);

                                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                                        {
                                            DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                        }
                                    }
                                    else
                                    {
                                        dxgi.CopyBGRAToYUVFrame(bufferPtr, width, height, targetFrame);

                                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                                        {
                                            DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                                        }
                                    }

                                    ScheduleFrameDirectly(targetFrame);
                                    ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));
                                }
                                // If capture failed and we're not animating, warm buffer won't be used - skip
                            }
                        }

                        // Performance metrics and FPS calculation (every frame)
                        double captureEndMs = (m_debugTimer.ElapsedTicks - captureStartTicks) * 1000.0 / Stopwatch.Frequency;

                        // Track capture metrics
                        m_debugCaptureCount++;
                        // Exponential moving average with weight 0.05. For example, an average of
                        // 10 ms and a new frame of 30 ms give 10 * 0.95 + 30 * 0.05 = 11 ms.
                        m_debugAvgCaptureMs = m_debugAvgCaptureMs * 0.95 + captureEndMs * 0.05;
                        // The maximum is only raised here; nothing in this loop lowers it.
                        if (captureEndMs > m_debugMaxCaptureMs)
                        {
                            m_debugMaxCaptureMs = captureEndMs;
                        }
                        m_debugRawFrameMs = captureEndMs;

                        // Check for slow frames
                        double frameDurationMs = (double)m_frameDuration * 1000.0 / m_frameTimescale;
                        // Frame period from the DeckLink duration and timescale, for example 1001
                        // / 60000 s is about 16.68 ms. A capture longer than one frame period
                        // counts as slow. The counter is incremented atomically because it is read
                        // for the overlays.
                        if (captureEndMs > frameDurationMs)
                        {
                            Interlocked.Increment(ref m_debugSlowFrameCount);
                        }

                        // Periodic debug report
                        long currentTime = m_debugTimer.ElapsedMilliseconds;
                        // A report is produced once at least kDebugReportIntervalMs has passed
                        // since the last one.
                        if (currentTime - m_debugLastReportTime >= kDebugReportIntervalMs)
                        {
                            string captureMode = dxgi.UseGpuAcceleration ? "GPU" : "CPU";
                            string pathMode = m_needsYUVConversion ? "YUV" : "RGB";
                            string resolution = $"{dxgi.SourceWidth}x{dxgi.SourceHeight}";

                            // Calculate scheduling delta
                            long currentTotalScheduled = Interlocked.Read(ref m_totalFramesScheduled);
                            // Frames scheduled since the last report divided by the elapsed
                            // seconds give the actual output rate, for example 60 frames in 1.0 s
                            // is 60 fps.
                            long scheduledDelta = currentTotalScheduled - m_debugLastTotalScheduled;
                            double elapsedSec = (currentTime - m_debugLastReportTime) / 1000.0;
                            double scheduledPerSec = elapsedSec > 0 ? scheduledDelta / elapsedSec : 0;

                            // Calculate expected frames over elapsed time
                            double expectedFps = (double)m_frameTimescale / m_frameDuration;
                            // Expected count at the nominal rate, for example 1.0 s at 60000 /
                            // 1001 (about 59.94 fps) rounds to 60 frames.
                            long expectedFrames = (long)Math.Round(elapsedSec * expectedFps);

                            m_debugScheduledDelta = scheduledDelta;
                            m_debugExpectedFrames = expectedFrames;

                            // The log line is written only when the overlay is enabled. The
                            // bookkeeping below is updated in either case.
                            if (m_showFpsOverlay)
                            {
                                Debug.LogEvent($"ACTIVE-SCREEN {resolution} Mon:{m_mouseTrackCurrentMonitor} | " +
                                    $"{pathMode} {scheduledPerSec,3:F0}fps | " +
                                    $"total={m_debugAvgCaptureMs,2:F0}/{m_debugMaxCaptureMs,2:F0}ms | {captureMode} | " +
                                    $"F:{m_fpsOverlayTotalFrames} S:{m_debugSlowFrameCount} {scheduledDelta}:{expectedFrames}");
                            }

                            // The reset starts a new interval, so the next report measures only
                            // frames scheduled after this point.
                            m_debugLastReportTime = currentTime;
                            m_debugCaptureCount = 0;
                            m_debugLastTotalScheduled = currentTotalScheduled;
                            Interlocked.Exchange(ref m_debugCompletedCount, 0);
                        }

                        // The FPS estimate covers windows of at least one second. For example, 61
                        // frames in 1.02 s give about 59.8 fps, and then the window restarts.
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            m_fpsFrameCount++;
                            m_fpsOverlayTotalFrames++;
                            double fpsElapsed = m_fpsStopwatch.Elapsed.TotalSeconds;
                            if (fpsElapsed >= 1.0)
                            {
                                m_currentFps = m_fpsFrameCount / fpsElapsed;
                                m_fpsFrameCount = 0;
                                m_fpsStopwatch.Restart();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // ObjectDisposedException and NullReferenceException are treated as
                        // transient: no log entry is written and the loop retries after 1 ms.
                        if (ex is ObjectDisposedException || ex is NullReferenceException)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        // Other errors are logged only while capture is still running. The loop
                        // then continues after a 1 ms pause.
                        if (m_screenCaptureRunning)
                        {
                            Debug.LogError("Active Screen capture error: " + ex.Message);
                        }
                        Thread.Sleep(1);
                    }
                }
            }
            finally
            {
                // Every pinned buffer is released here, including handles pinned by the compositor
                // through its ref parameters.
                if (bufferHandle.IsAllocated)
                    bufferHandle.Free();

                if (destHandle.IsAllocated)
                    destHandle.Free();
                if (oldHandle.IsAllocated)
                    oldHandle.Free();
                if (newHandle.IsAllocated)
                    newHandle.Free();
            }

            // Logged after all handles are released, whichever condition ended the loop.
            Debug.LogEvent("Active Screen capture thread exited");
        }

        //-----------------------------------------------------------------------
        // CompositeSlideAnimationToBuffer (using Parallel.For)
        //-----------------------------------------------------------------------
        private unsafe void CompositeSlideAnimationToBuffer(byte[] destBuffer, int destWidth, int destHeight,
                                                              byte[] oldFrameData, int oldWidth, int oldHeight,
                                                              byte[] newFrameData, int newWidth, int newHeight,
                                                              double progress, int direction)
        {
            // Writes a slide between two frames into destBuffer at output size, using
            // nearest-neighbour scaling. slideOffset is how far the outgoing image has moved, for
            // example destWidth 1920 and progress 0.5 give 960.
            int slideOffset = (int)(destWidth * progress);
            // Scale factors map destination coordinates to source coordinates by truncation. An
            // old frame 3840 wide in a 1920-wide output gives 2.0, so destination x 100 reads
            // source x 200.
            float oldScaleX = (float)oldWidth / destWidth;
            float oldScaleY = (float)oldHeight / destHeight;
            float newScaleX = (float)newWidth / destWidth;
            float newScaleY = (float)newHeight / destHeight;

            // All three arrays are pinned for this call only and freed in finally. This is correct
            // because Parallel.For completes before the method returns.
            GCHandle destHandle = GCHandle.Alloc(destBuffer, GCHandleType.Pinned);
            GCHandle oldHandle = GCHandle.Alloc(oldFrameData, GCHandleType.Pinned);
            GCHandle newHandle = GCHandle.Alloc(newFrameData, GCHandleType.Pinned);

            try
            {
                byte* dest = (byte*)destHandle.AddrOfPinnedObject();
                byte* oldSrc = (byte*)oldHandle.AddrOfPinnedObject();
                byte* newSrc = (byte*)newHandle.AddrOfPinnedObject();
                int destRowBytes = destWidth * 4;

                // Rows are processed in parallel. Each row writes only its own bytes of dest, so
                // no locking is needed.
                Parallel.For(0, destHeight, y =>
                {
                    byte* destRow = dest + (y * destRowBytes);

                    for (int x = 0; x < destWidth; x++)
                    {
                        int i = x * 4;
                        byte b, g, r;

                        // Negative direction moves the old image left while the new one enters
                        // from the right. Example with width 1920 and offset 480: x 0..1439 show
                        // old columns 480..1919, and x 1440..1919 show new columns 0..479.
                        if (direction < 0)
                        {
                            int oldX = x + slideOffset;
                            int newX = x - (destWidth - slideOffset);

                            // For progress in [0, 1], exactly one of the old and new columns is in
                            // range at each x. The final black branch covers other offsets.
                            if (oldX < destWidth && oldX >= 0)
                            {
                                int srcX = (int)(oldX * oldScaleX);
                                int srcY = (int)(y * oldScaleY);

                                // Pixels whose scaled coordinates fall outside the source are
                                // written black instead of being read.
                                if (srcX >= 0 && srcX < oldWidth && srcY >= 0 && srcY < oldHeight)
                                {
                                    int src = (srcY * oldWidth + srcX) * 4;
                                    // Only blue, green and red are read. The source alpha is
                                    // ignored, and every output pixel gets alpha 255 below.
                                    b = oldSrc[src]; g = oldSrc[src + 1]; r = oldSrc[src + 2];
                                }
                                else { b = g = r = 0; }
                            }
                            else if (newX >= 0 && newX < destWidth)
                            {
                                int srcX = (int)(newX * newScaleX);
                                int srcY = (int)(y * newScaleY);

                                if (srcX >= 0 && srcX < newWidth && srcY >= 0 && srcY < newHeight)
                                {
                                    int src = (srcY * newWidth + srcX) * 4;
                                    b = newSrc[src]; g = newSrc[src + 1]; r = newSrc[src + 2];
                                }
                                else { b = g = r = 0; }
                            }
                            else
                            {
                                b = g = r = 0;
                            }
                        }
                        else
                        {
                            // Otherwise the old image moves right and the new one enters from the
                            // left. With offset 480, x 0..479 show new columns 1440..1919, and x
                            // 480..1919 show old columns 0..1439.
                            int oldX = x - slideOffset;
                            int newX = x + (destWidth - slideOffset);

                            if (oldX >= 0 && oldX < destWidth)
                            {
                                int srcX = (int)(oldX * oldScaleX);
                                int srcY = (int)(y * oldScaleY);

                                if (srcX >= 0 && srcX < oldWidth && srcY >= 0 && srcY < oldHeight)
                                {
                                    int src = (srcY * oldWidth + srcX) * 4;
                                    b = oldSrc[src]; g = oldSrc[src + 1]; r = oldSrc[src + 2];
                                }
                                else { b = g = r = 0; }
                            }
                            else if (newX >= 0 && newX < destWidth)
                            {
                                int srcX = (int)(newX * newScaleX);
                                int srcY = (int)(y * newScaleY);

                                if (srcX >= 0 && srcX < newWidth && srcY >= 0 && srcY < newHeight)
                                {
                                    int src = (srcY * newWidth + srcX) * 4;
                                    b = newSrc[src]; g = newSrc[src + 1]; r = newSrc[src + 2];
                                }
                                else { b = g = r = 0; }
                            }
                            else
                            {
                                b = g = r = 0;
                            }
                        }

                        // Output is BGRA with opaque alpha, matching the buffers passed to the
                        // BGRA-to-frame copy routines.
                        destRow[i] = b; destRow[i + 1] = g; destRow[i + 2] = r; destRow[i + 3] = 255;
                    }
                });
            }
            finally
            {
                destHandle.Free();
                oldHandle.Free();
                newHandle.Free();
            }
        }

        //-----------------------------------------------------------------------
        // CompositeSlideAnimationToBufferOptimized - with pre-allocated handles
        //-----------------------------------------------------------------------
        private unsafe void CompositeSlideAnimationToBufferOptimized(byte[] destBuffer, int destWidth, int destHeight,
                                                                      byte[] oldFrameData, int oldWidth, int oldHeight,
                                                                      byte[] newFrameData, int newWidth, int newHeight,
                                                                      double progress, int direction,
                                                                      ref GCHandle destHandle, ref GCHandle oldHandle, ref GCHandle newHandle)
        {
            // Uses the same geometry as CompositeSlideAnimationToBuffer, but the pinned handles
            // belong to the caller and outlive this call.
            int slideOffset = (int)(destWidth * progress);
            float oldScaleX = (float)oldWidth / destWidth;
            float oldScaleY = (float)oldHeight / destHeight;
            float newScaleX = (float)newWidth / destWidth;
            float newScaleY = (float)newHeight / destHeight;

            // Reuse pre-allocated handles
            if (!destHandle.IsAllocated || destHandle.Target != destBuffer)
            {
                if (destHandle.IsAllocated)
                    destHandle.Free();
                destHandle = GCHandle.Alloc(destBuffer, GCHandleType.Pinned);
            }
            if (!oldHandle.IsAllocated || oldHandle.Target != oldFrameData)
            {
                if (oldHandle.IsAllocated)
                    oldHandle.Free();
                oldHandle = GCHandle.Alloc(oldFrameData, GCHandleType.Pinned);
            }
            if (!newHandle.IsAllocated || newHandle.Target != newFrameData)
            {
                if (newHandle.IsAllocated)
                    newHandle.Free();
                newHandle = GCHandle.Alloc(newFrameData, GCHandleType.Pinned);
            }

            // These pointers stay valid while the caller keeps the handles allocated. The caller
            // frees the handles when its loop exits.
            byte* dest = (byte*)destHandle.AddrOfPinnedObject();
            byte* oldSrc = (byte*)oldHandle.AddrOfPinnedObject();
            byte* newSrc = (byte*)newHandle.AddrOfPinnedObject();
            int destRowBytes = destWidth * 4;

            // One row per parallel iteration, as in the per-call version. The writes to dest never
            // overlap.
            Parallel.For(0, destHeight, y =>
            {
                byte* destRow = dest + (y * destRowBytes);

                for (int x = 0; x < destWidth; x++)
                {
                    int i = x * 4;
                    byte b, g, r;

                    // Negative direction: the old image exits to the left and the new one fills
                    // from the right edge.
                    if (direction < 0)
                    {
                        int oldX = x + slideOffset;
                        int newX = x - (destWidth - slideOffset);

                        if (oldX < destWidth && oldX >= 0)
                        {
                            int srcX = (int)(oldX * oldScaleX);
                            int srcY = (int)(y * oldScaleY);

                            // The bounds check matters when a source is smaller than the output
                            // scaled area. Columns or rows beyond it stay black.
                            if (srcX >= 0 && srcX < oldWidth && srcY >= 0 && srcY < oldHeight)
                            {
                                int src = (srcY * oldWidth + srcX) * 4;
                                b = oldSrc[src]; g = oldSrc[src + 1]; r = oldSrc[src + 2];
                            }
                            else { b = g = r = 0; }
                        }
                        else if (newX >= 0 && newX < destWidth)
                        {
                            int srcX = (int)(newX * newScaleX);
                            int srcY = (int)(y * newScaleY);

                            if (srcX >= 0 && srcX < newWidth && srcY >= 0 && srcY < newHeight)
                            {
                                int src = (srcY * newWidth + srcX) * 4;
                                b = newSrc[src]; g = newSrc[src + 1]; r = newSrc[src + 2];
                            }
                            else { b = g = r = 0; }
                        }
                        else
                        {
                            b = g = r = 0;
                        }
                    }
                    else
                    {
                        // Non-negative direction: the old image exits to the right and the new one
                        // fills from the left edge.
                        int oldX = x - slideOffset;
                        int newX = x + (destWidth - slideOffset);

                        if (oldX >= 0 && oldX < destWidth)
                        {
                            int srcX = (int)(oldX * oldScaleX);
                            int srcY = (int)(y * oldScaleY);

                            if (srcX >= 0 && srcX < oldWidth && srcY >= 0 && srcY < oldHeight)
                            {
                                int src = (srcY * oldWidth + srcX) * 4;
                                b = oldSrc[src]; g = oldSrc[src + 1]; r = oldSrc[src + 2];
                            }
                            else { b = g = r = 0; }
                        }
                        else if (newX >= 0 && newX < destWidth)
                        {
                            int srcX = (int)(newX * newScaleX);
                            int srcY = (int)(y * newScaleY);

                            if (srcX >= 0 && srcX < newWidth && srcY >= 0 && srcY < newHeight)
                            {
                                int src = (srcY * newWidth + srcX) * 4;
                                b = newSrc[src]; g = newSrc[src + 1]; r = newSrc[src + 2];
                            }
                            else { b = g = r = 0; }
                        }
                        else
                        {
                            b = g = r = 0;
                        }
                    }

                    // Writes the pixel as B, G, R with alpha forced to 255.
                    destRow[i] = b; destRow[i + 1] = g; destRow[i + 2] = r; destRow[i + 3] = 255;
                }
            });
        }
    }
}
