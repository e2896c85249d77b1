using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using DeckLinkAPI;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.ConstrainedExecution;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;

namespace ScreenLink
{
    public partial class MainWindow : Window
    {
        /// <summary>Downscale BGRA buffer (for resolution matrix patterns)</summary>
        private unsafe void ScaleDownBGRA(byte[] srcBuffer, int srcWidth, int srcHeight, byte[] dstBuffer, int dstWidth, int dstHeight)
        {
            // Calculate scaling ratios
            float xRatio = (float)srcWidth / dstWidth;
            // Destination pixel (x, y) samples source position (x * xRatio, y * yRatio), aligned
            // at the top-left corner. Example: 3840 to 1920 gives ratio 2.0, so dstX 10 reads srcX
            // 20 and the fraction is 0. Neither width nor height may be zero, or the ratio becomes
            // infinite or NaN.
            float yRatio = (float)srcHeight / dstHeight;

            // Pinning keeps both managed arrays in place while the parallel rows write through raw
            // pointers. srcBuffer must hold at least srcWidth*srcHeight*4 bytes and dstBuffer at
            // least dstWidth*dstHeight*4 bytes, because nothing here checks the lengths.
            fixed (byte* pSrc = srcBuffer, pDst = dstBuffer)
            {
                // Locals declared in a fixed statement cannot be captured by the lambda, so the
                // pointers are copied into plain locals first.
                byte* src = pSrc;
                byte* dst = pDst;
                // Source rows are assumed to be packed, with no padding beyond width * 4 bytes.
                int srcStride = srcWidth * 4;
                int dstStride = dstWidth * 4;

                // Resize image with bilinear filtering
                Parallel.For(0, dstHeight, dstY =>
                {
                    float srcYf = dstY * yRatio;
                    int srcY = (int)srcYf;
                    // This clamps the lower neighbour row to the last source row, so the bottom
                    // edge reuses the same row instead of reading past the buffer.
                    int srcY1 = Math.Min(srcY + 1, srcHeight - 1);
                    // yLerp is the fractional distance toward row srcY1, in the range 0 to just
                    // under 1. Example: dstY 3 with ratio 1.5 gives 4.5, so the result is half row
                    // 4 and half row 5.
                    float yLerp = srcYf - srcY;
                    float yLerpInv = 1f - yLerp;

                    byte* dstRow = dst + dstY * dstStride;
                    byte* srcRow0 = src + srcY * srcStride;
                    byte* srcRow1 = src + srcY1 * srcStride;

                    for (int dstX = 0; dstX < dstWidth; dstX++)
                    {
                        float srcXf = dstX * xRatio;
                        int srcX = (int)srcXf;
                        // This clamps the right neighbour at the last column the same way as the
                        // rows, so the right edge never reads a fifth byte group outside the row.
                        int srcX1 = Math.Min(srcX + 1, srcWidth - 1);
                        float xLerp = srcXf - srcX;
                        float xLerpInv = 1f - xLerp;

                        // Sample 4 neighboring pixels (BGRA format)
                        byte* p00 = srcRow0 + srcX * 4;
                        byte* p10 = srcRow0 + srcX1 * 4;
                        byte* p01 = srcRow1 + srcX * 4;
                        byte* p11 = srcRow1 + srcX1 * 4;

                        // Calculate weights
                        float w00 = xLerpInv * yLerpInv;
                        float w10 = xLerp * yLerpInv;
                        float w01 = xLerpInv * yLerp;
                        float w11 = xLerp * yLerp;

                        // Interpolate and write to destination
                        byte* d = dstRow + dstX * 4;
                        // The cast to byte truncates toward zero instead of rounding, so results
                        // can be up to one level darker than a rounded value.
                        d[0] = (byte)(p00[0] * w00 + p10[0] * w10 + p01[0] * w01 + p11[0] * w11);
                        d[1] = (byte)(p00[1] * w00 + p10[1] * w10 + p01[1] * w01 + p11[1] * w11);
                        d[2] = (byte)(p00[2] * w00 + p10[2] * w10 + p01[2] * w01 + p11[2] * w11);
                        // Alpha is forced to opaque rather than interpolated from the source.
                        d[3] = 255;
                    }
                });
            }
        }

