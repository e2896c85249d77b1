using System;
using DeckLinkAPI;

namespace ScreenLink
{
    /// <summary>
    /// Draws a test signal into a 10-bit YUV frame (see CreateOutputVideoFrame).
    /// </summary>
    public delegate void FillFrameDelegate(IDeckLinkVideoFrame frame);

    /// <summary>
    /// The generator signals; the numbers are the signal values GetStaticSignalFrame switches on.
    /// </summary>
    public enum DisplayGeneratorKind
    {
        ColorBars = 0,
        White = 1,
        Black = 2,
        Geometry = 3,
        SmpteColorBars = 4
    }

    /// <summary>
    /// One display mode of the selected card, as the video format menu lists it.
    /// </summary>
    public struct DisplayModeEntry
    {
        public _BMDDisplayMode Value { get; }
        public string DisplayString { get; }

        public DisplayModeEntry(IDeckLinkDisplayMode displayMode)
        {
            Value = displayMode.GetDisplayMode();
            displayMode.GetName(out var name);
            DisplayString = name;
        }
    }

    /// <summary>
    /// A labelled value for a combo box item; the item shows the label.
    /// </summary>
    public class StringObjectPair<T>
    {
        private readonly string m_label;

        public T Value { get; }

        public StringObjectPair(string label, T value)
        {
            m_label = label;
            Value = value;
        }

        public override string ToString() => m_label;
    }

    /// <summary>
    /// The frame region, in pixels, that each monitor of a multi-monitor composite fills.
    /// </summary>
    public struct MultiMonitorLayout
    {
        public int x1, y1, w1, h1;
        public int x2, y2, w2, h2;
        public int x3, y3, w3, h3;
        public int x4, y4, w4, h4;
    }

    /// <summary>
    /// A monitor in the Panoramic strip: every monitor is scaled to the primary's height (Scale,
    /// InvScale back to source pixels) and placed at NormalizedLeft..NormalizedRight; the Region
    /// fields are the source columns captured for the current viewport.
    /// </summary>
    public class NormalizedMonitorInfo
    {
        public ScreenCaptureDXGI.DXGIMonitorInfo Original;
        public float Scale;
        public float InvScale;
        public float NormalizedLeft;
        public float NormalizedRight;
        public float NormalizedWidth;
        public float NormalizedHeight;
        public int SrcWidth;
        public int SrcHeight;
        public int SrcRowBytes;
        public int RegionX;
        public int RegionWidth;
        public int RegionHeight;
        public bool NeedsCapture;
    }
}
