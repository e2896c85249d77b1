// Stand-in for a DeckLink output card and its driver (the card is a device that exists only on a
// Windows machine with the hardware). It answers the calls DeckLinkOutputDevice and SignalGenerator
// make: the device's names, its attributes (playback, an SDI output), a configuration that keeps
// what is set, and an output with a few display modes, frames in unmanaged memory, and a clock that
// completes scheduled frames in order at the mode's rate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DeckLinkAPI;

namespace DeckLinkStub
{
    public class StubDeckLink : IDeckLink, IDeckLinkProfileAttributes, IDeckLinkConfiguration, IDeckLinkOutput
    {
        /// <summary>
        /// BMDDeckLinkDuplex of a device in full duplex ('dxfu').
        /// </summary>
        const long kDuplexFull = 0x64786675;
        const int E_INVALIDARG = unchecked((int)0x80070057);
        const int E_FAIL = unchecked((int)0x80004005);

        static readonly StubDisplayMode[] s_displayModes =
        {
            new StubDisplayMode("NTSC", _BMDDisplayMode.bmdModeNTSC, 720, 486, 1001, 30000, _BMDFieldDominance.bmdLowerFieldFirst),
            new StubDisplayMode("PAL", _BMDDisplayMode.bmdModePAL, 720, 576, 1000, 25000, _BMDFieldDominance.bmdUpperFieldFirst),
            new StubDisplayMode("1080p30", _BMDDisplayMode.bmdModeHD1080p30, 1920, 1080, 1000, 30000, _BMDFieldDominance.bmdProgressiveFrame),
            new StubDisplayMode("2160p30", _BMDDisplayMode.bmdMode4K2160p30, 3840, 2160, 1000, 30000, _BMDFieldDominance.bmdProgressiveFrame),
        };

        readonly string m_displayName;
        readonly bool m_supportsPlayback;
        readonly Dictionary<_BMDDeckLinkConfigurationID, long> m_configuration = new()
        {
            { _BMDDeckLinkConfigurationID.bmdDeckLinkConfigSDIOutputLinkConfiguration, (long)_BMDLinkConfiguration.bmdLinkConfigurationSingleLink }
        };

        readonly object m_lock = new object();
        readonly List<(IDeckLinkVideoFrame frame, long displayTime)> m_scheduledFrames = new();
        StubDisplayMode m_outputMode;
        bool m_audioEnabled;
        bool m_audioPrerolling;
        uint m_bufferedAudioSamples;
        IDeckLinkVideoOutputCallback m_videoCallback;
        IDeckLinkAudioOutputCallback m_audioCallback;
        Thread m_clockThread;
        bool m_stopRequested;
        Stopwatch m_playbackClock;
        long m_playbackStartTime;

        public StubDeckLink(string displayName, bool supportsPlayback = true)
        {
            m_displayName = displayName;
            m_supportsPlayback = supportsPlayback;
        }

        public static IReadOnlyList<StubDisplayMode> DisplayModes => s_displayModes;

        /// <summary>
        /// True from StartScheduledPlayback until the clock has stopped.
        /// </summary>
        public bool IsScheduledPlaybackRunning
        {
            get { lock (m_lock) { return m_clockThread != null; } }
        }

        // IDeckLink

        public void GetModelName(out string modelName) => modelName = "DeckLink Stand-in";
        public void GetDisplayName(out string displayName) => displayName = m_displayName;

        // IDeckLinkProfileAttributes

        public void GetFlag(_BMDDeckLinkAttributeID cfgID, out int value)
        {
            switch (cfgID)
            {
                case _BMDDeckLinkAttributeID.BMDDeckLinkSupportsColorspaceMetadata:
                case _BMDDeckLinkAttributeID.BMDDeckLinkSupportsDualLinkSDI:
                case _BMDDeckLinkAttributeID.BMDDeckLinkSupportsQuadLinkSDI:
                    value = 0;
                    return;
            }
            throw new COMException("attribute not supported", E_INVALIDARG);
        }

