using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenLink
{
    public partial class MainWindow
    {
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
                case kOutputSignalLoadedImage:
                    // Falls back to black while no image has been loaded.
                    return m_videoFrameLoadedImage ?? m_videoFrameBlack;
                case (int)DisplayGeneratorKind.ColorBars: return m_videoFrameBars;
                case (int)DisplayGeneratorKind.White: return m_videoFrameWhite;
                case (int)DisplayGeneratorKind.Black: return m_videoFrameBlack;
                case (int)DisplayGeneratorKind.Geometry: return m_videoFrameCircle;
                case (int)DisplayGeneratorKind.SmpteColorBars: return m_videoFrameSMPTEBars;
                case kOutputSignalBorderOverlay: return m_videoFrameBorderOverlay;
                case kOutputSignalBorderCrossOverlay: return m_videoFrameBorderCrossOverlay;
                case kOutputSignalResolutionMatrix: return m_videoFrameResolutionMatrix;
                // Unknown signal values show the standard bars, the same as ColorBars.
                default: return m_videoFrameBars;
            }
        }

        /// <summary>
        /// Schedules a frame on the selected card in the next slot of the output timeline:
        /// frame n shows at n × m_frameDuration. The callers pace the output.
        /// </summary>
        private void ScheduleFrameDirectly(DeckLinkAPI.IDeckLinkVideoFrame frame)
        {
            DeckLinkOutputDevice device = m_selectedDevice;
            if (device == null || frame == null)
                return;

            ScheduleFrameOnDevice(device, frame);
        }

        private void ScheduleFrameOnDevice(DeckLinkOutputDevice device, DeckLinkAPI.IDeckLinkVideoFrame frame)
        {
            long frameNumber = Interlocked.Increment(ref m_totalFramesScheduled) - 1;
            device.DeckLinkOutput.ScheduleVideoFrame(frame, frameNumber * m_frameDuration, m_frameDuration, m_frameTimescale);
        }

        /// <summary>
        /// Leaves the card that output is moving away from on black rather than its last frame.
        /// </summary>
        private void SendBlackToDevice(DeckLinkOutputDevice device)
        {
            var blackFrame = m_videoFrameBlack;
            new MTAAction(() => ScheduleFrameOnDevice(device, blackFrame));
        }

        /// <summary>
        /// Counts each completed frame by its result for the diagnostics report.
        /// </summary>
        private void ScheduledFrameCompleted(object sender, DeckLinkScheduledFrameCompletedEventArgs e)
        {
            switch (e.completionResult)
            {
                case DeckLinkAPI._BMDOutputFrameCompletionResult.bmdOutputFrameCompleted:
                    Interlocked.Increment(ref m_debugCompletedCount);
                    break;
                case DeckLinkAPI._BMDOutputFrameCompletionResult.bmdOutputFrameDisplayedLate:
                    Interlocked.Increment(ref m_debugLateCount);
                    break;
                case DeckLinkAPI._BMDOutputFrameCompletionResult.bmdOutputFrameDropped:
                    Interlocked.Increment(ref m_debugDroppedCount);
                    break;
                case DeckLinkAPI._BMDOutputFrameCompletionResult.bmdOutputFrameFlushed:
                    Interlocked.Increment(ref m_debugFlushedCount);
                    break;
            }
        }

        /// <summary>
        /// Schedules the silent audio buffer when the card asks for samples, continuing the audio
        /// timeline at m_audioStreamTime (48 kHz samples).
        /// </summary>
        private void WriteNextAudioSamples(object sender, DeckLinkRenderAudioSamplesEventArgs e)
        {
            var device = (DeckLinkOutputDevice)sender;
            uint bytesPerSampleFrame = m_audioChannelCount * ((uint)m_audioSampleDepth / 8);
            device.DeckLinkOutput.ScheduleAudioSamples(m_audioBuffer + (int)(m_audioBufferOffset * bytesPerSampleFrame),
                m_audioBufferSampleLength - m_audioBufferOffset, m_audioStreamTime, (long)m_audioSampleRate, out uint samplesWritten);
            m_audioStreamTime += samplesWritten;
            m_audioBufferOffset = (m_audioBufferOffset + samplesWritten) % m_audioBufferSampleLength;
        }
    }
}
