using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime;
using Microsoft.Win32;
using DeckLinkAPI;

using ScreenLink;


namespace ScreenLink
{
	public partial class MainWindow : Window
	{
		#region " start running "

		/// <summary>
		/// Prepares every output frame and the capture thread for the chosen signal, then starts
		/// playback. Returns true only if StartPlayback succeeded. The setup runs inside MTAAction,
		/// so success is read after that body has run; a value still false means setup threw before
		/// playback or playback was refused.
		/// </summary>
		private bool StartRunning()
		{
			bool success = false;
			m_totalFramesScheduled = 0;
			// Reset debug counters
			m_debugCaptureCount = 0;
			m_debugCompletedCount = 0;
			m_debugLateCount = 0;
			m_debugDroppedCount = 0;
			m_debugFlushedCount = 0;
			m_debugSlowFrameCount = 0;
			m_fpsOverlayTotalFrames = 0;
			m_debugScheduledDelta = 0;
			m_debugExpectedFrames = 0;
			m_debugLastTotalScheduled = 0;
			m_debugAvgCaptureMs = 0;
			m_debugAvgConvertMs = 0;
			m_debugMaxCaptureMs = 0;
			m_debugMaxConvertMs = 0;
			m_debugRawFrameMs = 0;
			m_debugLastReportTime = 0;
			m_debugLastGpuCount = 0;
			m_debugLastCpuCount = 0;
			// Start debug timer for report intervals
			m_debugTimer = Stopwatch.StartNew();
			// Start FPS stopwatch for overlay display
			if (m_showFpsOverlay)
			{
				m_fpsStopwatch = Stopwatch.StartNew();
				m_fpsFrameCount = 0;
				m_currentFps = 0;
			}

			// SelectedValue is unboxed straight to int, so the combo must hold int values and have
			// a selection, or this throws before anything starts.
			int displayModeSelectedIndex = (int)comboBoxSignal.SelectedValue;

			m_selectedSignal = displayModeSelectedIndex;
			// Signals at or above kOutputSignalScreenCaptureBase map to a 1-based monitor number
			// (base maps to 0, base+1 to monitor 1). Anything below the base gives -1, so the
			// single-screen branch below only matches for values from 1 up to the detected monitor
			// count.
			m_selectedMonitorIndex = (displayModeSelectedIndex >= kOutputSignalScreenCaptureBase) ? (displayModeSelectedIndex - kOutputSignalScreenCaptureBase) : -1;

			// We are just using fixed audio settings for now
			m_audioChannelCount = 2;
			m_audioSampleDepth = _BMDAudioSampleType.bmdAudioSampleType16bitInteger;
			m_audioSampleRate = _BMDAudioSampleRate.bmdAudioSampleRate48kHz;

			// Configure the selected display mode, pixel format and colorspace from the UI
			_BMDDisplayMode selectedDisplayMode = m_selectedDisplayMode.Value.Value;
			m_selectedPixelFormat = (_BMDPixelFormat)comboBoxPixelFormat.SelectedValue;
			// Always use Rec.709 - it's the video standard for HD/SDR content
			m_selectedColorspace = _BMDColorspace.bmdColorspaceRec709;
			Debug.LogEvent($"StartRunning: Mode={selectedDisplayMode}, PixelFormat={m_selectedPixelFormat}");

			new MTAAction(() =>
			{
				// VANC is requested for every signal; the same flags go to StartPlayback below.
				_BMDVideoOutputFlags outputFlags = _BMDVideoOutputFlags.bmdVideoOutputVANC;
				IDeckLinkDisplayMode displayMode;

				// Get the display mode properties
				m_selectedDevice.DeckLinkOutput.GetDisplayMode(selectedDisplayMode, out displayMode);
				m_frameWidth = displayMode.GetWidth();
				m_frameHeight = displayMode.GetHeight();
				m_fieldDominance = displayMode.GetFieldDominance();
				displayMode.GetFrameRate(out m_frameDuration, out m_frameTimescale);
				// Timescale over duration gives the true rate, e.g. 30000 / 1001 = 29.97 for
				// NTSC-style modes.
				double actualFps = (double)m_frameTimescale / (double)m_frameDuration;
				string fieldType = (m_fieldDominance == _BMDFieldDominance.bmdProgressiveFrame) ? "progressive" : "interlaced";
				Debug.LogEvent($"Output: {m_frameWidth}x{m_frameHeight} {actualFps:F2}fps {fieldType}");

				// Set the number of frames per second, rounding up to the nearest integer.  For example, for NTSC (29.97 FPS), framesPerSecond == 30.
				m_framesPerSecond = (uint)((m_frameTimescale + (m_frameDuration - 1)) / m_frameDuration);

				// Calculate the length of the audio buffer we need in order to hold one second worth of samples
				m_audioBufferSampleLength = (uint)((m_framesPerSecond * (uint)m_audioSampleRate * m_frameDuration) / m_frameTimescale);

				// Allocate audio buffer
				m_audioBuffer = Marshal.AllocCoTaskMem((int)(m_audioBufferSampleLength * m_audioChannelCount * ((uint)m_audioSampleDepth / 8)));
				m_audioBufferOffset = 0;
				m_audioStreamTime = 0;

				// Fill audio buffer with silence
				for (int i = 0; i < (m_audioBufferSampleLength * m_audioChannelCount * (uint)m_audioSampleDepth / 8); i += 4)
				{
					Marshal.WriteInt32(m_audioBuffer, i, 0);
				}

				// Initialize static frames: Black, ColorBars, SMPTEBars, White, Circle
				m_videoFrameBlack = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
				m_videoFrameBars = CreateOutputVideoFrame((frame) => SignalGenerator.FillColorBars(frame, m_selectedColorspace, false));
				m_videoFrameSMPTEBars = CreateOutputVideoFrame((frame) => SignalGenerator.FillSMPTEBars(frame, m_selectedColorspace));
				m_videoFrameWhite = CreateOutputVideoFrame((frame) => SignalGenerator.FillWhite(frame));
				m_videoFrameCircle = CreateOutputVideoFrame((frame) => SignalGenerator.FillCircle(frame));
				// Initialize overlay frames: Border, BorderAndCross, ResolutionMatrix
				m_videoFrameBorderOverlay = CreateOutputVideoFrame((frame) => SignalGenerator.FillBorder(frame));
				m_videoFrameBorderCrossOverlay = CreateOutputVideoFrame((frame) => SignalGenerator.FillBorderAndCross(frame));
				m_videoFrameResolutionMatrix = CreateOutputVideoFrame((frame) => SignalGenerator.FillResolutionMatrix(frame));
				// Try to load startup image
				if (m_loadedImageBitmap != null)
				{
					m_videoFrameLoadedImage = CreateOutputVideoFrame(FillFrameFromBitmap);
				}
				else
				{
					m_videoFrameLoadedImage = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
				}

				// Check if this is a screen capture signal (single monitor or all monitors wall)
				if (m_selectedMonitorIndex > 0 && m_selectedMonitorIndex <= m_detectedMonitors.Count)
				{
					// For YUV output, we need to capture RGB and convert to YUV
					// Check the actual pixel format, not the combobox (may have changed)
					m_needsYUVConversion = (m_selectedPixelFormat == _BMDPixelFormat.bmdFormat8BitYUV);
					// 8-bit YUV output cannot take ARGB screen pixels directly, so capture goes
					// into a separate ARGB frame of the same size and the converter writes it into
					// the output frame. Any other format captures straight into the output frame
					// with no converter.
					if (m_needsYUVConversion)
					{
						Debug.LogEvent($"SINGLE-BUFFER MODE: YUV output with RGB->YUV conversion");

						// Create DeckLink output frame in the output pixel format
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						// Create the intermediate RGB buffer
						int rgbRowBytes = GetRowBytesForPixelFormat(_BMDPixelFormat.bmdFormat8BitARGB, m_frameWidth);
						m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
							m_frameWidth, m_frameHeight, rgbRowBytes,
							_BMDPixelFormat.bmdFormat8BitARGB, _BMDFrameFlags.bmdFrameFlagDefault,
							out m_videoFrameScreenCaptureRGB);

						// Create YUV converter
						m_yuvConverter = (CDeckLinkVideoConversion)Activator.CreateInstance(
							Type.GetTypeFromCLSID(new System.Guid("7DBBBB11-5B7B-467D-AEA4-CEA468FD368C")));
					}
					else
					{
						Debug.LogEvent($"ZERO-COPY MODE: Direct capture to DeckLink frame");
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						m_videoFrameScreenCaptureRGB = null;
						m_yuvConverter = null;
					}

					m_screenCaptureRunning = true;
					m_multiMonitorCount = 0; // Single monitor mode

					// Get the selected monitor info
					var monitorInfo = m_detectedMonitors[m_selectedMonitorIndex - 1];

					// Initialize ScreenCaptureDXGI
					m_screenCaptureDXGI = new ScreenCaptureDXGI();
					m_screenCaptureDXGI.Initialize(monitorInfo, m_frameWidth, m_frameHeight, ScreenCaptureDXGI.OutputPixelFormat.ARGB8);
					m_screenCaptureDXGI.CaptureCursor = m_captureCursor;
					m_screenCaptureDXGI.UseGpuAcceleration = m_preferGpuCapture;
					m_screenCaptureDXGI.OutputScalingMode = m_outputScalingMode;

					// The capture thread is started before StartPlayback, so it must cope with
					// playback not yet running or failing to start.
					m_screenCaptureThread = new Thread(ScreenCaptureThreadProc);
					m_screenCaptureThread.IsBackground = true;
					m_screenCaptureThread.Name = "ScreenCaptureThread";
					m_screenCaptureThread.Priority = ThreadPriority.Highest;
					m_screenCaptureThread.Start();
				}
				else if (m_selectedSignal == kOutputSignalMouseTrack)
				{
					// Mouse Track mode
					// For YUV output, we need to capture RGB and convert to YUV
					// Check the actual pixel format, not the combobox (may have changed)
					m_needsYUVConversion = (m_selectedPixelFormat == _BMDPixelFormat.bmdFormat8BitYUV);
					if (m_needsYUVConversion)
					{
						Debug.LogEvent($"ACTIVE SCREEN MODE: YUV output with RGB->YUV conversion");

						// Create DeckLink output frame in the output pixel format
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						// Create the intermediate RGB buffer
						int rgbRowBytes = GetRowBytesForPixelFormat(_BMDPixelFormat.bmdFormat8BitARGB, m_frameWidth);
						m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
							m_frameWidth, m_frameHeight, rgbRowBytes,
							_BMDPixelFormat.bmdFormat8BitARGB, _BMDFrameFlags.bmdFrameFlagDefault,
							out m_videoFrameScreenCaptureRGB);

						// Create YUV converter
						m_yuvConverter = (CDeckLinkVideoConversion)Activator.CreateInstance(
							Type.GetTypeFromCLSID(new System.Guid("7DBBBB11-5B7B-467D-AEA4-CEA468FD368C")));
					}
					else
					{
						Debug.LogEvent($"ACTIVE SCREEN MODE: Direct capture to DeckLink frame");
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						m_videoFrameScreenCaptureRGB = null;
						m_yuvConverter = null;
					}

					// Initialize monitor grid and start timer
					// FIRST: Determine initial monitor from cursor position SYNCHRONOUSLY
					// This prevents a race condition where the capture thread starts before
					// the timer fires, causing both monitors to switch in the same frame
					int startMonitor = GetMonitorIndexFromCursorPosition();
					if (startMonitor <= 0) startMonitor = 1;
					var monitorInfo = m_detectedMonitors.FirstOrDefault(m => m.Index == startMonitor);
					if (monitorInfo == null)
					{
						// If no monitor has that Index, the first detected monitor is used; this
						// still throws if none were detected.
						monitorInfo = m_detectedMonitors[0];
					}

					Debug.LogEvent($"Active Screen: Starting on monitor {monitorInfo.Index}");
					foreach (var m in m_detectedMonitors)
					{
						Debug.LogEvent($"Active Screen: Monitor {m.Index} bounds: Left={m.Left}, Top={m.Top}, Width={m.Width}, Height={m.Height}");
					}

					m_screenCaptureRunning = true;
					m_multiMonitorCount = 0; // Single monitor
					m_mouseTrackMode = true;
					m_mouseTrackCurrentMonitor = monitorInfo.Index;  // Start tracking THIS monitor

					// Reset animation state
					lock (m_animationLock)
					{
						m_activeScreenAnimating = false;
						m_animationPending = false;
						m_animationStopwatch?.Stop();
						m_animationOldFrameBuffer = null;
						m_animationNewFrameBuffer = null;
						m_animationHasNewFrame = false;
						m_lastCapturedFrame = null;
						m_lastCapturedWidth = 0;
						m_lastCapturedHeight = 0;
						m_animationEndedTicks = DateTime.UtcNow.Ticks;
					}

					// Initialize ScreenCaptureDXGI for starting monitor
					m_screenCaptureDXGI = new ScreenCaptureDXGI();
					m_screenCaptureDXGI.Initialize(monitorInfo, m_frameWidth, m_frameHeight, ScreenCaptureDXGI.OutputPixelFormat.ARGB8);
					m_screenCaptureDXGI.CaptureCursor = m_captureCursor;
					m_screenCaptureDXGI.UseGpuAcceleration = m_preferGpuCapture;
					m_screenCaptureDXGI.OutputScalingMode = m_outputScalingMode;

					// Start timer to check for monitor switches (50ms for responsive switching)
					m_mouseTrackTimer = new System.Timers.Timer(50);
					m_mouseTrackTimer.Elapsed += MouseTrackTimer_Elapsed;
					m_mouseTrackTimer.AutoReset = true;
					m_mouseTrackTimer.Start();

					// Start capture thread
					m_screenCaptureThread = new Thread(MouseTrackCaptureThreadProc);
					m_screenCaptureThread.IsBackground = true;
					m_screenCaptureThread.Name = "MouseTrackCaptureThread";
					m_screenCaptureThread.Priority = ThreadPriority.Highest;
					m_screenCaptureThread.Start();
				}
				else if (m_selectedSignal == kOutputSignalPanoramicScreen)
				{
					// Panoramic Screen mode
					// For YUV output, we need to capture RGB and convert to YUV
					// Check the actual pixel format, not the combobox (may have changed)
					m_needsYUVConversion = (m_selectedPixelFormat == _BMDPixelFormat.bmdFormat8BitYUV);
					if (m_needsYUVConversion)
					{
						Debug.LogEvent($"PANORAMIC SCREEN MODE: YUV output");

						// Create DeckLink output frame in the output pixel format
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						// Create the intermediate RGB buffer used by composite
						int rgbRowBytes = GetRowBytesForPixelFormat(_BMDPixelFormat.bmdFormat8BitARGB, m_frameWidth);
						m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
							m_frameWidth, m_frameHeight, rgbRowBytes,
							_BMDPixelFormat.bmdFormat8BitARGB, _BMDFrameFlags.bmdFrameFlagDefault,
							out m_videoFrameScreenCaptureRGB);

						// Create YUV converter
						m_yuvConverter = (CDeckLinkVideoConversion)Activator.CreateInstance(
							Type.GetTypeFromCLSID(new System.Guid("7DBBBB11-5B7B-467D-AEA4-CEA468FD368C")));
					}
					else
					{
						Debug.LogEvent($"PANORAMIC SCREEN MODE: RGB output");
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						m_videoFrameScreenCaptureRGB = null;
						m_yuvConverter = null;
					}

					m_screenCaptureRunning = true;
					m_multiMonitorCount = 0; // Not using the standard multi-monitor paths
					m_panoramicMode = true;

					// Initialize panoramic state
					m_panoramicCurrentViewportX = -1f; // Will be set on first frame (snaps to cursor)
					m_panoramicTargetViewportX = 0f;
					m_panoramicCurrentColumn = -1; // Will be set on first frame
					m_panoramicGpuPathLogged = false;
					m_panoramicGpuCompositeFailLogged = false;

					// Sort monitors by left edge for panoramic layout
					m_panoramicMonitorsSorted = m_detectedMonitors.OrderBy(m => m.Left).ToList();

					// Calculate total desktop dimensions
					int minLeft = m_panoramicMonitorsSorted.Min(m => m.Left);
					int maxRight = m_panoramicMonitorsSorted.Max(m => m.Left + m.Width);
					// Width and height span the bounding box of all monitors, including gaps
					// between them. Pan range is total width minus output width and is negative
					// when the desktop is narrower than the output.
					m_panoramicTotalWidth = maxRight - minLeft;

					// Calculate vertical extent for composite height
					m_panoramicMinTop = m_panoramicMonitorsSorted.Min(m => m.Top);
					m_panoramicMaxBottom = m_panoramicMonitorsSorted.Max(m => m.Top + m.Height);
					m_panoramicTotalHeight = m_panoramicMaxBottom - m_panoramicMinTop;

					Debug.LogEvent($"Panoramic Screen: Total desktop {m_panoramicTotalWidth}x{m_panoramicTotalHeight}, " +
						$"Output {m_frameWidth}x{m_frameHeight}, Pan range {m_panoramicTotalWidth - m_frameWidth}px");

					foreach (var m in m_panoramicMonitorsSorted)
					{
						Debug.LogEvent($"Panoramic Screen: Monitor {m.Index}: Left={m.Left}, Top={m.Top}, " +
							$"Width={m.Width}, Height={m.Height}");
					}

					// Initialize capture objects for ALL monitors
					m_panoramicCaptures = new List<ScreenCaptureDXGI>();
					var pixelFormat = ScreenCaptureDXGI.OutputPixelFormat.ARGB8;
					ScreenCaptureDXGI firstCapture = null;

					foreach (var monitorInfo in m_panoramicMonitorsSorted)
					{
						var capture = new ScreenCaptureDXGI();
						bool captureInitialized = false;

						// First monitor creates the shared device, others share it
						if (firstCapture == null)
						{
							captureInitialized = capture.Initialize(monitorInfo, monitorInfo.Width, monitorInfo.Height, pixelFormat);
							if (captureInitialized)
							{
								firstCapture = capture;
							}
						}
						else if (firstCapture.GpuDevice != null)
						{
							// Share the same GPU device for all monitors
							captureInitialized = capture.Initialize(monitorInfo, monitorInfo.Width, monitorInfo.Height, pixelFormat,
								firstCapture.GpuDevice, firstCapture.GpuContext);
							if (captureInitialized)
							{
								Debug.LogEvent($"Panoramic Screen: Monitor {monitorInfo.Index} shares GPU device (GPU-direct enabled)");
							}
						}
						else
						{
							// Separate device for this monitor
							captureInitialized = capture.Initialize(monitorInfo, monitorInfo.Width, monitorInfo.Height, pixelFormat);
						}

						if (captureInitialized)
						{
							// The cursor is drawn once on the composite; per-monitor drawing would
							// show it twice near edges.
							capture.CaptureCursor = false; // Disable cursor per-monitor, draw once on composite
							capture.UseGpuAcceleration = m_preferGpuCapture; // Apply user GPU/CPU preference
							m_panoramicCaptures.Add(capture);
							Debug.LogEvent($"Panoramic Screen: Initialized capture for monitor {monitorInfo.Index}");
						}
						else
						{
							Debug.LogError($"Panoramic Screen: Failed to initialize capture for monitor {monitorInfo.Index}");
							// Failed monitors are dropped, so m_panoramicCaptures may be shorter
							// than m_panoramicMonitorsSorted; index by monitor rather than
							// assuming the two lists match.
							capture.Dispose(); // Clean up failed capture object
						}
					}

					// Allocate composite buffer (RGB at output width)
					// Use max height across all monitors
					int maxMonitorHeight = m_panoramicMonitorsSorted.Max(m => m.Height);
					// Four bytes per ARGB pixel at output width and the tallest monitor height,
					// e.g. 1920 * 1440 * 4 = 11,059,200 bytes.
					m_panoramicCompositeBuffer = new byte[m_frameWidth * maxMonitorHeight * 4];

					// Start capture thread
					m_screenCaptureThread = new Thread(PanoramicScreenCaptureThreadProc);
					m_screenCaptureThread.IsBackground = true;
					m_screenCaptureThread.Name = "PanoramicScreenCaptureThread";
					m_screenCaptureThread.Priority = ThreadPriority.Highest;
					m_screenCaptureThread.Start();
				}
				else if (m_selectedSignal == kOutputSignalMultiMonitor12 || m_selectedSignal == kOutputSignalMultiMonitor23 || m_selectedSignal == kOutputSignalMultiMonitor123 || m_selectedSignal == kOutputSignalMultiMonitor1234)
				{
					// Multi-monitor spanning signal (1+2, 2+3, 1+2+3, or 1+2+3+4)
					// For YUV output, we need to capture RGB and convert to YUV
					// Check the actual pixel format, not the combobox (may have changed)
					m_needsYUVConversion = (m_selectedPixelFormat == _BMDPixelFormat.bmdFormat8BitYUV);
					if (m_needsYUVConversion)
					{
						Debug.LogEvent($"SINGLE-BUFFER MODE: Multi-monitor YUV output");

						// Create DeckLink output frame in the output pixel format
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						// Create the intermediate RGB buffer
						int rgbRowBytes = GetRowBytesForPixelFormat(_BMDPixelFormat.bmdFormat8BitARGB, m_frameWidth);
						m_selectedDevice.DeckLinkOutput.CreateVideoFrame(
							m_frameWidth, m_frameHeight, rgbRowBytes,
							_BMDPixelFormat.bmdFormat8BitARGB, _BMDFrameFlags.bmdFrameFlagDefault,
							out m_videoFrameScreenCaptureRGB);

						// Create YUV converter
						m_yuvConverter = (CDeckLinkVideoConversion)Activator.CreateInstance(
							Type.GetTypeFromCLSID(new System.Guid("7DBBBB11-5B7B-467D-AEA4-CEA468FD368C")));
					}
					else
					{
						Debug.LogEvent($"SINGLE-BUFFER MODE: Multi-monitor RGB output");
						m_videoFrameScreenCapture = CreateOutputVideoFrame((frame) => SignalGenerator.FillBlack(frame));
						m_videoFrameScreenCaptureRGB = null;
						m_yuvConverter = null;
					}

					m_screenCaptureRunning = true;
					// Set monitor count based on which multi-monitor signal is selected
					if (m_selectedSignal == kOutputSignalMultiMonitor1234)
					{
						m_multiMonitorCount = 4;
					}
					else if (m_selectedSignal == kOutputSignalMultiMonitor123)
					{
						m_multiMonitorCount = 3;
					}
					else
					{
						m_multiMonitorCount = 2; // 1+2 or 2+3
					}

					// Initialize ScreenCaptureDXGI instances for selected monitors
					var pixelFormat = ScreenCaptureDXGI.OutputPixelFormat.ARGB8;

					// Choose monitors based on which multi-monitor signal is selected
					// Sort by Left position for consistent ordering
					var sortedMonitors = m_detectedMonitors.OrderBy(m => m.Left).ToList();
					// Indexes point into the left-to-right sorted list, not into monitor numbers;
					// the 2+3 signal uses the second and third monitors from the left.
					int leftMonitorIdx, rightMonitorIdx, thirdMonitorIdx = -1, fourthMonitorIdx = -1;

					if (m_selectedSignal == kOutputSignalMultiMonitor23)
					{
						leftMonitorIdx = 1;  // Second monitor (index 1)
						rightMonitorIdx = 2; // Third monitor (index 2)
						thirdMonitorIdx = -1;
						fourthMonitorIdx = -1;
					}
					else if (m_selectedSignal == kOutputSignalMultiMonitor123)
					{
						leftMonitorIdx = 0;  // First monitor (index 0)
						rightMonitorIdx = 1; // Second monitor (index 1)
						thirdMonitorIdx = 2; // Third monitor (index 2)
						fourthMonitorIdx = -1;
					}
					else if (m_selectedSignal == kOutputSignalMultiMonitor1234)
					{
						leftMonitorIdx = 0;  // First monitor
						rightMonitorIdx = 1; // Second monitor
						thirdMonitorIdx = 2; // Third monitor
						fourthMonitorIdx = 3; // Fourth monitor
					}
					else // kOutputSignalMultiMonitor12
					{
						leftMonitorIdx = 0;  // First monitor (index 0)
						rightMonitorIdx = 1; // Second monitor (index 1)
						thirdMonitorIdx = -1;
						fourthMonitorIdx = -1;
					}

					// The first and second entries are read without a count check, so too few
					// monitors throws here; the third and fourth are skipped when absent.
					var monitor1 = sortedMonitors[leftMonitorIdx];
					m_screenCaptureDXGI = new ScreenCaptureDXGI();
					m_screenCaptureDXGI.Initialize(monitor1, monitor1.Width, monitor1.Height, pixelFormat);
					m_screenCaptureDXGI.CaptureCursor = m_captureCursor;
					m_screenCaptureDXGI.UseGpuAcceleration = m_preferGpuCapture; // Apply user GPU/CPU preference
					m_screenCaptureDXGI.OutputScalingMode = m_outputScalingMode;
					// Layout and multi-monitor scaling settings are set only on the first capture.
					m_screenCaptureDXGI.MultiMonitorScalingMode = m_multiMonitorScalingMode;
					m_screenCaptureDXGI.StackedLayout = m_multiMonitorStacked;

					// Allocate buffer for monitor 1
					m_multiMonitorBuffer1 = new byte[monitor1.Width * monitor1.Height * 4];

					// Initialize second capture
					var monitor2 = sortedMonitors[rightMonitorIdx];
					m_screenCaptureDXGI2 = new ScreenCaptureDXGI();

					// GPU-direct requires same GPU adapter
					bool onSameAdapter2 = (monitor2.AdapterIndex == monitor1.AdapterIndex);
					if (onSameAdapter2 && m_screenCaptureDXGI.GpuDevice != null)
					{
						// Same adapter: share GPU device for GPU-direct mode
						m_screenCaptureDXGI2.Initialize(monitor2, monitor2.Width, monitor2.Height, pixelFormat,
							m_screenCaptureDXGI.GpuDevice, m_screenCaptureDXGI.GpuContext);
						Debug.LogEvent($"Multi-monitor: Monitor 2 shares GPU device with Monitor 1 (GPU-direct enabled)");
					}
					else
					{
						// Otherwise create a separate device
						m_screenCaptureDXGI2.Initialize(monitor2, monitor2.Width, monitor2.Height, pixelFormat);
						if (!onSameAdapter2)
						{
							Debug.LogEvent($"Multi-monitor: Monitor 2 on different adapter - using separate device");
						}
					}
					m_screenCaptureDXGI2.CaptureCursor = m_captureCursor;
					m_screenCaptureDXGI2.UseGpuAcceleration = m_preferGpuCapture; // Apply user GPU/CPU preference
					m_screenCaptureDXGI2.OutputScalingMode = m_outputScalingMode;

					// Allocate buffer for monitor 2
					m_multiMonitorBuffer2 = new byte[monitor2.Width * monitor2.Height * 4];

					// Initialize third capture if needed
					if (thirdMonitorIdx >= 0 && sortedMonitors.Count > thirdMonitorIdx)
					{
						var monitor3 = sortedMonitors[thirdMonitorIdx];
						m_screenCaptureDXGI3 = new ScreenCaptureDXGI();
						// GPU-direct requires same GPU adapter
						bool onSameAdapter3 = (monitor3.AdapterIndex == monitor1.AdapterIndex);
						if (onSameAdapter3 && m_screenCaptureDXGI.GpuDevice != null)
						{
							m_screenCaptureDXGI3.Initialize(monitor3, monitor3.Width, monitor3.Height, pixelFormat,
								m_screenCaptureDXGI.GpuDevice, m_screenCaptureDXGI.GpuContext);
							Debug.LogEvent($"Multi-monitor: Monitor 3 shares GPU device with Monitor 1 (GPU-direct enabled)");
						}
						else
						{
							m_screenCaptureDXGI3.Initialize(monitor3, monitor3.Width, monitor3.Height, pixelFormat);
							if (!onSameAdapter3)
							{
								Debug.LogEvent($"Multi-monitor: Monitor 3 on different adapter - using separate device");
							}
						}
						m_screenCaptureDXGI3.CaptureCursor = m_captureCursor;
						m_screenCaptureDXGI3.UseGpuAcceleration = m_preferGpuCapture; // Apply user GPU/CPU preference
						m_screenCaptureDXGI3.OutputScalingMode = m_outputScalingMode;

						// Allocate buffer for monitor 3
						m_multiMonitorBuffer3 = new byte[monitor3.Width * monitor3.Height * 4];
					}

					// Initialize fourth capture if needed (for 1234 mode)
					if (fourthMonitorIdx >= 0 && sortedMonitors.Count > fourthMonitorIdx)
					{
						var monitor4 = sortedMonitors[fourthMonitorIdx];
						m_screenCaptureDXGI4 = new ScreenCaptureDXGI();
						// GPU-direct requires same GPU adapter
						bool onSameAdapter4 = (monitor4.AdapterIndex == monitor1.AdapterIndex);
						if (onSameAdapter4 && m_screenCaptureDXGI.GpuDevice != null)
						{
							m_screenCaptureDXGI4.Initialize(monitor4, monitor4.Width, monitor4.Height, pixelFormat,
								m_screenCaptureDXGI.GpuDevice, m_screenCaptureDXGI.GpuContext);
							Debug.LogEvent($"Multi-monitor: Monitor 4 shares GPU device with Monitor 1 (GPU-direct enabled)");
						}
						else
						{
							m_screenCaptureDXGI4.Initialize(monitor4, monitor4.Width, monitor4.Height, pixelFormat);
							if (!onSameAdapter4)
							{
								Debug.LogEvent($"Multi-monitor: Monitor 4 on different adapter - using separate device");
							}
						}
						m_screenCaptureDXGI4.CaptureCursor = m_captureCursor;
						m_screenCaptureDXGI4.UseGpuAcceleration = m_preferGpuCapture; // Apply user GPU/CPU preference
						m_screenCaptureDXGI4.OutputScalingMode = m_outputScalingMode;

						// Allocate buffer for monitor 4
						m_multiMonitorBuffer4 = new byte[monitor4.Width * monitor4.Height * 4];
					}

					// Start capture thread
					m_screenCaptureThread = new Thread(MultiMonitorCaptureThreadProc);
					m_screenCaptureThread.IsBackground = true;
					m_screenCaptureThread.Name = "MultiMonitorCaptureThread";
					m_screenCaptureThread.Priority = ThreadPriority.Highest;
					m_screenCaptureThread.Start();
				}

				// Everything is ready - actually start playback
				try
				{
					// The audio depth and channel count given here must match the silent buffer
					// built above. The null callback argument is passed straight to StartPlayback.
					m_selectedDevice.StartPlayback(selectedDisplayMode, m_selectedPixelFormat, outputFlags, m_audioSampleDepth, m_audioChannelCount, null);
					success = true;

					// Update the preview context menu
					Dispatcher.BeginInvoke(new Action(() => UpdatePreviewContextMenuVisibility()));
				}
				catch (DeckLinkStartPlaybackException)
				{
					Debug.LogError("StartPlayback failed - device may be in use");
					MessageBox.Show("Unable to start playback, perhaps the output device is already in use", "Start playback error", MessageBoxButton.OK, MessageBoxImage.Hand);
					success = false;
				}
			});

			// Cleared again after MTAAction so the count scheduled by the playback start is
			// dropped and the run counts from zero.
			m_totalFramesScheduled = 0;

			return success;
		}
		#endregion
	}
}
