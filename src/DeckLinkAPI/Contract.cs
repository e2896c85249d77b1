/*
 * Defines the 32-bit integer enumerations whose values are exchanged with the DeckLinkAPI
 * interfaces. Most enums built from shifts of 1 give each member its own bit, so members combine
 * with bitwise OR and are tested with bitwise AND. The rest hold single values, either explicitly
 * assigned constants or a count up from zero, and are compared only for equality. Each enum
 * carries a TypeIdentifier attribute with the same scope GUID, so the runtime can treat it as
 * equivalent to a same-named type in another assembly that declares that GUID.
 */
namespace DeckLinkAPI
{
	// returns values from bmdSupportedVideoModeKeying, bmdSupportedVideoModeDualStream3D,
    // bmdSupportedVideoModeSDISingleLink, bmdSupportedVideoModeSDIDualLink, bmdSupportedVideoModeSDIQuadLink
    // or bmdSupportedVideoModeInAnyProfile
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDSupportedVideoModeFlags")]
	public enum _BMDSupportedVideoModeFlags : int
	{
		/// <summary>
		/// Zero sets no bit, so it stands for none of the capabilities below. HasFlag with a zero
		/// member returns true for every value, so test for it with == instead.
		/// </summary>
		bmdSupportedVideoModeDefault = 0, // 0x00000000

        /// <summary>
        /// Each member below takes its own bit, 0x01 through 0x20; a mode that supports keying and
        /// dual-link SDI reports 1 | 8 = 9.
        /// </summary>
        bmdSupportedVideoModeKeying = 1 << 0, // 0x00000001

        bmdSupportedVideoModeDualStream3D = 1 << 1, // 0x00000002

        bmdSupportedVideoModeSDISingleLink = 1 << 2, // 0x00000004

        bmdSupportedVideoModeSDIDualLink = 1 << 3, // 0x00000008

        bmdSupportedVideoModeSDIQuadLink = 1 << 4, // 0x00000010

        bmdSupportedVideoModeInAnyProfile = 1 << 5// 0x00000020
    }

	// Indicates whether fields are interlaced and top field first, or interlaced with bottom
    // field first or progressive.
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDFieldDominance")]
	public enum _BMDFieldDominance : int
	{
		/// <summary>
		/// These members are whole values, not bits, so OR-ing two of them yields a number that
		/// matches no member; compare with ==. A default-initialised variable of this type holds 0,
		/// which is the unknown member.
		/// </summary>
		bmdUnknownFieldDominance = 0, // 0x00000000

        bmdLowerFieldFirst = 1819244402,

        bmdUpperFieldFirst = 1970303090,

        bmdProgressiveFrame = 1886547815,

        bmdProgressiveSegmentedFrame = 1886610976
    }

	/// <summary>
	/// Capture is bit 0 and playback bit 1, so 3 means both directions, while 0, meaning neither,
	/// has no named member.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDVideoIOSupport")]
	public enum _BMDVideoIOSupport : int
	{
		bmdDeviceSupportsCapture = 1 << 0, // 0x00000001
		bmdDeviceSupportsPlayback = 1 << 1 // 0x00000002
	}

	/// <summary>
	/// Zero requests none of the output options; the seven bits below, 0x01 to 0x40, combine to at
	/// most 0x7F.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDVideoOutputFlags")]
	public enum _BMDVideoOutputFlags : int
	{
		bmdVideoOutputFlagDefault = 0, // 0x00000000

        bmdVideoOutputVANC = 1 << 0, // 0x00000001

        bmdVideoOutputVITC = 1 << 1, // 0x00000002

        bmdVideoOutputRP188 = 1 << 2, // 0x00000004

        bmdVideoOutputLTC = 1 << 3, // 0x00000008

        bmdVideoOutputDualStream3D = 1 << 4, // 0x00000010

        bmdVideoOutputSyncExternalAudioToSOF = 1 << 5, // 0x00000020

        bmdVideoOutputSynchronizeToPlaybackGroup = 1 << 6 // 0x00000040
    }

	/// <summary>
	/// Each connection type is one bit from 0x01 to 0x80, so any set of connections fits in the low
	/// byte; all eight together give 0xFF, and Unspecified (0) sets none.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDVideoConnection")]
	public enum _BMDVideoConnection : int
	{
		bmdVideoConnectionUnspecified = 0, // 0x00000000

