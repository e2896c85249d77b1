using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenLink
{
    public partial class MainWindow
    {
        /// <summary>
        /// Any signal value at or above this base selects capture mode.
        /// </summary>
        private const int kOutputSignalScreenCaptureBase = 100; // capture mode uses its own worker
        private const int kOutputSignalMultiMonitor12 = 70;
        private const int kOutputSignalMultiMonitor123 = 71;
        private const int kOutputSignalMultiMonitor23 = 72;
        private const int kOutputSignalMultiMonitor1234 = 73;
        private const int kOutputSignalMouseTrack = 80;        // mouse tracking mode
        private const int kOutputSignalPanoramicScreen = 82;  // Panoramic screen

        // Shared frame duration (computed once from selected format)
        private long m_frameDuration;
        private long m_frameTimescale;

        // Pre-rendered static signal frames (created once, reused)
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameBlack;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameBars;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameSMPTEBars;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameWhite;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameCircle;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameLoadedImage;
        private int m_selectedSignal = 0;

        // Border overlays and resolution matrix frames
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameBorderOverlay;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameBorderCrossOverlay;
        private DeckLinkAPI.IDeckLinkMutableVideoFrame m_videoFrameResolutionMatrix;

        /// <summary>
        /// Playback loop — capture signals wait for cancellation while their own workers run;
        /// static signals schedule the selected frame once per frame period and refresh the preview.
        /// </summary>
        private async Task TaskPlayback(CancellationToken cancelToken, CancellationToken deviceRemovedToken, CancellationToken profileChangingToken, CancellationToken windowClosingToken)
        {
            // Link all cancellation tokens — any signal stops playback
            using (var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, deviceRemovedToken, profileChangingToken, windowClosingToken))
            {
                // Every value from 100 upward counts as screen capture, alongside the listed
                // multi-monitor, mouse-tracking and panoramic values.
                if (m_selectedSignal >= kOutputSignalScreenCaptureBase || m_selectedSignal == kOutputSignalMultiMonitor12 || m_selectedSignal == kOutputSignalMultiMonitor23
                    || m_selectedSignal == kOutputSignalMultiMonitor123 || m_selectedSignal == kOutputSignalMultiMonitor1234
                    || m_selectedSignal == kOutputSignalMouseTrack || m_selectedSignal == kOutputSignalPanoramicScreen)
                {
                    // An infinite delay parks this task until any linked token cancels. The
                    // capture worker does the scheduling, so returning early here would end
                    // playback while that worker still runs.
                    try { await Task.Delay(-1, linkedCancellation.Token); } // Capture workers handle the actual loop
                    catch (OperationCanceledException) { }
                    return;
                }

                // Static signal — schedule the selected frame each frame period
                try
                {
                    // Converts the frame duration to milliseconds. For example, 1001 / 30000 gives
                    // 33.37 ms.
                    double frameIntervalMs = m_frameDuration * 1000.0 / m_frameTimescale;

                    // Select current static signal frame
                    var staticFrame = GetStaticSignalFrame();

                    while (!linkedCancellation.IsCancellationRequested)
                    {
                        new MTAAction(() => ScheduleFrameDirectly(staticFrame));

                        // Update the preview buffer in the background
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            // The same frame object is shared by the scheduler and this preview
                            // work item.
                            UpdatePreviewBufferFromFrame(staticFrame);
                        });

                        // Wait 90% of frame period before scheduling next
                        await Task.Delay((int)(frameIntervalMs * 0.90), linkedCancellation.Token);
                    }
                }
                catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Returns the current static signal frame for preview capture.
        /// </summary>
        private DeckLinkAPI.IDeckLinkMutableVideoFrame GetStaticSignalFrame()
        {
            switch (m_selectedSignal)
            {
                case 50:
                    // Falls back to black while no image has been loaded.
                    return m_videoFrameLoadedImage ?? m_videoFrameBlack;
                case 0: return m_videoFrameBars;
                case 1: return m_videoFrameWhite;
                case 2: return m_videoFrameBlack;
                case 3: return m_videoFrameCircle;
                case 4: return m_videoFrameSMPTEBars;
                case 60: return m_videoFrameBorderOverlay;
                case 61: return m_videoFrameBorderCrossOverlay;
                case 62: return m_videoFrameResolutionMatrix;
                // Unknown signal values show the standard bars, the same as 0.
                default: return m_videoFrameBars;
            }
        }
    }
}
