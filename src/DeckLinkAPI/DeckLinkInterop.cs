/*
 * Declares the managed side of a COM binding to the DeckLink video API: enums whose values cross
 * into and out of native calls, interfaces that the runtime dispatches through native vtables, and
 * three creatable classes. Control starts at a coclass such as CDeckLinkDiscovery, whose new call
 * creates the native object. Further interfaces come back as out parameters, or from casts that
 * run QueryInterface with each interface's Guid. Callback interfaces are handed to native setters
 * such as SetScheduledFrameCompletionCallback so the native side can call managed code. Each
 * interface lists its methods in native slot order, with _VtblGap placeholders holding undeclared
 * slots, so neither order nor gap counts may change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DeckLinkAPI
{
    /// <summary>
    /// TypeIdentifier with a scope and a name lets the runtime treat this enum as the same type as
    /// any other declaration that carries that scope and name, so values pass between assemblies
    /// that each declare it. With no explicit values, members take 0, 1 and 2 by position: for
    /// example, bmdAudioOutputStreamTimestamped is 2, and reordering the members would change what
    /// reaches the native call.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDAudioOutputStreamType")]
    public enum _BMDAudioOutputStreamType { bmdAudioOutputStreamContinuous, bmdAudioOutputStreamContinuousDontResample, bmdAudioOutputStreamTimestamped };
    /// <summary>
    /// Only one rate is declared, and its value is the rate itself, so a timeScale of 48000 counts
    /// audio time in sample frames.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDAudioSampleRate")]
    public enum _BMDAudioSampleRate : int { bmdAudioSampleRate48kHz = 48000 };
    /// <summary>
    /// Each value equals the bit width in its member's name, so the number passed to
    /// EnableAudioOutput is the sample width.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDAudioSampleType")]
    public enum _BMDAudioSampleType : int { bmdAudioSampleType16bitInteger = 16, bmdAudioSampleType32bitInteger = 32 };
    /// <summary>
    /// The constants are sent to native code unchanged, so each must match the native value
    /// exactly; none may be edited or renumbered.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDColorspace")]
    public enum _BMDColorspace : int { bmdColorspaceRec601 = 0x72363031, bmdColorspaceRec709 = 0x72373039, bmdColorspaceRec2020 = 0x32303230 };
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDDeckLinkAPIInformationID")]
    public enum _BMDDeckLinkAPIInformationID { BMDDeckLinkAPIVersion = 0x76657273, BMDDeckLinkAPIEngineeringModeSetDeviceFilter = 0x65696366, BMDDeckLinkAPIRCTag = 0x74675243, BMDDeckLinkAPIEngineeringMode = 0x656E676D, BMDDeckLinkAPIStreamingServerRunning = 0x73747372 };
    /// <summary>
    /// Only these modes are named, but GetDisplayMode and the display mode iterator can return
    /// values outside this list, so a switch over this enum needs a default branch.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDDisplayMode")]
    public enum _BMDDisplayMode : int { bmdModeNTSC = 0x6E747363, bmdModeNTSC2398 = 0x6E743233, bmdModePAL = 0x70616C20, bmdModeNTSCp = 0x6E747370, bmdModePALp = 0x70616C70, bmdModeHD1080p30 = 0x48703330, bmdMode4K2160p30 = 0x346B3330 };
    /// <summary>
    /// Values are passed to CreateVideoFrame and DoesSupportVideoMode as raw 32-bit integers.
    /// bmdFormatUnspecified is zero, which is also the value that default(_BMDPixelFormat) gives.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDPixelFormat")]
    public enum _BMDPixelFormat : int { bmdFormatUnspecified = 0, bmdFormat8BitYUV = 0x32767579, bmdFormat10BitYUV = 0x76323130, bmdFormat8BitARGB = 32, bmdFormat8BitBGRA = 0x42475241, bmdFormat10BitRGB = 0x72323130, bmdFormat10BitRGBXLE = 0x5231306C, bmdFormat10BitRGBX = 0x52313062 };
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDVideoOutputConversionMode")]
    public enum _BMDVideoOutputConversionMode : int { bmdNoVideoOutputConversion = 0x6E6F6E65 };
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDDeckLinkStatusID")]
    public enum _BMDDeckLinkStatusID : int { bmdDeckLinkStatusBusy = 0x62757379 };
    /// <summary>
    /// The underlying type is the default int, and every member value fits in 32 bits, so these IDs
    /// marshal as 32-bit integers to GetFlag and GetInt.
    /// </summary>
    [TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDDeckLinkAttributeID")]
    public enum _BMDDeckLinkAttributeID
    {
        BMDDeckLinkSupportsInternalKeying = 1801812329, BMDDeckLinkSupportsExternalKeying = 1801812325, BMDDeckLinkSupportsInputFormatDetection = 1768842852, BMDDeckLinkHasReferenceInput = 1752328558, BMDDeckLinkHasSerialPort = 1752395892, BMDDeckLinkHasAnalogVideoOutputGain = 1635151719, BMDDeckLinkCanOnlyAdjustOverallVideoOutputGain = 1870032743, BMDDeckLinkHasVideoInputAntiAliasingFilter = 1633773164, BMDDeckLinkHasBypass = 1652125811, BMDDeckLinkSupportsClockTimingAdjustment = 1668571492, BMDDeckLinkSupportsFullFrameReferenceInputTimingOffset = 1718774126, BMDDeckLinkSupportsSMPTELevelAOutput = 1819700321, BMDDeckLinkHasAllAnalogOutputConnectionsActive = 1633775457, BMDDeckLinkSupportsAutoSwitchingPPsFOnInput = 1634759526, BMDDeckLinkSupportsUltraScope = 1970041970, BMDDeckLinkSupportsDualLinkSDI = 1935961203, BMDDeckLinkSupportsQuadLinkSDI = 1936813171, BMDDeckLinkSupportsIdleOutput = 1768189813, BMDDeckLinkVANCRequires10BitYUVVideoFrames = 1986621273, BMDDeckLinkHasLTCTimecodeInput = 1751938147, BMDDeckLinkSupportsAudioMixing = 1935764856, BMDDeckLinkSupportsHDRMetadata = 1751413357, BMDDeckLinkSupportsAdvancedVideoOutputConversions = 1635151715,
        BMDDeckLinkSupportsColorspaceMetadata = 1668113780, BMDDeckLinkSupportsHDMITimecode = 1752459629, BMDDeckLinkSupportsHighFrameRateTimecode = 1212568148, BMDDeckLinkSupportsHardwareLetterbox = 1752656994, BMDDeckLinkSupportsHardwarePillarbox = 1752658018, BMDDeckLinkSupportsSynchronizeToCaptureGroup = 1937007463, BMDDeckLinkSupportsSynchronizeToPlaybackGroup = 1937010791, BMDDeckLinkLowProfile = 1819244400, BMDDeckLinkMaximumAudioChannels = 1835098984, BMDDeckLinkMaximumAnalogAudioInputChannels = 1767990120, BMDDeckLinkMaximumAnalogAudioOutputChannels = 1633772392, BMDDeckLinkNumberOfSubDevices = 1853055588, BMDDeckLinkSubDeviceIndex = 1937072745, BMDDeckLinkPersistentID = 1885694308, BMDDeckLinkDeviceGroupID = 1684498788, BMDDeckLinkTopologicalID = 1953458532, BMDDeckLinkVideoOutputConnections = 1987011438, BMDDeckLinkVideoInputConnections = 1986618222, BMDDeckLinkAudioOutputConnections = 1634689902, BMDDeckLinkAudioInputConnections = 1634296686, BMDDeckLinkDeviceSerialIsLoopedBack = 1819242352, BMDDeckLinkSupportsOutputConversion = 1936679790,
        BMDDeckLinkVideoIOSupport = 1986621299, BMDDeckLinkDeckControlConnections = 1684235118, BMDDeckLinkDeviceInterface = 1684174195, BMDDeckLinkAudioInputRCAChannelCount = 1634300515, BMDDeckLinkAudioInputXLRChannelCount = 1634302051, BMDDeckLinkAudioOutputRCAChannelCount = 1634693731, BMDDeckLinkAudioOutputXLRChannelCount = 1634695267, BMDDeckLinkProfileID = 1886546276, BMDDeckLinkParentPCIBridgeBusNumber = 1886413422, BMDDeckLinkDuplex = 1685418104, BMDDeckLinkMinimumPrerollFrames = 1836085862, BMDDeckLinkSupportedDynamicRange = 1937073266, BMDDeckLinkVideoInputGainMinimum = 1986619245, BMDDeckLinkVideoInputGainMaximum = 1986619256, BMDDeckLinkVideoOutputGainMinimum = 1987012461, BMDDeckLinkVideoOutputGainMaximum = 1987012472, BMDDeckLinkMicrophoneInputGainMinimum = 1835624301, BMDDeckLinkMicrophoneInputGainMaximum = 1835624312,
        BMDDeckLinkSerialPortDeviceName = 1936486510, BMDDeckLinkVendorName = 1986946162, BMDDeckLinkDisplayName = 1685287022, BMDDeckLinkModelName = 1835297902, BMDDeckLinkDeviceHandle = 1684371048, BMDDeckLinkEthernetMACAddress = 1699561795
    };

    /// <summary>
    /// A cast of a COM object to this interface runs QueryInterface with this Guid.
    /// InterfaceIsIUnknown puts the three IUnknown slots first, and the declared methods follow in
    /// order.
    /// </summary>
    [ComImport, Guid("C418FBDD-0587-48ED-8FE5-640F0A14AF91"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLink
    {
        /// <summary>
        /// InternalCall with MethodCodeType.Runtime has the runtime supply the body as a native
        /// vtable call. Without PreserveSig, a failing HRESULT becomes a COMException, and the BStr
        /// out value is converted to a managed string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetModelName([MarshalAs(UnmanagedType.BStr)] out string modelName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetDisplayName([MarshalAs(UnmanagedType.BStr)] out string displayName);
    }

    /// <summary>
    /// Modes come from GetDisplayMode or the display mode iterator on IDeckLinkOutput, and the
    /// values read here feed frame creation and scheduling.
    /// </summary>
    [ComImport, Guid("3EB2C1AB-0A3D-4523-A3AD-F40D7FB14E78"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkDisplayMode
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetName([MarshalAs(UnmanagedType.BStr)] out string name);
        /// <summary>
        /// PreserveSig passes back the native return value directly, so no HRESULT is checked and a
        /// failure here cannot raise an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        _BMDDisplayMode GetDisplayMode();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        int GetWidth();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        int GetHeight();
        /// <summary>
        /// The rate is a ratio: with frameDuration 1001 and timeScale 30000, one frame lasts
        /// 1001/30000 s, about 29.97 frames per second. The same pair of units fits
        /// ScheduleVideoFrame's displayDuration and timeScale.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetFrameRate(out long frameDuration, out long timeScale);
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        _BMDFieldDominance GetFieldDominance();
    }

    /// <summary>
    /// The iterator comes from GetDisplayModeIterator on IDeckLinkOutput.
    /// </summary>
    [ComImport, Guid("9C88499F-F601-4021-B80B-032E4EB41C35"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkDisplayModeIterator
    {
        /// <summary>
        /// Only failing HRESULTs throw here, so an end of list marked by a success code returns
        /// normally; callers stop by testing the out value rather than by catching.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void Next([MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayMode deckLinkDisplayMode);
    }

    /// <summary>
    /// Passed to SetScheduledFrameCompletionCallback, so native code calls these methods through
    /// this slot order and the order of the two methods must match.
    /// </summary>
    [ComImport, Guid("20AA5225-1958-47CB-820B-80A8D521A6EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkVideoOutputCallback
    {
        /// <summary>
        /// completedFrame is the object given earlier to ScheduleVideoFrame, and result is the
        /// native completion code for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ScheduledFrameCompleted([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame completedFrame, [In] _BMDOutputFrameCompletionResult result);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ScheduledPlaybackHasStopped();
    }

    /// <summary>
    /// Registered through SetAudioCallback on IDeckLinkOutput, and its single method takes the
    /// first slot after IUnknown.
    /// </summary>
    [ComImport, Guid("403C681B-7F46-4A12-B993-2BB127084EE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkAudioOutputCallback
    {
        /// <summary>
        /// preroll is a native boolean, nonzero while audio preroll is running.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void RenderAudioSamples([In] int preroll);
    }

    /// <summary>
    /// Registered through SetScreenPreviewCallback, and DrawFrame receives each frame for preview
    /// as an IDeckLinkVideoFrame.
    /// </summary>
    [ComImport, Guid("B1D3F49A-85FE-4C5D-95C8-0B5D5DCCD438"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkScreenPreviewCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DrawFrame([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame theFrame);
    }

    /// <summary>
    /// Every method here uses PreserveSig, so its return value is read directly and no call on this
    /// interface throws from an HRESULT.
    /// </summary>
    [ComImport, Guid("3F716FE0-F023-4111-BE5D-EF4414C05B17"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkVideoFrame
    {
        /// <summary>
        /// For an 8-bit BGRA frame 1920 pixels wide, at four bytes a pixel, GetRowBytes returns at
        /// least 7680; rows may be padded, so offsets use the row byte count, not the width.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        int GetWidth();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        int GetHeight();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        int GetRowBytes();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        _BMDPixelFormat GetPixelFormat();
    }

    /// <summary>
    /// A derived COM interface in .NET does not inherit its base's vtable slots, so the base
    /// methods it needs are declared again with new, in native order, before its own.
    /// </summary>
    [ComImport, Guid("69E2639F-40DA-4E19-B6F2-20ACE815C390"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkMutableVideoFrame : IDeckLinkVideoFrame
    {
        /// <summary>
        /// These three redeclarations fill the first three slots after IUnknown, matching the base
        /// interface's layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        new int GetWidth();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        new int GetHeight();
        [MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig, MethodCodeType = MethodCodeType.Runtime)]
        new int GetRowBytes();
        /// <summary>
        /// Reserves two vtable slots between GetRowBytes and GetBytes, so GetBytes calls the right
        /// native slot; removing it would shift the call onto another method.
        /// </summary>
        void _VtblGap1_2();
        /// <summary>
        /// The pointer is to native memory owned by the frame, so it stays valid only while the
        /// frame object is alive and must not be freed from managed code.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetBytes(out IntPtr buffer);
    }

    /// <summary>
    /// Declared slots are interleaved with five gap placeholders. Each gap's trailing number is how
    /// many native methods it skips, and every method below a gap depends on that count.
    /// </summary>
    [ComImport, Guid("BE2D9020-461E-442F-84B7-E949CB953B9D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkOutput
    {
        /// <summary>
        /// supported is an int, not a bool, so it carries the native boolean as is; test it for
        /// nonzero. actualMode reports the mode the device would use.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DoesSupportVideoMode([In] _BMDVideoConnection connection, [In] _BMDDisplayMode requestedMode, [In] _BMDPixelFormat requestedPixelFormat, [In] _BMDVideoOutputConversionMode conversionMode, [In] _BMDSupportedVideoModeFlags flags, out _BMDDisplayMode actualMode, out int supported);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetDisplayMode([In] _BMDDisplayMode displayMode, [MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayMode resultDisplayMode);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetDisplayModeIterator([MarshalAs(UnmanagedType.Interface)] out IDeckLinkDisplayModeIterator iterator);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetScreenPreviewCallback([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkScreenPreviewCallback previewCallback);
        /// <summary>
        /// Display mode values and time units come from IDeckLinkDisplayMode, and frames are then
        /// made with CreateVideoFrame and queued with ScheduleVideoFrame.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void EnableVideoOutput([In] _BMDDisplayMode displayMode, [In] _BMDVideoOutputFlags flags);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DisableVideoOutput();
        /// <summary>
        /// Holds one slot between DisableVideoOutput and CreateVideoFrame.
        /// </summary>
        void _VtblGap1_1();
        /// <summary>
        /// rowBytes must cover a whole row in the chosen pixel format, as in the 1920-wide BGRA
        /// case above that needs 7680. The frame comes back as the mutable interface so GetBytes
        /// can reach its buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void CreateVideoFrame([In] int width, [In] int height, [In] int rowBytes, [In] _BMDPixelFormat pixelFormat, [In] _BMDFrameFlags flags, [MarshalAs(UnmanagedType.Interface)] out IDeckLinkMutableVideoFrame outFrame);
        /// <summary>
        /// Holds two slots between CreateVideoFrame and ScheduleVideoFrame.
        /// </summary>
        void _VtblGap2_2();
        /// <summary>
        /// Times are in timeScale units. With timeScale 30000 and frameDuration 1001, frame 3 is
        /// scheduled at displayTime 3003 with displayDuration 1001.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ScheduleVideoFrame([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame theFrame, [In] long displayTime, [In] long displayDuration, [In] long timeScale);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetScheduledFrameCompletionCallback([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoOutputCallback theCallback);
        /// <summary>
        /// Reports how many scheduled frames are still queued, so a caller can keep the queue
        /// filled before frames run out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetBufferedVideoFrameCount(out uint bufferedFrameCount);
        /// <summary>
        /// channelCount is unsigned and the stream type is sent as its position value, so
        /// Timestamped goes across as 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void EnableAudioOutput([In] _BMDAudioSampleRate sampleRate, [In] _BMDAudioSampleType sampleType, [In] uint channelCount, [In] _BMDAudioOutputStreamType streamType);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DisableAudioOutput();
        /// <summary>
        /// Holds one slot between DisableAudioOutput and BeginAudioPreroll.
        /// </summary>
        void _VtblGap3_1();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void BeginAudioPreroll();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void EndAudioPreroll();
        /// <summary>
        /// streamTime is in timeScale units: with timeScale 48000, a streamTime of 96000 is two
        /// seconds. sampleFramesWritten is a separate out value, so callers compare it with
        /// sampleFrameCount instead of assuming every frame was taken.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ScheduleAudioSamples([In] IntPtr buffer, [In] uint sampleFrameCount, [In] long streamTime, [In] long timeScale, out uint sampleFramesWritten);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetBufferedAudioSampleFrameCount(out uint bufferedSampleFrameCount);
        /// <summary>
        /// Holds one slot between GetBufferedAudioSampleFrameCount and SetAudioCallback.
        /// </summary>
        void _VtblGap4_1();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetAudioCallback([In] [MarshalAs(UnmanagedType.Interface)] IDeckLinkAudioOutputCallback theCallback);
        /// <summary>
        /// playbackStartTime is read in timeScale units, the same units used for
        /// ScheduleVideoFrame.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void StartScheduledPlayback([In] long playbackStartTime, [In] long timeScale, [In] double playbackSpeed);
        /// <summary>
        /// The parameter order, with the out value in the middle, follows the native slot
        /// signature; moving timeScale ahead of it would pass arguments into the wrong positions.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void StopScheduledPlayback([In] long stopPlaybackAtTime, out long actualStopTime, [In] long timeScale);
        /// <summary>
        /// Holds one slot between StopScheduledPlayback and GetScheduledStreamTime.
        /// </summary>
        void _VtblGap5_1();
        /// <summary>
        /// desiredTimeScale picks the units of the streamTime it returns, so passing 48000 gives
        /// the position in audio sample frames.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetScheduledStreamTime([In] long desiredTimeScale, out long streamTime, out double playbackSpeed);
    }

    /// <summary>
    /// Profiles arrive through IDeckLinkProfileCallback, and GetDevice leads back to the IDeckLink
    /// that owns the profile.
    /// </summary>
    [ComImport, Guid("16093466-674A-432B-9DA0-1AC2C5A8241C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkProfile
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetDevice([MarshalAs(UnmanagedType.Interface)] out IDeckLink device);
    }

    /// <summary>
    /// Both getters take an attribute ID; GetFlag hands back a native boolean as an int, and GetInt
    /// a 64-bit value.
    /// </summary>
    [ComImport, Guid("17D4BF8E-4911-473A-80A0-731CF6FF345B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkProfileAttributes
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetFlag([In] _BMDDeckLinkAttributeID cfgID, out int value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetInt([In] _BMDDeckLinkAttributeID cfgID, out long value);
    }

    /// <summary>
    /// The setters come first in the vtable, with one gap between SetFlag and SetInt.
    /// </summary>
    [ComImport, Guid("912F634B-2D4E-40A4-8AAB-8D80B73F1289"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkConfiguration
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetFlag([In] _BMDDeckLinkConfigurationID cfgID, [In] int value);
        /// <summary>
        /// Holds one slot between SetFlag and SetInt.
        /// </summary>
        void _VtblGap1_1();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetInt([In] _BMDDeckLinkConfigurationID cfgID, [In] long value);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetInt([In] _BMDDeckLinkConfigurationID cfgID, out long value);
    }

    /// <summary>
    /// bmdDeckLinkStatusBusy is the only status ID declared here, and the flag comes back as a
    /// native boolean in an int.
    /// </summary>
    [ComImport, Guid("5F558200-4028-49BC-BEAC-DB3FA4A96E46"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkStatus
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetFlag([In] _BMDDeckLinkStatusID statusID, out int value);
    }

    /// <summary>
    /// ConvertFrame writes into dstFrame, so the destination is usually a mutable frame from
    /// CreateVideoFrame, which also implements this frame interface.
    /// </summary>
    [ComImport, Guid("3BBCB8A2-DA2C-42D9-B5D8-88083644E99A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkVideoConversion
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ConvertFrame([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame srcFrame, [In, MarshalAs(UnmanagedType.Interface)] IDeckLinkVideoFrame dstFrame);
    }

    /// <summary>
    /// InstallDeviceNotifications registers the callback for device arrival and removal, and
    /// UninstallDeviceNotifications stops those calls.
    /// </summary>
    [ComImport, Guid("CDBF631C-BC76-45FA-B44D-C55059BC6101"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkDiscovery
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void InstallDeviceNotifications([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkDeviceNotificationCallback deviceNotificationCallback);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void UninstallDeviceNotifications();
    }

    /// <summary>
    /// Passed to InstallDeviceNotifications, so its two methods are called by native code in this
    /// slot order.
    /// </summary>
    [ComImport, Guid("4997053B-0ADF-4CC8-AC70-7A50C4BE728F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkDeviceNotificationCallback
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DeckLinkDeviceArrived([In, MarshalAs(UnmanagedType.Interface)] IDeckLink deckLinkDevice);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void DeckLinkDeviceRemoved([In, MarshalAs(UnmanagedType.Interface)] IDeckLink deckLinkDevice);
    }

    /// <summary>
    /// Registered through SetCallback on IDeckLinkProfileManager.
    /// </summary>
    [ComImport, Guid("A4F9341E-97AA-4E04-8935-15F809898CEA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkProfileCallback
    {
        /// <summary>
        /// streamsWillBeForcedToStop is a native boolean, nonzero when running streams will be
        /// stopped by the profile change.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ProfileChanging([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkProfile profileToBeActivated, [In] int streamsWillBeForcedToStop);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ProfileActivated([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkProfile activatedProfile);
    }

    /// <summary>
    /// Only SetCallback is declared, and it sits after two reserved slots.
    /// </summary>
    [ComImport, Guid("30D41429-3998-4B6D-84F8-78C94A797C6E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkProfileManager
    {
        /// <summary>
        /// Holds the two slots that come before SetCallback.
        /// </summary>
        void _VtblGap1_2();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void SetCallback([In, MarshalAs(UnmanagedType.Interface)] IDeckLinkProfileCallback callback);
    }

    /// <summary>
    /// Reached through the CDeckLinkAPIInformation coclass below, whose Guid matches this one.
    /// </summary>
    [ComImport, Guid("7BEA3C68-730D-4322-AF34-8A7152B532A4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier]
    public interface IDeckLinkAPIInformation
    {
        /// <summary>
        /// Holds the three slots that come before GetString.
        /// </summary>
        void _VtblGap1_3();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void GetString([In] _BMDDeckLinkAPIInformationID cfgID, [MarshalAs(UnmanagedType.BStr)] out string value);
    }

    /// <summary>
    /// Creatable classes, declared as a type library import declares them: the CoClass interface
    /// carries the default interface's IID, so both new and a cast of a COM object created from
    /// the CLSID work.
    /// </summary>
    [ComImport, Guid("CDBF631C-BC76-45FA-B44D-C55059BC6101"), CoClass(typeof(CDeckLinkDiscoveryClass))]
    public interface CDeckLinkDiscovery : IDeckLinkDiscovery { }
    /// <summary>
    /// The Guid here is the class ID used to create the native object when new runs on
    /// CDeckLinkDiscovery. ClassInterfaceType.None and the empty body leave every call to the
    /// interface.
    /// </summary>
    [ComImport, Guid("22FBFC33-8D07-495C-A5BF-DAB5EA9B82DB"), ClassInterface(ClassInterfaceType.None)]
    public class CDeckLinkDiscoveryClass { }

    /// <summary>
    /// Shares its Guid with IDeckLinkVideoConversion, so new CDeckLinkVideoConversion() creates the
    /// class below and returns the object typed as that interface.
    /// </summary>
    [ComImport, Guid("3BBCB8A2-DA2C-42D9-B5D8-88083644E99A"), CoClass(typeof(CDeckLinkVideoConversionClass))]
    public interface CDeckLinkVideoConversion : IDeckLinkVideoConversion { }
    /// <summary>
    /// Class ID for the video conversion object; it has no members, so all work goes through
    /// IDeckLinkVideoConversion.
    /// </summary>
    [ComImport, Guid("7DBBBB11-5B7B-467D-AEA4-CEA468FD368C"), ClassInterface(ClassInterfaceType.None)]
    public class CDeckLinkVideoConversionClass { }

    /// <summary>
    /// Shares its Guid with IDeckLinkAPIInformation, so new CDeckLinkAPIInformation() creates the
    /// class below and returns it typed as that interface.
    /// </summary>
    [ComImport, Guid("7BEA3C68-730D-4322-AF34-8A7152B532A4"), CoClass(typeof(CDeckLinkAPIInformationClass))]
    public interface CDeckLinkAPIInformation : IDeckLinkAPIInformation { }
    /// <summary>
    /// Class ID for the API information object, which is read through GetString.
    /// </summary>
    [ComImport, Guid("263CA19F-ED09-482E-9F9D-84005783A237"), ClassInterface(ClassInterfaceType.None)]
    public class CDeckLinkAPIInformationClass { }
}
