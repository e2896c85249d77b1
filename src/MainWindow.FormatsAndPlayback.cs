using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using System.Windows.Threading;

using SharpDX;
using SharpDX.Direct3D11;

using DeckLinkAPI;


namespace ScreenLink {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        #region Private Methods

        private void UpdateComboVideoModes() {
            if (m_selectedDevice == null) {
                return;
            }

            List<DisplayModeEntry> newDisplayModeEntries = new List<DisplayModeEntry>();
            int skippedSD = 0;
            int skippedNoFormat = 0;

            // Some devices return zero display modes until fully initialized,
            // but other devices with same model return all modes.
            // Use the first device for mode/format queries as a workaround.
            DeckLinkOutputDevice modeDevice = m_selectedDevice;

            // The list and both counters are read right after this block, so this code relies on
            // the action finishing before the constructor returns. Device queries are made from an
            // MTA thread. An exception inside is only logged, which leaves whatever modes were
            // gathered so far.
            new MTAAction(() => {
                try {
                    int modeCount = 0;
                    foreach (var m in m_selectedDevice.DisplayModes) { modeCount++; }
                    // When the selected device lists no modes but another device was found first,
                    // the first device's modes are listed instead. Support checks below still ask
                    // the selected device first.
                    if (modeCount == 0 && m_firstDevice != null && m_firstDevice != m_selectedDevice) {
                        Debug.LogEvent("Device " + m_selectedDevice.DisplayName + " returned no modes, using modes from " + m_firstDevice.DisplayName);
                        modeDevice = m_firstDevice;
                    }

                    foreach (IDeckLinkDisplayMode displayMode in modeDevice.DisplayModes) {
                        // SD modes (see IsSDMode) are counted but never offered in the menu.
                        if (IsSDMode(displayMode.GetDisplayMode())) {
                            skippedSD++;
                            continue;
                        }

                        bool supportsAnyFormat = false;
                        // A mode is offered if at least one entry of kPixelFormatDict is supported
                        // on it. An empty dictionary therefore drops every non-SD mode into
                        // skippedNoFormat.
                        foreach (KeyValuePair<string, _BMDPixelFormat> format in kPixelFormatDict) {
                            if (m_selectedDevice.IsDisplayModeSupported(displayMode.GetDisplayMode(), format.Value)) {
                                supportsAnyFormat = true;
                                break;
                            }
                            // Also check the reference device in case selected device returns false
                            if (modeDevice != m_selectedDevice && modeDevice.IsDisplayModeSupported(displayMode.GetDisplayMode(), format.Value)) {
                                supportsAnyFormat = true;
                                break;
                            }
                        }
                        if (supportsAnyFormat) {
                            newDisplayModeEntries.Add(new DisplayModeEntry(displayMode));
                        } else {
                            skippedNoFormat++;
                        }
                    }
                } catch (Exception ex) {
                    Debug.LogError("UpdateComboVideoModes exception: " + ex.Message);
                }
            });

            // Log available video modes
            if (newDisplayModeEntries.Count > 0) {
                string modesList = string.Join(", ", newDisplayModeEntries.Select(e => e.DisplayString));
                Debug.LogEvent($"Available video modes ({newDisplayModeEntries.Count}): {modesList}");
            } else {
                Debug.LogEvent($"No video modes available (skipped {skippedSD} SD, {skippedNoFormat} unsupported)");
            }

            // The field must be set before BuildVideoFormatMenu, which reads m_displayModeEntries
            // rather than the local list.
            m_displayModeEntries = newDisplayModeEntries;
            BuildVideoFormatMenu();

            // Restore pending video format from profile if exists
            if (m_pendingVideoFormatRestore != null) {
                // A saved format wins over the 4K/1080p defaults below. The early return keeps the
                // defaults from overriding it.
                int index = newDisplayModeEntries.FindIndex(entry => entry.Value == m_pendingVideoFormatRestore.Value);
                if (index >= 0) {
                    SelectVideoFormat(newDisplayModeEntries[index], false);
                    Debug.LogEvent($"Restored video format: {m_pendingVideoFormatRestore.Value}");
                    m_pendingVideoFormatRestore = null;
                    return;
                } else {
                    // Mode not available on this device
                    if (string.IsNullOrEmpty(m_pendingDeviceRestore)) {
                        // No pending device - we're finalizing on this device, so give up and use default
                        Debug.LogEvent($"Saved video format {m_pendingVideoFormatRestore.Value} not available, using default");
                        m_pendingVideoFormatRestore = null;
                    } else {
                        // Pending device restore - keep the format pending for when user selects target device
                        Debug.LogEvent($"Saved video format {m_pendingVideoFormatRestore.Value} not available on this device, keeping pending for target device '{m_pendingDeviceRestore}'");
                    }
                }
            }

            // Try to select 4K 2160p30, else HD 1080p30, else first item
            int fourK = newDisplayModeEntries.FindIndex(entry => entry.Value == _BMDDisplayMode.bmdMode4K2160p30);
            int hd1080 = newDisplayModeEntries.FindIndex(entry => entry.Value == _BMDDisplayMode.bmdModeHD1080p30);

            // Default order is 2160p30, then 1080p30, then whatever comes first in device order.
            // With no entries nothing is selected, so m_selectedDisplayMode keeps its previous
            // value.
            if (fourK >= 0) {
                SelectVideoFormat(newDisplayModeEntries[fourK], false);
                return;
            } else if (hd1080 >= 0) {
                SelectVideoFormat(newDisplayModeEntries[hd1080], false);
                return;
            } else if (newDisplayModeEntries.Count > 0) {
                SelectVideoFormat(newDisplayModeEntries[0], false);
            }
        }

