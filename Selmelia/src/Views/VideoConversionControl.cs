/*
 * Hosts the video-conversion tab: it collects video files from drops or a file dialog, keeps them
 * in an observable list bound to the list view, and picks the target format from user settings.
 * Dropped files go to a file router first. Archives are extracted and other file kinds are queued
 * on other tabs, and only files meant for video conversion reach LoadFiles. LoadFiles fills the
 * list, selects and previews the last added file, and can start conversion straight after a drop.
 * The shared flags isProcessing and isUpscaling block drops, clicks and list-selection handling
 * while work runs. It probes pixel formats with FFprobe or FFmpeg child processes to detect alpha
 * channels, and switches between a compact and a full layout at a width of 400.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Selmelia.Utilities;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class VideoConversionControl : UserControl
    {
        /// <summary>
        /// Looks up the localized text for key, and runs string.Format only when arguments are
        /// given. For example, T("{0} videos loaded", 3) fills the translated template with 3,
        /// while T("Video Files") returns the translation unchanged, so braces in it are kept as
        /// they are.
        /// </summary>
        private string T(string key, params object[] args)
        {
            string translated = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }
        
        /// <summary>
        /// Path of the file shown in the preview and info line. LoadFiles and the list selection
        /// handler set it together with originalFileSize.
        /// </summary>
        private string selectedFilePath; 
        /// <summary>
        /// Byte size of selectedFilePath, copied from its list item and shown by
        /// UpdateFileInfoDisplay.
        /// </summary>
        private long originalFileSize;   
        /// <summary>
        /// While this or isUpscaling is true, drag effects become None, and drops and drop-area
        /// clicks are ignored. While it is true the list selection handler also does nothing.
        /// </summary>
        private bool isProcessing;
        private bool isUpscaling;

        // Track the currently active upscale batch so it can be cancelled.
        private CancellationTokenSource _upscaleCts;

        // User experience enhancement mode toggle.
        private bool _isEnhancementMode = false;
        private bool _isIconAnimating = false;

        private DispatcherTimer conversionTimer;
        private int dotCount;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Snapshot of the convert button's initial background, taken in the constructor after
        /// LoadVideoOptions has run.
        /// </summary>
        private Brush _originalConvertButtonBackground;
        private string _originalConvertButtonText;
        /// <summary>
        /// Set only around the programmatic list selection in LoadFiles, so
        /// lvVideoFiles_SelectionChanged does not preview the same file a second time.
        /// </summary>
        private bool _suppressSelectionChangedPreview;

        // Video playback state
        private DispatcherTimer _videoPlaybackTimer;
        /// <summary>
        /// Playback state for the media preview; _videoPlaybackTimer ticks every 250 ms once the
        /// constructor has built it.
        /// </summary>
        private bool _isVideoPlaying;
        private bool _isSliderDragging;
        private bool _isLoopingFormat;
        /// <summary>
        /// Path of a temporary file used for looping previews; it is not created in the code shown
        /// here.
        /// </summary>
        private string _tempLoopPreviewPath;
        private const string VideoPlayIcon = "\uE768";
        private const string VideoPauseIcon = "\uE769";
        private TimeSpan? _knownVideoDuration;

        // Animated preview frames
        private List<BitmapSource> _animFrames;
        /// <summary>
        /// Decoded frames of an animated preview. IsVisibleChanged restarts _frameAnimTimer only
        /// when a looping format holds more than one frame.
        /// </summary>
        private DispatcherTimer _frameAnimTimer;
        private int _frameAnimIndex;
        private string _animFrameTempDir;
        private WriteableBitmap _animWriteableBitmap;

        /// <summary>
        /// True while the control is narrower than 400 units. Loaded and UserControl_SizeChanged
        /// set it, and UpdateFileListVisibility reads it.
        /// </summary>
        private bool isCompactMode;

        /// <summary>
        /// Returns a new list on every call, so a caller can change its copy without touching other
        /// callers or the supportedExtensions field, which holds the same entries in the same
        /// order.
        /// </summary>
        public static List<string> GetSupportedExtensions()
        {
            return new List<string> {
                ".mp4", ".avi", ".webm", ".mkv", ".mov", 
                ".wmv", ".flv", ".mpg", ".mpeg", ".mxf",
                ".ogv", ".3gp", ".m4v", ".ts", ".asf",
                ".vob", ".mpeg2", ".divx", ".webp", ".apng",
                ".gif", ".rmvb", ".f4v", ".mts", ".m2ts",
                ".rm", ".ogm", ".dv", ".3g2", ".fli",
                ".flc", ".mjpeg", ".amv", ".y4m", ".roq",
                ".smk", ".ivf", ".m2t", ".ogx", ".m2v",".ifo", ".bup", ".vro"
            };
        }

        // Only containers that the built-in media preview can play are previewed.
        private static bool SupportsPreviewPlayback(string filePath)
        {
            // A null or empty path, or a path with no extension such as "clip", cannot be
            // previewed.
            if (string.IsNullOrEmpty(filePath))
                return false;

            string extension = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(extension))
                return false;

            // Only the extension string, dot included, is checked against the
            // PreviewSupportedExtensions set; the file itself is not opened.
            return PreviewSupportedExtensions.Contains(extension);
        }

        /// <summary>
        /// Builds the format list and picks the default format before it hooks SelectionChanged, so
        /// this first selection does not write LastUsedVideoFileType back to settings.
        /// </summary>
        public VideoConversionControl()
        {
            InitializeComponent();

            // Settings are read once here; UpdateDefaultFormat reads them again later when the
            // default must change.
            var loadedSettingsForVideo = UserSettings.LoadSettings();
            
            // Two Loaded handlers are attached. This lambda sets the compact flag and the file
            // list visibility, and VideoConversionControl_Loaded does the layout and the hardware
            // probe.
            Loaded += (s, e) =>
            {
                isCompactMode = this.ActualWidth < 400;
                UpdateFileListVisibility();
            };
            Loaded += VideoConversionControl_Loaded;
            Unloaded += VideoConversionControl_Unloaded;
            IsVisibleChanged += VideoConversionControl_IsVisibleChanged;
            // This subscription is made in the constructor. Unloaded removes it and Loaded
            // makes it again, so a control that is unloaded and loaded again keeps getting
            // preview-setting changes.
            App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            // ItemsSource must be set before SelectVideoFormatOrFallback, because it looks up the
            // chosen item in videoFormats and assigns it to the box.
            cbToFormat.ItemsSource = videoFormats;
            string defaultFormat;
            // "Last Used" is a special setting value. It takes the last format the user picked, or
            // "MP4" when nothing has been saved yet.
            if (loadedSettingsForVideo.DefaultVideoFileType == "Last Used")
            {
                defaultFormat = string.IsNullOrEmpty(loadedSettingsForVideo.LastUsedVideoFileType) 
                    ? "MP4" 
                    : loadedSettingsForVideo.LastUsedVideoFileType;
            }
            else
            {
                defaultFormat = loadedSettingsForVideo.DefaultVideoFileType;
            }
            SelectVideoFormatOrFallback(defaultFormat);
            
            cbToFormat.IsEditable = true;
            cbToFormat.StaysOpenOnEdit = true;
            // Subscribed only after the initial selection, so from here on every selection change,
            // user or programmatic, is saved as the last used format.
            cbToFormat.SelectionChanged += CbToFormat_SelectionChanged;
            lvVideoFiles.ItemsSource = videoFiles;
            btnConvert.IsEnabled = false;
            
            LoadVideoOptions();
            // Taken after LoadVideoOptions so the snapshot holds the button's state after the
            // options are loaded.
            _originalConvertButtonBackground = btnConvert.Background;
            _originalConvertButtonText = btnConvert.Content.ToString();

            // Initialize timer for video playback position updates.
            _videoPlaybackTimer = new DispatcherTimer();
            // The playback timer is created stopped; only its 250 ms interval and tick handler are
            // set here.
            _videoPlaybackTimer.Interval = TimeSpan.FromMilliseconds(250);
            _videoPlaybackTimer.Tick += VideoPlaybackTimer_Tick;
        }

        /// <summary>
        /// Re-reads settings and applies the same "Last Used" and "MP4" fallback rules as the
        /// constructor. Because SelectionChanged is already hooked at this point, the chosen format
        /// is also written back as the last used one.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            SettingsData settings = UserSettings.LoadSettings();
            
            string defaultFormat;
            // If using "Last Used", get the most recently used format
            if (settings.DefaultVideoFileType == "Last Used")
            {
                defaultFormat = string.IsNullOrEmpty(settings.LastUsedVideoFileType) 
                    ? "MP4" 
                    : settings.LastUsedVideoFileType;
            }
            else
            {
                defaultFormat = settings.DefaultVideoFileType;
            }
            
            SelectVideoFormatOrFallback(defaultFormat);
        }

        /// <summary>
        /// Selects the requested format case-insensitively, so "prores" selects "ProRes". Otherwise
        /// it falls back to "MP4" for names in RemovedCodecTargets, or else to the first list
        /// entry, which is "MP4".
        /// </summary>
        private void SelectVideoFormatOrFallback(string requestedFormat)
        {
            var match = videoFormats.FirstOrDefault(format =>
                string.Equals(format, requestedFormat, StringComparison.OrdinalIgnoreCase));

            // A null request is checked against the set as an empty string, so Contains never gets
            // null.
            if (match == null && RemovedCodecTargets.Contains(requestedFormat ?? string.Empty))
            {
                match = "MP4";
            }

            if (match != null)
            {
                cbToFormat.SelectedItem = match;
            }
            else if (videoFormats.Any())
            {
                // Reached for names that are neither in videoFormats nor in RemovedCodecTargets;
                // index 0 is "MP4" as long as the list order stays as it is.
                cbToFormat.SelectedIndex = 0;
            }
        }
        
        /// <summary>
        /// Runs on every load, not just the first. It rebuilds the layout for the current width and
        /// starts the hardware probe only once, even though it awaits that probe.
        /// </summary>
        private async void VideoConversionControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps exactly one subscription. The
            // constructor already added one, and Unloaded removes it before a later load adds it
            // back.
            App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
            App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            // Same 400-unit threshold and DropArea sizes as UserControl_SizeChanged. This path
            // does not touch CompactButtonPanel or FormatPanel.
            isCompactMode = this.ActualWidth < 400;
            
            // Set initial visibility of title and convert button
            TitlePanel.Visibility = isCompactMode ? Visibility.Collapsed : Visibility.Visible;
            txtFileInfo.Visibility = isCompactMode ? Visibility.Collapsed : Visibility.Visible;
            btnConvert.Visibility = isCompactMode ? Visibility.Collapsed : Visibility.Visible;
            
            // Set initial margins based on window size
            if (isCompactMode)
            {
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(10);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
            }
            else
            {
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(16);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
            }

            // Hardware capabilities are refreshed on the first load only, so reloading the
            // control, for example when switching tabs, does not refresh them again.
            if (_hardwareCapabilitiesRefreshed) return;
            // The flag is set before the await, so a second Loaded that arrives while detection
            // runs returns early and does not start another probe.
            _hardwareCapabilitiesRefreshed = true;
            await RefreshHardwareCapabilitiesAsync();
        }

        /// <summary>
        /// Drops the static-event subscription so that App.PreviewSettingsChanged does not call
        /// into this control while it is unloaded.
        /// </summary>
        private void VideoConversionControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
        }

        /// <summary>
        /// With exactly one file queued, that file is previewed again whatever the selection is;
        /// otherwise the current selectedFilePath is used. With several files and no selection,
        /// nothing is refreshed.
        /// </summary>
        private void OnPreviewSettingsChanged()
        {
            if (videoFiles.Count == 1)
            {
                DisplayPreview(videoFiles.First().FilePath);
            }
            else if (!string.IsNullOrEmpty(selectedFilePath))
            {
                DisplayPreview(selectedFilePath);
            }
        }

        /// <summary>
        /// Pauses the frame animation while the tab is hidden and resumes it when the tab shows
        /// again. Nothing is disposed, so the frames stay in memory.
        /// </summary>
        private void VideoConversionControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isVisible = (bool)e.NewValue;

            if (isVisible)
            {
                // Resume animation when tab becomes visible
                if (_isLoopingFormat && _animFrames != null && _animFrames.Count > 1 && _frameAnimTimer != null)
                {
                    // Restarted only when all four checks pass: a looping format, a frames list,
                    // more than one frame, and an existing timer. A single still frame needs no
                    // timer.
                    _frameAnimTimer.Start();
                }
            }
            else
            {
                // Pause animation when tab is hidden (not destroyed) to save CPU
                if (_frameAnimTimer != null && _frameAnimTimer.IsEnabled)
                {
                    _frameAnimTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Returns true when the first video stream's pixel format looks like it has alpha. Any
        /// failure, such as a missing tool, a process error or an unreadable file, gives false and
        /// not an exception.
        /// </summary>
        private async Task<bool> HasAlphaChannelAsync(string filePath)
        {
            try
            {
                // ffprobe is looked for first next to ffmpeg, then by swapping the file name
                // inside ffmpeg's path. If neither exists, the slower FFmpeg-based fallback is
                // used.
                string ffmpegPath = Selmelia.Modules.VideoProcessor.FindFFmpegPath();
                string ffprobePath = Path.Combine(Path.GetDirectoryName(ffmpegPath), "ffprobe.exe");
                if (!File.Exists(ffprobePath))
                {
                    // Replace changes only the exact lowercase text "ffmpeg.exe"; any other path
                    // stays the same and then fails the File.Exists check below.
                    ffprobePath = ffmpegPath.Replace("ffmpeg.exe", "ffprobe.exe");
                }
                
                if (!File.Exists(ffprobePath))
                {
                    // Fallback: use ffmpeg to probe stream info
                    return await HasAlphaChannelViaFFmpegAsync(filePath, ffmpegPath);
                }
                
                // Backslashes become forward slashes before the path is passed to FFmpeg;
                // ArgumentList passes each argument separately, so spaces in the path need no
                // quoting.
                string filePathForwardSlash = filePath.Replace("\\", "/");
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffprobePath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Asks for the pix_fmt of stream v:0 only, as bare CSV, so a result such as
                // "yuva420p" is the whole output apart from whitespace.
                foreach (var argument in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=pix_fmt", "-of", "csv=p=0", filePathForwardSlash })
                {
                    startInfo.ArgumentList.Add(argument);
                }
                
                using (var process = ExternalProcessManager.Start(startInfo, "FFprobe alpha detection"))
                {
                    // Both redirected streams are read to the end before waiting for exit, so a
                    // full pipe buffer cannot stall the child process.
                    string output = await process.StandardOutput.ReadToEndAsync();
                    await process.StandardError.ReadToEndAsync(); // consume
                    await process.WaitForExitAsync();
                    // Trimmed and lowercased before matching, so "YUVA420P\r\n" and "yuva420p" are
                    // treated alike.
                    string pixFmt = output.Trim().ToLowerInvariant();
                    
                    // Matching is by substring. For example, "yuva420p" matches "yuva" and "rgba"
                    // matches directly, while "yuv420p" matches none of the patterns. Palette
                    // format "pal8" counts only as an exact match.
                    bool isAlphaFormat = !string.IsNullOrEmpty(pixFmt) && (
                        pixFmt.Contains("yuva") ||
                        pixFmt.Contains("rgba") ||
                        pixFmt.Contains("argb") ||
                        pixFmt.Contains("bgra") ||
                        pixFmt.Contains("abgr") ||
                        pixFmt.Contains("gbra") ||
                        pixFmt.Contains("ya") ||
                        pixFmt == "pal8" ||
                        pixFmt.Contains("ayuv")
                    );
                    
                    return isAlphaFormat;
                }
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Fallback probe: FFmpeg decodes the input to the null muxer, and its stderr log, which
        /// lists the stream's pixel format, is searched for alpha format names.
        /// </summary>
        private async Task<bool> HasAlphaChannelViaFFmpegAsync(string filePath, string ffmpegPath)
        {
            try
            {
                string filePathForwardSlash = filePath.Replace("\\", "/");
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                foreach (var argument in new[] { "-i", filePathForwardSlash, "-f", "null", "-" })
                {
                    startInfo.ArgumentList.Add(argument);
                }
                
                using (var process = ExternalProcessManager.Start(startInfo, "FFmpeg alpha detection"))
                {
                    // ReadToEndAsync returns only when stderr closes, so the whole log is gathered
                    // before any matching is done.
                    string output = await process.StandardError.ReadToEndAsync();
                    // Kill is tried afterwards; if the process has already exited, the resulting
                    // exception is ignored.
                    try { process.Kill(); } catch { /* ignore */ }
                    
                    // The search covers the whole lowercased log and not just the stream line.
                    // Unlike the ffprobe path, "ya" and "pal8" are not checked here.
                    string outputLower = output.ToLowerInvariant();
                    return outputLower.Contains("yuva") ||
                           outputLower.Contains("rgba") ||
                           outputLower.Contains("argb") ||
                           outputLower.Contains("bgra") ||
                           outputLower.Contains("abgr") ||
                           outputLower.Contains("gbra") ||
                           outputLower.Contains("ayuv");
                }
            }
            catch
            {
                return false;
            }
        }

        // ---- Hardware encoder integration ----
        private HardwareEncoderCapabilities _hardwareCapabilities;
        /// <summary>
        /// Set by VideoConversionControl_Loaded so hardware detection runs only once for each
        /// control instance.
        /// </summary>
        private bool _hardwareCapabilitiesRefreshed;

        /// <summary>
        /// Stores the detected encoder capabilities. If detection throws, the field is set to null,
        /// so code that reads it must handle null.
        /// </summary>
        private async Task RefreshHardwareCapabilitiesAsync()
        {
            try
            {
                _hardwareCapabilities = await HardwareEncoderDetector.GetCapabilitiesAsync(false);
            }
            catch (Exception )
            {
                _hardwareCapabilities = null;
            }
        }

        /// <summary>
        /// Rebuilds the layout whenever the width crosses 400 units in either direction; the
        /// DropArea sizes match those set by VideoConversionControl_Loaded.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Switch to compact mode when the window is too narrow for the full layout
            if (e.NewSize.Width < 400)
            {
                // Window is too narrow - switch to compact mode
                isCompactMode = true;
                
                // Hide title and convert button
                TitlePanel.Visibility = Visibility.Collapsed;
                txtFileInfo.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                
                // Show file list if we have files
                UpdateFileListVisibility();
                
                // Show compact buttons
                CompactButtonPanel.Visibility = Visibility.Visible;
                // The compact panel copies the convert button's enabled state only at the moment
                // of switching; later changes to btnConvert are not mirrored here.
                CompactButtonPanel.IsEnabled = btnConvert.IsEnabled;
                
                // Adjust layout
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(10);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                // Window is wide enough - switch to normal mode
                isCompactMode = false;
                UpdateFileListVisibility();
                
                // Show title and convert button
                TitlePanel.Visibility = Visibility.Visible;
                txtFileInfo.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                
                // Hide compact buttons
                CompactButtonPanel.Visibility = Visibility.Collapsed;
                
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(16);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }
        }

        /// <summary>
        /// Lowercases the source and target and looks up the target's extension, but returns true
        /// for every pair. As a result, the format filter in UpdateConversionOptions keeps every
        /// entry of videoFormats.
        /// </summary>
        private bool CanConvert(string sourceExtension, string targetFormat)
        {
            // TrimStart removes the leading dot, so ".MKV" becomes "mkv"; callers must pass a
            // non-null extension and format.
            sourceExtension = sourceExtension.TrimStart('.').ToLowerInvariant();
            targetFormat = targetFormat.ToLowerInvariant();
            string targetExtension = GetFileExtensionForFormat(targetFormat).TrimStart('.').ToLowerInvariant();

            // FFmpeg supports nearly all video containers as input, and the app already
            // advertises all of these extensions for dragging and queuing.
            return true;
        }

        /// <summary>
        /// Adds a successful conversion to the history with sizes before and after. Nothing is
        /// logged if the output file is missing, and errors are swallowed so a history failure does
        /// not affect the conversion result.
        /// </summary>
        private void LogVideoConversionHistory(VideoFileItem file, string outputPath, string toFormat, bool replaceOriginal)
        {
            try
            {
                var outputInfo = new FileInfo(outputPath);
                // The output size comes from the file on disk, so the check has to run after the
                // converter has finished writing it.
                if (!outputInfo.Exists) return;

                // The extension is turned into an upper-case name without the dot, e.g. "clip.mkv"
                // gives "MKV"; a path with no extension gives an empty string.
                string fromFormat = Path.GetExtension(file.FilePath)?.TrimStart('.')?.ToUpperInvariant() ?? string.Empty;
                string targetFormat = toFormat?.TrimStart('.')?.ToUpperInvariant() ?? string.Empty;

                ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                {
                    FileName = Path.GetFileName(file.FilePath),
                    OriginalPath = file.FilePath,
                    OutputPath = outputPath,
                    OriginalSize = file.OriginalSize,
                    NewSize = outputInfo.Length,
                    TimeStamp = DateTime.Now,
                    ConversionType = "Video",
                    FromFormat = fromFormat,
                    ToFormat = targetFormat,
                    WasReplaced = replaceOriginal,
                    Status = "Success"
                });
            }
            catch (Exception )
            {
            }
        }

        /// <summary>
        /// Maps a format name to the output file extension. Codec names map to their container,
        /// e.g. "HEVC", "AV1" and "H264" map to ".mp4", "ProRes" to ".mov" and "APNG" to ".png".
        /// </summary>
        private string GetFileExtensionForFormat(string format)
        {
            // The lookup is case-insensitive because the name is lowercased first, so the "ProRes"
            // and "DNxHD" entries of videoFormats reach their cases.
            format = format.ToLowerInvariant();
            switch (format)
            {
                case "hevc":
                case "h265":
                case "h.265":
                case "265":
                    return ".mp4";
                case "webm":
                case "vp-9":
                case "vp9":
                    return ".webm";
                case "av1":
                    return ".mp4";
                case "gif":
                    return ".gif";
                case "webp":
                    return ".webp";
                case "apng":
                    return ".png";
                case "prores":
                    return ".mov";
                case "xavc":
                case "dnxhd":
                case "dnxhr":
                    return ".mxf";
                case "h264":
                case "h.264":
                    return ".mp4";
                case "ogv":
                case "ogg":
                case "theora":
                    return ".ogv";
                case "mpeg":
                case "mpeg2":
                case "mpg":
                    return ".mpg";
                case "divx":
                    return ".avi";
                case "3gp":
                case "3g2":
                    return ".3gp";
                case "flv":
                case "f4v":
                    return ".flv";
                case "m2ts":
                case "mts":
                case "ts":
                    return ".ts";
                case "vob":
                    return ".vob";
                default:
                    // Names not listed map to themselves as an extension, e.g. "MKV" gives ".mkv"
                    // and "M4V" gives ".m4v".
                    return "." + format;
            }
        }

        /// <summary>
        /// Display names for the target-format box. Order matters, because index 0 ("MP4") is the
        /// fallback selection in several places.
        /// </summary>
        private readonly List<string> videoFormats = new()
        {
            "MP4", "AVI", "WEBM", "MKV", "MOV", 
            "WMV", "FLV", "ProRes", "DNxHD", "DNxHR", 
            "XAVC", "GIF", "OGV", "3GP", "M4V",
            "TS", "ASF", "VOB", "MPEG2", "DIVX",
            "WebP", "APNG", "RMVB", "F4V", "MTS",
            "M2TS", "RM", "OGM", "DV", "3G2",
            "FLI", "FLC", "MJPEG", "AMV", "Y4M", "ROQ",
            "SMK", "IVF", "M2T"
        };
        /// <summary>
        /// Extensions accepted by LoadFiles and listed in the open-file filter. Entries are
        /// lowercase because LoadFiles lowercases each file's extension before the case-sensitive
        /// Contains check.
        /// </summary>
        public readonly List<string> supportedExtensions = new()
        {
            ".mp4", ".avi", ".webm", ".mkv", ".mov",
            ".wmv", ".flv", ".mpg", ".mpeg", ".mxf", ".ogv", ".3gp",
            ".m4v", ".ts", ".asf", ".vob", ".mpeg2", ".divx", ".webp", ".apng", ".gif", ".rmvb", ".f4v",
            ".mts", ".m2ts", ".rm", ".ogm", ".dv", ".3g2", ".fli", ".flc",
            ".mjpeg", ".amv", ".y4m", ".roq", ".smk", ".ivf", ".m2t",".ogx", ".m2v", ".ifo", ".bup", ".vro"
        };

        /// <summary>
        /// Backs lvVideoFiles; entries are unique by path, compared case-insensitively, because
        /// LoadFiles skips duplicates.
        /// </summary>
        ObservableCollection<VideoFileItem> videoFiles = new();
        VideoConversionOptions videoOptions = new VideoConversionOptions();

        /// <summary>
        /// Rebuilds the target-format list for the selected file. Because CanConvert always returns
        /// true, the list holds all formats, and the selection changes only when the current one is
        /// missing.
        /// </summary>
        private void UpdateConversionOptions()
        {
            // Get source file format and filter available output formats
            if (!string.IsNullOrEmpty(selectedFilePath))
            {
                // Extension without the dot and in lowercase, e.g. "C:\v\clip.WEBM" gives "webm",
                // which is later compared with "WEBM".
                string sourceExt = System.IO.Path.GetExtension(selectedFilePath).TrimStart('.').ToLowerInvariant();
                
                // Filter available target formats based on source file
                var availableFormats = videoFormats.Where(format => CanConvert(sourceExt, format)).ToList();
                
                // Update the dropdown with compatible formats
                if (availableFormats.Any())
                {
                    cbToFormat.ItemsSource = availableFormats;
                    
                    // Maintain current selection if possible, otherwise set to first available
                    if (cbToFormat.SelectedItem == null || !availableFormats.Contains(cbToFormat.SelectedItem.ToString()))
                    {
                        // Special case: Prefer converting to the same format as source 
                        string sourceFormatUpper = sourceExt.ToUpperInvariant();
                        // The source's own format is preferred: "clip.webm" selects "WEBM". A
                        // ".mpg" source has no "MPG" entry, so it falls back to index 0.
                        int sameFormatIndex = availableFormats.FindIndex(f => f.Equals(sourceFormatUpper, StringComparison.OrdinalIgnoreCase));
                        
                        if (sameFormatIndex >= 0)
                        {
                            cbToFormat.SelectedIndex = sameFormatIndex;
                        }
                        else
                        {
                            cbToFormat.SelectedIndex = 0;
                        }
                    }
                }
                else
                {
                    // No formats are compatible, show empty list
                    cbToFormat.ItemsSource = availableFormats;
                    // Only reached if no format passes CanConvert; the convert button is disabled
                    // because the list is empty.
                    btnConvert.IsEnabled = false;
                }
            }
            else
            {
                // No file selected, show all formats
                cbToFormat.ItemsSource = videoFormats;
                if (videoFormats.Any())
                {
                    cbToFormat.SelectedIndex = 0;
                }
            }
        }
        
        /// <summary>
        /// Shows "name | original size → new size" once the matching list item is processed and has
        /// a size. Otherwise it shows "→ ---". With no selection the previous text is left
        /// unchanged.
        /// </summary>
        private void UpdateFileInfoDisplay()
        {
            if (!string.IsNullOrEmpty(selectedFilePath))
            {
                string fileName = Path.GetFileName(selectedFilePath);
                string originalSizeText = FormatBytes(originalFileSize);
                
                // Find the corresponding file item in the list
                var fileItem = videoFiles.FirstOrDefault(v => v.FilePath.Equals(selectedFilePath, StringComparison.OrdinalIgnoreCase));

                
                // The list item is found by path with a case-insensitive match, the same rule
                // LoadFiles uses for duplicates.
                if (fileItem != null && fileItem.IsProcessed && !string.IsNullOrEmpty(fileItem.NewSize))
                {
                    // Show original and converted sizes
                    txtFileInfo.Text = $"{fileName} | {originalSizeText} → {fileItem.NewSize}";
                }
                else
                {
                    // Show just the original size
                    txtFileInfo.Text = fileName + " | " + originalSizeText + " → ---";
                }
            }
        }

        /// <summary>
        /// Saves each non-null selection as LastUsedVideoFileType and refreshes the convert button
        /// for the selected file. Sender and event args are not used, so the list handler calls it
        /// with nulls.
        /// </summary>
        private void CbToFormat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When user changes format, record the last used format for future reference
            var selectedFormat = cbToFormat.SelectedItem as string;
            if (selectedFormat != null)
            {
                // Settings are loaded and saved on every change, so one selection writes the
                // settings file once.
                var settings = UserSettings.LoadSettings();
                settings.LastUsedVideoFileType = selectedFormat;
                UserSettings.SaveSettings(settings);
            }
            
            // Update convert button state when format changes
            if (!string.IsNullOrEmpty(selectedFilePath))
            {
                string sourceExt = System.IO.Path.GetExtension(selectedFilePath).TrimStart('.').ToLower();
                string targetFormat = (cbToFormat.SelectedItem as string)?.ToLower();
                // The button is enabled only when a target is selected; CanConvert adds no further
                // limit.
                btnConvert.IsEnabled = !string.IsNullOrEmpty(targetFormat) && CanConvert(sourceExt, targetFormat);
            }
        }

        /// <summary>
        /// Drags show Copy only for file drops, and only while no conversion or upscale is running.
        /// </summary>
        public void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = isProcessing || isUpscaling
                ? DragDropEffects.None
                : (e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None);
            e.Handled = true;
        }

        public void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        public void DropArea_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = isProcessing || isUpscaling
                ? DragDropEffects.None
                : (e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy
                    : DragDropEffects.None);
            e.Handled = true;
        }

        /// <summary>
        /// Ignored while busy. Otherwise the dropped paths are split by target tab, archives are
        /// extracted first, files for other tabs are queued, and the remainder is loaded here.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (isProcessing || isUpscaling) return;
            
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileDrop data is the array of full paths of the dropped items.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                
                // Route dropped files to correct tabs
                var routedFiles = FileTypeRouter.RouteFiles(files, "VideoConversion", true);
                
                // Handle archive extraction first
                if (routedFiles.TryGetValue("_ExtractAndRoute", out var archivesToExtract) && archivesToExtract.Count > 0)
                {
                    // Archive extraction is awaited before the other routed groups are handled.
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        await mainWindow.ExtractAndRouteArchivesAsync(archivesToExtract);
                    }
                }
                
                // Queue files to other tabs
                string currentTab = null;
                int maxCount = 0;
                // Every group meant for another tab is queued. The tab with the most files is
                // remembered; on a tie the key met first in enumeration order wins, because only a
                // strictly larger count replaces it.
                foreach (var kvp in routedFiles)
                {
                    if (kvp.Key != "VideoConversion" && kvp.Key != "_ExtractAndRoute" && kvp.Value.Count > 0)
                    {
                        var mainWindow = Application.Current.MainWindow as MainWindow;
                        if (mainWindow != null)
                        {
                            mainWindow.QueueFilesForTab(kvp.Key, kvp.Value);
                        }
                        if (kvp.Value.Count > maxCount)
                        {
                            maxCount = kvp.Value.Count;
                            currentTab = kvp.Key;
                        }
                    }
                }
                
                // Load video files for this tab
                if (routedFiles.TryGetValue("VideoConversion", out var tabFiles) && tabFiles.Count > 0)
                {
                    // Passing triggeredByDrop lets LoadFiles start auto-conversion when the
                    // setting is on.
                    LoadFiles(tabFiles.ToArray(), triggeredByDrop: true);
                }
                else if (currentTab != null)
                {
                    // The view moves to another tab only when this drop held no video files for
                    // this tab.
                    var mainWindow = Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                        mainWindow.SwitchToTab(currentTab);
                }
            }
        }

        /// <summary>
        /// Opens the file picker on a click in the drop area, but not while busy, not when several
        /// files are queued, and not when the click lands on the playback controls of a single-file
        /// preview.
        /// </summary>
        public void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isProcessing || isUpscaling) return;
            // Don't open file dialog when multiple files are loaded or when clicking on controls
            if (videoFiles.Count > 1) return;
            if (videoFiles.Count == 1 && mediaPreview.Visibility == Visibility.Visible)
            {
                // Only open file dialog if click wasn't on the video controls
                var originalSource = e.OriginalSource as DependencyObject;
                if (originalSource != null)
                {
                    // Walk up the visual tree to check if click was on controls
                    DependencyObject current = originalSource;
                    // Walks up from the clicked element toward DropArea; if any ancestor is one of
                    // the video controls, the click is meant for playback and is ignored.
                    while (current != null && current != DropArea)
                    {
                        if (current == videoControls || current == sliderVideoPosition || 
                            current == btnVideoPlayPause || current == txtVideoTime)
                        {
                            return; // Click was on a control, don't open file dialog
                        }
                        current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                    }
                }
            }
            // Builds a filter such as "Video Files|*.mp4;*.avi;…|All Files|*.*" from
            // supportedExtensions, with localized labels.
            var openFileDialog = new OpenFileDialog
            {
                Filter = $"{T("Video Files")}|{string.Join(";", supportedExtensions.Select(ext => "*" + ext))}|{T("All Files")}|*.*",
                Multiselect = true
            };
            if (openFileDialog.ShowDialog() == true)
            {
                LoadFiles(openFileDialog.FileNames);
            }
        }


        /// <summary>
        /// Adds new, existing, supported files to the list, selects and previews the last one
        /// added, reports skipped formats, and can start conversion after a drop. The drop area is
        /// disabled for 0.5 s each time, so repeated drops arrive spaced out.
        /// </summary>
        public async void LoadFiles(string[] filePaths, bool triggeredByDrop = false)
        {
            // Every exit path starts the timer, including the free-tier early return, so the drop
            // area is always re-enabled.
            var dropArea = FindName("DropArea") as UIElement;
            if (dropArea != null) dropArea.IsEnabled = false;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
            timer.Tick += (s, e) => {
                if (dropArea != null) dropArea.IsEnabled = true;
                timer.Stop();
            };
            
            // Free-tier multi-file guard
            if (LicenseGuard.IsFree && (videoFiles.Count > 0 || filePaths.Length > 1))
            {
                // For free licenses, adding to a non-empty list or loading more than one path at
                // once shows the popup and loads nothing.
                ShowMultiFileConversionPopup();
                timer.Start();
                return;
            }

            bool isFirstFile = true;
            List<string> unsupportedFiles = new List<string>();
            int addedCount = 0;
            VideoFileItem addedItem = null;
            foreach (string filePath in filePaths)
            {
                // Paths that do not exist are skipped silently and are not counted as unsupported.
                if (File.Exists(filePath))
                {
                    // Lowercased so ".MP4" matches the ".mp4" entry.
                    string ext = Path.GetExtension(filePath).ToLower();
                    if (!supportedExtensions.Contains(ext))
                    {
                        unsupportedFiles.Add(Path.GetFileName(filePath));
                        continue;
                    }
                    
                    // A file already in the list, compared by path ignoring case, is skipped and
                    // not counted as added.
                    if (videoFiles.Any(v => v.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    addedCount++;
                    long fileSize = new FileInfo(filePath).Length;
                    var newFile = new VideoFileItem 
                    { 
                        FileName = Path.GetFileName(filePath), 
                        FilePath = filePath, 
                        OriginalSize = fileSize,
                        IsProcessed = false,
                        NewSize = "-"
                    };
                    videoFiles.Add(newFile);
                    addedItem = newFile;

                    if (isFirstFile)
                        isFirstFile = false;
                }
            }
            if (addedCount > 0 && addedItem != null)
            {
                // The last file added in this call becomes the selection, e.g. loading a.mp4 then
                // b.mkv previews b.mkv.
                selectedFilePath = addedItem.FilePath;
                originalFileSize = addedItem.OriginalSize;
                DisplayPreview(selectedFilePath);
                int addedIndex = videoFiles.IndexOf(addedItem);
                if (addedIndex >= 0)
                {
                    // The flag is set around the programmatic selection so the selection handler
                    // skips a second DisplayPreview for the same file.
                    _suppressSelectionChangedPreview = true;
                    lvVideoFiles.SelectedIndex = addedIndex;
                    _suppressSelectionChangedPreview = false;
                }
                UpdateFileInfoDisplay();
                if (videoFiles.Count == 1)
                {
                    // One file in the list gives a "Loaded" status; more files show the multi-file
                    // summary and a count of all queued videos, not only the new ones.
                    SetStatus(T("Loaded: {0}", addedItem.FileName));
                }
                else
                {
                    ShowVideoMultiFileSummary();
                    string statusMsg = T("{0} videos loaded", videoFiles.Count);
                    SetStatus(statusMsg);
                }
            }
            UpdateFileListVisibility();
            // Set after the load status, so a message about skipped files replaces it.
            if (unsupportedFiles.Any())
            {
                string unsupportedMsg = unsupportedFiles.Count == 1
                    ? T("The file {0} has an unsupported format and was skipped.", unsupportedFiles[0])
                    : T("{0} files had unsupported formats and were skipped.", unsupportedFiles.Count);
                SetStatus(unsupportedMsg);
            }
            // The button is enabled whenever the list is non-empty, including when this call added
            // nothing.
            btnConvert.IsEnabled = videoFiles.Count > 0;
            timer.Start();

            // Auto-convert on drop
            if (triggeredByDrop && !isProcessing && !isUpscaling && UserSettings.LoadSettings().AutoConvertOnDrop && videoFiles.Count > 0)
            {
                // Queued at Background priority so the list and preview updates above are handled
                // first. It runs only when no work is in progress and the AutoConvertOnDrop
                // setting is on.
                await Dispatcher.InvokeAsync(() => btnConvert_Click(this, new RoutedEventArgs()), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Does nothing while processing or during the programmatic selection in LoadFiles. With
        /// several files it shows the summary instead of previewing the selected item.
        /// </summary>
        public void lvVideoFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isProcessing || _suppressSelectionChangedPreview) return;

            // With more than one file the selection does not change selectedFilePath, so the info
            // line and format list keep the earlier file.
            if (videoFiles.Count > 1)
            {
                ShowVideoMultiFileSummary();
                return;
            }
            var selectedItem = lvVideoFiles.SelectedItem as VideoFileItem;
            if (selectedItem != null)
            {
                selectedFilePath = selectedItem.FilePath;
                originalFileSize = selectedItem.OriginalSize;
                DisplayPreview(selectedItem.FilePath);
                UpdateFileInfoDisplay();
                UpdateConversionOptions();
                // Called with null arguments to save the current format and recompute the convert
                // button for the newly selected file.
                CbToFormat_SelectionChanged(null, null);
            }
        }
    }
}
