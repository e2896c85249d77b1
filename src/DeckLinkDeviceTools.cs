using System;
using System.Threading;
using DeckLinkAPI;

namespace ScreenLink
{
    /// <summary>
    /// Device queries shared by DeckLinkOutputDevice and the window.
    /// </summary>
    public static class DeckLinkDeviceTools
    {
        /// <summary>
        /// BMDDeckLinkDuplex of a sub-device whose connectors another profile has taken ('dxin').
        /// </summary>
        const long kDuplexInactive = 0x6478696E;

        public static string GetDisplayLabel(IDeckLink deckLink)
        {
            deckLink.GetDisplayName(out var displayName);
            return displayName;
        }

        public static bool IsDeviceActive(IDeckLink deckLink)
        {
            var deckLinkAttributes = deckLink as IDeckLinkProfileAttributes;
            deckLinkAttributes.GetInt(_BMDDeckLinkAttributeID.BMDDeckLinkDuplex, out var duplexMode);
            return duplexMode != kDuplexInactive;
        }

        /// <summary>
        /// On SDI the mode check asks for the link the output is set to; elsewhere no flag applies.
        /// </summary>
        public static _BMDSupportedVideoModeFlags GetSDIConfigurationVideoModeFlags(bool hasSDIOutputConnection, _BMDLinkConfiguration linkConfiguration)
        {
            if (!hasSDIOutputConnection)
                return _BMDSupportedVideoModeFlags.bmdSupportedVideoModeDefault;

            switch (linkConfiguration)
            {
                case _BMDLinkConfiguration.bmdLinkConfigurationDualLink:
                    return _BMDSupportedVideoModeFlags.bmdSupportedVideoModeSDIDualLink;
                case _BMDLinkConfiguration.bmdLinkConfigurationQuadLink:
                    return _BMDSupportedVideoModeFlags.bmdSupportedVideoModeSDIQuadLink;
                default:
                    return _BMDSupportedVideoModeFlags.bmdSupportedVideoModeSDISingleLink;
            }
        }

        public static bool IsRGBPixelFormat(_BMDPixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case _BMDPixelFormat.bmdFormat8BitARGB:
                case _BMDPixelFormat.bmdFormat8BitBGRA:
                case _BMDPixelFormat.bmdFormat10BitRGB:
                case _BMDPixelFormat.bmdFormat10BitRGBXLE:
                case _BMDPixelFormat.bmdFormat10BitRGBX:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Runs the body on a new thread, which is in the MTA, and waits for it: DeckLink objects are
    /// made and called from the MTA, never from the window's STA thread. A failure in the body is
    /// logged and not thrown, so the caller reads only what the body set before it failed.
    /// </summary>
    public class MTAAction
    {
        public MTAAction(Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogError($"MTAAction: {ex.Message}");
                }
            });
            thread.Start();
            thread.Join();
        }
    }

    /// <summary>
    /// MTAAction with a result; Value is default(T) when the body failed.
    /// </summary>
    public class MTAFunc<T>
    {
        public T Value { get; private set; }

        public MTAFunc(Func<T> func)
        {
            new MTAAction(() => { Value = func(); });
        }
    }
}