        public void GetInt(_BMDDeckLinkAttributeID cfgID, out long value)
        {
            switch (cfgID)
            {
                case _BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport:
                    value = (long)_BMDVideoIOSupport.bmdDeviceSupportsCapture | (m_supportsPlayback ? (long)_BMDVideoIOSupport.bmdDeviceSupportsPlayback : 0);
                    return;
                case _BMDDeckLinkAttributeID.BMDDeckLinkVideoOutputConnections:
                    value = (long)_BMDVideoConnection.bmdVideoConnectionSDI;
                    return;
                case _BMDDeckLinkAttributeID.BMDDeckLinkDuplex:
                    value = kDuplexFull;
                    return;
            }
            throw new COMException("attribute not supported", E_INVALIDARG);
        }

        // IDeckLinkConfiguration

        public void SetFlag(_BMDDeckLinkConfigurationID cfgID, int value) => SetInt(cfgID, value);
        public void _VtblGap1_1() { }
        public void SetInt(_BMDDeckLinkConfigurationID cfgID, long value) => m_configuration[cfgID] = value;

        public void GetInt(_BMDDeckLinkConfigurationID cfgID, out long value)
        {
            if (!m_configuration.TryGetValue(cfgID, out value))
                throw new COMException("configuration not set", E_INVALIDARG);
        }

        // IDeckLinkOutput

        public void DoesSupportVideoMode(_BMDVideoConnection connection, _BMDDisplayMode requestedMode, _BMDPixelFormat requestedPixelFormat, _BMDVideoOutputConversionMode conversionMode, _BMDSupportedVideoModeFlags flags, out _BMDDisplayMode actualMode, out int supported)
        {
            // Only the display mode and the dual- or quad-link flags decide support in this stub,
            // and actualMode is always the requested mode. The connection, pixel format and
            // conversion mode are ignored, while the card also checks the pixel format.
            actualMode = requestedMode;
            // The card has single-link SDI only.
            bool singleLink = (flags & (_BMDSupportedVideoModeFlags.bmdSupportedVideoModeSDIDualLink | _BMDSupportedVideoModeFlags.bmdSupportedVideoModeSDIQuadLink)) == 0;
            supported = singleLink && s_displayModes.Any(m => m.GetDisplayMode() == requestedMode) ? 1 : 0;
        }

        public void GetDisplayMode(_BMDDisplayMode displayMode, out IDeckLinkDisplayMode resultDisplayMode)
        {
            resultDisplayMode = s_displayModes.FirstOrDefault(m => m.GetDisplayMode() == displayMode)
                ?? throw new COMException("display mode not supported", E_INVALIDARG);
        }

        public void GetDisplayModeIterator(out IDeckLinkDisplayModeIterator iterator) => iterator = new StubDisplayModeIterator(s_displayModes);

        /// <summary>
        /// The body is empty in this stub, so the callback is dropped and never called. The card
        /// instead calls it with the frames it outputs.
        /// </summary>
        public void SetScreenPreviewCallback(IDeckLinkScreenPreviewCallback previewCallback) { }

        public void EnableVideoOutput(_BMDDisplayMode displayMode, _BMDVideoOutputFlags flags)
        {
            if (!m_supportsPlayback)
                throw new COMException("no playback", E_FAIL);
            GetDisplayMode(displayMode, out var mode);
            lock (m_lock) { m_outputMode = (StubDisplayMode)mode; }
        }

        public void DisableVideoOutput()
        {
            lock (m_lock) { m_outputMode = null; }
        }

        public void CreateVideoFrame(int width, int height, int rowBytes, _BMDPixelFormat pixelFormat, _BMDFrameFlags flags, out IDeckLinkMutableVideoFrame outFrame)
        {
            if (width <= 0 || height <= 0 || rowBytes < StubVideoFrame.MinimumRowBytes(pixelFormat, width))
                throw new COMException("bad frame size", E_INVALIDARG);
            outFrame = new StubVideoFrame(width, height, rowBytes, pixelFormat);
        }