        /// <summary>
        /// Rebuilds the whole menu from m_displayModeEntries: one submenu per resolution, with one
        /// item per frame rate inside it.
        /// </summary>
        private void BuildVideoFormatMenu() {
            contextMenuVideoFormat.Items.Clear();

            // With no modes the menu stays empty and the button shows a notice in place of a
            // format name.
            if (m_displayModeEntries.Count == 0) {
                buttonVideoFormat.Content = "No formats available";
                return;
            }

            // Group formats by resolution
            Dictionary<string, List<DisplayModeEntry>> groupedModes = new Dictionary<string, List<DisplayModeEntry>>();

            // Grouping is done on text parsed from DisplayString, so two modes whose strings give
            // the same resolution text share a submenu.
            foreach (DisplayModeEntry entry in m_displayModeEntries) {
                string resolution = ExtractResolution(entry.DisplayString);
                if (!groupedModes.ContainsKey(resolution)) {
                    groupedModes[resolution] = new List<DisplayModeEntry>();
                }
                groupedModes[resolution].Add(entry);
            }

            // Build menu - resolutions sorted from highest sort order to lowest
            var resolutionKeys = groupedModes.Keys.OrderByDescending(r => GetResolutionSortOrder(r)).ToList();

            foreach (string resolution in resolutionKeys) {
                var entriesForResolution = groupedModes[resolution];

                // Create submenu for this resolution
                MenuItem subMenuItem = new MenuItem();
                subMenuItem.Header = GetResolutionDisplayName(resolution);
                subMenuItem.Style = (Style)FindResource("DarkMenuItemStyle");

                // Add frame rate items sorted by frame rate
                var sortedEntries = entriesForResolution.OrderByDescending(m => ExtractFrameRate(m.DisplayString)).ToList();
                foreach (DisplayModeEntry entry in sortedEntries) {
                    var frameRateItem = new MenuItem();
                    frameRateItem.Header = ExtractFrameRateDisplay(entry.DisplayString);
                    frameRateItem.Tag = entry;
                    frameRateItem.Style = (Style)FindResource("DarkMenuItemStyle");
                    frameRateItem.Click += VideoFormatMenuItem_Click;

                    // m_selectedDisplayMode is a nullable, so .Value.Value is the selected entry's
                    // display mode. The tick is restored when the menu is rebuilt for a new
                    // device.
                    if (m_selectedDisplayMode != null && m_selectedDisplayMode.Value.Value == entry.Value) {
                        frameRateItem.IsChecked = true;
                    }

                    subMenuItem.Items.Add(frameRateItem);
                }

                contextMenuVideoFormat.Items.Add(subMenuItem);
            }
        }

