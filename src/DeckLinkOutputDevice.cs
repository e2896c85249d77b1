/*
 * Wraps DeckLink devices for scheduled playback of video and audio. DeckLinkDeviceDiscovery and
 * ProfileCallback turn driver callbacks into .NET events. DeckLinkOutputDevice checks at
 * construction that the device can play back, answers queries about SDI links and display modes,
 * and moves through Idle, Prerolling and Running. StartPlayback enables outputs and begins audio
 * preroll. The driver's audio callback then either raises RenderAudioSamples to request audio or
 * ends preroll and starts scheduled playback. StopPlayback, when Running, waits for the driver's
 * stop signal before disabling outputs and clearing callbacks. m_state is read and written only
 * under m_lockState.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Threading;
using global::DeckLinkAPI;

namespace ScreenLink
{
    /// <summary>
    /// Carries the device reported by a discovery callback to DeviceArrived and DeviceRemoved
    /// handlers.
    /// </summary>
    public class DeckLinkDiscoveryEventArgs : EventArgs
    {
        public readonly DeckLinkAPI.IDeckLink deckLink;
        public DeckLinkDiscoveryEventArgs(DeckLinkAPI.IDeckLink deckLink)
        {
            this.deckLink = deckLink;
        }
    }
    /// <summary>
    /// Carries the profile reported by ProfileChanging or ProfileActivated.
    /// </summary>
    public class DeckLinkProfileEventArgs : EventArgs
    {
        public readonly DeckLinkAPI.IDeckLinkProfile deckLinkProfile;
        public DeckLinkProfileEventArgs(DeckLinkAPI.IDeckLinkProfile deckLinkProfile)
        {
            this.deckLinkProfile = deckLinkProfile;
        }
    }

    /// <summary>
    /// Installs device notifications on the driver's discovery object and raises DeviceArrived and
    /// DeviceRemoved for each IDeckLink it reports.
    /// </summary>
    public class DeckLinkDeviceDiscovery : IDeckLinkDeviceNotificationCallback
    {
        readonly DeckLinkAPI.IDeckLinkDiscovery m_deckLinkDiscovery;

        public event EventHandler<DeckLinkDiscoveryEventArgs> DeviceArrived;
        public event EventHandler<DeckLinkDiscoveryEventArgs> DeviceRemoved;

        public DeckLinkDeviceDiscovery()
        {
            // Creates the driver's discovery object; no notifications arrive until Enable installs
            // this instance as the callback.
            m_deckLinkDiscovery = new CDeckLinkDiscovery();
        }

        public void Enable()
        {
            m_deckLinkDiscovery.InstallDeviceNotifications(this);
        }

        public void Disable()
        {
            m_deckLinkDiscovery.UninstallDeviceNotifications();
        }

        void IDeckLinkDeviceNotificationCallback.DeckLinkDeviceArrived(IDeckLink deckLinkDevice)
        {
            // Raised only when a handler is subscribed; otherwise the arrival is dropped.
            DeviceArrived?.Invoke(this, new DeckLinkDiscoveryEventArgs(deckLinkDevice));
        }

        void IDeckLinkDeviceNotificationCallback.DeckLinkDeviceRemoved(IDeckLink deckLinkDevice)
        {
            DeviceRemoved?.Invoke(this, new DeckLinkDiscoveryEventArgs(deckLinkDevice));
        }
    }

    /// <summary>
    /// Handed to every DeckLinkOutputDevice; raises ProfileChanging and ProfileActivated for the
    /// profile the driver reports.
    /// </summary>
    public class ProfileCallback : IDeckLinkProfileCallback
    {
        public event EventHandler<DeckLinkProfileEventArgs> ProfileChanging;
        public event EventHandler<DeckLinkProfileEventArgs> ProfileActivated;

        /// <summary>
        /// streamsWillBeForcedToStop is not passed on, so handlers cannot tell whether running
        /// streams will be stopped.
        /// </summary>
        void IDeckLinkProfileCallback.ProfileChanging(IDeckLinkProfile profileToBeActivated, int streamsWillBeForcedToStop)
        {
            ProfileChanging?.Invoke(this, new DeckLinkProfileEventArgs(profileToBeActivated));
        }

        void IDeckLinkProfileCallback.ProfileActivated(IDeckLinkProfile activatedProfile)
        {
            ProfileActivated?.Invoke(this, new DeckLinkProfileEventArgs(activatedProfile));
        }
    }

    /// <summary>
    /// Thrown by the DeckLinkOutputDevice constructor when the device does not report playback
    /// support.
    /// </summary>
    class DeckLinkOutputInvalidException : Exception
    {
        public DeckLinkOutputInvalidException() { }
    }
    /// <summary>
    /// Any failure inside StartPlayback surfaces as this type, the failure as its inner exception.
    /// </summary>
    class DeckLinkStartPlaybackException : Exception
    {
        public DeckLinkStartPlaybackException() { }
        /// <summary>
        /// Reuses the inner exception's message, so callers see the original failure text on the
        /// wrapper.
        /// </summary>
        public DeckLinkStartPlaybackException(Exception innerException) : base(innerException.Message, innerException) { }
    }
    /// <summary>
    /// Passes the driver's completed frame and its completion result to ScheduledFrameCompleted
    /// handlers.
    /// </summary>
    public class DeckLinkScheduledFrameCompletedEventArgs : EventArgs
    {
        public readonly DeckLinkAPI.IDeckLinkVideoFrame completedFrame;
        public readonly DeckLinkAPI._BMDOutputFrameCompletionResult completionResult;
        public DeckLinkScheduledFrameCompletedEventArgs(DeckLinkAPI.IDeckLinkVideoFrame completedFrame,
                                                        DeckLinkAPI._BMDOutputFrameCompletionResult completionResult)
        {
            this.completedFrame = completedFrame;
            this.completionResult = completionResult;
        }
    }
    /// <summary>
    /// Passes the buffered audio sample-frame count so a handler can work out how much audio to
    /// schedule.
    /// </summary>
    public class DeckLinkRenderAudioSamplesEventArgs : EventArgs
    {
        public readonly UInt32 bufferedAudioSamples;
        public DeckLinkRenderAudioSamplesEventArgs(UInt32 bufferedAudioSamples)
        {
            this.bufferedAudioSamples = bufferedAudioSamples;
        }
    }

    /// <summary>
    /// Playback wrapper that is also the driver's video and audio output callback. StartPlayback
    /// registers it, and StopPlayback unregisters it.
    /// </summary>
    public class DeckLinkOutputDevice : IDeckLinkVideoOutputCallback, IDeckLinkAudioOutputCallback
    {
        /// <summary>
        /// Video preroll depth in frames. It also drives the audio water level: 0 frames gives (0 *
        /// duration * 48000) / timescale = 0 audio samples.
        /// </summary>
        const UInt32 kVideoPrerollSize = 0;

        readonly DeckLinkAPI.IDeckLink m_deckLink;
        readonly DeckLinkAPI.IDeckLinkOutput m_deckLinkOutput;
        readonly DeckLinkAPI.IDeckLinkConfiguration m_deckLinkConfiguration;
        readonly DeckLinkAPI.IDeckLinkProfileManager m_deckLinkProfileManager;
        readonly DeckLinkAPI.IDeckLinkStatus m_deckLinkStatus;
        readonly string m_displayName;
        readonly Int64 m_availableOutputConnections;
        readonly int m_supportsColorspaceMetadata;

        /// <summary>
        /// Set in StartPlayback from kVideoPrerollSize and the frame rate. RenderAudioSamples
        /// compares the buffered count against it, and AudioWaterLevel exposes it.
        /// </summary>
        UInt32 m_audioPrerollSize;
        /// <summary>
        /// Filled by GetFrameRate in StartPlayback. The timescale is also the time base passed to
        /// StartScheduledPlayback.
        /// </summary>
        Int64 m_frameDuration;
        Int64 m_frameTimescale;

        enum PlaybackState
        {
            Idle,
            Prerolling,
            Running
        }

        /// <summary>
        /// Idle until StartPlayback succeeds, then Prerolling. It becomes Running when the audio
        /// callback starts scheduled playback, and Idle again after StopPlayback.
        /// </summary>
        PlaybackState m_state;

        readonly object m_lockState;
        /// <summary>
        /// Signalled by ScheduledPlaybackHasStopped and awaited by StopPlayback. AutoReset means
        /// each Set releases exactly one wait.
        /// </summary>
        readonly EventWaitHandle m_stopScheduledPlaybackEvent;

        /// <summary>
        /// Raised from the driver's completion callback for each scheduled frame, when a handler is
        /// subscribed.
        /// </summary>
        public event System.EventHandler<DeckLinkScheduledFrameCompletedEventArgs> ScheduledFrameCompleted;

        /// <summary>
        /// Raised from the driver's audio callback while buffered audio is below AudioWaterLevel.
        /// </summary>
        public event System.EventHandler<DeckLinkRenderAudioSamplesEventArgs> RenderAudioSamples;

        public DeckLinkOutputDevice(DeckLinkAPI.IDeckLink deckLink, DeckLinkAPI.IDeckLinkProfileCallback profileCallback)
        {
            m_deckLink = deckLink;

            // The device is queried through its attribute interface. A device without playback in
            // its video I/O flags is rejected before any other interface is taken.
            var deckLinkAttributes = m_deckLink as DeckLinkAPI.IDeckLinkProfileAttributes;

            deckLinkAttributes.GetInt(DeckLinkAPI._BMDDeckLinkAttributeID.BMDDeckLinkVideoIOSupport, out var videoOutputProperty);
            if (!((_BMDVideoIOSupport)videoOutputProperty).HasFlag(_BMDVideoIOSupport.bmdDeviceSupportsPlayback))
                throw new DeckLinkOutputInvalidException();

            // The connection mask is read once and kept; HasSDIOutputConnection tests it later
            // without querying the driver again.
            deckLinkAttributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkVideoOutputConnections, out m_availableOutputConnections);

            deckLinkAttributes.GetFlag(_BMDDeckLinkAttributeID.BMDDeckLinkSupportsColorspaceMetadata, out m_supportsColorspaceMetadata);

            m_deckLinkOutput = m_deckLink as DeckLinkAPI.IDeckLinkOutput;
            m_deckLinkConfiguration = m_deckLink as DeckLinkAPI.IDeckLinkConfiguration;
            m_displayName = DeckLinkDeviceTools.GetDisplayLabel(m_deckLink);

            // Not every device exposes a profile manager, so the callback is registered only when
            // the cast succeeds. The finalizer clears it again.
            m_deckLinkProfileManager = m_deckLink as DeckLinkAPI.IDeckLinkProfileManager;
            if (m_deckLinkProfileManager != null)
                m_deckLinkProfileManager.SetCallback(profileCallback);

            m_deckLinkStatus = m_deckLink as DeckLinkAPI.IDeckLinkStatus;

            m_lockState = new object();
            m_state = PlaybackState.Idle;

            m_stopScheduledPlaybackEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        ~DeckLinkOutputDevice()
        {
            if (m_deckLinkProfileManager != null)
                m_deckLinkProfileManager.SetCallback(null);
        }

        public DeckLinkAPI.IDeckLink DeckLink
        {
            get
            {
                return m_deckLink;
            }
        }

        public DeckLinkAPI.IDeckLinkOutput DeckLinkOutput
        {
            get
            {
                return m_deckLinkOutput;
            }
        }

        public string DisplayName
        {
            get
            {
                return m_displayName;
            }
        }

        /// <summary>
        /// Delegates to DeckLinkDeviceTools on every read; nothing is cached.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return DeckLinkDeviceTools.IsDeviceActive(m_deckLink);
            }
        }

        public UInt32 AudioWaterLevel
        {
            get
            {
                return m_audioPrerollSize;
            }
        }

        /// <summary>
        /// True in both Prerolling and Running, so a device that is still prerolling already counts
        /// as running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (m_lockState)
                {
                    return m_state != PlaybackState.Idle;
                }
            }
        }

        /// <summary>
        /// Reports false, not an error, when the device has no status interface or when reading the
        /// busy flag throws.
        /// </summary>
        public bool IsVideoOutputBusy
        {
            get
            {
                if (m_deckLinkStatus == null)
                    return false;

                try
                {
                    m_deckLinkStatus.GetFlag(_BMDDeckLinkStatusID.bmdDeckLinkStatusBusy, out var busy);
                    return busy != 0;
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// Each get and set goes straight to the device configuration, so a value set here is what
        /// IsDisplayModeSupported and DisplayModes use next.
        /// </summary>
        public DeckLinkAPI._BMDLinkConfiguration CurrentLinkConfiguration
        {
            get
            {
                m_deckLinkConfiguration.GetInt(DeckLinkAPI._BMDDeckLinkConfigurationID.bmdDeckLinkConfigSDIOutputLinkConfiguration, out var currentSDIOutputLinkConfiguration);
                return (DeckLinkAPI._BMDLinkConfiguration)currentSDIOutputLinkConfiguration;
            }
            set
            {
                m_deckLinkConfiguration.SetInt(DeckLinkAPI._BMDDeckLinkConfigurationID.bmdDeckLinkConfigSDIOutputLinkConfiguration, (Int64)value);
            }
        }

        /// <summary>
        /// True for either electrical or optical SDI in the connection mask read at construction.
        /// </summary>
        public bool HasSDIOutputConnection
        {
            get
            {
                var availableOutputConnections = (_BMDVideoConnection)m_availableOutputConnections;
                return availableOutputConnections.HasFlag(_BMDVideoConnection.bmdVideoConnectionSDI) ||
                        availableOutputConnections.HasFlag(_BMDVideoConnection.bmdVideoConnectionOpticalSDI);
            }
        }

        public bool IsLinkConfigurationSupported(DeckLinkAPI._BMDLinkConfiguration configuration)
        {
            var deckLinkAttributes = m_deckLink as DeckLinkAPI.IDeckLinkProfileAttributes;

            // Single link needs no capability, so it is always accepted. Dual and quad link depend
            // on device attribute flags, and any other value returns false.
            switch (configuration)
            {
                case DeckLinkAPI._BMDLinkConfiguration.bmdLinkConfigurationSingleLink:
                    return true;
                case DeckLinkAPI._BMDLinkConfiguration.bmdLinkConfigurationDualLink:
                    deckLinkAttributes.GetFlag(DeckLinkAPI._BMDDeckLinkAttributeID.BMDDeckLinkSupportsDualLinkSDI, out var supportsDualLinkSDI);
                    return Convert.ToBoolean(supportsDualLinkSDI);
                case DeckLinkAPI._BMDLinkConfiguration.bmdLinkConfigurationQuadLink:
                    deckLinkAttributes.GetFlag(DeckLinkAPI._BMDDeckLinkAttributeID.BMDDeckLinkSupportsQuadLinkSDI, out var supportsQuadLinkSDI);
                    return Convert.ToBoolean(supportsQuadLinkSDI);
            }

            return false;
        }

        public bool IsDisplayModeSupported(DeckLinkAPI._BMDDisplayMode displayMode, DeckLinkAPI._BMDPixelFormat pixelFormat)
        {
            // Checks against SDI when the device has an SDI output, otherwise against an
            // unspecified connection. The mode flags come from the current link configuration, and
            // no output conversion is allowed.
            var connection = HasSDIOutputConnection ? _BMDVideoConnection.bmdVideoConnectionSDI : _BMDVideoConnection.bmdVideoConnectionUnspecified;
            var supportedFlags = DeckLinkDeviceTools.GetSDIConfigurationVideoModeFlags(HasSDIOutputConnection, CurrentLinkConfiguration);

            m_deckLinkOutput.DoesSupportVideoMode(connection,
                                                    displayMode,
                                                    pixelFormat,
                                                    _BMDVideoOutputConversionMode.bmdNoVideoOutputConversion,
                                                    supportedFlags,
                                                    out _,
                                                    out var supported);

            return Convert.ToBoolean(supported);
        }

        /// <summary>
        /// Lazy iterator. The driver is queried only when enumeration begins, and again on each new
        /// enumeration, so results follow the link configuration at that time.
        /// </summary>
        public IEnumerable<DeckLinkAPI.IDeckLinkDisplayMode> DisplayModes
        {
            get
            {
                var supportedFlags = DeckLinkDeviceTools.GetSDIConfigurationVideoModeFlags(HasSDIOutputConnection, CurrentLinkConfiguration);
                var videoConnection = HasSDIOutputConnection ? _BMDVideoConnection.bmdVideoConnectionSDI : _BMDVideoConnection.bmdVideoConnectionUnspecified;

                m_deckLinkOutput.GetDisplayModeIterator(out var displayModeIterator);
                if (displayModeIterator == null)
                    yield break;

                IDeckLinkDisplayMode displayMode;

                while (true)
                {
                    displayModeIterator.Next(out displayMode);
                    if (displayMode == null)
                        break;

                    // Modes are tested with an unspecified pixel format, so a listed mode may
                    // still fail IsDisplayModeSupported for a particular format.
                    m_deckLinkOutput.DoesSupportVideoMode(videoConnection,
                                                            displayMode.GetDisplayMode(),
                                                            _BMDPixelFormat.bmdFormatUnspecified,
                                                            _BMDVideoOutputConversionMode.bmdNoVideoOutputConversion,
                                                            supportedFlags,
                                                            out _,
                                                            out var supported);

                    if (Convert.ToBoolean(supported))
                    {
                        yield return displayMode;
                    }
                }
            }
        }

        /// <summary>
        /// Always the constant preroll depth, which is 0 frames.
        /// </summary>
        public UInt32 VideoWaterLevel
        {
            get
            {
                return kVideoPrerollSize;
            }
        }

        /// <summary>
        /// Order matters. The frame rate is read first because the audio water level and
        /// StartScheduledPlayback use m_frameTimescale. The callbacks are set before
        /// BeginAudioPreroll so the audio callback reaches this object. The state becomes
        /// Prerolling only after every step succeeded; after a failed step, what was set up is
        /// torn down as in StopPlayback and the state is Idle again.
        /// </summary>
        public void StartPlayback(DeckLinkAPI._BMDDisplayMode displayMode,
                                    DeckLinkAPI._BMDPixelFormat pixelFormat,
                                    DeckLinkAPI._BMDVideoOutputFlags videoOutputFlags,
                                    DeckLinkAPI._BMDAudioSampleType audioSampleType,
                                    UInt32 audioChannelCount,
                                    DeckLinkAPI.IDeckLinkScreenPreviewCallback screenPreviewCallback)
        {
            try
            {
                m_deckLinkOutput.GetDisplayMode(displayMode, out var deckLinkDisplayMode);
                deckLinkDisplayMode.GetFrameRate(out m_frameDuration, out m_frameTimescale);

                // Set the screen preview
                m_deckLinkOutput.SetScreenPreviewCallback(screenPreviewCallback);

                // Set the scheduled frame and audio callbacks
                m_deckLinkOutput.SetScheduledFrameCompletionCallback(this);
                m_deckLinkOutput.SetAudioCallback(this);

                // Set the video prerollSize output and audio buffer size
                m_audioPrerollSize = (UInt32)((kVideoPrerollSize * m_frameDuration * 48000) / m_frameTimescale);

                // If configured, set 444 output
                if (HasSDIOutputConnection)
                {
                    // 4:4:4 SDI output is turned on for RGB pixel formats and off for others. A
                    // device that rejects the setting still plays with its existing setting,
                    // because the exception is swallowed.
                    bool isRGB = DeckLinkDeviceTools.IsRGBPixelFormat(pixelFormat);
                    try
                    {
                        // May throw if the configuration is not exposed or not supported
                        m_deckLinkConfiguration.SetFlag(DeckLinkAPI._BMDDeckLinkConfigurationID.bmdDeckLinkConfig444SDIVideoOutput, isRGB ? 1 : 0);
                    }
                    catch
                    {
                    }
                }

                // Set the video output mode
                m_deckLinkOutput.EnableVideoOutput(displayMode, videoOutputFlags);

                // Enable audio
                m_deckLinkOutput.EnableAudioOutput(DeckLinkAPI._BMDAudioSampleRate.bmdAudioSampleRate48kHz,
                                                    audioSampleType,
                                                    audioChannelCount,
                                                    DeckLinkAPI._BMDAudioOutputStreamType.bmdAudioOutputStreamContinuous);

                // From here the driver calls RenderAudioSamples. Setting the state afterwards
                // means a callback that arrives early can still move the state to Running before
                // Prerolling is written.
                m_deckLinkOutput.BeginAudioPreroll();

                lock (m_lockState)
                {
                    m_state = PlaybackState.Prerolling;
                }
            }
            catch (Exception e)
            {
                lock (m_lockState)
                {
                    // Forcing Prerolling makes StopPlayback take its teardown branch even if the
                    // failure came before outputs were enabled. Teardown errors are swallowed so
                    // that the original exception is the one wrapped.
                    m_state = PlaybackState.Prerolling;
                }
                try
                {
                    StopPlayback();
                }
                catch
                {
                }
                throw new DeckLinkStartPlaybackException(e);
            }
        }

        public void StopPlayback()
        {
            PlaybackState currentState;

            // The state is copied under the lock and the lock is released before the driver calls.
            // This is needed because the Running branch blocks until a driver callback fires.
            lock (m_lockState)
            {
                currentState = m_state;
            }

            switch (currentState)
            {
                case PlaybackState.Running:
                    m_deckLinkOutput.StopScheduledPlayback(0, out _, 100);
                    // Blocks until ScheduledPlaybackHasStopped sets the event, so outputs are not
                    // disabled while scheduled playback is still winding down.
                    m_stopScheduledPlaybackEvent.WaitOne();
                    // After a running stop, the same teardown as a prerolling stop follows.
                    goto case PlaybackState.Prerolling;
                case PlaybackState.Prerolling:
                    // Stop everything
                    m_deckLinkOutput.DisableAudioOutput();
                    m_deckLinkOutput.DisableVideoOutput();

                    m_deckLinkOutput.SetScheduledFrameCompletionCallback(null);
                    m_deckLinkOutput.SetAudioCallback(null);
                    m_deckLinkOutput.SetScreenPreviewCallback(null);
                    // In Idle nothing is torn down. Every path ends by setting Idle.
                    break;
            }

            lock (m_lockState)
            {
                m_state = PlaybackState.Idle;
            }
        }

        void IDeckLinkVideoOutputCallback.ScheduledFrameCompleted(IDeckLinkVideoFrame completedFrame,
                                                                        DeckLinkAPI._BMDOutputFrameCompletionResult result)
        {
            // Forwards the frame and result unchanged; with no subscriber the completion is
            // ignored.
            if (ScheduledFrameCompleted != null)
            {
                ScheduledFrameCompleted(this, new DeckLinkScheduledFrameCompletedEventArgs(completedFrame, result));
            }
        }

        void IDeckLinkVideoOutputCallback.ScheduledPlaybackHasStopped()
        {
            // Releases the WaitOne in StopPlayback.
            m_stopScheduledPlaybackEvent.Set();
        }

        void IDeckLinkAudioOutputCallback.RenderAudioSamples(Int32 preroll)
        {
            // request audio preroll size of samples, otherwise stop when the event handler render audio samples is finished
            m_deckLinkOutput.GetBufferedAudioSampleFrameCount(out var bufferedAudioSamples);
            // Below the water level, handlers are asked for more audio and given the current
            // buffered count. With a water level of 0, this branch is not taken for any count.
            if (bufferedAudioSamples < m_audioPrerollSize)
            {
                if (RenderAudioSamples != null)
                {
                    RenderAudioSamples(this, new DeckLinkRenderAudioSamplesEventArgs(bufferedAudioSamples));
                }
            }
            else
            {
                // At or above the water level, the callback acts only during preroll; in steady
                // playback it does nothing.
                if (Convert.ToBoolean(preroll))
                {
                    m_deckLinkOutput.GetBufferedVideoFrameCount(out var bufferedFrames);

                    if (bufferedFrames >= kVideoPrerollSize)
                    {
                        // Preroll is ended before playback starts, using the frame timescale read
                        // in StartPlayback.
                        m_deckLinkOutput.EndAudioPreroll();

                        // Start scheduled playback of video and audio at time 0 and with default playback speed 1
                        m_deckLinkOutput.StartScheduledPlayback(0, m_frameTimescale, 1.0);

                        lock (m_lockState)
                        {
                            // From here StopPlayback stops scheduled playback and waits for the
                            // driver before tearing down.
                            m_state = PlaybackState.Running;
                        }
                    }
                }
            }
        }
    }

}