        bmdVideoConnectionSDI = 1 << 0, // 0x00000001

        bmdVideoConnectionHDMI = 1 << 1, // 0x00000002

        bmdVideoConnectionOpticalSDI = 1 << 2, // 0x00000004

        bmdVideoConnectionComponent = 1 << 3, // 0x00000008

        bmdVideoConnectionComposite = 1 << 4, // 0x00000010

        bmdVideoConnectionSVideo = 1 << 5, // 0x00000020

        bmdVideoConnectionEthernet = 1 << 6, // 0x00000040

        bmdVideoConnectionOpticalEthernet = 1 << 7 // 0x00000080
    }

	/// <summary>
	/// No member is zero, so default(_BMDLinkConfiguration) or an unassigned field holds 0, which
	/// matches none of the three configurations; a switch over this type needs a default branch for
	/// it.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDLinkConfiguration")]
	public enum _BMDLinkConfiguration	: int
	{
		bmdLinkConfigurationSingleLink						= 1818456940,
		bmdLinkConfigurationDualLink					= 1818453100,
		bmdLinkConfigurationQuadLink					= 1818456428
	}

	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDOutputFrameCompletionResult")]
	public enum _BMDOutputFrameCompletionResult : int
	{
        /// <summary>
        /// Values count up by one from 0: Completed 0, DisplayedLate 1, Dropped 2, Flushed 3.
        /// Because each member is defined from the one before, inserting a member here renumbers
        /// every member after it.
        /// </summary>
        bmdOutputFrameCompleted = 0,

        bmdOutputFrameDisplayedLate = bmdOutputFrameCompleted + 1,

        bmdOutputFrameDropped = bmdOutputFrameDisplayedLate + 1,

        bmdOutputFrameFlushed = bmdOutputFrameDropped + 1
    }

	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDFrameFlags")]
	public  enum _BMDFrameFlags : int
	{
		/// <summary>
		/// The low flags use bits 0 to 2, while 1 &lt;&lt; 21 is 0x00200000 and 1 &lt;&lt; 30 is
		/// 0x40000000, so the bits between them are unused by this enum.
		/// </summary>
		bmdFrameFlagDefault = 0,
        bmdFrameFlagFlipVertical = 1 << 0,
        bmdFrameContainsHDRMetadata = 1 << 1, // SMPTE ST2086 / CTA 861.3 Mastering Display Colour Volume / Content light level
        bmdFrameContainsCintelMetadata = 1 << 2, // Cintel proprietary HDR metadata
        bmdFrameHasNoInputDevice = 1 << 21,
        bmdFrameCapturedAsPsF = 1 << 30,
        /// <summary>
        /// 1 &lt;&lt; 31 sets the sign bit of an int, giving -2147483648 (0x80000000). This member,
        /// and any combined value that contains it, is therefore negative, so test it with (value
        /// &amp; bmdFrameHasNoInputSource) != 0 rather than with a sign or range check.
        /// </summary>
        bmdFrameHasNoInputSource = (int)(1 << 31)
    }

