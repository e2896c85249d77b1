using System;
using System.Runtime.InteropServices;
using DeckLinkAPI;

namespace ScreenLink.Tests
{
    /// <summary>
    /// Reads decoded pixels back out of a frame of the stand-in card.
    /// </summary>
    static class FrameReader
    {
        /// <summary>
        /// One pixel of a v210 frame: each 16-byte group holds six pixels, and pixels 2k and 2k+1
        /// share one Cb and Cr.
        /// </summary>
        public static (int Y, int Cb, int Cr) V210(IDeckLinkMutableVideoFrame frame, int x, int y)
        {
            frame.GetBytes(out var bytes);
            var group = new int[4];
            Marshal.Copy(bytes + y * frame.GetRowBytes() + (x / 6) * 16, group, 0, 4);
            int Field(int word, int shift) => (group[word] >> shift) & 0x3ff;
            int[] lumaWord = { 0, 1, 1, 2, 3, 3 }, lumaShift = { 10, 0, 20, 10, 0, 20 };
            int[] cbWord = { 0, 1, 2 }, cbShift = { 0, 10, 20 }, crWord = { 0, 2, 3 }, crShift = { 20, 0, 10 };
            int pixel = x % 6, pair = pixel / 2;
            return (Field(lumaWord[pixel], lumaShift[pixel]), Field(cbWord[pair], cbShift[pair]), Field(crWord[pair], crShift[pair]));
        }

        /// <summary>
        /// One pixel of a 2vuy frame (Cb Y0 Cr Y1 bytes).
        /// </summary>
        public static (int Y, int Cb, int Cr) UYVY(IDeckLinkMutableVideoFrame frame, int x, int y)
        {
            frame.GetBytes(out var bytes);
            var pair = new byte[4];
            Marshal.Copy(bytes + y * frame.GetRowBytes() + (x / 2) * 4, pair, 0, 4);
            return (pair[1 + (x % 2) * 2], pair[0], pair[2]);
        }
    }
}