        /// <summary>
        /// For example, "HD 1080p30" splits at its first 'p' (index 7) and gives "HD 1080p". The
        /// DCI cases return early because their text is fixed.
        /// </summary>
        private string ExtractResolution(string displayString) {
            // Extract resolution from formats like "4K DCI 2160p30" -> "4K DCI"
            // or "HD 1080p30" -> "HD 1080p"
            bool isDCI = displayString.Contains("DCI");

            // Check for special cases like "4K DCI"
            if (displayString.StartsWith("4K DCI")) {
                return "4K DCI";
            } else if (displayString.StartsWith("2K DCI")) {
                return "2K DCI";
            }

            // Split at the first 'p' or 'i'
            int pIndex = displayString.IndexOf('p');
            int iIndex = displayString.IndexOf('i');

            int splitIndex = -1;
            // Whichever of 'p' or 'i' appears first marks the end of the resolution. The letter
            // itself is kept in the result.
            if (pIndex >= 0 && iIndex >= 0) {
                // Both exist, use whichever comes first
                splitIndex = Math.Min(pIndex, iIndex);
            } else if (pIndex >= 0) {
                splitIndex = pIndex;
            } else if (iIndex >= 0) {
                splitIndex = iIndex;
            }

            if (splitIndex >= 0) {
                string resolution = displayString.Substring(0, splitIndex + 1);
                // A "DCI" that is not at the start of the string is moved behind the resolution.
                if (isDCI) {
                    return resolution + " DCI";
                }
                return resolution;
            }

            // A string with neither letter forms a group of its own under its full text.
            return displayString;
        }