	/// <summary>
	/// Each identifier is an explicit, standalone value used as a key and not combined with others.
	/// A member added without an explicit value would take the previous member's value plus one, so
	/// each new entry needs its own constant.
	/// </summary>
	[System.Runtime.InteropServices.TypeIdentifier("d864517a-edd5-466d-867d-c819f1c052bb", "DeckLinkAPI._BMDDeckLinkConfigurationID")]
	public enum _BMDDeckLinkConfigurationID : int
    {
        bmdDeckLinkConfigSwapSerialRxTx = 1936945780,
        bmdDeckLinkConfigHDMI3DPackingFormat = 862220390,
        bmdDeckLinkConfigBypass = 1652125811,
        bmdDeckLinkConfigClockTimingAdjustment = 1668571492,
        bmdDeckLinkConfigAnalogAudioConsumerLevels = 1633772396,
        bmdDeckLinkConfigSwapHDMICh3AndCh4OnInput = 1751724852,
        bmdDeckLinkConfigSwapHDMICh3AndCh4OnOutput = 1752118068,
        bmdDeckLinkConfigFieldFlickerRemoval = 1717855858,
        bmdDeckLinkConfigHD1080p24ToHD1080i5994Conversion = 1953445177,
        bmdDeckLinkConfig444SDIVideoOutput = 875836527,
        bmdDeckLinkConfigBlackVideoOutputDuringCapture = 1651928931,
        bmdDeckLinkConfigLowLatencyVideoOutput = 1819047535,
        bmdDeckLinkConfigDownConversionOnAllAnalogOutput = 1667326319,
        bmdDeckLinkConfigSMPTELevelAOutput = 1936553057,
        bmdDeckLinkConfigVideoOutputUsesInternalClock = 1987012963,
        bmdDeckLinkConfigForceFullRange = 1868981874,
        bmdDeckLinkConfigRec2020Output = 1919247154,
        bmdDeckLinkConfigQuadLinkSDIVideoOutputSquareDivisionSplit = 1396986195,
        bmdDeckLinkConfigOutput1080pAsPsF = 1885761650,
        bmdDeckLinkConfigVideoOutputConnection = 1987011438,
        bmdDeckLinkConfigVideoOutputConversionMode = 1987011437,
        bmdDeckLinkConfigAnalogVideoOutputFlags = 1635151718,
        bmdDeckLinkConfigReferenceInputTimingOffset = 1735159668,
        bmdDeckLinkConfigReferenceOutputMode = 1735151469,
        bmdDeckLinkConfigVideoOutputIdleOperation = 1987012975,
        bmdDeckLinkConfigDefaultVideoOutputMode = 1685483373,
        bmdDeckLinkConfigDefaultVideoOutputModeFlags = 1685483366,
        bmdDeckLinkConfigSDIOutputLinkConfiguration = 1936682083,
        bmdDeckLinkConfigHDMITimecodePacking = 1752461419,
        bmdDeckLinkConfigAdvancedVideoOutputConversionMode = 1634689901,
        bmdDeckLinkConfigAdvancedVideoOutputConversionAspect = 1634689889,
        bmdDeckLinkConfigPlaybackGroup  = 1886152562,
        bmdDeckLinkConfigVideoOutputComponentLumaGain   = 1868786791,
        bmdDeckLinkConfigVideoOutputComponentChromaBlueGain = 1868784482,
        bmdDeckLinkConfigVideoOutputComponentChromaRedGain  = 1868784498,
        bmdDeckLinkConfigVideoOutputCompositeLumaGain       = 1869180007,
        bmdDeckLinkConfigVideoOutputCompositeChromaGain     = 1869177703,
        bmdDeckLinkConfigVideoOutputSVideoLumaGain          = 1869835367,
        bmdDeckLinkConfigVideoOutputSVideoChromaGain        = 1869833063,
        bmdDeckLinkConfigVideoInputScanning =     1986622307,
        bmdDeckLinkConfigUseDedicatedLTCInput       = 1684829283,
        bmdDeckLinkConfigSDIInput3DPayloadOverride  = 862217331,
        bmdDeckLinkConfigCapture1080pAsPsF          = 1667657842,
        bmdDeckLinkConfigVideoInputConnection       = 1986618222,
        bmdDeckLinkConfigAnalogVideoInputFlags      = 1635150182,
        bmdDeckLinkConfigVideoInputConversionMode   = 1986618221,
        bmdDeckLinkConfig32PulldownSequenceInitialTimecodeFrame = 1885628774,
        /// <summary>
        /// The three line-mapping identifiers are consecutive integers, 1987275825 to 1987275827.
        /// </summary>
        bmdDeckLinkConfigVANCSourceLine1Mapping = 1987275825,
        bmdDeckLinkConfigVANCSourceLine2Mapping = 1987275826,
        bmdDeckLinkConfigVANCSourceLine3Mapping = 1987275827,
        bmdDeckLinkConfigCapturePassThroughMode = 1668314221,
        bmdDeckLinkConfigCaptureGroup           = 1668310898,
        bmdDeckLinkConfigVideoInputComponentLumaGain = 1768123495,
        bmdDeckLinkConfigVideoInputComponentChromaBlueGain = 1768121186,
        bmdDeckLinkConfigVideoInputComponentChromaRedGain = 1768121202,
        bmdDeckLinkConfigVideoInputCompositeLumaGain = 1768516711,
        bmdDeckLinkConfigVideoInputCompositeChromaGain = 1768514407,
        bmdDeckLinkConfigVideoInputSVideoLumaGain = 1769172071,
        bmdDeckLinkConfigVideoInputSVideoChromaGain = 1769169767,
        bmdDeckLinkConfigInternalKeyingAncillaryDataSource = 1768644979,
        bmdDeckLinkConfigMicrophonePhantomPower = 1836083312,
        bmdDeckLinkConfigAudioInputConnection = 1634296686,
        /// <summary>
        /// Input scale identifiers for channels 1 to 4 are consecutive, 1634300721 through
        /// 1634300724, and so are the output scale identifiers, 1634693937 through 1634693940; no
        /// member exists for a fifth channel.
        /// </summary>
        bmdDeckLinkConfigAnalogAudioInputScaleChannel1 = 1634300721,
        bmdDeckLinkConfigAnalogAudioInputScaleChannel2 = 1634300722,
        bmdDeckLinkConfigAnalogAudioInputScaleChannel3 = 1634300723,
        bmdDeckLinkConfigAnalogAudioInputScaleChannel4 = 1634300724,
        bmdDeckLinkConfigDigitalAudioInputScale    = 1684105587,
        bmdDeckLinkConfigMicrophoneInputGain       = 1835623271,
        bmdDeckLinkConfigAudioOutputAESAnalogSwitch = 1634689377,
        bmdDeckLinkConfigAnalogAudioOutputScaleChannel1 = 1634693937,
        bmdDeckLinkConfigAnalogAudioOutputScaleChannel2 = 1634693938,
        bmdDeckLinkConfigAnalogAudioOutputScaleChannel3 = 1634693939,
        bmdDeckLinkConfigAnalogAudioOutputScaleChannel4 = 1634693940,
        bmdDeckLinkConfigDigitalAudioOutputScale   = 1684107123,
        bmdDeckLinkConfigHeadphoneVolume           = 1752592236,
        bmdDeckLinkConfigEthernetUseDHCP = 1145586512,
        bmdDeckLinkConfigEthernetPTPFollowerOnly = 1347702886,
        bmdDeckLinkConfigEthernetPTPUseUDPEncapsulation = 1347702869,
        bmdDeckLinkConfigEthernetStaticLocalIPAddress = 1853057392,
        bmdDeckLinkConfigEthernetStaticSubnetMask = 1853059949,
        bmdDeckLinkConfigEthernetStaticGatewayIPAddress = 1853056887,
        bmdDeckLinkConfigEthernetStaticPrimaryDNS = 1853059172,
        bmdDeckLinkConfigEthernetStaticSecondaryDNS = 1853059940,
        bmdDeckLinkConfigEthernetPTPPriority1 = 1347702833,
        bmdDeckLinkConfigEthernetPTPPriority2 = 1347702834,
        bmdDeckLinkConfigEthernetPTPDomain = 1347702852,
        bmdDeckLinkConfigEthernetVideoOutputAddress = 1852793206,
        bmdDeckLinkConfigEthernetAudioOutputAddress = 1852793185,
        bmdDeckLinkConfigEthernetAncillaryOutputAddress = 1852793153,
        bmdDeckLinkConfigEthernetAudioOutputChannelOrder = 1667326831,
        bmdDeckLinkConfigDeviceInformationLabel = 1684630625,
        bmdDeckLinkConfigDeviceInformationSerialNumber = 1684632430,
        bmdDeckLinkConfigDeviceInformationCompany = 1684628335,
        bmdDeckLinkConfigDeviceInformationPhone = 1684631656,
        bmdDeckLinkConfigDeviceInformationEmail = 1684628845,
        bmdDeckLinkConfigDeviceInformationDate = 1684628577,
        bmdDeckLinkConfigDeckControlConnection = 1684235119,
        /// <summary>
        /// This member's value, 1684107369, is lower than several listed above it, so declaration
        /// order says nothing about numeric order; code that sorts or ranges over these identifiers
        /// cannot rely on it.
        /// </summary>
        bmdDeckLinkConfigDeviceActiveProfileID = 1684107369
    }
}