        /// <summary>Scale ARGB IntPtr source to BGRA with bilinear filtering</summary>
        private unsafe void ScaleAndConvertARGBtoBGRA(IntPtr srcPtr, int srcWidth, int srcHeight, int srcRowBytes,
                                                      byte[] dstBuffer, int dstWidth, int dstHeight)
        {
            // The mapping is the same corner-aligned one used in ScaleDownBGRA. Width and height
            // must be non-zero.
            float xRatio = (float)srcWidth / dstWidth;
            float yRatio = (float)srcHeight / dstHeight;

            fixed (byte* pDst = dstBuffer)
            {
                // The source is unmanaged memory owned by the caller, and it must stay valid until
                // Parallel.For returns.
                byte* src = (byte*)srcPtr;
                byte* dst = pDst;
                int dstStride = dstWidth * 4;

                Parallel.For(0, dstHeight, dstY =>
                {
                    // Vertical interpolation setup
                    float srcYf = dstY * yRatio;
                    int srcY = (int)srcYf;
                    int srcY1 = Math.Min(srcY + 1, srcHeight - 1);
                    float yLerp = srcYf - srcY;
                    float yLerpInv = 1f - yLerp;

                    byte* dstRow = dst + dstY * dstStride;
                    // Source rows step by srcRowBytes rather than srcWidth * 4, because a video
                    // frame row can carry padding.
                    byte* srcRow0 = src + srcY * srcRowBytes;
                    byte* srcRow1 = src + srcY1 * srcRowBytes;

                    for (int dstX = 0; dstX < dstWidth; dstX++)
                    {
                        // Horizontal interpolation setup
                        float srcXf = dstX * xRatio;
                        int srcX = (int)srcXf;
                        int srcX1 = Math.Min(srcX + 1, srcWidth - 1);
                        float xLerp = srcXf - srcX;
                        float xLerpInv = 1f - xLerp;

                        // ARGB source
                        byte* p00 = srcRow0 + srcX * 4;  // top-left
                        byte* p10 = srcRow0 + srcX1 * 4; // top-right
                        byte* p01 = srcRow1 + srcX * 4;  // bottom-left
                        byte* p11 = srcRow1 + srcX1 * 4; // bottom-right

                        // Bilinear weights
                        float w00 = xLerpInv * yLerpInv;
                        float w10 = xLerp * yLerpInv;
                        float w01 = xLerpInv * yLerp;
                        float w11 = xLerp * yLerp;

                        // Interpolate and convert ARGB → BGRA
                        // Source: [A][R][G][B], Dest: [B][G][R][A]
                        byte* d = dstRow + dstX * 4;
                        // Byte offset 3 of each ARGB pixel is taken as blue and offset 1 as red,
                        // which matches the channel-order comment above. Source alpha at offset 0
                        // is ignored.
                        d[0] = (byte)(p00[3] * w00 + p10[3] * w10 + p01[3] * w01 + p11[3] * w11); // B ← ARGB.B
                        d[1] = (byte)(p00[2] * w00 + p10[2] * w10 + p01[2] * w01 + p11[2] * w11); // G ← ARGB.G
                        d[2] = (byte)(p00[1] * w00 + p10[1] * w10 + p01[1] * w01 + p11[1] * w11); // R ← ARGB.R
                        d[3] = 255; // A (opaque)
                    }
                });
            }
        }

        /// <summary>Scale UYVY (4:2:2) IntPtr source to BGRA with nearest-neighbor sampling</summary>
        private unsafe void ScaleAndConvertUYVYtoBGRA(IntPtr srcPtr, int srcWidth, int srcHeight, int srcRowBytes,
                                                      byte[] dstBuffer, int dstWidth, int dstHeight)
        {
            // Calculate scaling ratios
            float xRatio = (float)srcWidth / dstWidth;
            // The ratios map each destination pixel to a nearest source pixel. Width and height
            // must be non-zero.
            float yRatio = (float)srcHeight / dstHeight;

            fixed (byte* pDst = dstBuffer)
            {
                byte* src = (byte*)srcPtr;
                byte* dst = pDst;
                int dstStride = dstWidth * 4;

                // Sample UYVY with nearest neighbor, convert to BGRA
                Parallel.For(0, dstHeight, dstY =>
                {
                    // Calculate source Y position (nearest neighbor)
                    int srcY = Math.Min((int)(dstY * yRatio), srcHeight - 1);
                    byte* srcRow = src + srcY * srcRowBytes;
                    byte* dstRow = dst + dstY * dstStride;

                    for (int dstX = 0; dstX < dstWidth; dstX++)
                    {
                        // Calculate source X position in pixels
                        int srcX = Math.Min((int)(dstX * xRatio), srcWidth - 1);

                        // Get UYVY group for this pixel
                        // In 4:2:2, U/V are shared between pairs of pixels
                        int uyvyX = (srcX / 2) * 4;
                        byte* p = srcRow + uyvyX;

                        // Extract UYVY components (offset by 128 for proper YUV range)
                        int u = p[0] - 128;
                        int y0 = p[1];
                        int v = p[2] - 128;
                        int y1 = p[3];

                        // Select Y based on whether we're on even or odd pixel
                        int y = (srcX & 1) == 0 ? y0 : y1;

                        // BT.709 limited-range YUV to RGB conversion using fixed-point (16.16)
                        // R = 1.1644 * (Y - 16) + 1.7927 * V
                        // G = 1.1644 * (Y - 16) - 0.2132 * U - 0.5329 * V
                        // B = 1.1644 * (Y - 16) + 2.1126 * U
                        int C = ((y - 16) * 76309 + 32768) >> 16;
                        // Each coefficient is scaled by 65536, and adding 32768 before >> 16
                        // rounds to nearest. Example: 1.7927 × 65536 ≈ 117489.
                        int R = C + ((117489 * v + 32768) >> 16);
                        int G = C - ((13975 * u + 32768) >> 16) - ((34925 * v + 32768) >> 16);
                        int B = C + ((138451 * u + 32768) >> 16);

                        // Clamp and write BGRA
                        byte* d = dstRow + dstX * 4;
                        d[0] = (byte)Math.Max(0, Math.Min(255, B));
                        d[1] = (byte)Math.Max(0, Math.Min(255, G));
                        d[2] = (byte)Math.Max(0, Math.Min(255, R));
                        d[3] = 255; // Alpha (opaque)
                    }
                });
            }
        }
        /// <summary>
        /// Renders an ARGB or 2vuy output frame into m_previewBuffer (BGRA) at the size the
        /// preview resolution asks for, then has the UI thread show it. Frames of other formats
        /// are not previewed.
        /// </summary>
        private void UpdatePreviewBufferFromFrame(IDeckLinkVideoFrame frame)
        {
            if (frame == null)
                return;

            int frameWidth = frame.GetWidth();
            int frameHeight = frame.GetHeight();
            _BMDPixelFormat pixelFormat = frame.GetPixelFormat();
            if (pixelFormat != _BMDPixelFormat.bmdFormat8BitARGB && pixelFormat != _BMDPixelFormat.bmdFormat8BitYUV)
                return;

            int width, height;
            switch (m_previewResolution)
            {
                case PreviewResolution.WindowSize:
                    width = m_previewWindowWidth;
                    height = m_previewWindowHeight;
                    break;
                case PreviewResolution.Scaled1080p:
                    height = Math.Min(1080, frameHeight);
                    width = frameWidth * height / frameHeight;
                    break;
                case PreviewResolution.Scaled720p:
                    height = Math.Min(720, frameHeight);
                    width = frameWidth * height / frameHeight;
                    break;
                default:
                    width = frameWidth;
                    height = frameHeight;
                    break;
            }

            lock (m_previewBufferLock)
            {
                if (m_previewBuffer == null || m_previewBufferWidth != width || m_previewBufferHeight != height)
                {
                    m_previewBuffer = new byte[width * height * 4];
                    m_previewBufferWidth = width;
                    m_previewBufferHeight = height;
                    m_previewBufferStride = width * 4;
                }

                using (var access = new SignalGenerator.BufferAccess(frame))
                {
                    if (pixelFormat == _BMDPixelFormat.bmdFormat8BitARGB)
                        ScaleAndConvertARGBtoBGRA(access.FrameBytePtr, frameWidth, frameHeight, frame.GetRowBytes(), m_previewBuffer, width, height);
                    else
                        ScaleAndConvertUYVYtoBGRA(access.FrameBytePtr, frameWidth, frameHeight, frame.GetRowBytes(), m_previewBuffer, width, height);
                }

                // One pending copy at a time: a frame that arrives before the UI thread has shown
                // the last one only refreshes the buffer.
                if (m_previewBufferReady)
                    return;
                m_previewBufferReady = true;
            }
            Dispatcher.BeginInvoke(new Action(ShowPreviewBuffer), DispatcherPriority.Render);
        }

