// Stand-in for the DeckLink card's video frames and display modes (the card and its driver exist
// only on a Windows machine with the hardware): frames keep their pixels in unmanaged memory.
using System;
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace DeckLinkStub
{
    public class StubVideoFrame : IDeckLinkMutableVideoFrame
    {
        readonly int m_width;
        readonly int m_height;
        readonly int m_rowBytes;
        readonly _BMDPixelFormat m_pixelFormat;
        readonly IntPtr m_bytes;

        public StubVideoFrame(int width, int height, int rowBytes, _BMDPixelFormat pixelFormat)
        {
            m_width = width;
            m_height = height;
            m_rowBytes = rowBytes;
            m_pixelFormat = pixelFormat;
            m_bytes = Marshal.AllocHGlobal(rowBytes * height);
            Marshal.Copy(new byte[rowBytes * height], 0, m_bytes, rowBytes * height);
        }

        /// <summary>
        /// This stub frees the pixel memory only when the garbage collector finalizes the frame.
        /// The card's frames are freed when their last COM reference is released.
        /// </summary>
        ~StubVideoFrame()
        {
            Marshal.FreeHGlobal(m_bytes);
        }

        /// <summary>
        /// The least row bytes a frame of this pixel format and width needs.
        /// </summary>
        public static int MinimumRowBytes(_BMDPixelFormat pixelFormat, int width)
        {
            switch (pixelFormat)
            {
                case _BMDPixelFormat.bmdFormat8BitYUV:
                    return width * 2;
                case _BMDPixelFormat.bmdFormat10BitYUV:
                    return ((width + 47) / 48) * 128;
                default:
                    return width * 4;
            }
        }

        public int GetWidth() => m_width;
        public int GetHeight() => m_height;
        public int GetRowBytes() => m_rowBytes;
        public _BMDPixelFormat GetPixelFormat() => m_pixelFormat;
        public void _VtblGap1_2() { }
        public void GetBytes(out IntPtr buffer) => buffer = m_bytes;
    }

    public class StubDisplayMode : IDeckLinkDisplayMode
    {
        readonly string m_name;
        readonly _BMDDisplayMode m_mode;
        readonly int m_width;
        readonly int m_height;
        readonly long m_frameDuration;
        readonly long m_timeScale;
        readonly _BMDFieldDominance m_fieldDominance;

        public StubDisplayMode(string name, _BMDDisplayMode mode, int width, int height, long frameDuration, long timeScale, _BMDFieldDominance fieldDominance)
        {
            m_name = name;
            m_mode = mode;
            m_width = width;
            m_height = height;
            m_frameDuration = frameDuration;
            m_timeScale = timeScale;
            m_fieldDominance = fieldDominance;
        }

        public void GetName(out string name) => name = m_name;
        public _BMDDisplayMode GetDisplayMode() => m_mode;
        public int GetWidth() => m_width;
        public int GetHeight() => m_height;
        public _BMDFieldDominance GetFieldDominance() => m_fieldDominance;

        public void GetFrameRate(out long frameDuration, out long timeScale)
        {
            frameDuration = m_frameDuration;
            timeScale = m_timeScale;
        }
    }

    public class StubDisplayModeIterator : IDeckLinkDisplayModeIterator
    {
        readonly StubDisplayMode[] m_modes;
        int m_next;

        public StubDisplayModeIterator(StubDisplayMode[] modes)
        {
            m_modes = modes;
        }

        public void Next(out IDeckLinkDisplayMode deckLinkDisplayMode)
        {
            deckLinkDisplayMode = m_next < m_modes.Length ? m_modes[m_next++] : null;
        }
    }
}
