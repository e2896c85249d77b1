/*
 * Captures the Windows desktop and sends it to a DeckLink output, and holds the state that
 * capture, preview, playback, overlays and the Resolve auto-stop share. ScreenCaptureThreadProc
 * takes one capture object and one output frame, then loops while m_screenCaptureRunning is set.
 * Each pass picks a capture path from m_needsYUVConversion and the capture's GPU flag, may draw
 * the FPS overlay, schedules the frame, and queues a preview update on the thread pool. It then
 * updates timing statistics and, about once per kDebugReportIntervalMs, calls
 * ReportZeroCopyCaptureStatistics, which logs per-interval deltas and resets the interval
 * counters. Fields that other threads touch are volatile or updated with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DeckLinkAPI;

namespace ScreenLink
{
    /// <summary>
    /// Main window - ScreenLink: Windows screen capture to DeckLink output.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Multi-Monitor Cursor Drawing
            /// <summary>
            /// Win32 flag values. CURSOR_SHOWING is tested against CURSORINFO.flags to see whether
            /// the cursor is visible, and DI_NORMAL (mask plus image) is the flags argument passed
            /// to DrawIconEx.
            /// </summary>
            private const int CURSOR_SHOWING_PANORAMIC = 0x00000001;
            private const uint DI_NORMAL_PANORAMIC = 0x0003;

            #region Preview Buffer / Image Controls

            /// <summary>
            /// Sizing choices for the preview image; the field below starts at Scaled1080p.
            /// </summary>
            private enum PreviewResolution
            {
                WindowSize,
                FullResolution,
                Scaled1080p,
                Scaled720p
            }

            private PreviewResolution m_previewResolution = PreviewResolution.Scaled1080p;
            /// <summary>
            /// The bitmap's size is tracked apart from the byte buffer's width, height and stride,
            /// so the two can hold different dimensions.
            /// </summary>
            private WriteableBitmap m_previewBitmap;
            private int m_previewBitmapWidth;
            private int m_previewBitmapHeight;
            private byte[] m_previewBuffer;
            private int m_previewBufferWidth;
            private int m_previewBufferHeight;
            private int m_previewBufferStride;
            // Tracks whether the preview byte buffer currently holds a valid frame.
            private volatile bool m_previewBufferReady;
            /// <summary>
            /// Second byte array next to m_previewBuffer, kept as a field so it can be reused
            /// between preview updates.
            /// </summary>
            private byte[] m_previewTempBuffer;

            /// <summary>
            /// EntryPoint binds each differently named managed method to the standard export; for
            /// example, GetCursorInfoForPanoramic calls user32 GetCursorInfo.
            /// </summary>
            [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
            private static extern bool GetCursorInfoForPanoramic(ref CURSORINFO pci);

            [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
            private static extern bool GetIconInfoForPanoramic(IntPtr hIcon, out ICONINFO_PANORAMIC piconinfo);

            [DllImport("user32.dll", EntryPoint = "DrawIconEx")]
            private static extern bool DrawIconExForPanoramic(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon,
                int cxWidth, int cyHeight, uint istepIfAniCur, IntPtr hbrFlickerFreeDraw, uint diFlags);

            [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
            private static extern IntPtr CreateCompatibleDCForPanoramic(IntPtr hdc);

            [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
            private static extern bool DeleteDCForPanoramic(IntPtr hdc);

            [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
            private static extern IntPtr CreateDIBSectionForPanoramic(IntPtr hdc, ref BITMAPINFO_PANORAMIC pbmi,
                uint usage, out IntPtr ppvBits, IntPtr hSection, uint offset);

            [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
            private static extern IntPtr SelectObjectForPanoramic(IntPtr hdc, IntPtr hgdiobj);

            [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
            private static extern bool DeleteObjectForPanoramic(IntPtr hObject);

            /// <summary>
            /// Win32 layouts, fields in declaration order; cbSize and biSize must hold the size.
            /// </summary>
            private struct POINT
            {
                /// <summary>
                /// Screen coordinates in pixels; on multi-monitor desktops they can be negative for
                /// displays left of or above the primary.
                /// </summary>
                public int X;
                public int Y;
            }

            /// <summary>
            /// Default sequential layout: on a 64-bit process hCursor is 8-byte aligned, so the
            /// struct is 4+4+8+4+4 = 24 bytes, and on 32-bit it is 20. The value set in cbSize must
            /// match the process.
            /// </summary>
            private struct CURSORINFO
            {
                public int cbSize;
                public int flags;
                public IntPtr hCursor;
                public POINT ptScreenPos;
            }

            /// <summary>
            /// GetIconInfo creates the hbmMask and hbmColor bitmaps, and the caller must release
            /// them with DeleteObject. hbmColor is zero for monochrome cursors, whose mask holds
            /// both AND and XOR halves.
            /// </summary>
            private struct ICONINFO_PANORAMIC
            {
                public int fIcon;
                public int xHotspot;
                public int yHotspot;
                public IntPtr hbmMask;
                public IntPtr hbmColor;
            }

            /// <summary>
            /// Matches the 40-byte Win32 BITMAPINFOHEADER. A negative biHeight makes
            /// CreateDIBSection return a top-down bitmap whose first row is the top of the image.
            /// </summary>
            private struct BITMAPINFOHEADER_PANORAMIC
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
            /// bmiColors fills the single four-byte RGBQUAD slot that ends the Win32 BITMAPINFO.
            /// </summary>
            private struct BITMAPINFO_PANORAMIC
            {
                public BITMAPINFOHEADER_PANORAMIC bmiHeader;
                public uint bmiColors;
            }
        #endregion

        #region Other Fields and Constructor
            /// <summary>
            /// Returns an HRESULT; zero means the attribute was applied.
            /// </summary>
            [DllImport("dwmapi.dll")]
            private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

            [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
            private static extern bool GetCursorPos(out POINT lpPoint);

            /// <summary>
            /// Immersive dark mode uses attribute 20 on newer Windows 10 builds and 19 on older
            /// ones. Caption color (35) is accepted only on Windows 11.
            /// </summary>
            private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
            private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
            private const int DWMWA_CAPTION_COLOR = 35; // Windows 11+

            // Output signal constants (must match C++ version)
            private const int kOutputSignalScreenCaptureBase = 100; // 100-109 for monitor indices
            /// <summary>
            /// All fixed signal values here lie below 100, so none of them overlaps the screen
            /// capture range that starts at kOutputSignalScreenCaptureBase.
            /// </summary>
            private const int kOutputSignalLoadedImage = 50;
            private const int kOutputSignalBorderOverlay = 60;
            private const int kOutputSignalBorderCrossOverlay = 61;
            private const int kOutputSignalResolutionMatrix = 62;
            private const int kOutputSignalMultiMonitor12 = 70;   // Displays 1+2 side-by-side
            private const int kOutputSignalMultiMonitor123 = 71;  // Displays 1+2+3
            private const int kOutputSignalMultiMonitor23 = 72;   // Displays 2+3
            private const int kOutputSignalMultiMonitor1234 = 73; // Displays 1+2+3+4
            private const int kOutputSignalMouseTrack = 80;       // Mouse Track - follows mouse cursor
            private const int kOutputSignalPanoramicScreen = 82; // Joins all monitors into one super-wide output

            // Button text constants
            private const string kButtonStartText = "Start ScreenLink";
            private const string kButtonStopText = "Stop ScreenLink";
            private const string kButtonResolveRunningText = "Resolve Running";

            // Resolve process name for detection
            private const string kResolveProcessName = "Resolve";

            // Registry key for config persistence
            private const string kRegistryKey = "Software\\ScreenLink";

            // Button style registry keys
            private const string kButtonStartStyleKey = "StartButtonStyle";
            private const string kButtonStopStyleKey = "StopButtonStyle";
            private const string kButtonDisabledStyleKey = "DisabledButtonStyle";
            private const string kButtonOverlayStyleKey = "OverlayButtonStyle";
            private const string kButtonNeutralStyleKey = "NeutralButtonStyle";

            // DeckLink constants
            private const _BMDDisplayMode kPreferredDisplayMode = _BMDDisplayMode.bmdMode4K2160p30;
            /// <summary>
            /// The fallback keeps the preferred mode's 30p rate at HD 1080 size.
            /// </summary>
            private const _BMDDisplayMode kFallbackDisplayMode = _BMDDisplayMode.bmdModeHD1080p30;

            // Threading
            private Thread m_deckLinkMainThread;
            /// <summary>
            /// Read-only after construction; signalled elsewhere to tell waiting threads that the
            /// application is closing.
            /// </summary>
            private readonly EventWaitHandle m_applicationCloseWaitHandle;
            private CancellationTokenSource m_playbackCancel;
            private CancellationTokenSource m_deviceRemovedCancel;
            private CancellationTokenSource m_profileChangingCancel;
            private CancellationTokenSource m_windowClosingCancel;
            private SemaphoreSlim m_scheduleFrameSemaphore;
            /// <summary>
            /// Plain bool with no volatile, so it is meant to be read and written from one thread.
            /// </summary>
            private bool m_initialLinkSwitchDone;

            // DeckLink state
            private DeckLinkOutputDevice m_firstDevice;
            private DeckLinkOutputDevice m_selectedDevice;
            private DeckLinkDeviceDiscovery m_deckLinkDeviceDiscovery;
            private ProfileCallback m_profileCallback;

            // Video format state
            private int m_frameWidth;
            private int m_frameHeight;
            /// <summary>
            /// Frame rate is m_frameTimescale / m_frameDuration. For example, timescale 30000 and
            /// duration 1000 give 30 fps. ScreenCaptureThreadProc uses the inverse as its per-frame
            /// time budget, 1000 * 1000 / 30000 = 33.3 ms.
            /// </summary>
            private long m_frameDuration;
            private long m_frameTimescale;
            private uint m_framesPerSecond;
            private _BMDFieldDominance m_fieldDominance;

            // Frame buffers
            private IDeckLinkMutableVideoFrame m_videoFrameBlack;
            private IDeckLinkMutableVideoFrame m_videoFrameBars;
            private IDeckLinkMutableVideoFrame m_videoFrameSMPTEBars;
            private IDeckLinkMutableVideoFrame m_videoFrameWhite;
            private IDeckLinkMutableVideoFrame m_videoFrameCircle;
            private IDeckLinkMutableVideoFrame m_videoFrameLoadedImage;
            private BitmapSource m_loadedImageBitmap;
            private string m_loadedImagePath;

            // Playback state
            private long m_totalFramesScheduled;
            private int m_selectedSignal;
            private int m_selectedMonitorIndex; // Which monitor to capture in screen capture mode

            // Multi-monitor detection
            private List<ScreenCaptureDXGI.DXGIMonitorInfo> m_detectedMonitors;

            // Screen capture state
            private volatile ScreenCaptureDXGI m_screenCaptureDXGI;
            /// <summary>
            /// ScreenCaptureThreadProc reads only the volatile primary capture field, and only once
            /// at thread start.
            /// </summary>
            private ScreenCaptureDXGI m_screenCaptureDXGI2;  // Second capture for dual-monitor
            private ScreenCaptureDXGI m_screenCaptureDXGI3;  // Third capture for 3-monitor
            private ScreenCaptureDXGI m_screenCaptureDXGI4;  // Fourth capture for 4-monitor
            private byte[] m_multiMonitorBuffer1;            // Buffer for monitor 1
            private byte[] m_multiMonitorBuffer2;            // Buffer for monitor 2
            private byte[] m_multiMonitorBuffer3;            // Buffer for monitor 3
            private byte[] m_multiMonitorBuffer4;            // Buffer for monitor 4
            private byte[] m_multiMonitorCompositeBuffer;    // Composite output buffer
            private IDeckLinkMutableVideoFrame m_videoFrameScreenCapture;
            private IDeckLinkMutableVideoFrame m_videoFrameScreenCaptureRGB; // RGB frame for GPU processing
            private IDeckLinkVideoConversion m_yuvConverter; // For RGB to YUV in 10-bit mode
            /// <summary>
            /// The capture thread reads this once per loop pass, so a change takes effect on the
            /// next captured frame. If it turns on while a CPU capture runs, that pass uses a
            /// pinned staging buffer.
            /// </summary>
            private bool m_needsYUVConversion; // True when the output frame is YUV
            private IDeckLinkMutableVideoFrame m_videoFrameBorderOverlay;
            private IDeckLinkMutableVideoFrame m_videoFrameBorderCrossOverlay;
            private IDeckLinkMutableVideoFrame m_videoFrameResolutionMatrix;
            private int m_multiMonitorCount; // Number of monitors in current multi-monitor capture
            private Thread m_screenCaptureThread;
            /// <summary>
            /// Checked at the top of every capture loop pass and in the general exception handler.
            /// Clearing it ends the loop once the current capture call returns.
            /// </summary>
            private volatile bool m_screenCaptureRunning;
            private volatile bool m_mouseTrackMode;
            private System.Timers.Timer m_mouseTrackTimer;

        // Screen switching for smooth transitions
        private volatile bool m_activeScreenSwapping;
        private ScreenCaptureDXGI m_previousCapture;  // Old source used during warm switch

        // Screen transition animation
        private volatile bool m_activeScreenAnimating;
        private System.Diagnostics.Stopwatch m_animationStopwatch;
        private volatile int m_animationDirection; // 1=left, 2=right, 3=up, 4=down
        private byte[] m_animationOldFrameBuffer;  // BGRA copy of last captured frame from old source
        private int m_animationOldWidth;
        private int m_animationOldHeight;
        private byte[] m_animationNewFrameBuffer;  // BGRA copy of first captured frame from new source
        private int m_animationNewWidth;
        private int m_animationNewHeight;
        private bool m_animationHasNewFrame;
        private byte[] m_lastCapturedFrame;         // Cached source frame for animation (any capture path)
        private int m_lastCapturedWidth;
        private int m_lastCapturedHeight;
        private volatile bool m_animationPending;   // Animation waiting for first new frame capture
        private long m_animationEndedTicks;           // Timestamp when cold animation completed (for warm buffer timeout)
        private const long kWarmBufferTimeoutTicks = 5000000; // 500ms at 10MHz (TimeSpan.TicksPerMillisecond)

        // Debug/timing diagnostics
        private const long kDebugReportIntervalMs = 1000;

        // Panoramic screen capture mode
        private volatile bool m_panoramicMode;
        private List<ScreenCaptureDXGI> m_panoramicCaptures;                    // One per monitor
        private List<ScreenCaptureDXGI.DXGIMonitorInfo> m_panoramicMonitorsSorted;  // Sorted left-to-right, secondary first on tie
        private int m_panoramicTotalWidth;
        private int m_panoramicMinTop;                                       // Minimum Monitor.Bounds.Top (normalized)
        private int m_panoramicMaxBottom;                                    // Maximum Monitor.Bounds.Bottom (normalized)
        private int m_panoramicTotalHeight;
        private byte[] m_panoramicCompositeBuffer;                           // Composite output buffer
        private float m_panoramicTargetViewportX;
        private bool m_panoramicGpuPathLogged;
        private bool m_panoramicGpuCompositeFailLogged;

            // Independent panning threshold
            private int m_panoramicPanThreshold;

            #endregion

            #region Audio State
            private IntPtr m_audioBuffer;
            private uint m_audioBufferOffset;
            private uint m_audioBufferSampleLength;
            private uint m_audioChannelCount;
            private long m_audioStreamTime;
            private _BMDAudioSampleRate m_audioSampleRate;
            private _BMDAudioSampleType m_audioSampleDepth;
            #endregion

            #region Video Format State
            private _BMDPixelFormat m_selectedPixelFormat;
            private _BMDColorspace m_selectedColorspace;
            #endregion

            #region FPS Overlay State
            private volatile bool m_showFpsOverlay;
            /// <summary>
            /// Measures the window for the FPS figure. The count is converted to m_currentFps and
            /// reset after at least 2 s, so the overlay shows the rate from the previous window.
            /// </summary>
            private Stopwatch m_fpsStopwatch;
            private int m_fpsFrameCount;
            private double m_currentFps;
            /// <summary>
            /// Counts frames since the overlay was enabled. ReportZeroCopyCaptureStatistics never
            /// resets it.
            /// </summary>
            private long m_fpsOverlayTotalFrames;
            #endregion

            #region Debug Fields
            private Stopwatch m_debugTimer;
            private long m_debugCaptureCount;
            private long m_debugCompletedCount;
            private long m_debugLateCount;
            private long m_debugDroppedCount;
            private long m_debugFlushedCount;
            private long m_debugSlowFrameCount;
            private long m_debugLastTotalScheduled; // Track schedule rate delta
            private long m_debugScheduledDelta;     // Frames scheduled since last report
            private long m_debugExpectedFrames;     // Frames expected per interval
            /// <summary>
            /// Exponential moving averages with weight 0.05 on the newest sample; see the update in
            /// ScreenCaptureThreadProc.
            /// </summary>
            private double m_debugAvgCaptureMs;
            private double m_debugAvgConvertMs;
            private double m_debugMaxCaptureMs;
            private double m_debugMaxConvertMs;
            private double m_debugRawFrameMs;
            /// <summary>
            /// Milliseconds from m_debugTimer at the last statistics report; the capture loop
            /// compares against it to decide when the next report is due.
            /// </summary>
            private long m_debugLastReportTime;
            private int m_debugLastGpuCount;
            private int m_debugLastCpuCount;
            #endregion

            #region Auto-Stop / Start Logic Fields

            /// <summary>Poll timer for detecting Resolve process (1s interval)</summary>
            private DispatcherTimer m_resolveCheckTimer;

            /// <summary>What the user wants - running or stopped</summary>
            private bool m_userWantsRunning;

            /// <summary>Whether Resolve is currently running</summary>
            private bool m_resolveIsRunning;

            /// <summary>True if capture was stopped because Resolve launched (vs user choice)</summary>
            private bool m_stoppedForResolve;

            /// <summary>Keeps Stop/Start ScreenLink button disabled until DeckLink hardware is initialized</summary>
            private bool m_deckLinkThreadStarted;

            #endregion

            // WaveIndicator animation
            private DispatcherTimer m_waveAnimationTimer;
            private int m_waveAnimationStep;

            // Multi-monitor stacked orientation: true = vertical (top/bottom), false = horizontal (left/right)
            private bool m_multiMonitorStacked;

            /// <summary>
            /// When true, a resume-from-sleep event has been detected and the next captured
            /// frame should be filled with solid black instead of showing transient desktop content.
            /// </summary>
            private volatile bool m_forceBlackFill;

            /// <summary>
            /// When set, the current signal was forced away from screen capture
            /// because the requested capture mode was unavailable. Stores the original signal
            /// index so monitor state changes can restore it automatically.
            /// </summary>
            private int? m_pendingSignalRestore;

            /// <summary>
            /// Video format to restore once the condition that forced a format change has cleared.
            /// </summary>
            private _BMDDisplayMode? m_pendingVideoFormatRestore;

            /// <summary>
            /// Pixel format to restore once a deferred pixel format change can be applied.
            /// </summary>
            private _BMDPixelFormat? m_pendingPixelFormatRestore;

            /// <summary>
            /// Output device to restore automatically after Resolve exits.
            /// </summary>
            private string m_pendingDeviceRestore;

            // Selected display mode (for resolution matrix)
            private DisplayModeEntry? m_selectedDisplayMode;
        #endregion

        #region Screen Capture Thread

        /// <summary>
        /// Runs on its own thread. The capture object and target frame are copied into locals here,
        /// so replacing m_screenCaptureDXGI or m_videoFrameScreenCapture later does not change a
        /// running loop; it keeps using the originals until it exits.
        /// </summary>
        private void ScreenCaptureThreadProc()
        {
            // Highest priority puts this loop ahead of normal-priority threads in the process when
            // the CPU is contended.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            // If either local is null the while condition fails at once, no frame is produced, and
            // the exit event is still logged.
            ScreenCaptureDXGI capture = m_screenCaptureDXGI;
            IDeckLinkMutableVideoFrame targetFrame = m_videoFrameScreenCapture;

            // Pinned BGRA staging buffer, only used for CPU capture into a YUV frame
            byte[] stagingBuffer = null;
            GCHandle stagingHandle = default(GCHandle);
            IntPtr stagingPtr = IntPtr.Zero;
            int stagingWidth = 0;
            int stagingHeight = 0;

            // The HRESULT for access denied. unchecked is needed because 0x80070005 exceeds
            // int.MaxValue as a literal and must wrap to a negative int.
            const int E_ACCESSDENIED = unchecked((int)0x80070005);

            try
            {
                while (m_screenCaptureRunning && capture != null && targetFrame != null)
                {
                    try
                    {
                        long startTicks = m_debugTimer.ElapsedTicks;
                        bool yuvOutput = m_needsYUVConversion;
                        bool captured;

                        // RGB output: the capture writes straight into the DeckLink frame, so no
                        // intermediate buffer is used.
                        if (!yuvOutput)
                        {
                            captured = capture.CaptureDirectToFrame(targetFrame);
                        }
                        else if (capture.UseGpuAcceleration)
                        {
                            // YUV output with GPU acceleration: the capture object converts and
                            // fills the YUV frame itself.
                            captured = capture.CaptureDirectToYUVFrameGPU(targetFrame);
                        }
                        else
                        {
                            // CPU path for YUV output: capture to a BGRA buffer first, then
                            // convert into the frame.
                            int sourceWidth = capture.SourceWidth;
                            int sourceHeight = capture.SourceHeight;
                            // The buffer is rebuilt only when the source size changes. A 1920x1080
                            // source needs 1920 * 1080 * 4 = 8,294,400 bytes.
                            if (stagingBuffer == null || sourceWidth != stagingWidth || sourceHeight != stagingHeight)
                            {
                                // The old pin is released before the array is replaced, so at most
                                // one staging array stays pinned at a time.
                                if (stagingHandle.IsAllocated)
                                    stagingHandle.Free();
                                stagingBuffer = new byte[sourceWidth * sourceHeight * 4];
                                // Pinned so the native address in stagingPtr stays valid across
                                // loop passes; the garbage collector cannot move the array until
                                // the handle is freed.
                                stagingHandle = GCHandle.Alloc(stagingBuffer, GCHandleType.Pinned);
                                stagingPtr = stagingHandle.AddrOfPinnedObject();
                                stagingWidth = sourceWidth;
                                stagingHeight = sourceHeight;
                            }

                            // The length passed equals the staging array size. The conversion runs
                            // only after a successful capture, so the frame is never built from a
                            // stale or empty buffer.
                            captured = capture.CaptureToBuffer(stagingPtr, sourceWidth * sourceHeight * 4);
                            if (captured)
                                capture.CopyBGRAToYUVFrame(stagingPtr, sourceWidth, sourceHeight, targetFrame);
                        }

                        // A failed capture skips overlay, scheduling, preview and statistics for
                        // this pass and goes straight back to the loop condition, with no sleep.
                        if (!captured)
                            continue;

                        // The overlay is drawn into the frame before scheduling, so it appears in
                        // the output signal. The YUV variant is used whenever the frame is YUV,
                        // for both GPU and CPU capture.
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            if (yuvOutput)
                                DrawFpsOverlayOnYUV(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                            else
                                DrawFpsOverlay(targetFrame, m_currentFps, m_fpsOverlayTotalFrames, m_debugSlowFrameCount);
                        }

                        // The frame is scheduled before the preview work is queued. The work item
                        // then runs on a thread-pool thread, so this loop goes on without waiting
                        // for it.
                        ScheduleFrameDirectly(targetFrame);
                        ThreadPool.QueueUserWorkItem(_ => UpdatePreviewBufferFromFrame(targetFrame));

                        // Capture timing statistics
                        double captureMs = (m_debugTimer.ElapsedTicks - startTicks) * 1000.0 / Stopwatch.Frequency;
                        m_debugCaptureCount++;
                        // Moving average: 0.95 of the old value plus 0.05 of the new one. With an
                        // average of 10 ms and a 20 ms sample, the result is 10.5 ms. The sample
                        // spans capture, conversion, overlay, scheduling and queueing, all
                        // measured from startTicks.
                        m_debugAvgCaptureMs = m_debugAvgCaptureMs * 0.95 + captureMs * 0.05;
                        // This path records no separate conversion time, so the convert average is
                        // held at zero.
                        m_debugAvgConvertMs = 0.0;
                        if (captureMs > m_debugMaxCaptureMs)
                            m_debugMaxCaptureMs = captureMs;
                        m_debugRawFrameMs = captureMs;

                        // With duration 1001 and timescale 60000, the budget is 1001000 / 60000 ≈
                        // 16.68 ms. Any pass longer than that raises the slow-frame counter, which
                        // no report resets.
                        double frameBudgetMs = m_frameDuration * 1000.0 / m_frameTimescale;
                        if (captureMs > frameBudgetMs)
                            Interlocked.Increment(ref m_debugSlowFrameCount);

                        long nowMs = m_debugTimer.ElapsedMilliseconds;
                        // Reporting happens on the capture thread itself, at most once per pass,
                        // after at least kDebugReportIntervalMs has passed since the last report.
                        if (nowMs - m_debugLastReportTime >= kDebugReportIntervalMs)
                            ReportZeroCopyCaptureStatistics(capture, nowMs);

                        // Counting happens only while the overlay is on. For example, 120 frames
                        // over 2.0 s gives m_currentFps = 60. The stopwatch then restarts and the
                        // count returns to zero.
                        if (m_showFpsOverlay && m_fpsStopwatch != null)
                        {
                            m_fpsFrameCount++;
                            m_fpsOverlayTotalFrames++;
                            double elapsedSeconds = m_fpsStopwatch.Elapsed.TotalSeconds;
                            if (elapsedSeconds >= 2.0)
                            {
                                m_currentFps = m_fpsFrameCount / elapsedSeconds;
                                m_fpsFrameCount = 0;
                                m_fpsStopwatch.Restart();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // A disposed capture object or frame ends the thread silently.
                        break;
                    }
                    catch (AccessViolationException)
                    {
                        // Treated as unrecoverable: the error is logged and the loop exits, and
                        // the staging pin is still freed in finally.
                        Debug.LogError("Screen capture: AccessViolationException - exiting thread");
                        break;
                    }
                    catch (COMException comEx)
                    {
                        // E_ACCESSDENIED ends the thread. Any other COM error is swallowed and the
                        // loop retries after the same 1 ms sleep as below.
                        if (comEx.HResult == E_ACCESSDENIED)
                            break;
                        // Short pause so a repeating COM failure does not spin the CPU.
                        Thread.Sleep(1);
                    }
                    catch (Exception ex)
                    {
                        // Errors raised while stopping end the thread instead of being retried.
                        if (!m_screenCaptureRunning)
                            break;
                        // Messages containing E_FAIL or "Access is denied" are retried without
                        // logging. Every other message is logged, and the loop still retries after
                        // the pause.
                        if (!ex.Message.Contains("E_FAIL") && !ex.Message.Contains("Access is denied"))
                            Debug.LogError("Screen capture error: " + ex.Message);
                        Thread.Sleep(1);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, whether by break or by a stop request, so the pinned
                // staging array is always released.
                if (stagingHandle.IsAllocated)
                    stagingHandle.Free();
            }

            // Logged once, after the loop and the cleanup have finished.
            Debug.LogEvent("Screen capture thread exited");
        }

        /// <summary>
        /// Builds one report line from the deltas since the previous call, then resets the
        /// per-interval fields so the next report covers a fresh interval. It is called from the
        /// capture thread with the same millisecond clock used to decide when a report is due.
        /// </summary>
        private void ReportZeroCopyCaptureStatistics(ScreenCaptureDXGI capture, long nowMs)
        {
            // GpuCaptureCount and CpuCaptureCount are running totals on the capture object, so
            // subtracting the values saved at the last report gives this interval's counts.
            int gpuDelta = capture.GpuCaptureCount - m_debugLastGpuCount;
            int cpuDelta = capture.CpuCaptureCount - m_debugLastCpuCount;
            string captureMode = capture.UseGpuAcceleration ? "GPU" : "CPU";
            string outputFormat = m_needsYUVConversion ? "YUV" : "RGB";
            string sourceSize = string.Format("{0}x{1}", capture.SourceWidth, capture.SourceHeight);

            // Interlocked.Read gives an atomic 64-bit read even in a 32-bit process, where a plain
            // long read could tear while another thread updates the total.
            long scheduledDelta = Interlocked.Read(ref m_totalFramesScheduled) - m_debugLastTotalScheduled;
            double intervalSeconds = (nowMs - m_debugLastReportTime) / 1000.0;
            // Guards against a zero-length interval, where dividing would give infinity or NaN.
            double scheduledFps = intervalSeconds > 0.0 ? scheduledDelta / intervalSeconds : 0.0;
            double nominalFps = (double)m_frameTimescale / (double)m_frameDuration;
            // For example, a 1.02 s interval at 30000/1000 gives 30.6, which rounds to 31 expected
            // frames; the log prints this next to the scheduled count.
            long expectedFrames = (long)Math.Round(intervalSeconds * nominalFps);

            string mixedModeInfo = "";
            // Per-mode counts are added only when both GPU and CPU captures occurred in the same
            // interval.
            if (gpuDelta > 0 && cpuDelta > 0)
                mixedModeInfo = string.Format(" | GPU:{0} CPU:{1}", gpuDelta, cpuDelta);

            // Stored whether or not the line is logged below, so other readers see the latest
            // interval figures.
            m_debugScheduledDelta = scheduledDelta;
            m_debugExpectedFrames = expectedFrames;

            // The line is written only while the FPS overlay is on, but the resets after this
            // block always run.
            if (m_showFpsOverlay)
            {
                Debug.LogEvent(string.Format(
                    "ZERO-COPY {0} | {1} {2,3:F0}fps | total={3,2:F0}/{4,2:F0}ms | {5}{6} | F:{7} S:{8} {9}:{10}",
                    sourceSize, outputFormat, scheduledFps, m_debugAvgCaptureMs, m_debugMaxCaptureMs,
                    captureMode, mixedModeInfo, m_fpsOverlayTotalFrames, m_debugSlowFrameCount,
                    scheduledDelta, expectedFrames));
            }

            m_debugLastReportTime = nowMs;
            m_debugCaptureCount = 0;
            // The total read for scheduledDelta, so the next delta starts where this one ended.
            m_debugLastTotalScheduled += scheduledDelta;
            // Saved as running totals, not deltas, so the next call can subtract them.
            m_debugLastGpuCount = capture.GpuCaptureCount;
            m_debugLastCpuCount = capture.CpuCaptureCount;
            // Zeroed with Interlocked.Exchange, which is atomic with respect to other Interlocked
            // updates of these counters.
            Interlocked.Exchange(ref m_debugCompletedCount, 0);
            Interlocked.Exchange(ref m_debugFlushedCount, 0);
            // The maxima are reset so each report shows the worst pass of its own interval only,
            // unlike the slow-frame count, which keeps growing.
            m_debugMaxCaptureMs = 0.0;
            m_debugMaxConvertMs = 0.0;
        }

        #endregion
    }
}