        public void _VtblGap2_2() { }

        public void ScheduleVideoFrame(IDeckLinkVideoFrame theFrame, long displayTime, long displayDuration, long timeScale)
        {
            lock (m_lock)
            {
                if (m_outputMode == null)
                    throw new COMException("video output not enabled", E_FAIL);
                m_outputMode.GetFrameRate(out _, out var modeTimeScale);
                // displayDuration is ignored in this stub, and each frame takes one frame slot of
                // the mode. The card shows a frame for the duration it is given.
                m_scheduledFrames.Add((theFrame, displayTime * modeTimeScale / timeScale));
            }
        }

        public void SetScheduledFrameCompletionCallback(IDeckLinkVideoOutputCallback theCallback)
        {
            lock (m_lock) { m_videoCallback = theCallback; }
        }

        public void GetBufferedVideoFrameCount(out uint bufferedFrameCount)
        {
            lock (m_lock) { bufferedFrameCount = (uint)m_scheduledFrames.Count; }
        }

        public void EnableAudioOutput(_BMDAudioSampleRate sampleRate, _BMDAudioSampleType sampleType, uint channelCount, _BMDAudioOutputStreamType streamType)
        {
            if (channelCount != 2 && channelCount != 8 && channelCount != 16)
                throw new COMException("channel count not supported", E_INVALIDARG);
            lock (m_lock) { m_audioEnabled = true; }
        }

        public void DisableAudioOutput()
        {
            lock (m_lock) { m_audioEnabled = false; m_audioPrerolling = false; m_bufferedAudioSamples = 0; }
        }

        public void _VtblGap3_1() { }

        /// <summary>
        /// Asks the audio callback for samples from its own thread, as the driver does, until
        /// preroll ends or audio is disabled.
        /// </summary>
        public void BeginAudioPreroll()
        {
            lock (m_lock)
            {
                if (!m_audioEnabled)
                    throw new COMException("audio output not enabled", E_FAIL);
                m_audioPrerolling = true;
            }
            new Thread(() =>
            {
                while (true)
                {
                    IDeckLinkAudioOutputCallback callback;
                    lock (m_lock)
                    {
                        if (!m_audioPrerolling)
                            return;
                        callback = m_audioCallback;
                    }
                    // This stub calls RenderAudioSamples only during preroll, always with 1, every
                    // 5 ms. The card keeps calling it through playback, passing false once preroll
                    // is over.
                    callback?.RenderAudioSamples(1);
                    Thread.Sleep(5);
                }
            }) { IsBackground = true, Name = "StubAudioPreroll" }.Start();
        }

        public void EndAudioPreroll()
        {
            lock (m_lock) { m_audioPrerolling = false; }
        }

        public void ScheduleAudioSamples(IntPtr buffer, uint sampleFrameCount, long streamTime, long timeScale, out uint sampleFramesWritten)
        {
            lock (m_lock)
            {
                // Samples are only counted, never played out, so the buffered count grows until
                // DisableAudioOutput. On the card it falls as the audio plays. The buffer and the
                // stream time are ignored.
                m_bufferedAudioSamples += sampleFrameCount;
                sampleFramesWritten = sampleFrameCount;
            }
        }

        public void GetBufferedAudioSampleFrameCount(out uint bufferedSampleFrameCount)
        {
            lock (m_lock) { bufferedSampleFrameCount = m_bufferedAudioSamples; }
        }

        public void _VtblGap4_1() { }

        public void SetAudioCallback(IDeckLinkAudioOutputCallback theCallback)
        {
            lock (m_lock) { m_audioCallback = theCallback; }
        }

        public void StartScheduledPlayback(long playbackStartTime, long timeScale, double playbackSpeed)
        {
            lock (m_lock)
            {
                if (m_outputMode == null || m_clockThread != null)
                    throw new COMException("cannot start playback", E_FAIL);
                m_outputMode.GetFrameRate(out _, out var modeTimeScale);
                m_playbackStartTime = playbackStartTime * modeTimeScale / timeScale;
                m_stopRequested = false;
                m_playbackClock = Stopwatch.StartNew();
                m_clockThread = new Thread(ClockThread) { IsBackground = true, Name = "StubPlaybackClock" };
                m_clockThread.Start();
            }
        }