        /// <summary>
        /// Blanks the preview, so a new run does not start on the last frame of the one before.
        /// </summary>
        private void ClearPreviewBuffer()
        {
            lock (m_previewBufferLock)
            {
                if (m_previewBuffer == null)
                    return;
                Array.Clear(m_previewBuffer, 0, m_previewBuffer.Length);
                m_previewBufferReady = true;
            }
            ShowPreviewBuffer();
        }

        /// <summary>
        /// UI thread: copies a ready preview buffer into m_previewBitmap, the preview image's source.
        /// </summary>
        private void ShowPreviewBuffer()
        {
            lock (m_previewBufferLock)
            {
                if (!m_previewBufferReady)
                    return;
                if (m_previewBitmap == null || m_previewBitmapWidth != m_previewBufferWidth || m_previewBitmapHeight != m_previewBufferHeight)
                {
                    m_previewBitmap = new System.Windows.Media.Imaging.WriteableBitmap(m_previewBufferWidth, m_previewBufferHeight, 96, 96, PixelFormats.Bgra32, null);
                    m_previewBitmapWidth = m_previewBufferWidth;
                    m_previewBitmapHeight = m_previewBufferHeight;
                    previewImage.Source = m_previewBitmap;
                }
                m_previewBitmap.WritePixels(new Int32Rect(0, 0, m_previewBufferWidth, m_previewBufferHeight), m_previewBuffer, m_previewBufferStride, 0);
                m_previewBufferReady = false;
            }
        }

        /// <summary>Enable dark mode title bar using DWM API</summary>
        private void EnableDarkTitleBar()
        {
            try
            {
                // The handle is zero until the window has been shown, so calling this too early
                // does nothing.
                var windowHandle = new WindowInteropHelper(this).Handle;
                if (windowHandle == IntPtr.Zero)
                    return; // Window handle not available

                // The value is passed by reference as a 4-byte BOOL, which is why sizeof(int) is
                // given as the size.
                int trueValue = 1;

                // Try Windows 10 20H1+ attribute first
                DwmSetWindowAttribute(windowHandle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref trueValue, sizeof(int));

                // Also try legacy attribute for Windows 10 1809-1909 compatibility
                DwmSetWindowAttribute(windowHandle, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref trueValue, sizeof(int));

                // Set caption color to match #1C1C1E (dark gray)
                // COLORREF format: 0x00BBGGRR (reversed from RGB)
                // #1C1C1E = R:28, G:28, B:30
                // COLORREF = (30 << 16) | (28 << 8) | 28 = 0x001E1C1C = 1973276
                int captionColor = (30 << 16) | (28 << 8) | 28; // BGR format for Windows
                DwmSetWindowAttribute(windowHandle, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
            }
            catch
            {
                // If DWM API fails, the title bar will remain in default style
            }
        }

        /// <summary>
        /// Gets the version number in major.minor format from the app version.
        /// Returns version string like "1.71" based on the app's assembly version.
        /// </summary>
        private static string GetAppMajorMinorVersion()
        {
            // Any failure falls through to the "0.00" result rather than throwing.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();

                // Prefer informational version which can contain the "major.minor.build" provided at build
                var infoAttr = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                                        .OfType<AssemblyInformationalVersionAttribute>()
                                        .FirstOrDefault();

                if (infoAttr != null && !string.IsNullOrWhiteSpace(infoAttr.InformationalVersion))
                {
                    // Extract leading "major.minor" from strings like "1.70.0+abc123"
                    var m = System.Text.RegularExpressions.Regex.Match(infoAttr.InformationalVersion, @"^\s*(\d+)\.(\d+)");
                    if (m.Success)
                    {
                        // Pad minor to two digits to preserve ordering (e.g. 1.9 -> 1.09)
                        return string.Format("{0}.{1:D2}", m.Groups[1].Value, int.Parse(m.Groups[2].Value));
                    }
                }

                // Fallback: try file version (AssemblyFileVersion)
                var fileAttr = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
                                        .OfType<AssemblyFileVersionAttribute>()
                                        .FirstOrDefault();

                // TryParse rejects a file version with a single part or with text in it, and the
                // code then falls back to the assembly version.
                if (fileAttr != null && System.Version.TryParse(fileAttr.Version, out var fileVersion))
                {
                    return string.Format("{0}.{1:D2}", fileVersion.Major, fileVersion.Minor);
                }

                // Last resort: AssemblyVersion
                var version = assembly.GetName().Version;
                if (version != null)
                {
                    return string.Format("{0}.{1:D2}", version.Major, version.Minor);
                }
            }
            catch
            {
                // Ignore errors, return default
            }

            return "0.00"; // Fallback if version detection fails
        }

