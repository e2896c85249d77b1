using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DeckLinkAPI;
using Microsoft.Win32;
using System.IO;
using SL = ScreenLink;

namespace ScreenLink
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		// Draw an image into a YUV 10-bit frame (preserves aspect ratio, centers, pads with black)
		void FillFrameFromBitmap(IDeckLinkVideoFrame frame)
		{
			// With no image loaded, the output falls back to plain black instead of failing.
			if (m_loadedImageBitmap == null)
			{
				SignalGenerator.FillBlack(frame);
				return;
			}

			int frameWidth = frame.GetWidth();
			int frameHeight = frame.GetHeight();
			int rowBytes = frame.GetRowBytes();

			// Calculate aspect-ratio-preserving fit
			double scaleX = (double)frameWidth / m_loadedImageBitmap.PixelWidth;
			double scaleY = (double)frameHeight / m_loadedImageBitmap.PixelHeight;
			// Using the smaller scale makes the whole image fit inside the frame. For example, a
			// 4000x3000 image in a 1920x1080 frame gives a scale of 0.36, a size of 1440x1080, and
			// 240-pixel bars on the left and right.
			double scale = Math.Min(scaleX, scaleY);

			// Truncation can make these values one pixel smaller than the scaled bitmap. Source
			// indexing uses imgDestW and imgDestH, so reads stay within rawPixels as long as the
			// converted bitmap is at least that size.
			int imgDestW = (int)(m_loadedImageBitmap.PixelWidth * scale);
			int imgDestH = (int)(m_loadedImageBitmap.PixelHeight * scale);
			int offsetX = (frameWidth - imgDestW) / 2;
			int offsetY = (frameHeight - imgDestH) / 2;

			// Convert source to BGRA32 at the needed display size
			var scaled = new TransformedBitmap(m_loadedImageBitmap, new ScaleTransform(scale, scale));
			var converted = new FormatConvertedBitmap(scaled, PixelFormats.Bgra32, null, 0);
			// BGRA32 is 4 bytes per pixel with no row padding, so the stride is exactly width*4.
			int rawStride = converted.PixelWidth * 4;
			byte[] rawPixels = new byte[rawStride * converted.PixelHeight];
			converted.CopyPixels(rawPixels, rawStride, 0);

			// The whole frame is cleared first so that rows above and below the image (the offsetY
			// bands) stay black; the loop below only writes image rows.
			SignalGenerator.FillBlack(frame);

			using (SignalGenerator.BufferAccess a = new SignalGenerator.BufferAccess(frame))
			{
				IntPtr pBytes = a.FrameBytePtr;

				for (int dstRow = 0; dstRow < imgDestH; dstRow++)
				{
					int frameRow = dstRow + offsetY;
					IntPtr dstPtr = pBytes + (frameRow * rowBytes);
					// Each row buffer is rounded up to whole 6-pixel groups. For example, a width
					// of 1920 gives 320 groups and 1280 ints, which is 5120 bytes. The code
					// assumes this matches or fits within rowBytes for the frame.
					int[] rowData = new int[((frameWidth + 5) / 6) * 4];

					for (int px = 0; px < frameWidth; px++)
					{
						int yVal, cbVal, crVal;

						if (px >= offsetX && px < offsetX + imgDestW)
						{
							int srcCol = px - offsetX;
							int srcIdx = (dstRow * rawStride) + (srcCol * 4);

							byte b = rawPixels[srcIdx];
							byte g = rawPixels[srcIdx + 1];
							byte r = rawPixels[srcIdx + 2];
							byte alpha = rawPixels[srcIdx + 3];

							// Premultiply alpha for black background compositing
							r = (byte)(r * alpha / 255);
							g = (byte)(g * alpha / 255);
							b = (byte)(b * alpha / 255);

							// BT.709 RGB to YCbCr, scaled to 10-bit (0-1023)
							double Y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
							double Cb = -0.1146 * r - 0.3854 * g + 0.5 * b;
							double Cr = 0.5 * r - 0.4542 * g - 0.0458 * b;

							// Limited-range scaling: Y maps 0..255 to 64..940 (876 steps). Cb and
							// Cr map -127.5..127.5 around 512 with 896 steps. For example, white
							// (255,255,255) gives Y=940 and Cb=Cr=512.
							yVal = (int)((Y * 876.0 / 255.0) + 64);
							cbVal = (int)((Cb * 896.0 / 255.0) + 512);
							crVal = (int)((Cr * 896.0 / 255.0) + 512);

							// These clamps keep values inside the legal video range. They also
							// protect against rounding that would push values past the 10-bit
							// masks applied below.
							yVal = Math.Max(64, Math.Min(940, yVal));
							cbVal = Math.Max(64, Math.Min(960, cbVal));
							crVal = Math.Max(64, Math.Min(960, crVal));
						}
						else
						{
							// Black
							yVal = 64;
							cbVal = 512;
							crVal = 512;
						}

						// v210 pack: 6 pixels per group, 4 int32 per group
						int g6 = px / 6;
						int pos = px % 6;
						int dw = g6 * 4;

						switch (pos)
						{
							// v210 layout per 6-pixel group (4 words, 10 bits per component,
							// lowest bits first): word0 = Cb0 Y0 Cr0, word1 = Y1 Cb2 Y2, word2 =
							// Cr2 Y3 Cb4, word3 = Y4 Cr4 Y5. Even pixels carry the chroma for the
							// pair, so the chroma of odd pixels is dropped.
							case 0: rowData[dw] = (cbVal & 0x3FF) | ((yVal & 0x3FF) << 10) | ((crVal & 0x3FF) << 20); break;
							// Assignment rather than OR starts word1 fresh. Pixel 2 then ORs into
							// it, so pixel 1 must always be written before pixel 2.
							case 1: rowData[dw + 1] = yVal & 0x3FF; break;
							// This word also assigns word2 fresh, which pixels 3 and 4 then OR into.
							// Reordering these cases would leave stale bits from the previous
							// row's group.
							case 2: rowData[dw + 1] |= ((cbVal & 0x3FF) << 10) | ((yVal & 0x3FF) << 20); rowData[dw + 2] = crVal & 0x3FF; break;
							case 3: rowData[dw + 2] |= (yVal & 0x3FF) << 10; break;
							case 4: rowData[dw + 2] |= (cbVal & 0x3FF) << 20; rowData[dw + 3] = (yVal & 0x3FF) | ((crVal & 0x3FF) << 10); break;
							case 5: rowData[dw + 3] |= (yVal & 0x3FF) << 20; break;
						}
					}

					// Only whole groups are copied, so a width that is not a multiple of 6 leaves
					// the unused components of the last group as zero.
					Marshal.Copy(rowData, 0, dstPtr, rowData.Length);
				}
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Set Title with version number
			Title = "ScreenLink - V" + GetAppMajorMinorVersion();
			Debug.LogEvent("Application started - " + Title);
			Debug.LogEvent("DeckLink driver version: " + (GetDeckLinkDriverVersion() ?? "NOT DETECTED"));

			// Enable dark title bar
			EnableDarkTitleBar();

			// Initialize UI state
			menuItemCaptureCursor.IsChecked = m_captureCursor;
			menuItemResolveAware.IsChecked = m_resolveAware;
			menuItemCaptureModeGPU.IsChecked = m_preferGpuCapture;
			menuItemCaptureModeCPU.IsChecked = !m_preferGpuCapture;
			menuItemLayoutRow.IsChecked = !m_multiMonitorStacked;
			menuItemLayoutStacked.IsChecked = m_multiMonitorStacked;
			menuItemPreviewResWindow.IsChecked = (m_previewResolution == PreviewResolution.WindowSize);
			menuItemPreviewResFull.IsChecked = (m_previewResolution == PreviewResolution.FullResolution);
			menuItemPreviewRes1080.IsChecked = (m_previewResolution == PreviewResolution.Scaled1080p);
			menuItemPreviewRes720.IsChecked = (m_previewResolution == PreviewResolution.Scaled720p);
			menuItemDeckLinkQualityNearest.IsChecked = (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.NearestNeighbor);
			menuItemDeckLinkQualityBilinear.IsChecked = (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.Bilinear);
			menuItemDeckLinkQualityBicubic.IsChecked = (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.Bicubic);
			menuItemDeckLinkQualityLanczos.IsChecked = (m_outputScalingMode == ScreenCaptureDXGI.ScalingMode.Lanczos);
			menuItemMMScalingBilinear.IsChecked = (m_multiMonitorScalingMode == ScreenCaptureDXGI.ScalingMode.Bilinear);
			menuItemMMScalingBicubic.IsChecked = (m_multiMonitorScalingMode == ScreenCaptureDXGI.ScalingMode.Bicubic);
			menuItemMMScalingLanczos.IsChecked = (m_multiMonitorScalingMode == ScreenCaptureDXGI.ScalingMode.Lanczos);
			UpdatePreviewContextMenuVisibility();
			noDeviceOverlay.Visibility = Visibility.Visible;
			stoppedOverlay.Visibility = Visibility.Collapsed;

			// Disable start button until device and format are selected
			ButtonStartStop.IsEnabled = false;

			// Load default image if none was restored from settings
			if (m_loadedImageBitmap == null)
			{
				LoadDefaultImage();
			}

			// Detect if Resolve is already running at app launch
			if (m_resolveAware && IsResolveRunning())
			{
				Debug.LogEvent("Resolve detected on startup - deferring DeckLink initialization");
				m_resolveIsRunning = true;
				m_stoppedForResolve = true;
				noDeviceOverlay.Visibility = Visibility.Collapsed;
				stoppedOverlay.Visibility = Visibility.Collapsed;
				resolveRunningOverlay.Visibility = Visibility.Visible;
				ButtonStartStop.Content = kButtonResolveRunningText;
				ButtonStartStop.Style = (Style)FindResource(kButtonDisabledStyleKey);
			}

			// Start periodic Resolve state check timer
			m_resolveCheckTimer = new System.Windows.Threading.DispatcherTimer();
			m_resolveCheckTimer.Interval = TimeSpan.FromSeconds(2.0);
			m_resolveCheckTimer.Tick += ResolveCheckTimer_Tick;
			m_resolveCheckTimer.Start();

			// Calculate preview window size from actual layout
			Dispatcher.BeginInvoke(new Action(() =>
			{
				double w = gridPreview.ActualWidth;
				double h = gridPreview.ActualHeight;
				if (w > 0 && h > 0)
				{
					// Fit 16:9 inside available preview area
					double targetRatio = 16.0 / 9.0;
					// A wider-than-16:9 area is limited by height, and a taller one by width. For
					// example, 1000x400 gives 711x400.
					if (w / h > targetRatio)
					{
						m_previewWindowHeight = (int)h;
						m_previewWindowWidth = (int)(h * targetRatio);
					}
					else
					{
						m_previewWindowWidth = (int)w;
						m_previewWindowHeight = (int)(w / targetRatio);
					}
				}

				// Start DeckLink device discovery unless Resolve is running
				if (!m_resolveIsRunning)
				{
					// DeckLink discovery starts here only when Resolve was not found. Otherwise it
					// waits for ResolveCheckTimer_Tick to see Resolve exit.
					StartDeckLinkThread();
				}
			}), System.Windows.Threading.DispatcherPriority.Loaded);
		}

		void LoadDefaultImage()
		{
			try
			{
				// Look for the default image alongside the executable
				string defaultPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "RESOURCES", "GarnoVik-Atmos-1.png");
				if (File.Exists(defaultPath))
				{
					BitmapImage bi = new BitmapImage();
					bi.BeginInit();
					bi.UriSource = new Uri(defaultPath);
					bi.CacheOption = BitmapCacheOption.OnLoad;
					bi.EndInit();
					bi.Freeze();
					m_loadedImageBitmap = bi;
					m_loadedImagePath = defaultPath;
					Debug.LogEvent("Loaded default image: " + defaultPath);
				}
			}
			catch { }
		}

		bool IsResolveRunning()
		{
			try
			{
				return Process.GetProcessesByName(kResolveProcessName).Length > 0;
			}
			catch { return false; }
		}

		void StartDeckLinkThread()
		{
			// This guard makes the method safe to call from both the startup path and the timer
			// without creating a second discovery thread.
			if (m_deckLinkThreadStarted)
				return;

			Debug.LogEvent("Starting DeckLink device discovery");
			m_deckLinkThreadStarted = true;
			m_deckLinkMainThread = new Thread(DeckLinkMainThread);
			// The DeckLink thread runs in the multithreaded apartment rather than the UI thread's
			// STA.
			m_deckLinkMainThread.SetApartmentState(ApartmentState.MTA);
			m_deckLinkMainThread.Start();
		}

		void ResolveCheckTimer_Tick(object sender, EventArgs e)
		{
			// With Resolve Aware off, Resolve counts as not running, so a wait for it ends as if
			// it had exited.
			bool resolveRunning = m_resolveAware && IsResolveRunning();

			// If DeckLink hasn't started yet (deferred due to startup Resolve check), handle Resolve exit
			if (!m_deckLinkThreadStarted)
			{
				if (!resolveRunning && m_resolveIsRunning)
				{
					Debug.LogEvent("Resolve exited - starting deferred DeckLink initialization");
					m_resolveIsRunning = false;
					m_stoppedForResolve = false;
					resolveRunningOverlay.Visibility = Visibility.Collapsed;
					noDeviceOverlay.Visibility = Visibility.Visible;
					ButtonStartStop.Content = kButtonStartText;
					ButtonStartStop.Style = (Style)FindResource(kButtonStartStyleKey);
					StartDeckLinkThread();
				}
				return;
			}

			// Don't react to Resolve state until DeckLink discovery is complete (comboBoxDevice populated)
			if (comboBoxDevice.Items.Count == 0)
				return;

			if (resolveRunning && !m_resolveIsRunning)
			{
				Debug.LogEvent("Resolve detected - stopping DeckLink output");
				m_resolveIsRunning = true;
				stoppedOverlay.Visibility = Visibility.Collapsed;
				resolveRunningOverlay.Visibility = Visibility.Visible;

				// A non-null cancel source means playback is active. m_stoppedForResolve records
				// that playback should resume automatically once Resolve exits.
				if (m_playbackCancel != null)
				{
					m_stoppedForResolve = true;
					m_playbackCancel.Cancel();
					ButtonStartStop.Content = kButtonResolveRunningText;
					ButtonStartStop.Style = (Style)FindResource(kButtonDisabledStyleKey);
					StopWaveAnimation();
				}
				else if (m_userWantsRunning)
				{
					// Playback is stopping (image/device change) - stay "stopped" until Resolve exits
					m_stoppedForResolve = true;
					ButtonStartStop.Content = kButtonResolveRunningText;
					ButtonStartStop.Style = (Style)FindResource(kButtonDisabledStyleKey);
				}
			}
			else if (!resolveRunning && m_resolveIsRunning)
			{
				Debug.LogEvent("Resolve exited");
				m_resolveIsRunning = false;
				resolveRunningOverlay.Visibility = Visibility.Collapsed;
				stoppedOverlayText.Text = "Stopped";
				stoppedOverlay.Visibility = Visibility.Visible;

				// Playback resumes only if it was stopped for Resolve and the user still wants it
				// running. A manual stop stays stopped.
				if (m_stoppedForResolve && m_userWantsRunning)
				{
					Debug.LogEvent("Resuming playback after Resolve exit");
					m_stoppedForResolve = false;
					ButtonStartStop_Click(ButtonStartStop, new RoutedEventArgs());
				}
				else
				{
					ButtonStartStop.Content = kButtonStartText;
					ButtonStartStop.Style = (Style)FindResource(kButtonStartStyleKey);
				}
			}
		}

		// Returns the 1-based monitor index containing the current mouse cursor position, or -1 if not found
		int GetMonitorIndexFromCursorPosition()
		{
			// Returns -1 when the cursor cannot be read or lies outside every detected monitor.
			// Callers treat values of 0 or less as "no change".
			POINT cursorPos;
			if (!GetCursorPos(out cursorPos))
				return -1;
			foreach (ScreenCaptureDXGI.DXGIMonitorInfo mi in m_detectedMonitors)
			{
				if (cursorPos.X >= mi.Left && cursorPos.X < mi.Left + mi.Width &&
					cursorPos.Y >= mi.Top && cursorPos.Y < mi.Top + mi.Height)
					return mi.Index;
			}
			return -1;
		}

		// Mouse tracking timer callback - called every ~16ms when Active Screen mode is enabled
		void MouseTrackTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				if (!m_mouseTrackMode || !m_screenCaptureRunning)
					return;

				// Prevent overlapping swap operations
				if (m_activeScreenSwapping)
					return;

				// Get current monitor from cursor position
				int currentMonitor = GetMonitorIndexFromCursorPosition();

				// If monitor changed, perform seamless swap
				if (currentMonitor > 0 && currentMonitor != m_mouseTrackCurrentMonitor)
				{
					// Set swap flag to prevent overlapping swaps
					lock (m_mouseTrackLock)
					{
						if (m_activeScreenSwapping)
							return;
						m_activeScreenSwapping = true;
					}

					try
					{
						Debug.LogEvent($"Active Screen: Switching from monitor {m_mouseTrackCurrentMonitor} to {currentMonitor}");

						// Get target monitor info
						var targetMonitorInfo = m_detectedMonitors.FirstOrDefault(m => m.Index == currentMonitor);
						var currentMonitorInfo = m_detectedMonitors.FirstOrDefault(m => m.Index == m_mouseTrackCurrentMonitor);

						if (targetMonitorInfo == null)
						{
							Debug.LogError($"Active Screen: Monitor {currentMonitor} not found in detected monitors list!");
							return;
						}

						// Determine animation direction based on horizontal position
						// Monitor to the right (higher Left coordinate) = sliding in from left (-1)
						// Monitor to the left (lower Left coordinate) = sliding in from right (+1)
						int animDirection = 0;
						// If the previous monitor is unknown, for example on the first swap, the
						// direction stays 0 and no slide animation is queued.
						if (currentMonitorInfo != null)
						{
							if (targetMonitorInfo.Left > currentMonitorInfo.Left)
								animDirection = -1; // Sliding in from left (direction = -1)
							else if (targetMonitorInfo.Left < currentMonitorInfo.Left)
								animDirection = 1;  // Sliding in from right (direction = +1)
							else
								animDirection = -1; // Same x-position, default to left slide
						}

						if (animDirection != 0)
						{
							lock (m_animationLock)
							{
								m_animationDirection = animDirection;
								m_animationPending = true;
							}
						}

						// Dispose previous capture if it exists (from earlier swap that completed)
						m_previousCapture?.Dispose();
						m_previousCapture = null;

						// Create new DXGI capture for target monitor
						var newCapture = new ScreenCaptureDXGI();
						ScreenCaptureDXGI.OutputPixelFormat outputFormat = ScreenCaptureDXGI.OutputPixelFormat.ARGB8;

						// If initialization fails, the current capture and monitor stay as they
						// are. The monitor change will be retried on the next tick.
						if (!newCapture.Initialize(targetMonitorInfo, m_frameWidth, m_frameHeight, outputFormat))
						{
							Debug.LogError($"Active Screen: Failed to initialize capture for monitor {currentMonitor}");
							newCapture.Dispose();
							return;
						}

						// Copy settings from current capture
						newCapture.CaptureCursor = m_captureCursor;
						newCapture.UseGpuAcceleration = m_preferGpuCapture;
						newCapture.OutputScalingMode = m_outputScalingMode;

						// Atomic swap: exchange captures and update monitor tracking
						ScreenCaptureDXGI oldCapture;
						// The capture and the monitor index are swapped together under the lock so
						// that readers never see a new capture paired with the old monitor number.
						lock (m_mouseTrackLock)
						{
							oldCapture = m_screenCaptureDXGI;
							m_screenCaptureDXGI = newCapture;
							m_mouseTrackCurrentMonitor = currentMonitor;
						}

						Debug.LogEvent($"Active Screen: Swap complete, now on monitor {currentMonitor}");

						// Store old capture for disposal AFTER animation completes in DeckLinkScheduledPlaybackThread
						if (oldCapture != null)
						{
							m_previousCapture = oldCapture;
						}
					}
					finally
					{
						// Clear swap flag
						m_activeScreenSwapping = false;
					}
				}
			}
			catch (Exception ex)
			{
				// The flag is cleared here as well so that an exception outside the inner try
				// cannot leave swapping blocked permanently.
				m_activeScreenSwapping = false;
				Debug.LogError("Active Screen Timer exception: " + ex.Message);
			}
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			Debug.LogEvent("Application closing");

			// Stop mouse tracking timer
			if (m_mouseTrackTimer != null)
			{
				// The mouse timer is stopped before the captures are disposed so that a late tick
				// cannot create or swap a capture during teardown.
				m_mouseTrackTimer.Stop();
				m_mouseTrackTimer.Dispose();
				m_mouseTrackTimer = null;
			}

			// Stop Resolve check timer
			if (m_resolveCheckTimer != null)
			{
				m_resolveCheckTimer.Stop();
				m_resolveCheckTimer = null;
			}

			// Save settings before closing
			SaveSettings();

			// Stop screen capture thread
			if (m_screenCaptureThread != null)
			{
				Debug.LogEvent("Stopping screen capture thread...");
				m_screenCaptureRunning = false;
				// The wait is bounded so that a stuck capture thread cannot hang closing. Captures
				// are disposed afterwards even if the thread is still running.
				if (m_screenCaptureThread.Join(2000)) // Wait up to 2 seconds
				{
					Debug.LogEvent("Screen capture thread stopped");
				}
				else
				{
					Debug.LogEvent("Screen capture thread did not stop in time");
				}
				m_screenCaptureThread = null;
			}

			// Dispose DXGI capture resources
			if (m_screenCaptureDXGI != null)
			{
				m_screenCaptureDXGI.Dispose();
				m_screenCaptureDXGI = null;
			}
			if (m_screenCaptureDXGI2 != null)
			{
				m_screenCaptureDXGI2.Dispose();
				m_screenCaptureDXGI2 = null;
			}
			if (m_screenCaptureDXGI3 != null)
			{
				m_screenCaptureDXGI3.Dispose();
				m_screenCaptureDXGI3 = null;
			}

			m_windowClosingCancel?.Cancel();

			// Signal DeckLink thread to exit
			m_applicationCloseWaitHandle.Set();

			// Wait for DeckLink thread to exit
			m_deckLinkMainThread?.Join();

			Debug.LogEvent("Application closed");
		}

		void SaveSettings()
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(kRegistryKey))
				{
					if (key != null)
					{
						// Save device selection (by display name for uniqueness)
						if (m_selectedDevice != null)
						{
							// The device is saved by display name and restored after discovery
							// through m_pendingDeviceRestore. If no device has that name, nothing
							// gets selected.
							key.SetValue("SelectedDevice", m_selectedDevice.DisplayName);
						}

						// Save signal source
						if (comboBoxSignal.SelectedValue != null)
						{
							key.SetValue("SignalSource", (int)comboBoxSignal.SelectedValue);
						}

						// Save image path if we have one
						key.SetValue("LoadedImagePath", m_loadedImagePath ?? "");

						// Save cursor capture setting
						key.SetValue("CaptureCursor", m_captureCursor ? 1 : 0);

						// Save capture mode
						key.SetValue("PreferGpuCapture", m_preferGpuCapture ? 1 : 0);

						// Save multi-monitor layout
						key.SetValue("MultiMonitorStacked", m_multiMonitorStacked ? 1 : 0);

						// Save preview resolution
						key.SetValue("PreviewResolution", (int)m_previewResolution);

						// Save output quality setting
						key.SetValue("DeckLinkOutputQuality", (int)m_outputScalingMode);

						// Save multi-monitor scaling setting
						key.SetValue("MultiMonitorScaling", (int)m_multiMonitorScalingMode);

						// Save FPS overlay setting
						key.SetValue("ShowFpsOverlay", m_showFpsOverlay ? 1 : 0);

						// Save display mode/video format
						if (m_selectedDisplayMode != null)
						{
							key.SetValue("VideoFormat", (int)m_selectedDisplayMode.Value.Value);
						}

						// Save pixel format
						if (comboBoxPixelFormat.SelectedValue != null)
						{
							key.SetValue("PixelFormat", (int)(_BMDPixelFormat)comboBoxPixelFormat.SelectedValue);
						}

						// Save panning animation speed
						key.SetValue("TransitionSpeed", (int)m_animationDurationMs);

						// Save panoramic pan speed
						key.SetValue("PanoramicTransitionSpeed", (int)m_panoramicTransitionMs);

						// Save panoramic threshold
						key.SetValue("PanoramicPanThreshold", m_panoramicPanThreshold);

						// Save Resolve Aware setting
						key.SetValue("ResolveAware", m_resolveAware ? 1 : 0);

						Debug.LogEvent($"Settings saved: Device={m_selectedDevice?.DisplayName ?? "(none)"}, Signal={comboBoxSignal.SelectedValue}, ImagePath={m_loadedImagePath ?? "(none)"}, CaptureCursor={m_captureCursor}, CaptureMode={(m_preferGpuCapture ? "GPU" : "CPU")}");
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError("Failed to save settings: " + ex.Message);
			}
		}

		void RestoreSettings()
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(kRegistryKey))
				{
					if (key != null)
					{
						// Store device name for later restoration (after devices are discovered)
						string savedDevice = key.GetValue("SelectedDevice") as string;
						if (!string.IsNullOrEmpty(savedDevice))
						{
							m_pendingDeviceRestore = savedDevice;
							Debug.LogEvent("Will restore device: " + m_pendingDeviceRestore);
						}

						// Restore image path and load the image
						string savedImagePath = key.GetValue("LoadedImagePath") as string;
						if (!string.IsNullOrEmpty(savedImagePath) && File.Exists(savedImagePath))
						{
							try
							{
								var bitmap = new BitmapImage();
								bitmap.BeginInit();
								bitmap.UriSource = new Uri(savedImagePath);
								// OnLoad reads the whole file now, so the file is not held open.
								// Freeze allows the bitmap to be used from the playback thread.
								bitmap.CacheOption = BitmapCacheOption.OnLoad;
								bitmap.EndInit();
								bitmap.Freeze();
								m_loadedImageBitmap = bitmap;
								m_loadedImagePath = savedImagePath;
								Debug.LogEvent("Restored image: " + savedImagePath);
							}
							catch (Exception ex)
							{
								Debug.LogError("Failed to load saved image: " + ex.Message);
							}
						}

						// Store signal source for later restoration
						var savedSignal = key.GetValue("SignalSource");
						if (savedSignal != null)
						{
							// Registry values are read with direct int casts. A value stored with
							// a non-DWORD type throws, and the outer catch then skips every
							// setting after it.
							m_pendingSignalRestore = (int)savedSignal;
							Debug.LogEvent($"Will restore signal: {m_pendingSignalRestore}");
						}

						// Restore cursor capture setting
						var savedCursor = key.GetValue("CaptureCursor");
						if (savedCursor != null)
						{
							m_captureCursor = (int)savedCursor != 0;
							Debug.LogEvent($"Restored cursor capture: {m_captureCursor}");
						}

						// Restore capture mode
						var savedCaptureMode = key.GetValue("PreferGpuCapture");
						if (savedCaptureMode != null)
						{
							m_preferGpuCapture = (int)savedCaptureMode != 0;
							Debug.LogEvent("Restored capture mode: " + (m_preferGpuCapture ? "GPU" : "CPU"));
						}

						// Restore multi-monitor layout
						var savedMultiMonitorLayout = key.GetValue("MultiMonitorStacked");
						if (savedMultiMonitorLayout != null)
						{
							m_multiMonitorStacked = (int)savedMultiMonitorLayout != 0;
							Debug.LogEvent("Restored multi-monitor layout: " + (m_multiMonitorStacked ? "Stacked" : "Row"));
						}

						// Restore preview resolution
						var savedPreviewRes = key.GetValue("PreviewResolution");
						if (savedPreviewRes != null)
						{
							// Enum casts are not range-checked, so an out-of-range stored number
							// becomes an undefined enum value and no menu item will be checked.
							m_previewResolution = (PreviewResolution)(int)savedPreviewRes;
							Debug.LogEvent($"Restored preview resolution: {m_previewResolution}");
						}


						// Restore output quality setting
						var savedOutputQuality = key.GetValue("DeckLinkOutputQuality");
						if (savedOutputQuality != null)
						{
							m_outputScalingMode = (ScreenCaptureDXGI.ScalingMode)(int)savedOutputQuality;
							Debug.LogEvent($"Restored DeckLink output quality: {m_outputScalingMode}");
						}

						// Restore multi-monitor scaling setting
						var savedMultiMonitorScaling = key.GetValue("MultiMonitorScaling");
						if (savedMultiMonitorScaling != null)
						{
							m_multiMonitorScalingMode = (ScreenCaptureDXGI.ScalingMode)(int)savedMultiMonitorScaling;
							Debug.LogEvent($"Restored multi-monitor scaling: {m_multiMonitorScalingMode}");
						}

						// Restore FPS overlay setting
						var savedFpsOverlay = key.GetValue("ShowFpsOverlay");
						if (savedFpsOverlay != null)
						{
							m_showFpsOverlay = (int)savedFpsOverlay != 0;
							if (m_showFpsOverlay)
								EnableFpsOverlay();
							Debug.LogEvent($"Restored FPS overlay: {m_showFpsOverlay}");
						}

						// Store video format for later restoration
						var savedFormat = key.GetValue("VideoFormat");
						if (savedFormat != null)
						{
							m_pendingVideoFormatRestore = (_BMDDisplayMode)(int)savedFormat;
							Debug.LogEvent($"Will restore video format: {m_pendingVideoFormatRestore}");
						}

						// Store pixel format for later restoration
						var savedPixelFormat = key.GetValue("PixelFormat");
						if (savedPixelFormat != null)
						{
							m_pendingPixelFormatRestore = (_BMDPixelFormat)(int)savedPixelFormat;
							Debug.LogEvent($"Will restore pixel format: {m_pendingPixelFormatRestore}");
						}

						// Restore panning animation speed
						var savedTransitionSpeed = key.GetValue("TransitionSpeed");
						if (savedTransitionSpeed != null)
						{
							int savedSpeed = (int)savedTransitionSpeed;
							m_animationDurationMs = savedSpeed;
							// A stored speed other than the listed steps is still applied, but no
							// menu item shows as checked.
							menuItemTransitionInstant.IsChecked = (savedSpeed == 0);
							menuItemTransition250.IsChecked = (savedSpeed == 250);
							menuItemTransition500.IsChecked = (savedSpeed == 500);
							menuItemTransition750.IsChecked = (savedSpeed == 750);
							menuItemTransition1000.IsChecked = (savedSpeed == 1000);
							Debug.LogEvent($"Restored transition speed: {savedSpeed}ms");
						}

						// Restore panoramic pan speed
						var savedPanoramicTransitionSpeed = key.GetValue("PanoramicTransitionSpeed");
						if (savedPanoramicTransitionSpeed != null)
						{
							int savedSpeed = (int)savedPanoramicTransitionSpeed;
							m_panoramicTransitionMs = savedSpeed;
							menuItemPanoramicTransitionInstant.IsChecked = (savedSpeed == 0);
							menuItemPanoramicTransition250.IsChecked = (savedSpeed == 250);
							menuItemPanoramicTransition500.IsChecked = (savedSpeed == 500);
							menuItemPanoramicTransition750.IsChecked = (savedSpeed == 750);
							menuItemPanoramicTransition1000.IsChecked = (savedSpeed == 1000);
							Debug.LogEvent($"Restored panoramic pan speed: {savedSpeed}ms");
						}

						// Restore panoramic threshold
						var savedPanoramicThreshold = key.GetValue("PanoramicPanThreshold");
						if (savedPanoramicThreshold != null)
						{
							int savedThreshold = (int)savedPanoramicThreshold;
							// Only values 0 through 9 are accepted. Any other stored value keeps
							// the current threshold.
							if (savedThreshold >= 0 && savedThreshold <= 9)
							{
								m_panoramicPanThreshold = savedThreshold;
								menuItemPanoramicThreshold0.IsChecked = (savedThreshold == 0);
								menuItemPanoramicThreshold1.IsChecked = (savedThreshold == 1);
								menuItemPanoramicThreshold2.IsChecked = (savedThreshold == 2);
								menuItemPanoramicThreshold3.IsChecked = (savedThreshold == 3);
								menuItemPanoramicThreshold4.IsChecked = (savedThreshold == 4);
								menuItemPanoramicThreshold5.IsChecked = (savedThreshold == 5);
								menuItemPanoramicThreshold6.IsChecked = (savedThreshold == 6);
								menuItemPanoramicThreshold7.IsChecked = (savedThreshold == 7);
								menuItemPanoramicThreshold8.IsChecked = (savedThreshold == 8);
								menuItemPanoramicThreshold9.IsChecked = (savedThreshold == 9);
								Debug.LogEvent("Restored panoramic threshold width: " + (savedThreshold == 0 ? "Off" : $"{savedThreshold}%"));
							}
						}

						// Restore Resolve Aware setting
						var savedResolveAware = key.GetValue("ResolveAware");
						if (savedResolveAware != null)
						{
							m_resolveAware = (int)savedResolveAware != 0;
							menuItemResolveAware.IsChecked = m_resolveAware;
							Debug.LogEvent($"Restored Resolve Aware: {m_resolveAware}");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError("Failed to restore settings: " + ex.Message);
			}
		}

		/// <summary>
		/// Turns the FPS overlay on: resets its counters, starts its stopwatch and shows the
		/// button beside Start/Stop as enabled.
		/// </summary>
		void EnableFpsOverlay()
		{
			m_fpsStopwatch = System.Diagnostics.Stopwatch.StartNew();
			m_fpsFrameCount = 0;
			m_currentFps = 0.0;
			m_fpsOverlayTotalFrames = 0;
			m_debugSlowFrameCount = 0;
			m_debugScheduledDelta = 0;
			m_debugExpectedFrames = 0;
			m_showFpsOverlay = true;
			ButtonSpareRight.Content = "OVERLAY ENABLED";
			ButtonSpareRight.Style = (Style)FindResource(kButtonOverlayStyleKey);
		}

		/// <summary>
		/// The button beside Start/Stop switches the FPS overlay. The workers read
		/// m_showFpsOverlay each frame, and SaveSettings keeps it.
		/// </summary>
		private void ButtonSpareRight_Click(object sender, RoutedEventArgs e)
		{
			if (!m_showFpsOverlay)
			{
				EnableFpsOverlay();
				return;
			}
			m_showFpsOverlay = false;
			ButtonSpareRight.Content = "OVERLAY DISABLED";
			ButtonSpareRight.Style = (Style)FindResource(kButtonNeutralStyleKey);
		}

		#region Menu and list handlers

		/// <summary>
		/// Checks the chosen item of a menu group and clears the others.
		/// </summary>
		private static void CheckOnly(MenuItem chosen)
		{
			foreach (MenuItem item in ((ItemsControl)chosen.Parent).Items)
				item.IsChecked = item == chosen;
		}

		// Settings that StartRunning reads restart running output; the ones the running workers
		// read each frame apply at once. SaveSettings stores them all at close.

		private void MenuItemCaptureCursor_Click(object sender, RoutedEventArgs e)
		{
			m_captureCursor = menuItemCaptureCursor.IsChecked;
			RestartPlaybackIfRunning();
		}

		private void MenuItemResolveAware_Click(object sender, RoutedEventArgs e)
		{
			m_resolveAware = menuItemResolveAware.IsChecked;
		}

		private void MenuItemCaptureMode_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_preferGpuCapture = menuItemCaptureModeGPU.IsChecked;
			RestartPlaybackIfRunning();
		}

		private void MenuItemLayout_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_multiMonitorStacked = menuItemLayoutStacked.IsChecked;
			RestartPlaybackIfRunning();
		}

		private void MenuItemPreviewResolution_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_previewResolution = Enum.Parse<PreviewResolution>((string)((MenuItem)sender).Tag);
		}

		private void MenuItemDeckLinkQuality_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_outputScalingMode = Enum.Parse<ScreenCaptureDXGI.ScalingMode>((string)((MenuItem)sender).Tag);
			RestartPlaybackIfRunning();
		}

		private void MenuItemMultiMonitorScaling_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_multiMonitorScalingMode = Enum.Parse<ScreenCaptureDXGI.ScalingMode>((string)((MenuItem)sender).Tag);
			RestartPlaybackIfRunning();
		}

		private void MenuItemTransition_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_animationDurationMs = int.Parse((string)((MenuItem)sender).Tag);
		}

		private void MenuItemPanoramicTransition_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_panoramicTransitionMs = int.Parse((string)((MenuItem)sender).Tag);
		}

		private void MenuItemPanoramicThreshold_Click(object sender, RoutedEventArgs e)
		{
			CheckOnly((MenuItem)sender);
			m_panoramicPanThreshold = int.Parse((string)((MenuItem)sender).Tag);
		}

		/// <summary>
		/// A new signal restarts running output with it. A list being rebuilt passes through no
		/// selection, which is skipped.
		/// </summary>
		private void ComboBoxSignal_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (comboBoxSignal.SelectedIndex < 0)
				return;
			UpdatePreviewContextMenuVisibility();
			RestartPlaybackIfRunning();
		}

		private void ComboBoxPixelFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (comboBoxPixelFormat.SelectedIndex < 0)
				return;
			RestartPlaybackIfRunning();
		}

		#endregion

		private async void ComboBoxDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			DeckLinkOutputDevice oldDevice = m_selectedDevice;
			// The running state is captured before anything changes, so that output can be
			// restarted on the new device after the old one is released.
			bool wasRunning = m_playbackCancel != null && oldDevice != null && oldDevice.IsRunning;
			_BMDDisplayMode? currentVideoFormat = null;
			_BMDPixelFormat? currentPixelFormat = null;

			if (m_selectedDisplayMode != null)
				currentVideoFormat = m_selectedDisplayMode.Value.Value;
			if (comboBoxPixelFormat.SelectedValue != null)
				currentPixelFormat = (_BMDPixelFormat)comboBoxPixelFormat.SelectedValue;

			if (comboBoxDevice.SelectedIndex < 0)
			{
				m_selectedDevice = null;
				return;
			}

			DeckLinkOutputDevice newDevice = ((StringObjectPair<DeckLinkOutputDevice>)((ComboBoxItem)comboBoxDevice.SelectedItem).Content).Value;

			// If playback is running and we're switching to a different device, stop first
			if (wasRunning && oldDevice != newDevice)
			{
				Debug.LogEvent($"Switching from {oldDevice.DisplayName} to {newDevice.DisplayName}");

				// Show transition overlay
				stoppedOverlayText.Text = "Starting...";
				stoppedOverlay.Visibility = Visibility.Visible;

				// Send black to old device before switching
				if (m_videoFrameBlack != null)
				{
					// Black is sent to the old device first so that its output does not hold the
					// last frame after playback moves away.
					SendBlackToDevice(oldDevice);
				}

				// Signal stop
				if (m_playbackCancel != null)
				{
					m_playbackCancel.Cancel();
					// Wait for the thread to finish releasing the old device
					for (int timeout = kOutputSignalLoadedImage; m_playbackCancel != null && timeout > 0; timeout--)
					{
						await System.Threading.Tasks.Task.Delay(kOutputSignalLoadedImage);
					}
				}
			}

			m_selectedDevice = newDevice;
			Debug.LogEvent("Device selected: " + m_selectedDevice.DisplayName);

			// Preserve current video format/pixel format if not already set for pending restore
			if (currentVideoFormat != null && m_pendingVideoFormatRestore == null)
				m_pendingVideoFormatRestore = currentVideoFormat;
			if (currentPixelFormat != null && m_pendingPixelFormatRestore == null)
				m_pendingPixelFormatRestore = currentPixelFormat;

			SetSingleLinkConfiguration();
			UpdateComboVideoModes();

			// If playback was running on a different device, start on the new device
			if (wasRunning && oldDevice != newDevice)
			{
				Debug.LogEvent("Starting playback on new device: " + m_selectedDevice.DisplayName);
				// Playback restarts only when a different device replaced a running one.
				// Reselecting the same device leaves playback as it was.
				TogglePlayback();
			}
		}
	}
}