        /// <summary>
        /// This value is used only as a sort key inside one resolution group, never for display.
        /// The result is 0 when nothing parses.
        /// </summary>
        private double ExtractFrameRate(string displayString) {
            // Extract frame rate from formats like "4K DCI 2160p30" or "HD 1080p59.94" or "4K DCI 2160p23.98"
            // Collect the digits that follow a 'p', 'i' or space
            string frameRateStr = "";
            bool foundResolutionDelimiter = false;

            foreach (char c in displayString) {
                // Every 'p', 'i' or space turns collection on, and it never turns off. Digits and
                // dots are gathered from the first such character to the end of the string.
                if (c == 'p' || c == 'i' || c == ' ') {
                    // Found resolution delimiter - start collecting frame rate after this
                    foundResolutionDelimiter = true;
                } else if (foundResolutionDelimiter) {
                    // After the delimiter, collect numeric characters for frame rate
                    if (char.IsDigit(c) || c == '.') {
                        frameRateStr += c;
                    }
                }
            }

            double result;
            if (double.TryParse(frameRateStr, out result)) {
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Returns the frame-rate part with " fps" appended, for example "HD 1080p30" gives "30
        /// fps". When no rate is found, the whole input is returned unchanged.
        /// </summary>
        private string ExtractFrameRateDisplay(string displayString) {
            // Extract frame rate display from formats like "4K DCI 2160p 23.98" -> "23.98 fps"

            // First, remove DCI to avoid confusion with letter i
            string cleanString = displayString.Replace("DCI", "").Trim();
            // Remove extra spaces
            while (cleanString.Contains("  ")) {
                cleanString = cleanString.Replace("  ", " ");
            }

            // Find the last delimiter (p or i) followed by the frame rate
            int pIndex = cleanString.IndexOf('p');
            int iIndex = cleanString.IndexOf('i');
            // Max of the two first-occurrence indexes is used, so if both letters appear, the
            // later one is treated as the delimiter.
            int delimiterIndex = Math.Max(pIndex, iIndex);

            // A delimiter at the very end means no rate follows it, so the space-based fallback is
            // tried next.
            if (delimiterIndex >= 0 && delimiterIndex + 1 < cleanString.Length) {
                string frameRate = cleanString.Substring(delimiterIndex + 1).Trim();
                if (!string.IsNullOrEmpty(frameRate)) {
                    return frameRate + " fps";
                }
            }

            // Fallback: try to find where numbers start after a space
            int lastSpaceIndex = cleanString.LastIndexOf(' ');
            if (lastSpaceIndex >= 0 && lastSpaceIndex + 1 < cleanString.Length) {
                string frameRate = cleanString.Substring(lastSpaceIndex + 1).Trim();
                if (!string.IsNullOrEmpty(frameRate)) {
                    return frameRate + " fps";
                }
            }

            return displayString;
        }

        /// <summary>
        /// The gaps between the numbers only matter for their order. A DCI resolution sorts one
        /// step below its non-DCI partner: 7999 against 8000, 3999 against 4000, and 2099 against 2100.
        /// </summary>
        private int GetResolutionSortOrder(string resolution) {
            // Higher resolution = higher number
            // DCI formats sort just below their non-DCI counterparts

            if (resolution.Contains("DCI")) {
                // DCI formats
                if (resolution.Contains("4320") || resolution.StartsWith("8K")) {
                    return 7999; // 8K DCI (just below 8K UHD)
                } else if (resolution.Contains("2160") || resolution.StartsWith("4K")) {
                    return 3999; // 4K DCI (just below 4K UHD)
                } else if (resolution.Contains("2048") || resolution.StartsWith("2K")) {
                    return 2099; // 2K DCI (just below 2K)
                }
            }

            // Non-DCI formats
            if (resolution.Contains("4320") || resolution.StartsWith("8K")) {
                return 8000; // 8K UHD
            } else if (resolution.Contains("2160") || resolution.StartsWith("4K")) {
                return 4000; // 4K UHD
            } else if (resolution.StartsWith("2K")) {
                return 2100; // 2K
            } else if (resolution.Contains("1080")) {
                return 1080;
            } else if (resolution.Contains("720")) {
                return 720;
            } else if (resolution.Contains("576")) {
                return 576;
            } else if (resolution.Contains("486")) {
                return 486;
            } else if (resolution.Contains("480")) {
                return 480;
            }

            return 0;
        }

        /// <summary>
        /// These are button and submenu labels only. Grouping and sorting still use the raw
        /// resolution text.
        /// </summary>
        private string GetResolutionDisplayName(string resolution) {
            // Make resolutions more descriptive
            if (resolution.Contains("DCI")) {
                if (resolution.Contains("2160") || resolution.StartsWith("4K")) {
                    return "4K DCI 2160p";
                } else if (resolution.Contains("2048") || resolution.StartsWith("2K")) {
                    return "2K DCI";
                }
                return resolution;
            }

            if (resolution.Contains("2160")) {
                // "p" is chosen if the text contains any 'p', otherwise "i".
                return "4K UHD 2160" + (resolution.Contains("p") ? "p" : "i");
            }
            if (resolution.Contains("1080")) {
                return "HD 1080" + (resolution.Contains("p") ? "p" : "i");
            }
            if (resolution.Contains("720")) {
                return "HD 720p";
            }

            return resolution;
        }

        /// <summary>
        /// Only items built by BuildVideoFormatMenu carry a DisplayModeEntry in Tag. Other senders
        /// are ignored.
        /// </summary>
        private void VideoFormatMenuItem_Click(object sender, RoutedEventArgs e) {
            if (sender is MenuItem menuItem && menuItem.Tag is DisplayModeEntry displayMode) {
                SelectVideoFormat(displayMode, true);
            }
        }

        /// <summary>
        /// delayForAnimation only postpones the pixel-format refresh. The selection, button text
        /// and tick marks change at once.
        /// </summary>
        private void SelectVideoFormat(DisplayModeEntry entry, bool delayForAnimation = true) {
            m_selectedDisplayMode = entry;

            // Update button display - resolution followed by frame rate
            string resolution = ExtractResolution(entry.DisplayString);
            string resolutionDisplay = GetResolutionDisplayName(resolution);
            string frameRateOnly = ExtractFrameRateDisplay(entry.DisplayString);
            buttonVideoFormat.Content = resolutionDisplay + " " + frameRateOnly;

            // Update checkmarks in menu
            UpdateVideoFormatMenuCheckmarks();

            // The 200 ms delay lets the menu close before the pixel-format list is rebuilt, which
            // runs a device query per format. Each click creates its own timer, and each timer
            // stops itself after one tick.
            if (delayForAnimation) {
                System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Tick += (s, args) => {
                    timer.Stop();
                    OnVideoFormatChanged();
                };
                timer.Start();
            } else {
                OnVideoFormatChanged();
            }
        }

        private void UpdateVideoFormatMenuCheckmarks() {
            if (m_selectedDisplayMode == null) {
                return;
            }

            foreach (var item in contextMenuVideoFormat.Items) {
                if (item is MenuItem subMenuItem) {
                    foreach (var subItem in subMenuItem.Items) {
                        if (subItem is MenuItem frameRateItem) {
                            if (frameRateItem.Tag is DisplayModeEntry entry) {
                                frameRateItem.IsChecked = entry.Value == m_selectedDisplayMode.Value.Value;
                            }
                        }
                    }
                }
            }
        }

        private void OnVideoFormatChanged() {
            if (m_selectedDisplayMode == null) {
                return;
            }

            // Refresh pixel formats for the newly selected video mode
            comboBoxPixelFormat.ItemsSource = null;
            UpdateComboPixelFormats();
        }

        private void ButtonVideoFormat_Click(object sender, RoutedEventArgs e) {
            contextMenuVideoFormat.PlacementTarget = buttonVideoFormat;
            contextMenuVideoFormat.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            contextMenuVideoFormat.IsOpen = true;
        }

        /// <summary>Returns true for SD modes (NTSC, PAL) which are filtered from the UI.</summary>
        private static bool IsSDMode(_BMDDisplayMode mode) {
            // Only these five modes count as SD. Any other mode, including other NTSC/PAL
            // variants, stays listed.
            switch (mode) {
                case _BMDDisplayMode.bmdModeNTSC2398:
                case _BMDDisplayMode.bmdModeNTSC:
                case _BMDDisplayMode.bmdModeNTSCp:
                case _BMDDisplayMode.bmdModePAL:
                case _BMDDisplayMode.bmdModePALp:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Lists the pixel formats the selected device supports for the chosen mode, then picks one
        /// in this order: the restored format, 8-bit YUV, 8-bit ARGB, then the first entry.
        /// </summary>
        private void UpdateComboPixelFormats() {
            if (m_selectedDisplayMode == null) {
                return;
            }

            _BMDDisplayMode displayMode = m_selectedDisplayMode.Value.Value;

            // Use first device as reference if selected device returns no formats
            DeckLinkOutputDevice checkDevice = m_selectedDevice;
            // Each Where call runs one device query per dictionary entry on an MTA thread.
            var availableFormats = kPixelFormatDict
                .Where(pf => new MTAFunc<bool>(() => checkDevice.IsDisplayModeSupported(displayMode, pf.Value)).Value)
                .ToList();

            // As with display modes, the first device is only asked when the selected one reports
            // nothing at all.
            if (availableFormats.Count == 0 && m_firstDevice != null && m_firstDevice != m_selectedDevice) {
                Debug.LogEvent("Device " + m_selectedDevice.DisplayName + " returned no pixel formats, using formats from " + m_firstDevice.DisplayName);
                checkDevice = m_firstDevice;
                availableFormats = kPixelFormatDict
                    .Where(pf => new MTAFunc<bool>(() => checkDevice.IsDisplayModeSupported(displayMode, pf.Value)).Value)
                    .ToList();
            }

            // Log available pixel formats
            if (availableFormats.Count > 0) {
                string formatsList = string.Join(", ", availableFormats.Select(f => f.Key));
                Debug.LogEvent($"Available pixel formats ({availableFormats.Count}): {formatsList}");
            } else {
                Debug.LogEvent("No pixel formats available for selected mode");
            }

            comboBoxPixelFormat.ItemsSource = availableFormats;
            // The combo stores the _BMDPixelFormat from each pair as its value.
            comboBoxPixelFormat.SelectedValuePath = "Value";
            int bestIndex = -1;

            // First, try to restore pending pixel format from profile
            if (m_pendingPixelFormatRestore != null) {
                bestIndex = availableFormats.FindIndex(pf => pf.Value == m_pendingPixelFormatRestore.Value);
                if (bestIndex >= 0) {
                    Debug.LogEvent($"Restored pixel format: {m_pendingPixelFormatRestore.Value}");
                    m_pendingPixelFormatRestore = null;
                } else {
                    // Format not available
                    if (string.IsNullOrEmpty(m_pendingDeviceRestore)) {
                        // No pending device - we're finalizing on this device, give up and use default
                        Debug.LogEvent($"Saved pixel format {m_pendingPixelFormatRestore.Value} not available, using default");
                        m_pendingPixelFormatRestore = null;
                    } else {
                        // Pending device restore - keep the format pending for when user selects target device
                        Debug.LogEvent($"Saved pixel format {m_pendingPixelFormatRestore.Value} not available on this device, keeping pending for target device '{m_pendingDeviceRestore}'");
                    }
                }
            }

            // Fall back to default preferences if no saved format was applied
            if (bestIndex < 0) {
                bestIndex = availableFormats.FindIndex(pf => pf.Value == _BMDPixelFormat.bmdFormat8BitYUV);
            }
            if (bestIndex < 0) {
                bestIndex = availableFormats.FindIndex(pf => pf.Value == _BMDPixelFormat.bmdFormat8BitARGB);
            }

            if (bestIndex >= 0) {
                comboBoxPixelFormat.SelectedIndex = bestIndex;
            } else if (availableFormats.Count > 0) {
                comboBoxPixelFormat.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A non-null m_playbackCancel is what marks playback as running. It is set only after
        /// StartRunning succeeds and is cleared in the finally block below.
        /// </summary>
        private async void TogglePlayback() {
            if (m_playbackCancel != null) {
                Debug.LogEvent("User stopped playback");
                m_userWantsRunning = false;
                m_stoppedForResolve = false;
                m_playbackCancel.Cancel();
            } else {
                if (m_selectedDevice == null) {
                    Debug.LogError("Cannot start - no device selected");
                    return;
                }

                // Check if Resolve is already running - if so, block start
                if (m_resolveAware && IsResolveRunning()) {
                    Debug.LogEvent("Start blocked - Resolve is running");
                    m_userWantsRunning = true; // Track that user wants to run
                    m_resolveIsRunning = true;
                    m_stoppedForResolve = true;
                    ButtonStartStop.Content = kButtonResolveRunningText;
                    ButtonStartStop.Style = (Style)FindResource(kButtonDisabledStyleKey);
                    return;
                }

                // Normal start - user wants to run
                m_userWantsRunning = true;

                try {
                    // Pre-flight check: ensure device is active before attempting start
                    bool deviceActive = new MTAFunc<bool>(() => DeckLinkDeviceTools.IsDeviceActive(m_selectedDevice.DeckLink)).Value;
                    if (!deviceActive) {
                        Debug.LogError("Cannot start - " + m_selectedDevice.DisplayName + " is not active. Try selecting a different SDI port or check link configuration in Desktop Video Setup.");
                        MessageBox.Show("Cannot start playback on " + m_selectedDevice.DisplayName + ".\n\nThis SDI port is not currently active. On multi-port cards like the DeckLink 8K Pro, only certain ports may be available depending on the link configuration.\n\nTry selecting a different SDI port, or check the link configuration in Blackmagic Desktop Video Setup.", "Device Not Available", MessageBoxButton.OK, MessageBoxImage.Warning);
                        m_userWantsRunning = false;
                        return;
                    }

                    Debug.LogEvent("Starting playback on " + m_selectedDevice.DisplayName);
                    ButtonStartStop.Content = kButtonStopText;
                    ButtonStartStop.Style = (Style)FindResource(kButtonStopStyleKey);

                    // Update overlay to show we're starting
                    stoppedOverlayText.Text = "Starting...";
                    StartWaveAnimation();

                    // Clear preview buffer (before playback starts)
                    ClearPreviewBuffer();

                    // Allow UI to render before starting playback (which may block briefly)
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);

                    // Handlers are attached before StartRunning so that no callback from the
                    // device is missed. On failure they are detached again with matching
                    // delegates.
                    m_selectedDevice.ScheduledFrameCompleted += new EventHandler<DeckLinkScheduledFrameCompletedEventArgs>(ScheduledFrameCompleted);
                    m_selectedDevice.RenderAudioSamples += new EventHandler<DeckLinkRenderAudioSamplesEventArgs>(WriteNextAudioSamples);

                    if (!StartRunning()) {
                        Debug.LogError("StartRunning failed - aborting playback");
                        m_userWantsRunning = false;
                        m_selectedDevice.ScheduledFrameCompleted -= new EventHandler<DeckLinkScheduledFrameCompletedEventArgs>(ScheduledFrameCompleted);
                        m_selectedDevice.RenderAudioSamples -= new EventHandler<DeckLinkRenderAudioSamplesEventArgs>(WriteNextAudioSamples);
                        ButtonStartStop.Content = kButtonStartText;
                        ButtonStartStop.Style = (Style)FindResource(kButtonStartStyleKey);
                        stoppedOverlayText.Text = "Stopped";
                        stoppedOverlay.Visibility = Visibility.Visible;
                        StopWaveAnimation();
                        return;
                    }

                    // Hide overlay now that playback has started
                    stoppedOverlay.Visibility = Visibility.Collapsed;
                    StopWaveAnimation();

                    uint videoWaterLevel = new MTAFunc<uint>(() => m_selectedDevice.VideoWaterLevel).Value;
                    int semaphoreInitialCount = (int)videoWaterLevel;
                    // The semaphore starts with one slot per frame at the water level and allows
                    // at most twice that plus 2. For example, a water level of 3 gives an initial
                    // count of 3 and a maximum of 8.
                    int semaphoreMaxCount = semaphoreInitialCount * 2 + 2;
                    m_scheduleFrameSemaphore = new SemaphoreSlim(semaphoreInitialCount, semaphoreMaxCount);
                    // These sources are created only after a successful start, so a failed start
                    // leaves m_playbackCancel null and the window counts as stopped.
                    m_playbackCancel = new CancellationTokenSource();
                    m_deviceRemovedCancel = new CancellationTokenSource();
                    m_profileChangingCancel = new CancellationTokenSource();
                    m_windowClosingCancel = new CancellationTokenSource();
                    // Returns when any of the four tokens cancels. The finally block then tears
                    // everything down, whether the exit was normal or an exception.
                    await TaskPlayback(m_playbackCancel.Token, m_deviceRemovedCancel.Token, m_profileChangingCancel.Token, m_windowClosingCancel.Token);
                }
                catch (OperationCanceledException) {
                    // Playback was cancelled - this is normal
                    if (m_showFpsOverlay) {
                        Debug.LogEvent("Playback cancelled");
                    }
                }
                finally {
                    if (m_showFpsOverlay) {
                        Debug.LogEvent("Playback stopped - cleaning up");
                    }
                    m_playbackCancel?.Dispose();
                    m_playbackCancel = null;
                    m_deviceRemovedCancel?.Dispose();
                    m_deviceRemovedCancel = null;
                    m_profileChangingCancel?.Dispose();
                    m_profileChangingCancel = null;
                    m_windowClosingCancel?.Dispose();
                    m_windowClosingCancel = null;
                    m_scheduleFrameSemaphore?.Dispose();
                    m_scheduleFrameSemaphore = null;
                    // Unsubscribing with new delegates works because delegate equality compares
                    // the target and the method.
                    if (m_selectedDevice != null) {
                        m_selectedDevice.ScheduledFrameCompleted -= new EventHandler<DeckLinkScheduledFrameCompletedEventArgs>(ScheduledFrameCompleted);
                        m_selectedDevice.RenderAudioSamples -= new EventHandler<DeckLinkRenderAudioSamplesEventArgs>(WriteNextAudioSamples);
                        // Use MTAAction to call the COM object from an MTA thread
                        new MTAAction(() => {
                            m_selectedDevice.StopPlayback();
                        });
                    }
                    // Stop and cleanup screen capture thread
                    if (m_screenCaptureThread != null) {
                        m_screenCaptureRunning = false;
                        m_mouseTrackMode = false;  // Stop mouse track mode
                        m_panoramicMode = false;   // Stop panoramic mode
                        m_screenCaptureThread.Join(2000); // Wait up to 2 seconds
                        m_screenCaptureThread = null;
                    }
                    // Cleanup mouse track
                    if (m_mouseTrackTimer != null) {
                        m_mouseTrackTimer.Stop();
                        m_mouseTrackTimer.Dispose();
                        m_mouseTrackTimer = null;
                    }
                    m_mouseTrackCurrentMonitor = -1;

                    // Reset fade-then-swap flag
                    m_activeScreenSwapping = false;

                    // Reset Active Screen animation state
                    lock (m_animationLock) {
                        m_activeScreenAnimating = false;
                        m_animationPending = false;
                        m_animationStopwatch?.Stop();
                        m_animationOldFrameBuffer = null;
                        m_animationNewFrameBuffer = null;
                        m_animationHasNewFrame = false;
                        m_lastCapturedFrame = null;
                    }

                    // Cleanup previous capture and DXGI resources
                    if (m_previousCapture != null) {
                        m_previousCapture.Dispose();
                        m_previousCapture = null;
                    }
                    if (m_screenCaptureDXGI != null) {
                        m_screenCaptureDXGI.Dispose();
                        m_screenCaptureDXGI = null;
                    }
                    if (m_screenCaptureDXGI2 != null) {
                        m_screenCaptureDXGI2.Dispose();
                        m_screenCaptureDXGI2 = null;
                    }
                    if (m_screenCaptureDXGI3 != null) {
                        m_screenCaptureDXGI3.Dispose();
                        m_screenCaptureDXGI3 = null;
                    }
                    if (m_screenCaptureDXGI4 != null) {
                        m_screenCaptureDXGI4.Dispose();
                        m_screenCaptureDXGI4 = null;
                    }
                    // Cleanup multi-monitor buffers
                    m_multiMonitorBuffer1 = null;
                    m_multiMonitorBuffer2 = null;
                    m_multiMonitorBuffer3 = null;
                    m_multiMonitorBuffer4 = null;
                    // Cleanup and release panoramic capture instances
                    if (m_panoramicCaptures != null) {
                        foreach (var capture in m_panoramicCaptures) {
                            capture?.Dispose();
                        }
                        m_panoramicCaptures = null;
                    }
                    // Reset panoramic cache
                    m_panoramicMonitorsSorted = null;
                    m_panoramicCompositeBuffer = null;
                    // The audio buffer is native memory, so it must be freed here and the pointer
                    // zeroed. Otherwise it leaks, or a later pass frees it twice.
                    if (m_audioBuffer != IntPtr.Zero) {
                        Marshal.FreeCoTaskMem(m_audioBuffer);
                        m_audioBuffer = IntPtr.Zero;
                    }
                    m_videoFrameBlack = null;
                    m_videoFrameBars = null;
                    m_videoFrameSMPTEBars = null;
                    m_videoFrameWhite = null;
                    m_videoFrameCircle = null;
                    m_videoFrameBorderOverlay = null;
                    m_videoFrameBorderCrossOverlay = null;
                    m_videoFrameResolutionMatrix = null;
                    // Reset screen capture buffers
                    m_videoFrameScreenCapture = null;
                    m_videoFrameScreenCaptureRGB = null;
                    m_yuvConverter = null;
                    m_needsYUVConversion = false;

                    // Restore button to appropriate state based on whether this was a Resolve-initiated stop
                    // If m_stoppedForResolve is still true, we want to keep showing the disabled "Resolve Running" state
                    // If user manually stopped, show normal "Start" button
                    if (m_stoppedForResolve) {
                        ButtonStartStop.Content = kButtonResolveRunningText;
                        ButtonStartStop.Style = (Style)FindResource(kButtonDisabledStyleKey);
                    } else {
                        ButtonStartStop.Content = kButtonStartText;
                        ButtonStartStop.Style = (Style)FindResource(kButtonStartStyleKey);
                    }
                    StopWaveAnimation();
                    stoppedOverlayText.Text = "Stopped";
                    stoppedOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Restarts playback if currently running (safely handles stop/start cycle).
        /// Useful when configuration changes require restarting output.
        /// </summary>
        private async void RestartPlaybackIfRunning() {
            // Cancels playback, then polls until TogglePlayback's finally block has cleared
            // m_playbackCancel. Playback is started again only if that happens before the count
            // runs out; otherwise it stays stopped.
            if (m_playbackCancel != null) {
                m_playbackCancel.Cancel();
                // Wait for the playback task to properly exit
                int timeout = kOutputSignalLoadedImage;
                while (m_playbackCancel != null && timeout > 0) {
                    await Task.Delay(kOutputSignalLoadedImage);
                    timeout--;
                }
                if (m_playbackCancel == null) {
                    TogglePlayback();
                }
            }
        }

        #endregion

        private void ButtonStartStop_Click(object sender, RoutedEventArgs e) {
            TogglePlayback();
        }

        /// <summary>
        /// Shows in the preview's context menu only the settings the selected signal uses: the
        /// capture settings for capture signals, the layout and scaling of the multi-monitor
        /// composites, and the transition and pan settings of Active Screen and Panoramic.
        /// </summary>
        private void UpdatePreviewContextMenuVisibility() {
            int signal = comboBoxSignal.SelectedValue is int value ? value : -1;
            bool multiMonitor = signal >= kOutputSignalMultiMonitor12 && signal <= kOutputSignalMultiMonitor1234;
            bool capture = signal >= kOutputSignalScreenCaptureBase || multiMonitor || signal == kOutputSignalMouseTrack || signal == kOutputSignalPanoramicScreen;

            void Show(object item, bool visible) => ((MenuItem)item).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            Show(menuItemCaptureCursor, capture);
            Show(menuItemCaptureModeGPU.Parent, capture);
            Show(menuItemDeckLinkQualityBilinear.Parent, capture);
            Show(menuItemLayoutRow.Parent, multiMonitor);
            Show(menuItemMMScalingBilinear.Parent, multiMonitor);
            Show(menuItemTransition500.Parent, signal == kOutputSignalMouseTrack);
            Show(menuItemPanoramicTransition500.Parent, signal == kOutputSignalPanoramicScreen);
            Show(menuItemPanoramicThreshold0.Parent, signal == kOutputSignalPanoramicScreen);
        }
    }
}