        /// <summary>
        /// Gets the DeckLink driver version string via the CDeckLinkAPIInformation COM API.
        /// Returns e.g. "16.2.2". Returns null if the DeckLink driver is not installed.
        /// </summary>
        private static string GetDeckLinkDriverVersion()
        {
            try
            {
                // The DeckLink API information object is created through its COM class id. Failure
                // if it is not registered is caught below.
                Guid apiInfoClsId = new Guid("263CA19F-ED09-482E-9F9D-84005783A237");
                Type apiInfoType = Type.GetTypeFromCLSID(apiInfoClsId);
                var apiInfo = (CDeckLinkAPIInformation)Activator.CreateInstance(apiInfoType);
                apiInfo.GetString(_BMDDeckLinkAPIInformationID.BMDDeckLinkAPIVersion, out string versionStr);
                return versionStr;
            }
            catch
            {
                // DeckLink driver not installed or not registered
            }

            return null;
        }

        /// <summary>
        /// Updates UI element on its owning thread using Dispatcher.
        /// Generic method to work with any UI element (ComboBox, etc.)
        /// </summary>
        /// <param name="element">UI element to update</param>
        /// <param name="action">Action to execute on UI thread</param>
        private static void UpdateUIElement(DispatcherObject element, System.Action action)
        {
            // A null element silently drops the action.
            if (element == null) return;
            if (!element.Dispatcher.CheckAccess())
            {
                // We are not in the UI thread, so we need to use a delegate!
                element.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
            else
            {
                // We are in the UI thread, so no delegates needed!
                action.Invoke();
            }
        }

        /// <summary>
        /// Starts the wave animation for the buffering indicator.
        /// Animates the 5 Unicode bullets (●) with opacity changes to simulate a wave effect.
        /// Called when playback ramp-up begins.
        /// </summary>
        private void StartWaveAnimation()
        {
            if (m_waveAnimationTimer == null)
            {
                m_waveAnimationTimer = new System.Windows.Threading.DispatcherTimer();
                // At 120 ms per step, a full sweep from one end to the other and back (8 steps)
                // takes about 0.96 s.
                m_waveAnimationTimer.Interval = System.TimeSpan.FromMilliseconds(120); // Wave speed: lower = faster
                m_waveAnimationTimer.Tick += WaveAnimationTimer_Tick;
            }
            // Restarting always begins from dot 0 moving forward, even if the timer already
            // exists.
            m_waveAnimationStep = 0;
            m_waveAnimationDirection = 1;
            WaveIndicator.Visibility = Visibility.Visible;
            m_waveAnimationTimer.Start();
        }

        /// <summary>
        /// Stops the wave animation and hides the buffering indicator.
        /// Called when buffer is ready or preview is stopped.
        /// </summary>
        private void StopWaveAnimation()
        {
            // The timer is only stopped, not released, so StartWaveAnimation can reuse it.
            m_waveAnimationTimer?.Stop();
            WaveIndicator.Visibility = Visibility.Collapsed;
            // Reset all dots to faint opacity
            WaveDot1.Opacity = 0.3;
            WaveDot2.Opacity = 0.3;
            WaveDot3.Opacity = 0.3;
            WaveDot4.Opacity = 0.3;
            WaveDot5.Opacity = 0.3;
        }

        /// <summary>
        /// Timer tick for wave animation - smoothly cycles through opacity levels.
        /// Creates a triangular wave: bright → faint → bright
        /// Distance from current position determines opacity:
        /// - 0 (bright) at current dot
        /// - 1 (medium) for adjacent dots
        /// - 2+ (faint) for far dots
        /// </summary>
        private void WaveAnimationTimer_Tick(object sender, EventArgs e)
        {
            // Update opacity based on each dot's distance from current position
            double[] opacities = new double[5];
            for (int i = 0; i < 5; i++)
            {
                // The step bounces between 0 and 4, so the distance is always between 0 and 4.
                int distance = Math.Abs(i - m_waveAnimationStep);
                if (distance == 0)
                    opacities[i] = 1.0;      // Bright at current position
                else if (distance == 1)
                    opacities[i] = 0.6;      // Medium for adjacent
                else
                    opacities[i] = 0.3;      // Faint for far
            }

            // Apply opacities to visual indicators
            WaveDot1.Opacity = opacities[0];
            WaveDot2.Opacity = opacities[1];
            WaveDot3.Opacity = opacities[2];
            WaveDot4.Opacity = opacities[3];
            WaveDot5.Opacity = opacities[4];

            // Advance animation step and bounce at boundaries
            m_waveAnimationStep += m_waveAnimationDirection;
            if (m_waveAnimationStep >= 4)
            {
                m_waveAnimationStep = 4;
                m_waveAnimationDirection = -1; // Reverse at end
            }
            else if (m_waveAnimationStep <= 0)
            {
                m_waveAnimationStep = 0;
                m_waveAnimationDirection = 1;  // Reverse at start
            }
        }

        /// <summary>
        /// Selects the first enabled item in a ComboBox, automatically triggering SelectionChanged event.
        /// This effectively resets the ComboBox selection to the first available option.
        /// </summary>
        /// <param name="comboBox">ComboBox to update</param>
        private void ComboBoxSelectFirstEnabledItem(ComboBox comboBox)
        {
            // The cast assumes every item is a ComboBoxItem, so any other item type would throw
            // here.
            foreach (ComboBoxItem item in comboBox.Items)
            {
                if (item.IsEnabled)
                {
                    // The selection is set on comboBoxDevice whatever ComboBox was passed in.
                    comboBoxDevice.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Recursively enables or disables all controls within a GroupBox or similar container.
        /// Walks visual tree to find all UIElement children.
        /// Used to grey out signal and display property controls when no device is configured.
        /// </summary>
        /// <param name="parent">Container control containing child elements to enable/disable</param>
        /// <param name="enable">true to enable child controls, false to disable</param>
        private void SetChildrenControlsEnabled(DependencyObject parent, bool enable)
        {
            // Iterate through all visual children of parent container
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                UIElement controlChild = child as UIElement;
                if (controlChild != null)
                    controlChild.IsEnabled = enable;
                // Recursively process nested children (e.g., controls within panels)
                SetChildrenControlsEnabled(child, enable);
            }
        }

        // Dictionary mapping pixel format names to DeckLink API pixel format enums
        private readonly Dictionary<string, _BMDPixelFormat> kPixelFormatDict = new() {
            { "8-Bit RGB", _BMDPixelFormat.bmdFormat8BitARGB },
            { "8-Bit YUV", _BMDPixelFormat.bmdFormat8BitYUV }
        };

        // Flag to track if we need to auto-start playback after device discovery completes
        private bool m_autoStartPending = true;

        // Tracking which monitor the mouse cursor is on (-1 if unknown)
        private volatile int m_mouseTrackCurrentMonitor = -1;

        // Thread-safe lock for reading mouse cursor monitor position
        private readonly object m_mouseTrackLock = new();

        // Animation duration in milliseconds (0 = instant jump)
        private double m_animationDurationMs = 1000; // Default 1 second

        // Panoramic mode transition duration (separate from centered mode)
        private double m_panoramicTransitionMs = 500; // Default 0.5 seconds

        // Animation state - tracks current position for Panoramic mode
        private readonly object m_animationLock = new();
        /// <summary>
        /// A value of -1 means no viewport position has been set yet. Both fields are read and
        /// written under m_animationLock.
        /// </summary>
        private float m_panoramicCurrentViewportX = -1; // -1 = not yet set
        private int m_panoramicCurrentColumn = -1; // Track which column viewport is currently displaying

        // Capture settings - defaults, overwritten by RestoreSettings()
        private bool m_resolveAware = true;
        private bool m_captureCursor = true;  // Default: capture cursor
        private bool m_preferGpuCapture = true;  // Default: prefer GPU capture with CPU fallback
        private ScreenCaptureDXGI.ScalingMode m_outputScalingMode = ScreenCaptureDXGI.ScalingMode.Bilinear;        // Output resampler (Bilinear or Bicubic)
        private ScreenCaptureDXGI.ScalingMode m_multiMonitorScalingMode = ScreenCaptureDXGI.ScalingMode.Bicubic;   // Multi-monitor resampler (Bilinear or Bicubic)

        // Wave animation direction: 1 = forward, -1 = backward
        private int m_waveAnimationDirection = 1;

        private List<DisplayModeEntry> m_displayModeEntries = new();
        private volatile int m_previewWindowWidth = 1280;
        private volatile int m_previewWindowHeight = 720;

        /// <summary>Lock for synchronizing access to m_previewBuffer when resizing</summary>
        private readonly object m_previewBufferLock = new();

        /// <summary>Constructor - Initialize window and restore settings</summary>
        public MainWindow()
        {
            InitializeComponent(); // Initialize UI components

            // Initialize buttons
            this.ButtonStartStop.Content = kButtonStartText;
            // FindResource throws if the style key is missing from the resources.
            this.ButtonStartStop.Style = (Style)FindResource(kButtonStartStyleKey);

            // Start with panels disabled until device playback is configured
            SetChildrenControlsEnabled(this.groupBoxOutputProperties, false);
            SetChildrenControlsEnabled(this.groupBoxSignalProperties, false);

            // RESTORE SETTINGS FIRST (before populating signal combo)
            RestoreSettings();

            // Now populate combo - will restore from m_pendingSignalRestore
            PopulateSignalComboBox();
            // Auto-reset means a single Set releases exactly one waiter, which is the DeckLink
            // thread waiting in DeckLinkMainThread.
            m_applicationCloseWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        }

        private void PopulateSignalComboBox()
        {
            // The dictionary key is the display label, so two entries with the same label would
            // make Add throw.
            Dictionary<string, int> sourceMap = new();

            m_detectedMonitors = ScreenCaptureDXGI.GetMonitors();

            // 1. Add Individual Screens
            foreach (var monitor in m_detectedMonitors)
            {
                string label = $"Screen {monitor.Index} ({monitor.Width}x{monitor.Height})";
                // Screen signal values are the base value plus the monitor index, so each screen
                // gets a different value.
                int value = kOutputSignalScreenCaptureBase + monitor.Index;
                sourceMap.Add(label, value);
            }

            // 2. Mouse Track / Active Screen
            if (m_detectedMonitors.Count >= 2)
            {
                sourceMap.Add("Active Screen", kOutputSignalMouseTrack);

                // 3. Panoramic Screen
                sourceMap.Add("Panoramic Screen", kOutputSignalPanoramicScreen);
            }

            // 4. Multi-Monitor Stacks
            if (m_detectedMonitors.Count >= 2)
            {
                // Sorting left to right means "Screens 1+2" uses the two leftmost monitors, which
                // may differ from monitor indices 1 and 2.
                var sortedMonitors = m_detectedMonitors.OrderBy(m => m.Left).ToList();

                // Check if monitors are on same adapter
                var groupedByAdapter = m_detectedMonitors.GroupBy(m => m.AdapterIndex).ToList();
                if (groupedByAdapter.Count > 1)
                {
                    Debug.LogEvent($"Multiple graphics adapters detected ({groupedByAdapter.Count}) - multi-monitor options limited to same-adapter combinations");
                }

                // Screens 1+2 combo requires same adapter
                bool screens12SameAdapter = sortedMonitors[0].AdapterIndex == sortedMonitors[1].AdapterIndex;
                if (screens12SameAdapter)
                {
                    sourceMap.Add("Screens 1+2", kOutputSignalMultiMonitor12);
                }
                else if (groupedByAdapter.Count > 1)
                {
                    Debug.LogEvent($"Screens 1+2 unavailable: Screen {sortedMonitors[0].Index} (adapter {sortedMonitors[0].AdapterIndex}) and Screen {sortedMonitors[1].Index} (adapter {sortedMonitors[1].AdapterIndex}) are on different GPUs");
                }

                if (m_detectedMonitors.Count >= 3)
                {
                    // Screens 2+3 combo requires monitors 2 and 3 on same adapter
                    bool screens23SameAdapter = sortedMonitors[1].AdapterIndex == sortedMonitors[2].AdapterIndex;
                    if (screens23SameAdapter)
                    {
                        sourceMap.Add("Screens 2+3", kOutputSignalMultiMonitor23);
                    }
                    else if (groupedByAdapter.Count > 1)
                    {
                        Debug.LogEvent($"Screens 2+3 unavailable: Screen {sortedMonitors[1].Index} (adapter {sortedMonitors[1].AdapterIndex}) and Screen {sortedMonitors[2].Index} (adapter {sortedMonitors[2].AdapterIndex}) are on different GPUs");
                    }

                    bool all123SameAdapter = screens12SameAdapter && screens23SameAdapter;
                    if (all123SameAdapter)
                    {
                        sourceMap.Add("Screens 1+2+3", kOutputSignalMultiMonitor123);
                    }

                    if (m_detectedMonitors.Count >= 4)
                    {
                        // Screens 1+2+3+4 combo requires all 4 monitors on same adapter
                        bool all4SameAdapter = sortedMonitors[2].AdapterIndex == sortedMonitors[3].AdapterIndex;
                        if (all123SameAdapter && all4SameAdapter)
                        {
                            sourceMap.Add("Screens 1+2+3+4", kOutputSignalMultiMonitor1234);
                        }
                        else if (groupedByAdapter.Count > 1 && !(all123SameAdapter && all4SameAdapter))
                        {
                            Debug.LogEvent($"Screens 1+2+3+4 unavailable: Not all monitors on same GPU");
                        }
                    }
                }              
            }

            // 6. Static Generators
            sourceMap.Add("Image", kOutputSignalLoadedImage);
            sourceMap.Add("Acuity Grid", kOutputSignalResolutionMatrix);
            sourceMap.Add("Color Bars", (int)DisplayGeneratorKind.ColorBars);
            sourceMap.Add("SMPTE Bars", (int)DisplayGeneratorKind.SmpteColorBars);
            sourceMap.Add("White", (int)DisplayGeneratorKind.White);
            sourceMap.Add("Black", (int)DisplayGeneratorKind.Black);
            sourceMap.Add("Geometry", (int)DisplayGeneratorKind.Geometry);
            sourceMap.Add("Border", kOutputSignalBorderOverlay);
            sourceMap.Add("Border + Cross", kOutputSignalBorderCrossOverlay);

            // Bind
            comboBoxSignal.ItemsSource = sourceMap;
            comboBoxSignal.SelectedValuePath = "Value";

            // Restore or default selection
            if (m_pendingSignalRestore.HasValue)
            {
                // If the saved value is not among the items, SelectedIndex stays at -1, and the
                // check below catches that.
                comboBoxSignal.SelectedValue = m_pendingSignalRestore.Value;

                // Verify restoration succeeded
                if (comboBoxSignal.SelectedIndex < 0)
                {
                    Debug.LogEvent($"Saved signal {m_pendingSignalRestore.Value} not available, using default");
                    if (m_detectedMonitors.Count > 0)
                        comboBoxSignal.SelectedValue = 101;
                    else
                        comboBoxSignal.SelectedIndex = 0;
                }
                else
                {
                    Debug.LogEvent($"Restored signal: {m_pendingSignalRestore.Value}");
                }

                m_pendingSignalRestore = null; // Clear
            }
            else
            {
                // Default
                if (m_detectedMonitors.Count > 0)
                    comboBoxSignal.SelectedValue = 101;  // First screen
                else
                    comboBoxSignal.SelectedIndex = 0;  // First entry
            }
        }

        /// <summary>
        /// Callback when new device discovered
        /// Updates device combo-box on the UI thread and auto-selects if first device or restoring saved device
        /// </summary>
        public void AddDevice(object sender, DeckLinkDiscoveryEventArgs e)
        {
            DeckLinkOutputDevice device;
            bool deviceActive;

            try
            {
                // This runs on the discovery callback thread, so the device is built here and the
                // combo is updated through the dispatcher.
                device = new DeckLinkOutputDevice(e.deckLink, m_profileCallback);
                deviceActive = device.IsActive;

                Debug.LogEvent($"Device discovered: {device.DisplayName}");

                // update device combo-box on the UI thread
                UpdateUIElement(this.comboBoxDevice, () => UpdateComboNewDevice(device, deviceActive));

            }
            catch (DeckLinkOutputInvalidException)
            {
                // * note that returning error will stop device discovery
            }
        }

        /// <summary>
        /// Callback when device removed
        /// Cancels playback if active device removed
        /// </summary>
        public void RemoveDevice(object sender, DeckLinkDiscoveryEventArgs e)
        {
            Debug.LogEvent("Device removed");

            // If the removed device is the selected one, cancel playback
            if (m_selectedDevice?.DeckLink == e.deckLink)
            {
                Debug.LogEvent("Active device was removed - stopping playback");
                // Cancelling signals the running playback to stop; the combo update is still
                // queued afterwards.
                m_deviceRemovedCancel?.Cancel();
            }

            // Update device combo-box and disable controls if needed
            UpdateUIElement(this.comboBoxDevice, () => UpdateComboRemoveDevice(e.deckLink));
        }

        /// <summary>
        /// Callback when device switches profile
        /// Stops playback before switch to prevent COM exceptions
        /// </summary>
        public void ProfileChanging(object sender, DeckLinkProfileEventArgs e)
        {
            DeckLinkAPI.IDeckLink deckLink;
            e.deckLinkProfile.GetDevice(out deckLink);

            // If selecting a profile on our device, stop playback to prevent COM exceptions
            if ((m_selectedDevice != null) && (deckLink == (m_selectedDevice.DeckLink)))
            {
                // Playback stops synchronously before the profile switch goes ahead.
                m_selectedDevice.StopPlayback();
                m_profileChangingCancel?.Cancel();
            }
        }

        /// <summary>
        /// Callback after device profile switch completes
        /// Updates device combo-box to reflect new active status
        /// </summary>
        public void ProfileActivated(object sender, DeckLinkProfileEventArgs e)
        {
            DeckLinkAPI.IDeckLink deckLink;
            e.deckLinkProfile.GetDevice(out deckLink);

            // The active state is read on this callback thread, before the dispatcher hop.
            bool deviceActive = DeckLinkDeviceTools.IsDeviceActive(deckLink);

            UpdateUIElement(this.comboBoxDevice, () => UpdateComboActiveDevice(deckLink, deviceActive));
        }

        /// <summary>
        /// Main thread for DeckLink input - runs in background
        /// Sets up device discovery and waits until window close signal
        /// </summary>
        private void DeckLinkMainThread()
        {
            try
            {
                // Init the things
                m_profileCallback = new ProfileCallback();
                m_profileCallback.ProfileChanging += new EventHandler<DeckLinkProfileEventArgs>(this.ProfileChanging);
                m_profileCallback.ProfileActivated += new EventHandler<DeckLinkProfileEventArgs>(this.ProfileActivated);

                m_deckLinkDeviceDiscovery = new DeckLinkDeviceDiscovery();
                m_deckLinkDeviceDiscovery.DeviceArrived += new EventHandler<DeckLinkDiscoveryEventArgs>(this.AddDevice);
                m_deckLinkDeviceDiscovery.DeviceRemoved += new EventHandler<DeckLinkDiscoveryEventArgs>(this.RemoveDevice);
                m_deckLinkDeviceDiscovery.Enable();

                // Wait until MainWindow closes
                m_applicationCloseWaitHandle.WaitOne();

                // Stop playing to the device if we are
                m_selectedDevice?.StopPlayback();
                m_selectedDevice = null;

                // Uninit the things
                m_profileCallback.ProfileChanging -= new EventHandler<DeckLinkProfileEventArgs>(this.ProfileChanging);
                m_profileCallback.ProfileActivated -= new EventHandler<DeckLinkProfileEventArgs>(this.ProfileActivated);
                m_deckLinkDeviceDiscovery.Disable();
                m_deckLinkDeviceDiscovery.DeviceArrived -= new EventHandler<DeckLinkDiscoveryEventArgs>(this.AddDevice);
                m_deckLinkDeviceDiscovery.DeviceRemoved -= new EventHandler<DeckLinkDiscoveryEventArgs>(this.RemoveDevice);

            }
            catch (Exception ex)
            {
                Debug.LogError($"DeckLinkMainThread exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Helper: Add newly discovered device to combo-box and auto-select if needed
        /// Auto-starts playback if auto-start is still pending
        /// </summary>
        private void UpdateComboNewDevice(DeckLinkOutputDevice device, bool deviceActive)
        {
            // Save first device discovered (for DeckLinkProfileManager)
            if (m_firstDevice == null)
            {
                m_firstDevice = device;
            }

            // The active check runs inside MTAFunc, which the code uses wherever it makes DeckLink
            // device calls.
            string displayName = new MTAFunc<bool>(() => { return DeckLinkDeviceTools.IsDeviceActive(device.DeckLink); }).Value ? device.DisplayName : device.DisplayName + " (inactive)";
            ComboBoxItem comboBoxItem = new()
            {
                Content = new StringObjectPair<DeckLinkOutputDevice>(displayName, device),
                IsEnabled = true
            };

            this.comboBoxDevice.Items.Add(comboBoxItem);

            bool shouldSelect = false;

            // Check if this device matches saved profile (restore user's selection)
            if (!string.IsNullOrEmpty(m_pendingDeviceRestore) && device.DisplayName == m_pendingDeviceRestore)
            {
                shouldSelect = true;
                Debug.LogEvent($"Restored device: {device.DisplayName}");
                m_pendingDeviceRestore = null; // Clear so we only restore once
            }
            // Otherwise, select first device if no saved device OR saved device doesn't exist yet
            else if (comboBoxDevice.Items.Count == 1)
            {
                shouldSelect = true;
                if (!string.IsNullOrEmpty(m_pendingDeviceRestore))
                {
                    Debug.LogEvent($"Saved device '{m_pendingDeviceRestore}' not yet found, selecting {device.DisplayName} as default");
                }
            }

            if (shouldSelect)
            {
                for (int i = 0; i < this.comboBoxDevice.Items.Count; ++i)
                {
                    ComboBoxItem item = (ComboBoxItem)this.comboBoxDevice.Items[i];
                    if (((StringObjectPair<DeckLinkOutputDevice>)item.Content).Value == (device))
                    {
                        this.comboBoxDevice.SelectedIndex = i;
                        break;
                    }
                }
            }

            // Enable if first device
            if (comboBoxDevice.Items.Count == 1)
            {
                SetChildrenControlsEnabled(this.groupBoxOutputProperties, true);
                SetChildrenControlsEnabled(this.groupBoxSignalProperties, true);
                this.noDeviceOverlay.Visibility = Visibility.Collapsed;
                this.stoppedOverlay.Visibility = Visibility.Visible;
                this.ButtonStartStop.IsEnabled = true;

                // Auto-start if enabled in settings and all conditions are met
                if (m_autoStartPending & deviceActive)
                {
                    {
                        // The pending flag is cleared before the queued start runs, so auto-start
                        // is attempted at most once, even if its conditions then fail.
                        m_autoStartPending = false;

                        // Use BeginInvoke with Loaded priority to ensure window is fully initialized
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (m_selectedDevice != null &&
                                m_selectedDisplayMode != null &&
                                comboBoxPixelFormat.SelectedIndex >= 0 &&
                                this.ButtonStartStop.Content.ToString() == kButtonStartText)
                            {
                                Debug.LogEvent("Auto-starting playback");
                                ButtonStartStop_Click(this.ButtonStartStop, null);
                            }
                        }), DispatcherPriority.Loaded);
                    }
                }
            }
        }

        /// <summary>
        /// Helper: Remove device from combo-box and update selection if needed
        /// Disables controls if last device removed
        /// </summary>
        private void UpdateComboRemoveDevice(DeckLinkAPI.IDeckLink deckLink)
        {
            bool disableControls = false;

            // Removing the selected device?
            if (m_selectedDevice?.DeckLink == deckLink)
            {
                disableControls = true;
            }

            // Remove from combo-box
            foreach (ComboBoxItem item in this.comboBoxDevice.Items)
            {
                // The item is matched by its DeckLink interface reference. The loop breaks right
                // after Remove, so the collection is not iterated after it changes.
                if ((((StringObjectPair<DeckLinkOutputDevice>)item.Content).Value.DeckLink) == (deckLink))
                {
                    this.comboBoxDevice.Items.Remove(item);
                    break;
                }
            }

            // Update selected device if needed
            if (comboBoxDevice.Items.Count == 0)
            {
                // It removed the last device
                m_selectedDevice = null;
                m_firstDevice = null; // Clear first device reference
                // The flag is reset so the next device to arrive goes through the startup Single
                // Link switch again.
                m_initialLinkSwitchDone = false; // Reset so next device triggers Link switch
                SetChildrenControlsEnabled(this.groupBoxOutputProperties, false);
                SetChildrenControlsEnabled(this.groupBoxSignalProperties, false);
                this.noDeviceOverlay.Visibility = Visibility.Visible;
                this.stoppedOverlay.Visibility = Visibility.Collapsed;
                this.ButtonStartStop.IsEnabled = false;
            }
            else if (disableControls == true)
            {
                // It removed the selected device, so select another
                ComboBoxSelectFirstEnabledItem(this.comboBoxDevice);
            }

            // If removed device was the saved first device, clear reference
            if (m_firstDevice != null && (m_firstDevice.DeckLink == deckLink))
            {
                m_firstDevice = null;
            }
        }

        /// <summary>
        /// Helper: Refresh device combo-box display when device profile changes
        /// Re-selects device if it's the currently selected one
        /// </summary>
        private void UpdateComboActiveDevice(DeckLinkAPI.IDeckLink deckLink, bool active)
        {
            foreach (Object item in this.comboBoxDevice.Items)
            {
                if (((StringObjectPair<DeckLinkOutputDevice>)((ComboBoxItem)item).Content).Value.DeckLink == (deckLink))
                {
                    if ((m_selectedDevice != null) &&
                        (m_selectedDevice.DeckLink == deckLink) &&
                        (active == true))
                    {
                        // Passing null event arguments re-runs the selection handler to reload the
                        // modes after reactivation.
                        ComboBoxDevice_SelectionChanged(this.comboBoxDevice, null);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Switch device to Single Link configuration (called at startup)
        /// </summary>
        private void SetSingleLinkConfiguration()
        {
            if (m_selectedDevice == null)
            {
                return;
            }

            // Use saved first device (which is active) instead of m_selectedDevice (which might be inactive)
            DeckLinkOutputDevice configDevice = m_firstDevice ?? m_selectedDevice;

            // The check is for Single Link support, despite the variable name.
            MTAFunc<bool> supportsDualLink = new(() => { return configDevice.IsLinkConfigurationSupported(_BMDLinkConfiguration.bmdLinkConfigurationSingleLink); });
            if (supportsDualLink.Value == true)
            {
                // Switch to Single Link configuration
                new MTAAction(() => { configDevice.CurrentLinkConfiguration = _BMDLinkConfiguration.bmdLinkConfigurationSingleLink; });

                if (!m_initialLinkSwitchDone)
                {
                    m_initialLinkSwitchDone = true;
                    Debug.LogEvent($"Startup: Switched to Single Link mode");
                    // The refresh runs immediately and again at Background priority, so device
                    // status that changes after the switch settles is also shown.
                    RefreshAllDeviceStatus();
                    Dispatcher.BeginInvoke(new Action(() => RefreshAllDeviceStatus()), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Refresh "(inactive)" status for all devices in ComboBox.
        /// Needed because Single Link switch may happen after initial device discovery.
        /// </summary>
        private void RefreshAllDeviceStatus()
        {
            foreach (ComboBoxItem item in comboBoxDevice.Items)
            {
                StringObjectPair<DeckLinkOutputDevice> pair = (StringObjectPair<DeckLinkOutputDevice>)item.Content;
                DeckLinkOutputDevice device = pair.Value;

                // Each device's status is checked on the MTA, and the item content is replaced so
                // the label updates.
                bool active = new MTAFunc<bool>(() => DeckLinkDeviceTools.IsDeviceActive(device.DeckLink)).Value;
                string displayName = active ? device.DisplayName : device.DisplayName + " (inactive)";
                item.Content = new StringObjectPair<DeckLinkOutputDevice>(displayName, device);

                Debug.LogEvent($"Device status: {device.DisplayName} - Active={active}");
            }
        }

   }
}