        /// <summary>
        /// Returns at once; the clock flushes what is left and then calls ScheduledPlaybackHasStopped.
        /// </summary>
        public void StopScheduledPlayback(long stopPlaybackAtTime, out long actualStopTime, long timeScale)
        {
            // stopPlaybackAtTime is ignored in this stub. The clock stops at its next wake-up
            // rather than at the given time as on the card, and actualStopTime is the stream time
            // at the moment of the call.
            GetScheduledStreamTime(timeScale, out actualStopTime, out _);
            lock (m_lock)
            {
                if (m_clockThread == null)
                    throw new COMException("playback not running", E_FAIL);
                m_stopRequested = true;
                Monitor.PulseAll(m_lock);
            }
        }

        public void _VtblGap5_1() { }

        public void GetScheduledStreamTime(long desiredTimeScale, out long streamTime, out double playbackSpeed)
        {
            lock (m_lock)
            {
                if (m_clockThread == null || m_outputMode == null)
                {
                    streamTime = 0;
                    playbackSpeed = 0;
                    return;
                }
                m_outputMode.GetFrameRate(out _, out var modeTimeScale);
                streamTime = (m_playbackStartTime + (long)(m_playbackClock.Elapsed.TotalSeconds * modeTimeScale)) * desiredTimeScale / modeTimeScale;
                playbackSpeed = 1.0;
            }
        }

        /// <summary>
        /// Each tick of the mode's frame duration shows the earliest scheduled frame that is due:
        /// completed when it is shown in its own slot, displayed late when its slot has passed.
        /// </summary>
        void ClockThread()
        {
            long tick = 0;
            while (true)
            {
                IDeckLinkVideoFrame frame = null;
                var result = _BMDOutputFrameCompletionResult.bmdOutputFrameCompleted;
                IDeckLinkVideoOutputCallback callback;
                lock (m_lock)
                {
                    m_outputMode.GetFrameRate(out var frameDuration, out var modeTimeScale);
                    var due = TimeSpan.FromSeconds((double)(tick * frameDuration) / modeTimeScale) - m_playbackClock.Elapsed;
                    if (!m_stopRequested && due > TimeSpan.Zero)
                        Monitor.Wait(m_lock, due);
                    if (m_stopRequested)
                        break;

                    long slot = m_playbackStartTime + tick * frameDuration;
                    var next = m_scheduledFrames.Where(f => f.displayTime <= slot).OrderBy(f => f.displayTime).FirstOrDefault();
                    if (next.frame != null)
                    {
                        m_scheduledFrames.Remove(next);
                        frame = next.frame;
                        // This stub reports only Completed, DisplayedLate and Flushed. A frame
                        // whose slot passed long ago is still shown, marked late, where the card
                        // would report it as dropped.
                        if (next.displayTime + frameDuration <= slot)
                            result = _BMDOutputFrameCompletionResult.bmdOutputFrameDisplayedLate;
                    }
                    callback = m_videoCallback;
                    tick++;
                }
                if (frame != null)
                    callback?.ScheduledFrameCompleted(frame, result);
            }

            List<IDeckLinkVideoFrame> flushed;
            IDeckLinkVideoOutputCallback stoppedCallback;
            lock (m_lock)
            {
                flushed = m_scheduledFrames.OrderBy(f => f.displayTime).Select(f => f.frame).ToList();
                m_scheduledFrames.Clear();
                stoppedCallback = m_videoCallback;
            }
            foreach (var frame in flushed)
                stoppedCallback?.ScheduledFrameCompleted(frame, _BMDOutputFrameCompletionResult.bmdOutputFrameFlushed);
            lock (m_lock) { m_clockThread = null; }
            stoppedCallback?.ScheduledPlaybackHasStopped();
        }
    }
}
