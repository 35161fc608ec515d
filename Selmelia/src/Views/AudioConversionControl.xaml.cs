/*
 * Hosts the audio tab. Files that are dropped or picked are filtered by extension and kept in
 * audioFiles. Each is previewed with album art, a computed waveform or a placeholder curve, plus
 * MediaElement playback. A batch then either converts them one by one through
 * ConversionRetryOrchestrator or splits them into stems through DemucsUtility. The isConverting
 * flag and the single _cancellationTokenSource tie both batch paths together: while either runs,
 * drops, drop-zone clicks and previews are refused, and the convert button doubles as the cancel
 * button. Output options live in audioConversionOptions, which is loaded from UserSettings at
 * construction, edited through the options popup or the inline save controls, and saved back on
 * each change. Preview decoding runs on the thread pool under _previewCts, which each new preview
 * cancels so a superseded decode does not overwrite a newer image.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Modules;
using Application = System.Windows.Application;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class AudioConversionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Target formats offered in cbToFormat, in display order. APE, MPC and RA are listed, but
        /// CanConvert rejects them, so they appear only while the file list is empty, when
        /// UpdateConversionOptions shows the full list. Entries are uppercase; the conversion path
        /// lowercases the chosen entry to build the output extension.
        /// </summary>
        private readonly List<string> conversionFormatOptions = new List<string> {
            // Most common formats first
            "MP3", "WAV", "AAC", "FLAC", "OGG", "WMA",
            // Other popular formats
            "ALAC", "M4A", "OPUS", "AIFF",
            // Specialized formats
            "APE", "WV", "AMR", "AC3", "MKA", "DTS", "TTA", "MPC", "RA", "AU", "PCM", "CAF", "W64", "AIF", "AIFC"
        };

        // Supported input formats
        private readonly List<string> supportedExtensions = new List<string> {
            // Audio formats
            ".mp3", ".wav", ".aac", ".flac", ".ogg", ".wma", ".alac", ".m4a", ".opus", ".aiff", ".aif", ".aifc",
            ".ape", ".wv", ".amr", ".ac3", ".mka", ".dts", ".tta", ".mpc", ".ra", ".au", ".pcm", ".caf", ".w64",
            ".vox", ".gsm", ".adpcm", ".snd", ".voc", ".spx", ".oga", ".3ga", ".dct", ".dsp", ".nist", ".sph",
            ".vqf", ".mod", ".it", ".xm", ".s3m", ".mtm", ".669", ".ult", ".med", ".mid", ".midi", ".kar",
            ".rmi", ".dff", ".dsf",
            
            // Video formats (for audio extraction)
            ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".3gp", ".3g2", ".mpg", ".mpeg",
            ".vob", ".ogv", ".ts", ".mts", ".divx", ".m2ts", ".m2t", ".f4v", ".rmvb", ".rm", ".ogm", ".dv", ".mxf", ".asf"
        };

        // Only audio formats (for determining if we need audio options panel)
        private readonly List<string> audioExtensions = new List<string> {
            ".mp3", ".wav", ".aac", ".flac", ".ogg", ".wma", ".alac", ".m4a", ".opus", ".aiff", ".aif", ".aifc",
            ".ape", ".wv", ".amr", ".ac3", ".mka", ".dts", ".tta", ".mpc", ".ra", ".au", ".pcm", ".caf", ".w64"
        };

        // Video formats (for audio extraction)
        private readonly List<string> videoExtensions = new List<string> {
            ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".3gp", ".mpg", ".mpeg",
            ".3g2", ".vob", ".ogv", ".ts", ".mts", ".divx", ".m2ts", ".m2t", ".f4v", ".rmvb", ".rm", ".ogm", ".dv", ".mxf", ".asf"
        };
        
        /// <summary>
        /// Playback ticker created in the constructor: every 500 ms Timer_Tick copies the
        /// MediaElement position into the slider and time label. It runs only while playing;
        /// StopPlayback, pausing and ResetUI stop it. LoadFiles declares a local variable with the
        /// same name for its own short timer, which does not touch this field.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Non-null while a conversion or stem-split batch runs, and btnConvert_Click treats a
        /// non-null value as a cancel request. Each batch disposes it and sets it back to null in
        /// its finally block, so the next click starts a new batch.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True from the start of a batch until its finally block. While set, drag effects are
        /// None, drops and drop-zone clicks are ignored, and DisplayAudioPreview returns at once.
        /// </summary>
        private bool isConverting = false;
        /// <summary>
        /// Guard raised by ApplyAudioSaveOptionsToUi while it writes option values into the save
        /// controls. The Checked, Unchecked and TextChanged handlers fired by those writes then
        /// return early, so settings are not saved from half-applied state.
        /// </summary>
        private bool _isLoadingAudioOptions = false;
        /// <summary>
        /// Bound to lvAudioFiles as its ItemsSource, so adding or removing items updates the list
        /// view directly. Count drives the layout: 0 shows the empty drop zone, 1 shows the
        /// single-file preview, and 2 or more show the file list.
        /// </summary>
        private ObservableCollection<AudioFileItem> audioFiles = new ObservableCollection<AudioFileItem>();
        private int selectedIndex = -1;
        /// <summary>
        /// Current encoder and save options passed to each conversion. The options popup replaces
        /// it wholesale, SyncAudioSaveOptionsFromUi changes it field by field, and
        /// SaveOptionsToSettings mirrors it to UserSettings.
        /// </summary>
        private AudioConversionOptions audioConversionOptions = new AudioConversionOptions();
        
        // For button animations
        private Brush _originalConvertButtonBackground;
        /// <summary>
        /// The convert button's background and text, captured in the constructor and again at the
        /// start of a stem split. ResetConversionButtonAnimated restores both after a batch, so in
        /// enhancement mode the restored text is the current Process label rather than the
        /// constructor's.
        /// </summary>
        private string _originalConvertButtonText;
        
        // Enhancement mode
        private bool _isEnhancementMode = false;
        /// <summary>
        /// Set while AnimateEnhancementIconChange runs its fade-out and fade-in pair, and cleared
        /// when the fade-in completes. btnEnhancementMode_Click ignores clicks while it is true, so
        /// the mode flag and the icon stay in step. The reduced-motion path never sets it.
        /// </summary>
        private bool _isIconAnimating = false;

        // Cancellation for preview decoding
        private CancellationTokenSource _previewCts;
        
        // For responsive layout
        private bool isCompactMode = false;

        /// <summary>
        /// Looks up the translation for key and formats it with string.Format only when arguments
        /// are given. With no arguments the translated text comes back unchanged, so braces in it
        /// are not read as placeholders. For example, T("{0} files loaded", 3) gives "3 files
        /// loaded" when the translation keeps the placeholder.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var _s = Selmelia.Utilities.LocalizationManager.Instance.Translate(key);
            return args == null || args.Length == 0 ? _s : string.Format(_s, args);
        }

        /// <summary>
        /// Decides whether a target format may be offered. The target is lowercased first, so
        /// "APE", "MPC" and "RA" from the option list return false; every other target returns
        /// true.
        /// </summary>
        private bool CanConvert(string sourceExtension, string targetFormat)
        {
            // Normalize inputs
            targetFormat = targetFormat.ToLowerInvariant();

            // Define formats that cannot be converted to
            if (targetFormat == "ape") // Monkey's Audio
                return false;
            if (targetFormat == "mpc") // Musepack
                return false;
            if (targetFormat == "ra") // RealAudio
                return false;

            // All other combinations are allowed
            return true;
        }

        /// <summary>
        /// Rebuilds the target-format list. With files loaded it keeps each format that CanConvert
        /// allows for at least one file, keeps the current choice if it survives, and otherwise
        /// picks the first entry. With no files it shows the full list and selects the default from
        /// settings, by the same rule as the constructor. Called after files are added or removed,
        /// and from ResetUI.
        /// </summary>
        private void UpdateConversionOptions()
        {
            if (audioFiles.Count > 0)
            {
                // Show only targets that at least one loaded file can be converted to
                var filteredOptions = conversionFormatOptions
                    .Where(format => audioFiles.Any(f => CanConvert(f.FileExtension, format)))
                    .ToList();

                // Read before ItemsSource is replaced, because assigning a new source can change
                // or clear the combo box selection.
                var existingSelection = cbToFormat.SelectedItem as string;

                cbToFormat.ItemsSource = filteredOptions;

                if (!string.IsNullOrEmpty(existingSelection) && filteredOptions.Contains(existingSelection))
                {
                    cbToFormat.SelectedItem = existingSelection;
                }
                else if (filteredOptions.Count > 0)
                {
                    cbToFormat.SelectedIndex = 0;
                }
            }
            else
            {
                // No files, show all options
                cbToFormat.ItemsSource = conversionFormatOptions;
                // The setting "Last Used" means restore LastUsedAudioFileType, which
                // CbToFormat_SelectionChanged writes on every selection; an empty stored value
                // falls back to MP3. A stored default missing from the list leaves the first entry
                // selected.
                var settings = UserSettings.LoadSettings();
                string targetFormat;
                if (settings.DefaultAudioFileType == "Last Used")
                {
                    targetFormat = string.IsNullOrEmpty(settings.LastUsedAudioFileType) ? "MP3" : settings.LastUsedAudioFileType;
                }
                else
                {
                    targetFormat = settings.DefaultAudioFileType;
                }

                if (!string.IsNullOrEmpty(targetFormat) && conversionFormatOptions.Contains(targetFormat))
                {
                    cbToFormat.SelectedItem = targetFormat;
                }
                else if (conversionFormatOptions.Count > 0)
                {
                    cbToFormat.SelectedIndex = 0;
                }
            }
        }

        // For audio preview
        private const string PlayIcon = "\uE768";   // Play icon (Segoe MDL2)
        private const string PauseIcon = "\uE769";   // Pause icon
        /// <summary>
        /// True while the MediaElement is playing. InitializeAudioPreview and its polling timer
        /// read it to decide whether to start the position timer once the duration is known. The
        /// delayed seek in btnPlayPause_Click is skipped if it has turned false in the meantime.
        /// </summary>
        private bool _isPlaying = false;
        /// <summary>
        /// Duration used for the slider range and the time label. TagLib metadata fills it first;
        /// otherwise InitializeAudioPreview or a slider press takes it from the MediaElement. Null
        /// makes the label show --:--.
        /// </summary>
        private TimeSpan? _knownAudioDuration; // known duration from file metadata
        /// <summary>
        /// True between a press and a release on the slider. Timer_Tick skips its update while it
        /// is set, so the playback position does not pull the thumb away from the cursor.
        /// </summary>
        private bool _isSliderDragging = false;

        /// <summary>
        /// Builds the control. It loads the default target format, wires the combo box, list view,
        /// playback timer and app-wide events, and loads saved options into audioConversionOptions
        /// and the save controls. It also records the convert button's original look.
        /// </summary>
        public AudioConversionControl()
        {
            InitializeComponent();
            // On each Loaded the compact flag is recomputed from the actual width and the
            // preview-settings handler is attached again, because Unloaded detaches it. Removing
            // the handler before adding it keeps a single subscription, even on the first Loaded
            // after the constructor has already subscribed.
            this.Loaded += (s, e) =>
            {
                isCompactMode = this.ActualWidth < 400;
                UpdateFileListVisibility();
                // Unloaded removes the preview-settings subscription, so it is made again here.
                App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
                App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            };

            // Initialize UI
            var settings = UserSettings.LoadSettings();
            cbToFormat.ItemsSource = conversionFormatOptions;
            
            // Set default target format based on settings
            string defaultTarget;
            if (settings.DefaultAudioFileType == "Last Used")
            {
                defaultTarget = string.IsNullOrEmpty(settings.LastUsedAudioFileType) ? "MP3" : settings.LastUsedAudioFileType;
            }
            else
            {
                defaultTarget = settings.DefaultAudioFileType;
            }

            if (!string.IsNullOrEmpty(defaultTarget) && conversionFormatOptions.Contains(defaultTarget))
            {
                cbToFormat.SelectedItem = defaultTarget;
            }
            else if (conversionFormatOptions.Any())
            {
                cbToFormat.SelectedIndex = 0;
            }

            // An editable combo box lets the user type a format. Text that matches no entry leaves
            // SelectedItem null, which btnConvert_Click reports as no target format selected.
            cbToFormat.IsEditable = true;
            cbToFormat.StaysOpenOnEdit = true;
            // From here on, each selection change saves the format and re-evaluates whether the
            // convert button may be enabled.
            cbToFormat.SelectionChanged += CbToFormat_SelectionChanged;

            // Set up list view to display audio files
            lvAudioFiles.ItemsSource = audioFiles;

            // Initialize timer for playback position updates
            timer = new DispatcherTimer();
            // 500 ms between position refreshes, so the slider and the m:ss label change at most
            // twice a second.
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += Timer_Tick;
            
            // Subscribe to theme changes
            App.ThemeChanged += OnThemeChanged;
            App.PreviewSettingsChanged += OnPreviewSettingsChanged;
            // Unloaded detaches only the preview-settings handler; the theme handler stays
            // attached.
            Unloaded += AudioConversionControl_Unloaded;

            // Starts disabled; UpdateFileListVisibility and CbToFormat_SelectionChanged enable it
            // once files are loaded.
            btnConvert.IsEnabled = false;
            // The save-option handlers are hooked before LoadAudioOptionsFromSettings writes the
            // controls. The loading guard in ApplyAudioSaveOptionsToUi stops those writes from
            // saving settings straight back.
            HookAudioSaveOptionPersistence();
            LoadAudioOptionsFromSettings();
            Selmelia.Utilities.DropZoneTransitionHelper.ShowText(this.txtDropArea, this.T("Drop your Audio here or click to browse"));

            // Store original button state
            _originalConvertButtonBackground = btnConvert.Background;
            // Stored for ResetConversionButtonAnimated, which puts this text back after a batch.
            _originalConvertButtonText = btnConvert.Content.ToString();

            // When MsStoreDetector reports a store build, the enhancement-mode toggle is hidden
            // and the format combo box is widened to 180. With the toggle hidden,
            // _isEnhancementMode stays false and stem splitting cannot be started from this
            // control.
            if (Selmelia.Utilities.MsStoreDetector.IsMsStoreBuild())
            {
                this.btnEnhancementMode.Visibility = System.Windows.Visibility.Collapsed;
                this.cbToFormat.Width = 180;
            }
        }

        /// <summary>
        /// Detaches the preview-settings handler when the control leaves the visual tree; the
        /// Loaded handler attaches it again.
        /// </summary>
        private void AudioConversionControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.PreviewSettingsChanged -= OnPreviewSettingsChanged;
        }

        /// <summary>
        /// Redraws the preview after preview settings change, for the selected file or, when none
        /// is selected, the first file. DisplayAudioPreview shows only the summary when two or more
        /// files are loaded, so the redraw has a visible effect only with a single file.
        /// </summary>
        private void OnPreviewSettingsChanged()
        {
            if (audioFiles.Count == 0) return;

            var item = lvAudioFiles.SelectedItem as AudioFileItem;
            if (item != null)
            {
                DisplayAudioPreview(item.FilePath);
            }
            else
            {
                DisplayAudioPreview(audioFiles.First().FilePath);
            }
        }

        /// <summary>
        /// Re-reads the configured default from settings so the user doesn't need to restart.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            // Same rule as the constructor, except that a target missing from the list leaves the
            // current selection unchanged instead of falling back to the first entry.
            var settings = UserSettings.LoadSettings();
            string target;
            if (settings.DefaultAudioFileType == "Last Used")
            {
                target = string.IsNullOrEmpty(settings.LastUsedAudioFileType) ? "MP3" : settings.LastUsedAudioFileType;
            }
            else
            {
                target = settings.DefaultAudioFileType;
            }

            if (!string.IsNullOrEmpty(target) && conversionFormatOptions.Contains(target))
            {
                cbToFormat.SelectedItem = target;
            }
        }

        /// <summary>
        /// Switches between compact and normal layouts at a width of 400. Compact mode hides the
        /// title, file info, options, custom save panel and main convert button, and shows
        /// CompactButtonPanel instead. Normal mode restores them, bringing the custom save panel
        /// back only when its checkbox is ticked. The drop-area sizes set in each branch come after
        /// UpdateFileListVisibility, so they override the padding it chose.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.NewSize.Width < 400)
            {
                isCompactMode = true;

                // Hide everything that might overflow
                this.TitlePanel.Visibility = System.Windows.Visibility.Collapsed;
                this.txtFileInfo.Visibility = System.Windows.Visibility.Collapsed;
                this.OptionsPanel.Visibility = System.Windows.Visibility.Collapsed;
                this.spCustomSave.Visibility = System.Windows.Visibility.Collapsed;
                this.btnConvert.Visibility = System.Windows.Visibility.Collapsed;
                
                // Adjust file list as well
                UpdateFileListVisibility();

                // Show compact button panel
                CompactButtonPanel.Visibility = System.Windows.Visibility.Visible;
                // Copied rather than recomputed, so the compact button follows whatever the
                // same-format check left on btnConvert.
                CompactButtonPanel.IsEnabled = btnConvert.IsEnabled;

                // Make drop area smaller in compact mode
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new System.Windows.Thickness(10);
                DropArea.Margin = new System.Windows.Thickness(0, 10, 0, 10); // Reduced margin in compact mode

                // Adjust format panel margins
                FormatPanel.Margin = new System.Windows.Thickness(0, 0, 0, 10);
            }
            else
            {
                isCompactMode = false;

                // Show everything in normal mode
                this.TitlePanel.Visibility = System.Windows.Visibility.Visible;
                this.txtFileInfo.Visibility = System.Windows.Visibility.Visible;
                this.OptionsPanel.Visibility = System.Windows.Visibility.Visible;

                // Restore visibility of custom save directory panel if it's enabled
                if (this.chkCustomSave.IsChecked == true)
                {
                    this.spCustomSave.Visibility = System.Windows.Visibility.Visible;
                }

                this.btnConvert.Visibility = System.Windows.Visibility.Visible;
                
                // Restore file list visibility
                UpdateFileListVisibility();

                // Hide compact button panel
                CompactButtonPanel.Visibility = System.Windows.Visibility.Collapsed;

                // Restore normal sizes
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new System.Windows.Thickness(16);
                DropArea.Margin = new System.Windows.Thickness(0, 0, 0, 20); // Restore original margin

                // Restore format panel margins
                FormatPanel.Margin = new System.Windows.Thickness(0, 0, 0, 15);

            }
        }
        /// <summary>
        /// Fills audioConversionOptions from UserSettings, then pushes the save options into the
        /// controls. Quality and channel names that do not parse as their enums leave the existing
        /// values in place, and a missing custom directory becomes an empty string.
        /// </summary>
        private void LoadAudioOptionsFromSettings()
        {
            var settings = UserSettings.LoadSettings();

            // Load audio options
            if (Enum.TryParse<AudioConversionOptions.QualityLevel>(settings.AudioQuality, out var quality))
                audioConversionOptions.Quality = quality;

            if (Enum.TryParse<AudioConversionOptions.ChannelMode>(settings.AudioChannels, out var channels))
                audioConversionOptions.Channels = channels;

            audioConversionOptions.SampleRate = settings.AudioSampleRate;
            audioConversionOptions.UseCustomBitrate = settings.AudioUseCustomBitrate;
            audioConversionOptions.Bitrate = settings.AudioBitrate;
            audioConversionOptions.NormalizeAudio = settings.AudioNormalize;
            audioConversionOptions.ApplyNoiseReduction = settings.AudioNoiseReduction;
            audioConversionOptions.AdjustVolume = settings.AudioAdjustVolume;
            audioConversionOptions.VolumeLevel = settings.AudioVolumeLevel;
            audioConversionOptions.PreserveMetadata = settings.AudioPreserveMetadata;
            audioConversionOptions.EmbedAlbumArt = settings.AudioEmbedAlbumArt;
            audioConversionOptions.Mp3EncodingType = settings.AudioMp3EncodingType;
            audioConversionOptions.AacProfile = settings.AudioAacProfile;

            // Load save options
            audioConversionOptions.ReplaceOriginal = settings.AudioReplaceOriginal;
            audioConversionOptions.UseCustomSaveDirectory = settings.AudioUseCustomSaveDirectory;
            audioConversionOptions.CustomSaveDirectory = settings.AudioCustomSaveDirectory ?? string.Empty;

            // When custom saving is on but no directory was stored, the directory last recorded in
            // DefaultCustomSaveDirectory is used instead.
            if (audioConversionOptions.UseCustomSaveDirectory &&
                string.IsNullOrWhiteSpace(audioConversionOptions.CustomSaveDirectory) &&
                !string.IsNullOrWhiteSpace(settings.DefaultCustomSaveDirectory))
            {
                audioConversionOptions.CustomSaveDirectory = settings.DefaultCustomSaveDirectory;
            }

            ApplyAudioSaveOptionsToUi();
        }
         
        /// <summary>
        /// Redraws the preview so the waveform picks up the theme's WaveformColor. It runs only
        /// when a file is selected and the waveform area is visible.
        /// </summary>
        private void OnThemeChanged()
        {
            // Update preview colors when theme changes
            var item = lvAudioFiles.SelectedItem as AudioFileItem;
            if (item != null && waveformContainer.Visibility == System.Windows.Visibility.Visible) // Only update if preview is visible
            {
                DisplayAudioPreview(item.FilePath);
            }
        }
        
        /// <summary>
        /// Opens AudioConversionOptionsPopup as a modal, borderless window centered on the owner.
        /// The popup receives the current options and the selected target format. When it raises
        /// OptionsApplied, the returned options object replaces audioConversionOptions, the save
        /// controls are refreshed and settings are saved. Opening fades and scales in over 200 ms,
        /// closing fades and scales out over 150 ms, and the window closes when the fade-out
        /// completes. Exceptions are caught and ignored.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                // Get the MainWindow as parent
                var mainWindow = System.Windows.Window.GetWindow(this);

                // Create options popup window
                var optionsWindow = new System.Windows.Window
                {
                    Owner = mainWindow,
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0, // Start invisible for animation
                    Topmost = false
                };

                var optionsPopup = new AudioConversionOptionsPopup();
                optionsPopup.MinWidth = 450;
                optionsPopup.MinHeight = 500;

                // Starts at 90 percent size around its center; the Loaded animation grows it to
                // full size while the window fades in from opacity 0.
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                optionsPopup.RenderTransform = scaleTransform;
                optionsPopup.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                optionsPopup.LoadOptions(audioConversionOptions);
                
                // Update format support based on selected format
                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    optionsPopup.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }

                optionsPopup.OptionsApplied += (s, args) =>
                    {
                        // The popup's options object becomes the new instance rather than being
                        // copied field by field, so later inline edits change that same object.
                        audioConversionOptions = args.Options;
                        ApplyAudioSaveOptionsToUi();
                        SaveOptionsToSettings();
                    };

                // Set up close button to animate out before closing
                optionsPopup.btnClose.Click += (s, args) =>
                {
                    // The window closes only once the 150 ms fade-out completes; closing at once
                    // would cut the animation short.
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (_, __) => optionsWindow.Close();
                    optionsWindow.BeginAnimation(OpacityProperty, fadeOut);

                    // Simultaneously scale down
                    var scaleOutAnim = new DoubleAnimation(1.0, 0.9, TimeSpan.FromMilliseconds(150));
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOutAnim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOutAnim);
                };

                optionsWindow.Content = optionsPopup;

                // Add Loaded event to trigger animation
                optionsWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleInAnim = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));

                    optionsWindow.BeginAnimation(OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleInAnim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleInAnim);
                };

                // Show the options popup
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes every field of audioConversionOptions into UserSettings and saves them. A
        /// non-blank custom directory is also stored as DefaultCustomSaveDirectory, which
        /// LoadFiles, chkCustomSave_Checked and LoadAudioOptionsFromSettings use to prefill an
        /// empty path.
        /// </summary>
        private void SaveOptionsToSettings()
        {
            var settings = UserSettings.LoadSettings();

            // Save audio options
            settings.AudioQuality = audioConversionOptions.Quality.ToString();
            settings.AudioChannels = audioConversionOptions.Channels.ToString();
            settings.AudioSampleRate = audioConversionOptions.SampleRate;
            settings.AudioUseCustomBitrate = audioConversionOptions.UseCustomBitrate;
            settings.AudioBitrate = audioConversionOptions.Bitrate;
            settings.AudioNormalize = audioConversionOptions.NormalizeAudio;
            settings.AudioNoiseReduction = audioConversionOptions.ApplyNoiseReduction;
            settings.AudioAdjustVolume = audioConversionOptions.AdjustVolume;
            settings.AudioVolumeLevel = audioConversionOptions.VolumeLevel;
            settings.AudioPreserveMetadata = audioConversionOptions.PreserveMetadata;
            settings.AudioEmbedAlbumArt = audioConversionOptions.EmbedAlbumArt;
            settings.AudioMp3EncodingType = audioConversionOptions.Mp3EncodingType;
            settings.AudioAacProfile = audioConversionOptions.AacProfile;

            // Save general options
            settings.AudioReplaceOriginal = audioConversionOptions.ReplaceOriginal;
            settings.AudioUseCustomSaveDirectory = audioConversionOptions.UseCustomSaveDirectory;
            settings.AudioCustomSaveDirectory = audioConversionOptions.CustomSaveDirectory ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(audioConversionOptions.CustomSaveDirectory))
            {
                settings.DefaultCustomSaveDirectory = audioConversionOptions.CustomSaveDirectory;
            }

            UserSettings.SaveSettings(settings);
        }

        #region Event Handlers

        /// <summary>
        /// Saves the chosen format as LastUsedAudioFileType and recomputes whether the convert
        /// button is enabled. With a file selected, the button is disabled when the file's
        /// extension already equals the target, e.g. song.mp3 with MP3 chosen. Otherwise it is
        /// enabled whenever files are loaded. It is also called directly with null arguments after
        /// loads and selection changes, since it reads only the controls.
        /// </summary>
        private void CbToFormat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Persist last used format
            if (cbToFormat.SelectedItem is string selectedFormat)
            {
                var settings = UserSettings.LoadSettings();
                settings.LastUsedAudioFileType = selectedFormat;
                UserSettings.SaveSettings(settings);
            }

            // Enable/disable convert button based on selection
            var selected = lvAudioFiles.SelectedItem as AudioFileItem;
            if (selected != null)
            {
                // The extension loses its dot and is lowercased, then compared with the lowercased
                // target, so ".MP3" and "MP3" both become mp3 and match.
                var sourceFormat = System.IO.Path.GetExtension(selected.FilePath).ToLower().TrimStart('.');
                var targetFormat = (cbToFormat.SelectedItem as string)?.ToLower();

                // Disable convert button when trying to convert to same format
                btnConvert.IsEnabled = sourceFormat != targetFormat && audioFiles.Count > 0;
            }
            else
            {
                btnConvert.IsEnabled = audioFiles.Count > 0;
            }
        }

        /// <summary>
        /// Offers a copy effect only for file drops, and refuses every drop while a batch is
        /// converting.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            if (isConverting)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Repeats the DragEnter rule on every move, so a batch that starts mid-drag turns the
        /// cursor to no-drop.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            if (isConverting)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Routes the dropped paths through FileTypeRouter into buckets per tab. Archives are
        /// extracted and re-routed by MainWindow first; files for other tabs are queued there, and
        /// files for this tab are loaded. When nothing lands here, MainWindow switches to the other
        /// tab that received the most files; e.g. buckets of 3 and 1 files switch to the tab with
        /// 3.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (isConverting) return;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] droppedPaths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // The result maps tab keys, plus the _ExtractAndRoute key for archives, to lists
                // of paths; the AudioConversion key holds this tab's share.
                var routedFiles = Selmelia.Utilities.FileTypeRouter.RouteFiles(droppedPaths, "AudioConversion", true);

                // Handle archives first — extract and re-route the extracted files
                if (routedFiles.TryGetValue("_ExtractAndRoute", out var archivesToExtract) && archivesToExtract.Count > 0)
                {
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        // Awaited, so the archive contents are routed before this drop's own files
                        // are handled.
                        await mainWindow.ExtractAndRouteArchivesAsync(archivesToExtract);
                    }
                }

                // Queue non-audio files for their target tabs
                string largestOtherTab = null;
                int largestCount = 0;
                foreach (var kvp in routedFiles)
                {
                    if (kvp.Key == "AudioConversion" || kvp.Key == "_ExtractAndRoute") continue;
                    if (kvp.Value.Count > 0)
                    {
                        var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                        if (mainWindow != null)
                        {
                            mainWindow.QueueFilesForTab(kvp.Key, kvp.Value);
                        }
                        // Strictly greater, so on a tie the first bucket enumerated wins.
                        if (kvp.Value.Count > largestCount)
                        {
                            largestCount = kvp.Value.Count;
                            largestOtherTab = kvp.Key;
                        }
                    }
                }

                // Load audio files into this control; switch to tab with the most dropped files otherwise
                if (routedFiles.TryGetValue("AudioConversion", out var audioPathsList) && audioPathsList.Count > 0)
                {
                    LoadFiles(audioPathsList.ToArray());
                }
                else if (largestOtherTab != null)
                {
                    var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.SwitchToTab(largestOtherTab);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a multi-select file dialog when the drop zone is clicked, unless a batch is
        /// running or the file list is showing. With one file loaded and the playback controls
        /// visible, the click source is walked up the visual tree as far as DropArea. Reaching the
        /// play button, slider, time label or their container means the click was meant for
        /// playback, so no dialog opens.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (isConverting) return;

            // With several files loaded the drop zone shows the file list
            if (audioFiles.Count > 1) return;

            // Clicks on the playback controls of the single-file preview
            // must not open the file dialog
            if (audioFiles.Count == 1
                && this.audioControls.Visibility == System.Windows.Visibility.Visible)
            {
                var source = e.OriginalSource as System.Windows.DependencyObject;
                while (source != null && !ReferenceEquals(source, this.DropArea))
                {
                    if (ReferenceEquals(source, this.audioControls)
                        || ReferenceEquals(source, this.sliderPosition)
                        || ReferenceEquals(source, this.btnPlayPause)
                        || ReferenceEquals(source, this.txtTime))
                    {
                        return;
                    }
                    source = System.Windows.Media.VisualTreeHelper.GetParent(source);
                }
            }

            // The filter text passes through T like any other string, so the whole pattern list is
            // part of the lookup key.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = this.T("Audio/Video Files|*.mp3;*.wav;*.aac;*.flac;*.ogg;*.wma;*.alac;*.m4a;*.opus;*.aiff;*.ape;*.wv;*.amr;*.ac3;*.mka;*.dts;*.tta;*.mpc;*.ra;*.au;*.pcm;*.caf;*.vox;*.gsm;*.adpcm;*.snd;*.voc;*.spx;*.oga;*.3ga;*.aifc;*.dct;*.dsp;*.nist;*.sph;*.vqf;*.mod;*.it;*.xm;*.s3m;*.mtm;*.669;*.ult;*.med;*.mid;*.midi;*.kar;*.rmi;*.dff;*.dsf;*.mp4;*.avi;*.mkv;*.mov;*.wmv;*.flv;*.webm;*.m4v;*.3gp;*.mpg;*.mpeg;*.vob;*.ogv;*.ts;*.mts;*.divx;*.m2ts"),
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // LoadFiles applies the same extension, duplicate and license checks as a drop
                // does.
                LoadFiles(openFileDialog.FileNames);
            }
        }

        /// <summary>
        /// Adds existing files with a supported extension to audioFiles, skipping paths already
        /// listed. On a free license only one file may be loaded in total; exceeding that shows the
        /// upgrade popup and loads nothing. After loading it selects the last added file, which
        /// starts its preview, and refreshes layout, target formats and the convert button. It may
        /// start conversion, then launches a background probe that moves videos without audio to
        /// the video tab. The drop area is disabled for half a second to absorb repeated drops.
        /// </summary>
        public void LoadFiles(string[] filePaths)
        {
            // Disable the drop area temporarily to prevent multiple simultaneous drops
            var dropArea = this.FindName("DropArea") as System.Windows.UIElement;
            if (dropArea != null)
            {
                dropArea.IsEnabled = false;
            }

            // Re-enable the drop area after a short delay
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(0.5)
            };
            // Local timer, separate from the playback field of the same name. It fires once,
            // re-enables the drop area and stops itself, and both exit paths below start it,
            // including the license refusal.
            timer.Tick += (sender, e) =>
            {
                if (dropArea != null)
                {
                    dropArea.IsEnabled = true;
                }
                timer.Stop();
            };

            if (LicenseGuard.IsFree)
            {
                // Count unique files (exclude existing and empty)
                var validFiles = filePaths.Where(fp => System.IO.File.Exists(fp) && !audioFiles.Any(f => f.FilePath == fp)).Count();
                // The count includes any existing path not already listed, before the extension
                // check. For example, one loaded file plus one new path gives 2, which exceeds 1
                // and shows the popup.
                if (audioFiles.Count + validFiles > 1)
                {
                    ShowMultiFileConversionPopup();
                    timer.Start();
                    return;
                }
            }

            // Only the first file actually added in this call may prefill the custom save
            // directory.
            bool firstLoad = true;
            var unsupportedFiles = new List<string>();
            var videoFilesToCheck = new List<string>();
            int loadedCount = 0;
            AudioFileItem lastLoadedItem = null;

            foreach (var filePath in filePaths)
            {
                if (System.IO.File.Exists(filePath))
                {
                    // Lowercased so that the supported-extension lookup and the later
                    // IsVideoExtension checks ignore case.
                    var extension = System.IO.Path.GetExtension(filePath).ToLower();

                    // Check if format is supported
                    if (!supportedExtensions.Contains(extension))
                    {
                        unsupportedFiles.Add(System.IO.Path.GetFileName(filePath));
                        continue;
                    }

                    // Check for duplicates
                    if (!audioFiles.Any(f => f.FilePath == filePath))
                    {
                        loadedCount++;
                        var fileSize = new FileInfo(filePath).Length;

                        var audioItem = new AudioFileItem
                        {
                            FileName = System.IO.Path.GetFileName(filePath),
                            FilePath = filePath,
                            FileExtension = extension,
                            OriginalSize = fileSize,
                            IsProcessed = false,
                            NewSize = "-"
                        };

                        audioFiles.Add(audioItem);
                        lastLoadedItem = audioItem;

                        // Videos are collected here for the audio-stream probe that runs after
                        // loading.
                        if (IsVideoExtension(extension))
                        {
                            videoFilesToCheck.Add(filePath);
                        }

                        // Set default save directory on first load only
                        if (firstLoad)
                        {
                            firstLoad = false;
                            // Prefills the save directory only when custom saving is ticked and
                            // the box is still empty.
                            var settings = UserSettings.LoadSettings();

                            // Check if custom save directory is enabled and if we have a default path
                            if (this.chkCustomSave.IsChecked == true && 
                                string.IsNullOrEmpty(this.txtSaveDirectory.Text) && 
                                !string.IsNullOrEmpty(settings.DefaultCustomSaveDirectory))
                            {
                                this.txtSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
                            }
                        }
                    }
                }
            }

            // Selecting the last added file raises lvAudioFiles_SelectionChanged, which renders
            // its preview; with several files loaded it shows the summary instead.
            if (loadedCount > 0 && lastLoadedItem != null)
            {
                int index = audioFiles.IndexOf(lastLoadedItem);
                if (index >= 0) lvAudioFiles.SelectedIndex = index;
                
                if (audioFiles.Count == 1)
                {
                    string fileType = IsVideoExtension(lastLoadedItem.FileExtension)
                        ? this.T("video")
                        : this.T("audio");
                    SetStatus(this.T("Loaded: {0}", lastLoadedItem.FileName, fileType));
                }
                else
                {
                    ShowAudioMultiFileSummary();
                    SetStatus(this.T("{0} files loaded", audioFiles.Count));
                }
            }

            UpdateFileListVisibility();
            UpdateConversionOptions();

            // Show warning for unsupported files
            if (unsupportedFiles.Count > 0)
            {
                string message = unsupportedFiles.Count == 1
                    ? this.T("The file {0} has an unsupported format and was skipped.", unsupportedFiles[0])
                    : this.T("{0} files had unsupported formats and were skipped.", unsupportedFiles.Count);
                // Called after the load status, so this warning is the last status set when both
                // apply.
                SetStatus(message);
            }

            // Must run after UpdateFileListVisibility, which enables the button whenever files
            // exist. This call disables it again if the selected file already has the target
            // format.
            CbToFormat_SelectionChanged(null, null);

            // Auto-convert if enabled
            var autoSettings = UserSettings.LoadSettings();
            // With AutoConvertOnDrop set, the batch starts at once over every listed file, not
            // only the new ones.
            if (autoSettings.AutoConvertOnDrop && audioFiles.Count > 0)
            {
                btnConvert_Click(null, null);
            }

            timer.Start();

            if (videoFilesToCheck.Count > 0)
            {
                // Started without awaiting: LoadFiles returns while the probes run, and the task
                // makes its UI changes through the Dispatcher.
                RemoveAudiolessVideosAsync(videoFilesToCheck);
            }
        }

        /// <summary>
        /// Probes each video added to the Audio tab; any file that turns out
        /// to have no audio stream is moved to the Video tab so it doesn't land here as
        /// an audio file that extracts zero tracks.
        /// </summary>
        private async Task RemoveAudiolessVideosAsync(List<string> videoPaths)
        {
            // Probes run one after another. A null metadata result or an exception counts as
            // having audio, so only a definite HasAudio of false moves a file.
            var audioless = new List<string>();

            foreach (var path in videoPaths)
            {
                bool hasAudio = true; // leave untouched on metadata failure — extraction handles it
                try
                {
                    var metadata = await Selmelia.Modules.VideoProcessor.GetVideoMetadataAsync(path);
                    hasAudio = metadata == null || metadata.HasAudio;
                }
                catch
                {
                    // keep the file on probe failure
                }

                if (!hasAudio)
                {
                    audioless.Add(path);
                }
            }

            if (audioless.Count == 0) return;

            // Removal and status updates run on the UI thread because audioFiles is bound to the
            // list view. Paths the user has already removed are skipped, and if files remain the
            // first is selected so a preview is shown.
            await this.Dispatcher.InvokeAsync(() =>
            {
                // User may have removed the file while probing ran
                foreach (var path in audioless)
                {
                    var item = audioFiles.FirstOrDefault(f => f.FilePath == path);
                    if (item != null)
                    {
                        audioFiles.Remove(item);
                    }
                }

                UpdateFileListVisibility();
                if (audioFiles.Count == 0)
                {
                    ResetUI();
                }
                else
                {
                    lvAudioFiles.SelectedIndex = 0;
                }

                SetStatus(audioless.Count == 1
                    ? this.T("{0} has no audio track and was moved to the Video tab.", Path.GetFileName(audioless[0]))
                    : this.T("{0} files have no audio track and were moved to the Video tab.", audioless.Count));

                // Every audioless path goes to the video tab, including any the user removed from
                // this list while probing ran.
                if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.RouteFilesToTab("VideoConversion", audioless);
                }
            });
        }

        /// <summary>
        /// Chooses between the single-file preview and the file list. Two or more files show the
        /// list and hide the preview; otherwise the preview shows, with padding 0 in compact mode
        /// and 16 in normal mode. It enables both convert buttons whenever any file is loaded,
        /// which overrides the same-format check in CbToFormat_SelectionChanged until that runs
        /// again.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            if (audioFiles.Count > 1)
            {
                // Multiple files: show the file list grid (auto-sized columns) and hide the drop area
                this.previewContent.Visibility = System.Windows.Visibility.Collapsed;
                this.lvAudioFiles.Visibility = System.Windows.Visibility.Visible;
                this.DropArea.Padding = new System.Windows.Thickness(0);
                
                // Auto-resize columns after making the file list visible
                AutoResizeColumns();
            }
            else
            {
                // Single or empty: hide file list grid (collapse entirely for layout reclamation), show the drop area
                this.previewContent.Visibility = System.Windows.Visibility.Visible;
                this.lvAudioFiles.Visibility = System.Windows.Visibility.Collapsed;
                // Restore drop area padding based on compact vs normal mode
                this.DropArea.Padding = this.isCompactMode ? new System.Windows.Thickness(0) : new System.Windows.Thickness(16);
            }
            
            // Update button enabled state
            this.btnConvert.IsEnabled = audioFiles.Count > 0;
            
            // Also update compact panel if in compact mode
            bool hasFiles = audioFiles.Count > 0;
            this.CompactButtonPanel.IsEnabled = hasFiles;
        }

        /// <summary>
        /// Sizes the list's two columns after layout: the Size column is fixed at 75 and the name
        /// column takes the drop-area width minus 85. With a 400-wide drop area the name column
        /// gets 315, and a result of 100 or less leaves it unchanged. Deferring to Loaded priority
        /// lets ActualWidth reflect the list just made visible; 400 is assumed while the width is
        /// still 0.
        /// </summary>
        private void AutoResizeColumns()
        {
            // Use Dispatcher to ensure the view is rendered before resizing
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (this.lvAudioFiles.View is System.Windows.Controls.GridView gridView && gridView.Columns.Count >= 2)
                {
                    // Set Size column first
                    double sizeColWidth = 75;
                    gridView.Columns[1].Width = sizeColWidth;
                    
                    // Calculate Filename column width to fill remaining space
                    // We use the DropArea width as a reliable guide
                    double dropAreaWidth = this.DropArea.ActualWidth > 0 ? this.DropArea.ActualWidth : 400;
                    // Subtract padding (0+0) and column width
                    double nameColWidth = dropAreaWidth - sizeColWidth - 10; // 10 for safety margin
                    
                    // Ensure a minimum width
                    if (nameColWidth > 100)
                    {
                        gridView.Columns[0].Width = nameColWidth;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Shows the selected file's preview and info line, and re-evaluates the convert button.
        /// With no selection, the preview and playback controls are hidden and the drop prompt
        /// comes back.
        /// </summary>
        private void lvAudioFiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedItem = lvAudioFiles.SelectedItem as AudioFileItem;
            if (selectedItem != null)
            {
                selectedIndex = lvAudioFiles.SelectedIndex;

                // Update preview
                DisplayAudioPreview(selectedItem.FilePath);

                // Update file info display
                UpdateFileInfoDisplay(selectedItem);

                // Update conversion targets based on current file
                CbToFormat_SelectionChanged(null, null);
            }
            else
            {
                // No file selected
                imgSpectrogram.Source = null;
                waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
                Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea, this.T("Drop your Audio here or click to browse"));
                audioControls.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stops playback before removal so the MediaElement is not left on a file that has left
        /// the list. If files remain, the first becomes selected, which redraws the preview; with
        /// none left, ResetUI restores the empty drop zone.
        /// </summary>
        private void RemoveFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = lvAudioFiles.SelectedItem as AudioFileItem;
            if (selectedItem != null)
            {
                StopPlayback();

                // Remove from list
                audioFiles.Remove(selectedItem);

                // Update UI
                UpdateFileListVisibility();
                UpdateConversionOptions();


                // Clear preview if no files remain
                if (audioFiles.Count > 0)
                {
                    lvAudioFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                
                SetStatus(this.T("Removed file: {0}", selectedItem.FileName));
            }
        }

        /// <summary>
        /// ResetUI clears audioFiles itself, so no separate clear is needed here.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            StopPlayback();
            ResetUI();
            SetStatus(this.T("Removed all files"));
        }

        /// <summary>
        /// Behaves like RemoveFile_Click when a file is selected; with no selection it clears every
        /// file.
        /// </summary>
        private void RemovePreview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var selectedItem = lvAudioFiles.SelectedItem as AudioFileItem;
            if (selectedItem != null)
            {
                StopPlayback();

                // Remove from list
                audioFiles.Remove(selectedItem);

                // Update UI
                UpdateFileListVisibility();
                UpdateConversionOptions();


                // Clear preview if no files remain
                if (audioFiles.Count > 0)
                {
                    lvAudioFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }

                SetStatus(this.T("Removed file: {0}", selectedItem.FileName));
            }
            else
            {
                // If no item selected, remove all files
                ResetUI();
                SetStatus(this.T("Preview cleared."));
            }
        }

        /// <summary>
        /// Replaces the preview with a count of the loaded files, then stops and unloads the
        /// MediaElement and hides the waveform and controls. An empty list goes to ResetUI instead.
        /// The Stop call sits in its own try because the media may never have been opened.
        /// </summary>
        private string ShowAudioMultiFileSummary()
        {
            if (audioFiles.Count == 0)
            {
                ResetUI();
                return string.Empty;
            }

            string displayText = this.T("{0} audio files loaded", audioFiles.Count);
            Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea, displayText);
            imgSpectrogram.Source = null;
            waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
            audioControls.Visibility = System.Windows.Visibility.Collapsed;
            _isPlaying = false;
            txtPlayPauseIcon.Text = "\uE768";
            try
            {
                mediaPreview.Stop();
            }
            catch
            {
            }
            mediaPreview.Source = null;
            mediaPreview.Visibility = System.Windows.Visibility.Collapsed;

            return displayText;
        }

        /// <summary>
        /// Builds the single-file preview: a metadata duration for the time label, the MediaElement
        /// for playback, then album art for audio files or a computed waveform, with a sine
        /// placeholder when decoding fails. It returns during a batch and shows the summary when
        /// several files are loaded. A missing path shows "File not found"; only the file name is
        /// shown when previews are disabled or the file exceeds 50 MB. Each call cancels the
        /// previous call's token, and the checks after every await stop a superseded call from
        /// setting its image.
        /// </summary>
        private async void DisplayAudioPreview(string filePath)
        {
            if (isConverting) return;

            _isPlaying = false;
            txtPlayPauseIcon.Text = "\uE768";

            if (audioFiles.Count > 1)
            {
                ShowAudioMultiFileSummary();
                return;
            }

            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
            {
                imgSpectrogram.Source = null;
                waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
                Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea, this.T("File not found"));
                audioControls.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            string extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            bool isVideoFile = IsVideoExtension(extension);

            var settings = UserSettings.LoadSettings();
            if (settings.DisableAllPreviews)
            {
                imgSpectrogram.Source = null;
                waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
                Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea, this.T("Loaded: {0}", System.IO.Path.GetFileName(filePath)));
                audioControls.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // 50 MB is 52,428,800 bytes. For example, a 60,000,000-byte file works out to about
            // 57.2 MB and skips the preview.
            const double maxPreviewFileSizeMb = 50.0;
            if (new FileInfo(filePath).Length / (1024.0 * 1024.0) > maxPreviewFileSizeMb)
            {
                imgSpectrogram.Source = null;
                waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
                Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea, this.T("Loaded: {0}", System.IO.Path.GetFileName(filePath)));
                audioControls.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Cancel any in-flight preview decode (e.g. when user switches files quickly)
            _previewCts?.Cancel();
            // The new source replaces the old one after it is cancelled. The previous call sees
            // its token cancelled at its next check and exits through the
            // OperationCanceledException handler without touching the UI.
            _previewCts = new CancellationTokenSource();
            var ct = _previewCts.Token;

            try
            {
                // Get duration from metadata if possible
                _knownAudioDuration = null;
                // TagLib runs synchronously on the UI thread here. When it yields a duration, the
                // slider range and label are set before the media opens; e.g. 185 s gives a
                // maximum of 185 and "0:00 / 3:05". Otherwise a placeholder range of 100 is used
                // until the MediaElement reports a duration.
                var durationFromTag = TryGetDurationFromMetadata(filePath);
                if (durationFromTag != null)
                {
                    _knownAudioDuration = durationFromTag;
                    sliderPosition.Maximum = durationFromTag.Value.TotalSeconds;
                    txtTime.Text = "0:00 / " + durationFromTag.Value.ToString(@"m\:ss");
                }
                else
                {
                    sliderPosition.Maximum = 100;
                    txtTime.Text = "0:00 / --:--";
                }

                // Load media for playback (no audible noise)
                mediaPreview.Source = new Uri(filePath);
                // Manual mode leaves playback to the Play, Pause and Stop calls in this control.
                mediaPreview.LoadedBehavior = MediaState.Manual;
                mediaPreview.UnloadedBehavior = MediaState.Stop;
                mediaPreview.Visibility = System.Windows.Visibility.Collapsed;
                sliderPosition.Value = 0;

                // For audio, generate waveform on background thread; for video files, use album art or hide waveform
                imgSpectrogram.Source = null;
                // Clearing any running opacity animation first lets the local value of 0 take
                // effect; otherwise a finished earlier fade-in would keep holding opacity at 1.
                // FadeIn later animates up from this hidden state.
                waveformContainer.BeginAnimation(OpacityProperty, null);
                waveformContainer.Visibility = System.Windows.Visibility.Visible;
                waveformContainer.Opacity = 0;
                txtDropArea.Visibility = System.Windows.Visibility.Collapsed;
                audioControls.Visibility = System.Windows.Visibility.Visible;
                
                System.Windows.Media.ImageSource waveform = null;
                
                // Album art is tried only for audio files; video files go straight to the waveform
                // decode.
                if (!isVideoFile)
                {
                    // Try album art first for audio files
                    waveform = await Task.Run(() =>
                    {
                        ct.ThrowIfCancellationRequested();
                        return TryGetAlbumArt(filePath);
                    }, ct);
                }
                
                // For video files or audio without album art, generate waveform
                if (waveform == null)
                {
                    var waveformData = await Task.Run(() =>
                    {
                        return ComputeWaveformData(filePath, ct);
                    }, ct);
                    // Checked again after the await, because Task.Run still returns a finished
                    // result if cancellation was requested after the decode loop ended.
                    ct.ThrowIfCancellationRequested();

                    if (waveformData.HasValue)
                    {
                        var (pixels, width, height) = waveformData.Value;
                        waveform = CreateWaveformBitmap(pixels, width, height);
                    }
                    else
                    {
                        // No decodable samples, from a reader failure or empty audio, gives the
                        // sine placeholder rather than an empty area.
                        waveform = GenerateSpectrogramFallback();
                    }
                }

                // Last check before touching the image, since both the album-art path and the
                // waveform path can finish after a newer call has started.
                ct.ThrowIfCancellationRequested();
                imgSpectrogram.Source = waveform;

                // Fade in waveform
                Selmelia.Utilities.DropZoneTransitionHelper.FadeIn(waveformContainer);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer selection — leave UI to the newer task
            }
            catch (Exception)
            {
                // Keep an image that is already shown; otherwise fall back to the file name
                waveformContainer.Opacity = 1;
                if (imgSpectrogram.Source == null)
                {
                    waveformContainer.Visibility = System.Windows.Visibility.Collapsed;
                    Selmelia.Utilities.DropZoneTransitionHelper.ShowText(txtDropArea,
                        isVideoFile
                            ? this.T("Loaded: {0} (video file for audio extraction)", System.IO.Path.GetFileName(filePath))
                            : this.T("Loaded: {0}", System.IO.Path.GetFileName(filePath)));
                    audioControls.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Copies the MediaElement position to the slider and label every 500 ms unless the user is
        /// dragging. For example, position 65 s with a known 185 s duration shows "1:05 / 3:05".
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_isSliderDragging)
            {
                sliderPosition.Value = mediaPreview.Position.TotalSeconds;
                string durationStr = _knownAudioDuration != null
                    ? _knownAudioDuration.Value.ToString(@"m\:ss")
                    : "--:--";
                txtTime.Text = mediaPreview.Position.ToString(@"m\:ss") + " / " + durationStr;
            }
        }

        private void mediaPreview_MediaOpened(object sender, RoutedEventArgs e)
        {
            InitializeAudioPreview();
        }

        /// <summary>
        /// Called when media is opened, or when polling detects duration is available.
        /// Uses known duration as fallback when MediaElement can't report it (e.g. m4a).
        /// </summary>
        private void InitializeAudioPreview()
        {
            // When the MediaElement knows its duration, any metadata duration already in
            // _knownAudioDuration is kept, and only the slider range and label are refreshed. If
            // neither source has a duration, a 100 ms poll runs for up to 51 ticks, about 5
            // seconds, then gives up with --:--. With a metadata duration but no MediaElement
            // duration, nothing changes.
            if (mediaPreview.NaturalDuration.HasTimeSpan)
            {
                if (_knownAudioDuration == null)
                    _knownAudioDuration = mediaPreview.NaturalDuration.TimeSpan;
                sliderPosition.Maximum = _knownAudioDuration.Value.TotalSeconds;
                txtTime.Text = "0:00 / " + _knownAudioDuration.Value.ToString(@"m\:ss");
                // Starts the position timer only if Play was pressed before the media reported its
                // duration.
                if (_isPlaying) timer.Start();
            }
            else if (_knownAudioDuration == null)
            {
                // MediaOpened fired but duration not ready yet — poll briefly (e.g. m4a)
                var pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                int pollCount = 0;
                pollTimer.Tick += (s, args) =>
                {
                    pollCount++;
                    if (mediaPreview.NaturalDuration.HasTimeSpan)
                    {
                        pollTimer.Stop();
                        _knownAudioDuration = mediaPreview.NaturalDuration.TimeSpan;
                        sliderPosition.Maximum = _knownAudioDuration.Value.TotalSeconds;
                        txtTime.Text = "0:00 / " + _knownAudioDuration.Value.ToString(@"m\:ss");
                        if (_isPlaying) timer.Start();
                    }
                    else if (pollCount > 50) // ~5 seconds max
                    {
                        pollTimer.Stop();
                        txtTime.Text = "0:00 / --:--";
                    }
                };
                pollTimer.Start();
            }
        }

        private void mediaPreview_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Audio has finished playing, reset to beginning
            StopPlayback();
        }

        /// <summary>
        /// Returns the player to a stopped state at position 0 with the play icon. Used when media
        /// ends, before removals, and by Remove All.
        /// </summary>
        private void StopPlayback()
        {
            try
            {
                mediaPreview.Stop();
            }
            catch
            {
                // Ignore if media was never loaded
            }
            _isPlaying = false;
            txtPlayPauseIcon.Text = "\uE768"; // Play icon
            sliderPosition.Value = 0;
            timer.Stop();
        }

        /// <summary>
        /// Gets audio duration from file metadata (TagLib) when MediaElement can't report it (e.g. m4a).
        /// </summary>
        private TimeSpan? TryGetDurationFromMetadata(string filePath)
        {
            // Any TagLib failure or a zero duration yields null, leaving the caller to use the
            // MediaElement's own duration.
            try
            {
                using var tagFile = TagLib.File.Create(filePath);

                if (tagFile.Properties?.Duration != TimeSpan.FromSeconds(0))
                {
                    var duration = tagFile.Properties.Duration;
                    if (duration.TotalSeconds > 0)
                        return tagFile.Properties.Duration;
                }
            }
            catch (Exception)
            {
                // TagLib can throw for unsupported formats or corrupted files — ignore
            }
            return null;
        }

        /// <summary>
        /// Toggles playback. Before Play, the slider value is saved; if it is past 0 and a duration
        /// is known, a one-shot 100 ms timer seeks back to it, provided playback is still on. This
        /// lets a resume continue from a dragged position. Pausing stops the position timer and
        /// keeps the position.
        /// </summary>
        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            // Nothing can play until DisplayAudioPreview has set a source.
            if (mediaPreview.Source == null) return;

            if (!_isPlaying)
            {
                // Remember position before play() — MediaElement may reset it
                double savedPosition = sliderPosition.Value;

                mediaPreview.Play();
                _isPlaying = true;
                AnimatePlayPauseIcon(PauseIcon);
                timer.Start();

                // Seek after MediaElement has had time to initialize (m4a etc. need decoder ready)
                if (savedPosition > 0 && _knownAudioDuration.HasValue)
                {
                    var seekTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    seekTimer.Tick += (s, args) =>
                    {
                        seekTimer.Stop();
                        if (_isPlaying)
                        {
                            try
                            {
                                mediaPreview.Position = TimeSpan.FromSeconds(savedPosition);
                            }
                            catch
                            {
                                // Ignore seek failures (e.g. format doesn't support seek)
                            }
                        }
                    };
                    seekTimer.Start();
                }
            }
            else
            {
                mediaPreview.Pause();
                _isPlaying = false;
                AnimatePlayPauseIcon(PlayIcon);
                timer.Stop();
            }
        }

        // Cross-fades the play/pause icon; switches instantly when motion is reduced
        private void AnimatePlayPauseIcon(string newIcon)
        {
            // Settings are read on each call, so a ReduceMotion change applies at once. When the
            // 100 ms fade-out completes, the glyph is swapped and a 100 ms fade-in starts.
            if (UserSettings.LoadSettings().ReduceMotion) { txtPlayPauseIcon.Text = newIcon; return; }
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            fadeOut.Completed += (s, e) =>
            {
                txtPlayPauseIcon.Text = newIcon;
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100));
                txtPlayPauseIcon.BeginAnimation(OpacityProperty, fadeIn);
            };
            txtPlayPauseIcon.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void sliderPosition_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Intentionally empty — handled in MouseDown/MouseMove/MouseUp for smooth dragging
        }

        /// <summary>
        /// Starts a drag: mutes the player, captures the mouse so moves outside the slider still
        /// arrive, and jumps to the clicked point. The value maps linearly from the pointer's X and
        /// is clamped to the range; e.g. X 150 on a 300-wide slider with range 0 to 185 gives 92.5
        /// s. Marking the event handled keeps the slider's own mouse handling from also acting on
        /// the press.
        /// </summary>
        private void sliderPosition_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _isSliderDragging = true;
            
            // Prevent audio from playing while dragging the slider
            mediaPreview.IsMuted = true;
            
            // Ensure duration is available for accurate time display while dragging
            if (mediaPreview.NaturalDuration.HasTimeSpan && _knownAudioDuration == null)
            {
                _knownAudioDuration = mediaPreview.NaturalDuration.TimeSpan;
                sliderPosition.Maximum = _knownAudioDuration.Value.TotalSeconds;
            }
            if (sender is System.Windows.Controls.Slider slider)
            {
                slider.CaptureMouse();
                // A maximum of 0 means no range is known yet, so the press only starts the drag.
                if (slider.Maximum > 0)
                {
                    var position = e.GetPosition(slider);
                    double newValue = (position.X / slider.ActualWidth) * (slider.Maximum - slider.Minimum) + slider.Minimum;
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
                    try
                    {
                        mediaPreview.Position = TimeSpan.FromSeconds(slider.Value);
                    }
                    catch
                    {
                        // Ignore seek failures
                    }
                    // Update time label immediately so it doesn't jump back from old Timer_Tick values
                    string durationStr = _knownAudioDuration != null ? _knownAudioDuration.Value.ToString(@"m\:ss") : "--:--";
                    txtTime.Text = TimeSpan.FromSeconds(slider.Value).ToString(@"m\:ss") + " / " + durationStr;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// While dragging with the left button held, X is clamped to between 0 and 1 of the width
        /// before mapping. Dragging past either end therefore pins the value to the minimum or
        /// maximum, and each move seeks the muted player.
        /// </summary>
        private void sliderPosition_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isSliderDragging && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (sender is System.Windows.Controls.Slider slider && slider.Maximum > 0)
                {
                    var position = e.GetPosition(slider);
                    double relativeX = Math.Max(0, Math.Min(1, position.X / slider.ActualWidth));
                    double newValue = relativeX * (slider.Maximum - slider.Minimum) + slider.Minimum;
                    slider.Value = Math.Max(slider.Minimum, Math.Min(slider.Maximum, newValue));
                    try
                    {
                        mediaPreview.Position = TimeSpan.FromSeconds(slider.Value);
                    }
                    catch
                    {
                        // Ignore seek failures
                    }
                    
                    string durationStr = _knownAudioDuration != null ? _knownAudioDuration.Value.ToString(@"m\:ss") : "--:--";
                    txtTime.Text = TimeSpan.FromSeconds(slider.Value).ToString(@"m\:ss") + " / " + durationStr;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends a drag: releases capture, seeks once more to the final value, refreshes the label
        /// and unmutes. The flag is cleared even when no drag was active.
        /// </summary>
        private void sliderPosition_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isSliderDragging)
            {
                (sender as System.Windows.Controls.Slider)?.ReleaseMouseCapture();
                
                // Final sync to correct position
                try
                {
                    mediaPreview.Position = TimeSpan.FromSeconds(sliderPosition.Value);
                }
                catch
                {
                    // Ignore seek failures
                }
                
                // Reset time label formatting
                string durationStr = _knownAudioDuration != null ? _knownAudioDuration.Value.ToString(@"m\:ss") : "--:--";
                txtTime.Text = TimeSpan.FromSeconds(sliderPosition.Value).ToString(@"m\:ss") + " / " + durationStr;
                
                // Unmute the player again
                mediaPreview.IsMuted = false;
            }
            _isSliderDragging = false;
        }

        /// <summary>
        /// Shows the file name, the original size and, once the file is processed, the new size;
        /// unprocessed files show --- after the arrow.
        /// </summary>
        private void UpdateFileInfoDisplay(AudioFileItem file)
        {
            if (file != null)
            {
                // Show original size always, and new size only if the file has been processed.
                var formattedNewSize = file.IsProcessed ? (file.NewSize ?? "") : "---";
                txtFileInfo.Text = $"{file.FileName} | {file.FileSize} ➡️ {formattedNewSize}";
            }
            else
            {
                txtFileInfo.Text = this.T("File: --- | Current Size: --- ➡️ New Size: ---");
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal, e.g. 1,536 bytes gives 1.5 KB and 5,242,880
        /// gives 5.0 MB. Values under 1 KB still print as KB, so 512 bytes is 0.5 KB.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            double kb = bytes / 1024.0;
            if (kb < 1024) return $"{kb:F1} KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return $"{mb:F1} MB";
            double gb = mb / 1024.0;
            return $"{gb:F1} GB";
        }

        /// <summary>
        /// Subscribe to the inline output controls so toggling them persists to settings.
        /// Done once in the constructor.
        /// </summary>
        private void HookAudioSaveOptionPersistence()
        {
            this.chkReplaceOriginal.Checked += AudioSaveOptionChanged;
            this.chkReplaceOriginal.Unchecked += AudioSaveOptionChanged;
            this.txtSaveDirectory.TextChanged += AudioSaveDirectory_TextChanged;
        }

        /// <summary>
        /// Writes the save options into the replace checkbox, the custom-save checkbox, the
        /// directory box and the panel's visibility, all under the loading guard. The previous
        /// guard value is restored in finally rather than reset to false, so a nested call does not
        /// drop an outer caller's guard and an exception cannot leave saving switched off.
        /// </summary>
        private void ApplyAudioSaveOptionsToUi()
        {
            var previousLoading = _isLoadingAudioOptions;
            _isLoadingAudioOptions = true;

            try
            {
                this.chkReplaceOriginal.IsChecked = audioConversionOptions.ReplaceOriginal;
                this.chkCustomSave.IsChecked = audioConversionOptions.UseCustomSaveDirectory;
                this.txtSaveDirectory.Text = audioConversionOptions.CustomSaveDirectory ?? string.Empty;
                this.spCustomSave.Visibility = audioConversionOptions.UseCustomSaveDirectory
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
            finally
            {
                _isLoadingAudioOptions = previousLoading;
            }
        }

        /// <summary>
        /// Copies the three save controls back into audioConversionOptions without saving.
        /// btnConvert_Click calls it so a batch sees the latest control state.
        /// </summary>
        private void SyncAudioSaveOptionsFromUi()
        {
            audioConversionOptions.ReplaceOriginal = this.chkReplaceOriginal.IsChecked == true;
            audioConversionOptions.UseCustomSaveDirectory = this.chkCustomSave.IsChecked == true;
            audioConversionOptions.CustomSaveDirectory = this.txtSaveDirectory.Text ?? string.Empty;
        }

        /// <summary>
        /// Syncs and saves after user edits, and returns early while ApplyAudioSaveOptionsToUi is
        /// writing the controls.
        /// </summary>
        private void PersistAudioSaveOptionsFromUi()
        {
            if (_isLoadingAudioOptions) return;

            SyncAudioSaveOptionsFromUi();
            SaveOptionsToSettings();
        }

        private void AudioSaveOptionChanged(object sender, RoutedEventArgs e)
        {
            PersistAudioSaveOptionsFromUi();
        }

        private void AudioSaveDirectory_TextChanged(object sender, TextChangedEventArgs e)
        {
            PersistAudioSaveOptionsFromUi();
        }

        /// <summary>
        /// Shows the directory panel and, if the box is empty, fills it with
        /// DefaultCustomSaveDirectory. That assignment raises TextChanged, which saves once before
        /// the explicit call below saves again.
        /// </summary>
        private void chkCustomSave_Checked(object sender, RoutedEventArgs e)
        {
            this.spCustomSave.Visibility = System.Windows.Visibility.Visible;

            var settings = UserSettings.LoadSettings();
            if (string.IsNullOrEmpty(this.txtSaveDirectory.Text) && !string.IsNullOrEmpty(settings.DefaultCustomSaveDirectory))
            {
                this.txtSaveDirectory.Text = settings.DefaultCustomSaveDirectory;
            }

            PersistAudioSaveOptionsFromUi();
        }

        private void chkCustomSave_Unchecked(object sender, RoutedEventArgs e)
        {
            this.spCustomSave.Visibility = System.Windows.Visibility.Collapsed;
            PersistAudioSaveOptionsFromUi();
        }

        /// <summary>
        /// Picks a folder with the Windows Forms folder dialog. A chosen folder fills the box,
        /// ticks the custom-save checkbox and saves the options.
        /// </summary>
        private void btnBrowseSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.txtSaveDirectory.Text = dialog.SelectedPath;
                    this.chkCustomSave.IsChecked = true;
                    PersistAudioSaveOptionsFromUi();
                }
            }
        }

        #endregion

        #region Conversion Methods

        /// <summary>
        /// If a file with the same name exists at <paramref name="desiredPath"/>, append _1, _2, etc.
        /// </summary>
        private string GetUniqueOutputPath(string desiredPath)
        {
            // Appends _1, _2 and so on until no file exists. For example, with song.mp3 and
            // song_1.mp3 present, the result is song_2.mp3.
            var directory = System.IO.Path.GetDirectoryName(desiredPath);
            var baseName = System.IO.Path.GetFileNameWithoutExtension(desiredPath);
            var extension = System.IO.Path.GetExtension(desiredPath);

            int index = 1;
            string newPath = desiredPath;
            while (System.IO.File.Exists(newPath))
            {
                newPath = System.IO.Path.Combine(directory, $"{baseName}_{index}{extension}");
                index++;
            }
            return newPath;
        }

        // Sandbox-aware save location with fallbacks
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            // Delegates to ThemedSaveLocationDialog; ProcessAudioFileAsync reads WasCancelled,
            // IsSuccess and Path from the result.
            return Selmelia.Utilities.ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        /// <summary>
        /// Cancels the running batch when a token source already exists, hands off to stem
        /// splitting in enhancement mode, and otherwise runs the conversion batch. The batch
        /// snapshots audioFiles, syncs the save controls into the options, locks the list and
        /// converts each file in turn through ProcessAudioFileAsync, reporting overall progress. A
        /// finished, uncancelled batch clears the list even when some files failed. The failures
        /// are then shown in one popup after the button has been reset.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // Cancel operation if already converting
            if (_cancellationTokenSource != null)
            {
                // The running batch sees this token at its next file or inside the current
                // conversion. This click ends here, and the batch's own finally block does the
                // cleanup.
                _cancellationTokenSource.Cancel();
                SetStatus(this.T("Cancelling conversion..."));
                return;
            }

            // Handle enhancement mode processing
            if (_isEnhancementMode)
            {
                await ProcessEnhancementAsync();
                return;
            }

            if (audioFiles.Count == 0)
            {
                SetStatus(this.T("No files to convert."));
                return;
            }

            // Trimmed and lowercased, so " MP3 " becomes mp3. The result is used both for the
            // output extension and for the fallback check below.
            var targetFormat = (cbToFormat.SelectedItem as string)?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(targetFormat))
            {
                SetStatus(this.T("Select a target format."));
                return;
            }

            // A copy, so removing replaced files from audioFiles during the loop does not disturb
            // the iteration.
            var filesSnapshot = audioFiles.ToList();

            SyncAudioSaveOptionsFromUi();

            // Validate custom save directory if selected
            if (this.chkCustomSave.IsChecked == true &&
                string.IsNullOrEmpty(this.txtSaveDirectory.Text))
            {
                // Checked against the box rather than the synced options, so a ticked checkbox
                // with an empty box stops the batch before anything is locked.
                SetStatus(this.T("Please select a save directory."));
                return;
            }

            // From here on, every exit passes through the finally block below, which clears
            // isConverting and disposes the token source.
            isConverting = true;
            AnimateConversionButtonToCancel();
            this.lvAudioFiles.IsEnabled = false;
            _cancellationTokenSource = new CancellationTokenSource();

            int totalFiles = filesSnapshot.Count;
            int successCount = 0;
            int repairedCount = 0;
            int closestValidCount = 0;
            // The fifth element receives the output path returned for the failed file, which may
            // be null.
            var failedFiles = new List<(string FileName, string Error, string FilePath, string TargetFormat, string SuggestedToFormat)>();
            bool anyCancelled = false;
            bool userCancelled = false;

            // Progress for a multi-file batch: `currentPercent` is the percentage for the CURRENT
            // file only (each file reports 0-100%), so the overall value has to be
            // (finished files * 100 + current file percent) / count.
            void SetBatchProgress(int finished, double currentPercent)
            {
                // For a single file, the current percent is shown directly. For several, e.g. 4
                // files with 1 finished and the current one at 50, the overall figure is (100 +
                // 50) / 4 = 37.5, which rounds to 38.
                int overall = totalFiles == 1
                    ? ConversionProgress.NormalizeRoundedPercent(currentPercent)
                    : (int)Math.Round((finished * 100.0 + currentPercent) / totalFiles);
                SetProgressStatus(this.T("Converting... {0}%", overall));
            }

            try
            {
                foreach (var file in filesSnapshot)
                {
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    bool isVideoFile = IsVideoExtension(file.FileExtension);

                    // Progress before this file starts
                    int displayPercent = (int)Math.Round((successCount * 100.0) / totalFiles);
                    SetProgressStatus(this.T("Converting... {0}%", displayPercent));
                    // Captured per file, so progress callbacks that arrive later still use the
                    // success count from when this file started. Only successful files count as
                    // finished in the overall figure.
                    int capturedSuccess = successCount;
                    var progress = new Progress<double>(pct =>
                    {
                        double normalizedPercent = ConversionProgress.NormalizePercent(pct);
                        SetBatchProgress(capturedSuccess, normalizedPercent);
                    });
                    // Here cancelled means the save-location dialog was dismissed, not that the
                    // cancel button was clicked. A cancel-button stop returns success false with
                    // cancelled false, and the token check at the next iteration ends the loop.
                    var (success, cancelled, errorMsg, wasRepaired, actualOutputPath) = await ProcessAudioFileAsync(file, targetFormat, audioConversionOptions, _cancellationTokenSource.Token, progress);

                    if (cancelled)
                    {
                        anyCancelled = true;
                        break;
                    }
                    if (success)
                    {
                        successCount++;
                        if (wasRepaired) repairedCount++;
                        
                        // Check if we fell back to a different format
                        if (!string.IsNullOrWhiteSpace(actualOutputPath) && 
                            !string.Equals(Path.GetExtension(actualOutputPath), $".{targetFormat}", StringComparison.OrdinalIgnoreCase))
                        {
                            // A success whose output extension differs from the requested one,
                            // e.g. .wav when mp3 was asked for, is counted as a closest-valid
                            // fallback in the final message.
                            closestValidCount++;
                        }

                        // If "replace original" for audio files (not extracting video)
                        if (this.chkReplaceOriginal.IsChecked == true && !isVideoFile)
                        {
                            // Remove from source list only, do NOT touch the output path.
                            audioFiles.Remove(file);
                        }
                    }
                    else
                    {
                        failedFiles.Add((file.FileName, errorMsg, file.FilePath, targetFormat, actualOutputPath));
                    }

                    int progressPercent = (int)Math.Round((successCount * 100.0) / totalFiles);
                    SetProgressStatus(this.T("Converting... {0}%", progressPercent));
                }

                // Ending progress message
                if (anyCancelled)
                    SetStatus(this.T("Conversion canceled - no save location selected."));
                else if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                    SetStatus(this.T("Conversion canceled."));
                else
                {
                    // The repaired and closest-valid counts are appended untranslated, e.g.
                    // "Converted 3 of 4 files successfully. (1 Repaired)".
                    string resultMsg = this.T("Converted {0} of {1} files successfully.", successCount, totalFiles);
                    if (repairedCount > 0) resultMsg += $" ({repairedCount} Repaired)";
                    if (closestValidCount > 0) resultMsg += $" ({closestValidCount} Closest Valid)";
                    SetStatus(resultMsg);

                    audioFiles.Clear();
                    UpdateFileListVisibility();
                    ResetUI();
                }
            }
            catch (Exception ex)
            {
                SetStatus(this.T("Error during conversion: {0}", ex.Message));
            }
            finally
            {
                // The button animation is awaited before isConverting clears, so drops stay
                // refused until the button shows its original text.
                await ResetConversionButtonAnimated();
                isConverting = false;
                this.lvAudioFiles.IsEnabled = true;
                UpdateFileListVisibility();
                this.btnConvert.IsEnabled = audioFiles.Count > 0;

                // Read before disposal: whether the token was cancelled decides below whether the
                // failure popup appears.
                userCancelled = _cancellationTokenSource.Token.IsCancellationRequested;
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Failures are reported only for batches that ran to the end with neither a dialog
            // cancel nor a cancel click.
            if (!anyCancelled && !userCancelled)
            {
                if (failedFiles.Count > 0)
                {
                    Selmelia.Utilities.BugReportHelper.ShowConversionFailurePopup(this, failedFiles);
                }
            }
        }

        /// <summary>
        /// Animates the convert button to cancel state (slate background, "Cancel" text)
        /// </summary>
        private void AnimateConversionButtonToCancel()
        {
            // Both the normal and the compact button change, whichever of them is visible.
            AnimateButtonToCancel(btnConvert, this.T("Cancel"));
            AnimateButtonToCancel(CompactButtonPanel, this.T("Cancel"));
        }

        /// <summary>
        /// Resets both convert buttons (Normal and Compact) to original state
        /// </summary>
        private async Task ResetConversionButtonAnimated()
        {
            // Awaited one after the other, so the compact button starts resetting about 200 ms
            // after the main one.
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            await ResetButtonAnimated(CompactButtonPanel, _originalConvertButtonBackground, _originalConvertButtonText);
        }

        /// <summary>
        /// Animates a convert or enhancement button to cancel state with smooth color transition
        /// </summary>
        private void AnimateButtonToCancel(System.Windows.Controls.Button button, string cancelText)
        {
            if (button == null) return;

            // Theme-aware cancel button color
            var red = ((Application.Current.Resources["CancelButtonBrush"] as SolidColorBrush)?.Color) ?? System.Windows.Media.Color.FromRgb(84, 110, 122);

            // Create fresh unfrozen brush for animation
            var brush = new System.Windows.Media.SolidColorBrush();
            // A fresh brush is assigned before animating, because a brush coming from a style or
            // resource may be frozen and then cannot be animated. The target is the theme's
            // CancelButtonBrush color, with a fixed color when that resource is missing.
            button.Background = brush;

            var colorAnimation = new ColorAnimation { To = red, Duration = TimeSpan.FromMilliseconds(300) };
            brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, colorAnimation);
            button.Content = cancelText;
        }

        /// <summary>
        /// Smoothly resets a button back to its original state
        /// </summary>
        private async Task ResetButtonAnimated(System.Windows.Controls.Button button, System.Windows.Media.Brush originalBackground, string originalText)
        {
            if (button == null) return;

            // Target the original color, or transparent if there is none
            var targetColor = (originalBackground as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Transparent;
            // A frozen background is cloned so the color animation can run. The fade runs for 300
            // ms toward the original color, or toward transparent when the original was not a
            // solid color.
            var brush = button.Background as System.Windows.Media.SolidColorBrush;
            if (brush != null)
            {
                // A frozen brush is cloned into a mutable one before animating the color
                var mutableBrush = brush.IsFrozen ? brush.Clone() : brush;
                button.Background = mutableBrush;

                var fadeOut = new ColorAnimation { To = targetColor, Duration = TimeSpan.FromMilliseconds(300) };
                mutableBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, fadeOut);
            }

            // Small delay before reset
            await Task.Delay(200);
            // After 200 ms the local background is cleared, which drops the animated brush and
            // returns the button to its style's background. The text goes back to the stored
            // original.
            button.ClearValue(Control.BackgroundProperty);
            button.Content = originalText;
        }

        /// <summary>
        /// Converts one file and returns (Success, Cancelled, ErrorMessage, WasRepaired,
        /// ActualOutputPath). The output goes beside the source with the new extension when
        /// replacing an audio original, into the custom directory when one is set, or else wherever
        /// GetSafeOutputPath decides. A unique name is then chosen, the directory is created and
        /// tested for writing, and ConversionRetryOrchestrator runs the conversion. On success the
        /// item's sizes, the history and, in replace mode, the original file are updated. Cancelled
        /// is true only when the save-location dialog was dismissed.
        /// </summary>
        private async Task<(bool Success, bool Cancelled, string ErrorMessage, bool WasRepaired, string ActualOutputPath)> ProcessAudioFileAsync(
    AudioFileItem file,
    string toFormat,
    AudioConversionOptions audioOptions = null,
    CancellationToken cancellationToken = default,
    IProgress<double> progress = null)
        {
            try
            {
                string newExtension = "." + toFormat.ToLower();
                bool isVideoFile = IsVideoExtension(file.FileExtension);

                // Use provided options or fall back to instance field
                AudioConversionOptions options = audioOptions ?? audioConversionOptions;

                // Local copies of the save options
                bool replaceOriginal = options.ReplaceOriginal;
                bool useCustomSaveDir = options.UseCustomSaveDirectory;
                string customSaveDir = options.CustomSaveDirectory;

                // Determine output path
                string outputPath;
                // Video sources never take the replace path, so extracting audio never overwrites
                // or deletes a video.
                if (replaceOriginal && !isVideoFile)
                {
                    outputPath = System.IO.Path.ChangeExtension(file.FilePath, newExtension);
                }
                else if (useCustomSaveDir && !string.IsNullOrEmpty(customSaveDir))
                {
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(file.FilePath) + newExtension;
                    outputPath = System.IO.Path.Combine(customSaveDir, fileName);
                }
                else
                {
                    // Sandbox-aware save location next to the source file
                    var directory = System.IO.Path.GetDirectoryName(file.FilePath);
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(file.FilePath) + newExtension;

                    var putCheck = GetSafeOutputPath(directory, fileName);

                    if (putCheck.WasCancelled)
                    {
                        return (false, true, null, false, null);
                    }
                    if (!putCheck.IsSuccess)
                    {
                        return (false, false, "Unable to resolve a writable save location.", false, null);
                    }
                    outputPath = putCheck.Path;
                }

                // Applied after all three branches. For example, converting song.wav to mp3 when
                // song.mp3 already exists gives song_1.mp3, so replace mode does not overwrite an
                // existing file with the target name.
                outputPath = GetUniqueOutputPath(outputPath);

                // Ensure the output directory exists and is writable
                var outputDir = System.IO.Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir))
                {
                    try
                    {
                        if (!System.IO.Directory.Exists(outputDir))
                        {
                            // Try to create the directory with appropriate permissions
                            System.IO.Directory.CreateDirectory(outputDir);
                        }
                        
                        // Verify directory is writable by testing with a temp file
                        var testFile = System.IO.Path.Combine(outputDir, ".selmelia_write_test_" + Guid.NewGuid().ToString("N"));
                        // An empty probe file with a random name is written and then deleted.
                        // Permission and I/O failures become error results that name the
                        // directory.
                        try
                        {
                            System.IO.File.WriteAllText(testFile, "");
                            System.IO.File.Delete(testFile);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            return (false, false, $"Cannot write to output directory: {outputDir}. Permission denied.", false, outputPath);
                        }
                        catch (System.IO.IOException ioEx)
                        {
                            return (false, false, $"Cannot access output directory: {outputDir}. {ioEx.Message}", false, outputPath);
                        }
                    }
                    catch (Exception dirEx)
                    {
                        return (false, false, $"Output directory error: {dirEx.Message}", false, outputPath);
                    }
                }

                // Check for cancellation before starting conversion
                if (cancellationToken.IsCancellationRequested)
                    return (false, false, null, false, outputPath);

                // CALL ASYNC AUDIO METHOD
                string errorMsg = null;
                bool success;
                bool wasRepaired = false;

                try
                {
                    // The orchestrator may change the output path, e.g. when it falls back to
                    // another format. Its resolved path replaces the planned one whenever it is
                    // not blank, and on failure its retry log becomes the error text.
                    var retryResult = await ConversionRetryOrchestrator.ConvertAudioWithRetryAsync(file.FilePath, outputPath, options, cancellationToken, progress);
                    success = retryResult.Success;
                    wasRepaired = retryResult.InputWasRepaired;
                    outputPath = !string.IsNullOrWhiteSpace(retryResult.ResolvedOutputPath) ? retryResult.ResolvedOutputPath : outputPath;
                    if (!success)
                    {
                        errorMsg = retryResult.RetryLog;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancel during conversion is reported as a plain failure with no message.
                    // The batch loop then stops at its token check, and no failure popup appears.
                    return (false, false, null, false, outputPath);
                }
                catch (Exception ex)
                {
                    success = false;
                    errorMsg = $"Audio conversion failed: {ex.Message}";
                }

                // Success also requires the output file to exist. A reported success without a
                // file falls into the failure branch, with the orchestrator's message or
                // "Conversion failed.".
                if (success && File.Exists(outputPath))
                {
                    // Update file size info
                    var outputSize = new FileInfo(outputPath).Length;
                    string formattedNewSize = FormatBytes(outputSize);
                    // The history records the extension actually written, in uppercase, which can
                    // differ from the requested format.
                    var actualOutputExt = System.IO.Path.GetExtension(outputPath).TrimStart('.').ToUpperInvariant();

                    // Update UI
                    file.NewSize = formattedNewSize; file.IsProcessed = true;
                    UpdateFileInfoDisplay(file);

                    // Add to history
                    ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                    {
                        FileName = file.FileName,
                        OriginalPath = file.FilePath,
                        OutputPath = outputPath,
                        OriginalSize = file.OriginalSize,
                        NewSize = outputSize,
                        TimeStamp = DateTime.Now,
                        ConversionType = isVideoFile ? "Video to Audio" : "Audio",
                        FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                        ToFormat = actualOutputExt, // Use actual output format
                        WasReplaced = replaceOriginal && !isVideoFile,
                        Status = this.T("Success")
                    });

                    // Check whether to show the upgrade prompt after this conversion
                    if (UpgradePromptManager.ShouldShowAfterConversion(
                        Application.Current is App app && app.LicenseManager?.CurrentLicense?.LicenseType == "Free"))
                    {
                        // UpgradePromptManager decides, from the free-license flag, whether to
                        // show the modal prompt; the batch waits until it closes.
                        ThankYouPopup();
                    }

                    // Delete original if requested
                    if (replaceOriginal && !isVideoFile)
                    {
                        try
                        {
                            // The original is deleted only after the new file exists and only if
                            // the two paths differ. A delete failure turns the whole result into a
                            // failure, even though the new file was written.
                            if (File.Exists(file.FilePath) && file.FilePath != outputPath)
                            {
                                File.Delete(file.FilePath);
                                // Don't update the file path since we don't want to change the output path
                            }
                        }
                        catch (Exception deleteEx)
                        {
                            return (false, false, $"Error replacing original file: {deleteEx.Message}", false, outputPath);
                        }
                    }

                    return (true, false, null, wasRepaired, outputPath);
                }
                else
                {
                    return (false, false, errorMsg ?? "Conversion failed.", false, outputPath);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one raised while building paths, becomes a
                // failure with no output path.
                return (false, false, $"Audio conversion failed: {ex.Message}", false, null);
            }
        }


        /// <summary>
        /// Builds a modal, borderless upgrade prompt in code: a rounded border holding the
        /// translated message, a Close button that fades the window out over 150 ms, and an Upgrade
        /// button handed to CheckoutPurchaseLauncher. On Loaded it fades and scales in over 200 ms;
        /// exceptions are caught and ignored.
        /// </summary>
        private void ThankYouPopup()
        {
            try
            {
                // Get the MainWindow as parent
                var mainWindow = System.Windows.Window.GetWindow(this);

                // Create popup window (hidden at first, animate in)
                var popupWindow = new System.Windows.Window
                {
                    Owner = mainWindow,
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0, // Start as invisible
                    Topmost = false
                };

                var grid = new Grid
                {
                    Margin = new Thickness(20)
                };

                var drawerBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new System.Windows.CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
        
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };
        
                // The Replace inserts a line break only when the translated text still contains
                // that exact English phrase; other translations are shown without the break.
                var infoText = new TextBlock
                {
                    Text = this.T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.").Replace("support development, and", "support development,\nand"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                
                buttonPanel.Children.Add(infoText);
                
                var bottomPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };
                
                var closeButton = new System.Windows.Controls.Button
                {
                    Content = this.T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(OpacityProperty, fadeOut);
                };

                var upgradeFromThankYouBtn = new System.Windows.Controls.Button
                {
                    Content = this.T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                upgradeFromThankYouBtn.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, System.Windows.Window.GetWindow(this), "https://store.example");
                };

                bottomPanel.Children.Add(closeButton);
                bottomPanel.Children.Add(upgradeFromThankYouBtn);

                buttonPanel.Children.Add(bottomPanel);

                drawerBorder.Child = buttonPanel;
                grid.Children.Add(drawerBorder);

                popupWindow.Content = grid;
                        
                // Create scale transform for animation
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                grid.RenderTransform = scaleTransform;
                grid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Add Loaded event to trigger animation
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnim = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(OpacityProperty, fadeIn);

                    // Apply scale to both X and Y
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
                };
        
                // Show the popup
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Accepts extensions with or without a dot and in any case, so "MP3" and ".mp3" both
        /// match. Blank input returns false.
        /// </summary>
        private bool IsAudioExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return false;
     
            extension = extension.ToLowerInvariant().TrimStart('.');
            return audioExtensions.Contains("." + extension);
        }

        /// <summary>
        /// Same normalization as IsAudioExtension, checked against the video list.
        /// </summary>
        private bool IsVideoExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                return false;

            extension = extension.ToLowerInvariant().TrimStart('.');
            return videoExtensions.Contains("." + extension);
        }

        /// <summary>
        /// Returns the control to its empty state. It clears the files, rebuilds the target list
        /// from settings, cancels any preview decode, fades the waveform and controls out to the
        /// drop prompt, and stops the player. The media source and image are cleared only once the
        /// fade-out finishes, so nothing blanks out before it has faded.
        /// </summary>
        private void ResetUI()
        {
            // Clear file list
            audioFiles.Clear();
            UpdateConversionOptions();

            // Cancel any in-flight preview decode
            _previewCts?.Cancel();

            // Show drop area and hide other elements (no empty box flash)
            Selmelia.Utilities.DropZoneTransitionHelper.FadeToText(txtDropArea, this.T("Drop your Audio here or click to browse"),
                new UIElement[] { waveformContainer, audioControls },
                onFadeOutComplete: () => { mediaPreview.Source = null; imgSpectrogram.Source = null; });
            mediaPreview.Visibility = System.Windows.Visibility.Collapsed;
            lvAudioFiles.Visibility = System.Windows.Visibility.Collapsed;
            previewContent.Visibility = System.Windows.Visibility.Visible; // Always show drop area when empty
            this.btnConvert.IsEnabled = false;

            // Reset player
            timer.Stop();
            _isPlaying = false;
            txtPlayPauseIcon.Text = "\uE768"; // Play icon
        }

        /// <summary>
        /// Status goes through MainWindow; when the main window is of any other type, the message
        /// is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetStatus(message);
            }
        }

        private void SetProgressStatus(string message)
        {
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.SetProgressStatus(message);
            }
        }

        /// <summary>
        /// Same modal popup structure as ThankYouPopup, telling the user that several files need a
        /// Basic or Pro license. LoadFiles shows it and then loads nothing.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                var mainWindow = System.Windows.Window.GetWindow(this);

                var popupWindow = new System.Windows.Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var grid = new Grid { Margin = new Thickness(20) };
                var drawerBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new System.Windows.CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };
                var stackPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var infoText = new TextBlock
                {
                    Text = this.T("Multi–file conversion is only available with Basic or Pro license."),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                stackPanel.Children.Add(infoText);

                var bottomPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                var closeButton = new System.Windows.Controls.Button
                {
                    Content = this.T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(OpacityProperty, fadeOut);
                };

                var upgradeButton = new System.Windows.Controls.Button
                {
                    Content = this.T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, System.Windows.Window.GetWindow(this), "https://store.example");
                };

                bottomPanel.Children.Add(closeButton);
                bottomPanel.Children.Add(upgradeButton);
                stackPanel.Children.Add(bottomPanel);

                drawerBorder.Child = stackPanel;
                grid.Children.Add(drawerBorder);
                popupWindow.Content = grid;

                var scaleTransform = new ScaleTransform(0.9, 0.9);
                grid.RenderTransform = scaleTransform;
                grid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnim = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));
                    popupWindow.BeginAnimation(OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same popup structure, with the feature name inserted into the message.
        /// ProcessStemSplitAsync shows it to users without a paid license.
        /// </summary>
        private void ShowUpgradeRequiredPopup(string featureName)
        {
            try
            {
                var mainWindow = System.Windows.Window.GetWindow(this);

                var popupWindow = new System.Windows.Window
                {
                    Owner = mainWindow,
                    WindowStyle = System.Windows.WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var grid = new Grid { Margin = new Thickness(20) };
                var drawerBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new System.Windows.CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var stackPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                var infoText = new System.Windows.Controls.TextBlock
                {
                    Text = this.T("{0} is only available with a Basic or Pro license.", featureName),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };

                stackPanel.Children.Add(infoText);

                var bottomPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                var closeButton = new System.Windows.Controls.Button
                {
                    Content = this.T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) =>
                {
                    var fadeOut2 = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut2.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(OpacityProperty, fadeOut2);
                };

                var upgradeButton = new System.Windows.Controls.Button
                {
                    Content = this.T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, System.Windows.Window.GetWindow(this), "https://store.example");
                };

                bottomPanel.Children.Add(closeButton);
                bottomPanel.Children.Add(upgradeButton);
                stackPanel.Children.Add(bottomPanel);

                drawerBorder.Child = stackPanel;
                grid.Children.Add(drawerBorder);
                popupWindow.Content = grid;

                var scaleTransform = new ScaleTransform(0.9, 0.9);
                grid.RenderTransform = scaleTransform;
                grid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnim = new DoubleAnimation(0.9, 1.0, TimeSpan.FromMilliseconds(200));
                    popupWindow.BeginAnimation(OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the theme's WaveformColor packed as one Bgra32 pixel, with A in the top byte
        /// followed by R, G and B, which matches how the int pixel arrays here are laid out.
        /// Without a Color resource, a fixed opaque color is used.
        /// </summary>
        private int GetWaveformPixelColor()
        {
            System.Windows.Media.Color c;
            var obj = System.Windows.Application.Current.Resources["WaveformColor"];
            if (obj is System.Windows.Media.Color tmpColor)
            {
                c = tmpColor;
            }
            else
            {
                c = System.Windows.Media.Color.FromArgb(255, 211, 211, 211);
            }
            return (c.B | (c.G << 8) | (c.R << 16) | (c.A << 24));
        }

        /// <summary>
        /// Returns the first embedded picture as a frozen bitmap, or null. OnLoad caching decodes
        /// the image before the memory stream is disposed, and Freeze makes the bitmap usable on
        /// the UI thread, since this runs inside Task.Run.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage TryGetAlbumArt(string filePath)
        {
            try
            {
                using var file = TagLib.File.Create(filePath);

                if (file.Tag?.Pictures != null && file.Tag.Pictures.Length > 0)
                {
                    // Take the first embedded picture (usually the front cover)
                    byte[] imageBytes = file.Tag.Pictures[0].Data?.Data;

                    if (imageBytes != null && imageBytes.Length > 0)
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        using (var ms = new MemoryStream(imageBytes))
                        {
                            bitmap.BeginInit();
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = ms;
                            bitmap.EndInit();
                        }

                        bitmap.Freeze();
                        return bitmap;
                    }
                }
            }
            catch (Exception)
            {
                // TagLib can throw for unsupported formats or corrupted images
            }

            return null;
        }

        /// <summary>
        /// Decodes the whole file into absolute sample values, then draws a 300 by 150 mask. Each
        /// column takes an equal share of the samples, computes their RMS, and fills a vertically
        /// centered bar whose height is the RMS divided by 0.5, capped at full height. Pixels
        /// inside bars hold a marker value that CreateWaveformBitmap recolors; all others stay 0.
        /// Returns null when reading fails or yields no samples, and rethrows cancellation so the
        /// caller can exit.
        /// </summary>
        private (int[] pixels, int width, int height)? ComputeWaveformData(string filePath, System.Threading.CancellationToken ct)
        {
            int width = 300;
            int height = 150;
            var pixels = new int[width * height];

            // Read samples off the UI thread
            List<float> samples = new List<float>();

            try
            {
                // AudioFileReader for audio files, MediaFoundationReader for everything else
                var reader = CreateSampleProvider(filePath, out var disposable);
                using (disposable)
                {
                    // One second of interleaved samples per read, e.g. 44,100 Hz stereo gives
                    // 88,200 floats. Channels are not separated, so each column mixes them.
                    var buffer = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];
                    int samplesRead;

                    // Read returns 0 at the end of the stream, and cancellation is checked once
                    // per one-second block.
                    while ((samplesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();

                        for (int i = 0; i < samplesRead; i++)
                        {
                            samples.Add(Math.Abs(buffer[i]));
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }

            if (samples.Count == 0)
                return null;

            // Downsample to target width
            int samplesPerSegment = samples.Count / width;
            // Integer division drops the remainder. For example, 3,000,100 samples give 10,000 per
            // column, and the last 100 samples are not drawn. Fewer samples than columns gives 1
            // per column.
            if (samplesPerSegment < 1) samplesPerSegment = 1;

            int compareColor = unchecked((int)0xFFFFFFFF); // marker, recolored in CreateWaveformBitmap

            for (int i = 0; i < width; i++)
            {
                ct.ThrowIfCancellationRequested();

                int start = i * samplesPerSegment;
                int end = Math.Min(start + samplesPerSegment, samples.Count);

                double sum = 0;
                int count = end - start;

                for (int j = start; j < end; j++)
                {
                    sum += samples[j] * samples[j];
                }

                // Worked case: an RMS of 0.25 gives 0.25 / 0.5 = 0.5, so the bar is 75 of 150
                // pixels tall, starting at row 37 and ending at row 111.
                int amplitude = (int)(Math.Min(Math.Sqrt(sum / count) / 0.5, 1.0) * height);
                int yOffset = (height - amplitude) / 2;

                for (int j = yOffset; j < yOffset + amplitude; j++)
                {
                    // Row-major indexing: row j, column i lives at j * 300 + i.
                    pixels[j * width + i] = compareColor;
                }
            }

            return (pixels, width, height);
        }

        /// <summary>
        /// Replaces each marker pixel with the theme color and copies the array into a 96 dpi
        /// Bgra32 WriteableBitmap. The stride is width * 4 bytes, e.g. 1,200 for 300 columns, and
        /// zero pixels stay transparent. The array passed in is recolored in place.
        /// </summary>
        private ImageSource CreateWaveformBitmap(int[] pixels, int width, int height)
        {
            int accentColor = GetWaveformPixelColor();
            int compareColor = unchecked((int)0xFFFFFFFF);

            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i] == compareColor)
                {
                    pixels[i] = accentColor;
                }
            }

            var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null);

            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width * 4, 0);

            return bitmap;
        }

        /// <summary>
        /// Draws the placeholder used when no samples could be read: a 4-pixel line tracing the
        /// absolute value of a sine, with four half-waves across the width, on a transparent
        /// background. Column 0 has amplitude 0, so its line starts at row 75. At column 37, about
        /// an eighth of the width, the amplitude is near 1 and the line starts at row 0.
        /// </summary>
        private ImageSource GenerateSpectrogramFallback()
        {
            int width = 300;
            int height = 150;

            var bitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                width, height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null);

            var pixels = new int[width * height];

            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = 0;

            int accentColor = GetWaveformPixelColor();

            for (int i = 0; i < width; i++)
            {
                double amplitude = Math.Abs(Math.Sin(i / (double)width * Math.PI * 4));
                int yOffset = (int)((1 - amplitude) * height / 2.0);

                for (int j = 0; j < height; j++)
                {
                    if (j >= yOffset && j < yOffset + 4)
                    {
                        pixels[j * width + i] = accentColor;
                    }
                    else
                    {
                        pixels[j * width + i] = 0;
                    }
                }
            }

            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width * 4, 0);

            return bitmap;
        }

        /// <summary>
        /// Opens a float sample provider and hands back the underlying reader through disposable,
        /// so the caller's using statement closes the file.
        /// </summary>
        private ISampleProvider CreateSampleProvider(string filePath, out IDisposable disposable)
        {
            string extension = System.IO.Path.GetExtension(filePath).ToLower();

            // WAV and AIFF in the audio list are read directly (as NAudio's AudioFileReader does).
            // Everything else, including video, goes through Media Foundation and its installed
            // codecs.
            if (extension is ".wav" or ".aiff" or ".aif")
            {
                // WAV uses WaveFileReader, and both AIFF spellings use AiffFileReader.
                WaveStream reader = extension == ".wav" ? new WaveFileReader(filePath) : new AiffFileReader(filePath);
                disposable = reader;
                return reader.ToSampleProvider();
            }
            else
            {
                var reader = new MediaFoundationReader(filePath);
                disposable = reader;
                return reader.ToSampleProvider();
            }
        }

        #endregion

        #region Enhancement Mode Logic

        /// <summary>
        /// Toggles between conversion and enhancement mode by swapping the label, the visible combo
        /// box, the icon, the button text and the tooltip. With ReduceMotion the swap is immediate.
        /// Otherwise the old label and combo box fade out over 150 ms, the swap happens when that
        /// finishes, and the new ones fade in. Entering enhancement mode selects the first
        /// enhancement, and the button text and tooltip change at once in both cases.
        /// </summary>
        private void btnEnhancementMode_Click(object sender, RoutedEventArgs e)
        {
            if (_isIconAnimating) return; // Prevent rapid toggle during animation
            _isEnhancementMode = !_isEnhancementMode;
            
            bool reduceMotion = UserSettings.LoadSettings()?.ReduceMotion ?? false;
            string newIconChar = _isEnhancementMode ? "\uE8C8" : "\uE82F";
            
            if (_isEnhancementMode)
            {
                // Enhancements
                if (reduceMotion) 
                {
                    txtConvertTo.Text = T("Mode:");
                    cbToFormat.Visibility = System.Windows.Visibility.Collapsed;
                    cbEnhancementType.Visibility = System.Windows.Visibility.Visible;
                    cbEnhancementType.SelectedIndex = 0; // Select the first enhancement by default
                    txtEnhancementIcon.Text = newIconChar;
                }
                else
                {
                    var fadeOutLabel = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOutLabel.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Mode:");
                        cbToFormat.Visibility = System.Windows.Visibility.Collapsed;
                        cbEnhancementType.Visibility = System.Windows.Visibility.Visible;
                        cbEnhancementType.SelectedIndex = 0; // Select the first enhancement by default
                        
                        var fadeInLabel = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(OpacityProperty, fadeInLabel);
                        cbEnhancementType.BeginAnimation(OpacityProperty, fadeInLabel); // fade in new combo box
                    };
                    txtConvertTo.BeginAnimation(OpacityProperty, fadeOutLabel);
                    cbToFormat.BeginAnimation(OpacityProperty, fadeOutLabel);
                    
                    AnimateEnhancementIconChange(newIconChar);
                }

                btnConvert.Content = this.T("Process");
                if (CompactButtonPanel != null) CompactButtonPanel.Content = this.T("Process");
                btnEnhancementMode.ToolTip = this.T("Conversions");
            }
            else
            {
                // Back to Conversions
                if (reduceMotion)
                {
                    txtConvertTo.Text = T("Convert to:");
                    cbEnhancementType.Visibility = System.Windows.Visibility.Collapsed;
                    cbToFormat.Visibility = System.Windows.Visibility.Visible;
                    txtEnhancementIcon.Text = newIconChar;
                }
                else
                {
                    var fadeOutLabel = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOutLabel.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Convert to:");
                        cbEnhancementType.Visibility = System.Windows.Visibility.Collapsed;
                        cbToFormat.Visibility = System.Windows.Visibility.Visible;
                        
                        var fadeInLabel = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(OpacityProperty, fadeInLabel);
                        cbToFormat.BeginAnimation(OpacityProperty, fadeInLabel);
                    };
                    txtConvertTo.BeginAnimation(OpacityProperty, fadeOutLabel);
                    cbEnhancementType.BeginAnimation(OpacityProperty, fadeOutLabel); // fade out enhancement combo box
                    
                    AnimateEnhancementIconChange(newIconChar);
                    
                }

                btnConvert.Content = this.T("Convert");
                if (CompactButtonPanel != null) CompactButtonPanel.Content = this.T("Convert");
                btnEnhancementMode.ToolTip = this.T("Enhancements");
            }
        }
        
        /// <summary>
        /// Runs a 120 ms ease-in fade-out, swaps the glyph at its end, then runs a 120 ms ease-out
        /// fade-in whose completion clears _isIconAnimating. Passing null first removes any
        /// animation still running on the icon's opacity.
        /// </summary>
        private void AnimateEnhancementIconChange(string newIcon)
        {
            _isIconAnimating = true;
            
            // Cancel any running animations
            txtEnhancementIcon.BeginAnimation(OpacityProperty, null);
            
            var easeOut = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var easeIn = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };

            var fadeOut = new DoubleAnimation 
            { 
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(120),
                EasingFunction = easeIn
            };
            
            fadeOut.Completed += (s, args) =>
            {
                // Instant icon swap
                txtEnhancementIcon.Text = newIcon;
                
                // Fade in
                var fadeIn = new DoubleAnimation 
                { 
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(120),
                    EasingFunction = easeOut
                };
                
                fadeIn.Completed += (s2, args2) =>
                {
                    _isIconAnimating = false;
                };
                
                txtEnhancementIcon.BeginAnimation(OpacityProperty, fadeIn);
            };

            // Start fade out
            txtEnhancementIcon.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Dispatches the enhancement chosen in cbEnhancementType by its item Tag: StemSplit goes
        /// to ProcessStemSplitAsync, and any other tag returns without action.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessEnhancementAsync()
        {
            if (audioFiles.Count == 0)
            {
                SetStatus(this.T("No files to process."));
                return;
            }

            var selectedItem = cbEnhancementType.SelectedItem as System.Windows.Controls.ComboBoxItem;
            var enhType = selectedItem?.Tag?.ToString() ?? "";

            if (enhType == "StemSplit")
            {
                await ProcessStemSplitAsync();
                return;
            }
        }

        /// <summary>
        /// Splits each loaded file into drums, bass, vocals and other stems, written beside the
        /// source. It requires a valid, non-free license and the Demucs module, downloading the
        /// module if it is absent. It then takes over the convert button as a cancel button, using
        /// the same token source and isConverting flag as a conversion batch. A snapshot of the
        /// list is processed one file at a time with one shared inference session. Each file that
        /// splits is removed, and the whole list is cleared only when every file succeeded.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessStemSplitAsync()
        {
            try
            {
                // Check license
                if (Application.Current is App app)
                {
                    var license = app.LicenseManager;
                    // A missing license manager, an invalid license or a Free license type,
                    // compared ignoring case, shows the upgrade popup and stops before any work.
                    if (license == null || license.CurrentLicense?.IsValid != true || license.CurrentLicense.LicenseType.Equals("Free", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowUpgradeRequiredPopup(this.T("Stem Splitting"));
                        return;
                    }
                }
            }
            catch (Exception) { }

            // Check if Demucs is installed
            if (!DemucsUtility.IsDemucsInstalled())
            {
                SetStatus(this.T("Stem splitting module not installed. Downloading..."));
                var options = System.Windows.Window.GetWindow(this);
                bool downloaded = await ModuleDownloadHelper.DownloadModuleWithBannerAsync(options, ModuleManager.ModuleType.Demucs, this.T("Stem Splitting"), this.T("Stem splitting requires additional files"));
                // The install is checked again after the download reports success, so a download
                // that left the module unusable also stops here.
                if (!downloaded || !DemucsUtility.IsDemucsInstalled())
                {
                    SetStatus(this.T("Stem splitting requires additional files to be downloaded."));
                    return;
                }
            }

            // Extract all four stems
            var stemsToExtract = new HashSet<DemucsUtility.StemType>
            {
                DemucsUtility.StemType.Drums,
                DemucsUtility.StemType.Bass,
                DemucsUtility.StemType.Vocals,
                DemucsUtility.StemType.Other
            };

            isConverting = true;
            _cancellationTokenSource = new CancellationTokenSource();
            // Stored again here because enhancement mode changed the button text to Process; the
            // reset after this batch therefore restores that text rather than the constructor's.
            _originalConvertButtonBackground = btnConvert.Background;
            _originalConvertButtonText = btnConvert.Content?.ToString();
            AnimateConversionButtonToCancel();
            lvAudioFiles.IsEnabled = false;

            int successCount = 0;
            int failedCount = 0;

            // Shows the current file's split progress
            void BatchSplitProgress(int currentPercent)
            {
                SetProgressStatus(this.T("Splitting... {0}%", currentPercent));
            }

            // One inference session shared across the batch; stays null if it cannot be created
            Microsoft.ML.OnnxRuntime.InferenceSession demucsSession = null;
            var settings = UserSettings.LoadSettings();
            try
            {
                // If creation fails, demucsSession stays null and is passed on as null to
                // SeparateStemsAsync.
                demucsSession = DemucsUtility.CreateBatchSession(settings.ComfortMode);
            }
            catch (Exception)
            {
                // Batch session unavailable
            }

            try
            {
                // Snapshot so files added to the list mid-batch don't throw here
                var splitSnapshot = new List<AudioFileItem>(audioFiles);
                foreach (var file in splitSnapshot)
                {
                    // Read per file, so a cancel click between files stops the loop before the
                    // next file starts.
                    var ct = _cancellationTokenSource.Token;
                    if (ct.IsCancellationRequested) break;

                    var filePath = file.FilePath;

                    // A file deleted since it was loaded counts as failed and stays in the list.
                    if (!File.Exists(filePath))
                    {
                        failedCount++;
                        continue;
                    }

                    SetProgressStatus(this.T("Splitting... 0%"));

                    // Stems are written into the source file's own folder.
                    var outputDir = Path.GetDirectoryName(filePath);

                    // The percent is truncated to an int, so 42.9 shows as 42%, and
                    // Dispatcher.Invoke runs the status update on the UI thread.
                    var progress = new Progress<double>(percent =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            BatchSplitProgress((int)percent);
                        });
                    });

                    var (success, stemFiles, errorMessage) = await DemucsUtility.SeparateStemsAsync(filePath, outputDir, stemsToExtract, settings.ComfortMode, progress, _cancellationTokenSource.Token, demucsSession);

                    if (success)
                    {
                        successCount++;
                        if (stemFiles != null)
                        {
                            // History gets one entry per split file, with the first stem's path as
                            // output and the summed size of the stem files that exist. For
                            // example, four 10 MB stems give 40 MB against the original's size.
                            long originalSize = new FileInfo(filePath).Length;
                            long newSize = 0;
                            foreach (var stemPath in stemFiles.Values)
                            {
                                if (File.Exists(stemPath))
                                    newSize += new FileInfo(stemPath).Length;
                            }

                            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                            {
                                FileName = file.FileName,
                                OriginalPath = filePath,
                                OutputPath = stemFiles.Values.FirstOrDefault() ?? "",
                                OriginalSize = originalSize,
                                NewSize = newSize,
                                TimeStamp = DateTime.Now,
                                ConversionType = "Audio",
                                FromFormat = Path.GetExtension(filePath).TrimStart('.').ToUpper(),
                                ToFormat = "WAV",
                                WasReplaced = false,
                                Status = "Success",
                                OperationType = "Stem Split"
                            });
                        }

                        // Removing successes as they finish leaves only failed or unprocessed
                        // files in the list if the batch stops or partly fails.
                        audioFiles.Remove(file);
                    }
                    else
                    {
                        // A "Cancelled" error ends the loop; other failures are counted only when
                        // no cancel was requested.
                        if (errorMessage == "Cancelled") break;
                        if (!ct.IsCancellationRequested) failedCount++;
                    }
                }

                // Only an all-success run clears the list and resets the view; mixed results keep
                // the failed files listed.
                if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    SetStatus(this.T("Stem splitting cancelled."));
                }
                else if (successCount > 0 && failedCount == 0)
                {
                    SetStatus(this.T("Stem splitting complete! {0} file(s) processed.", successCount));
                    audioFiles.Clear();
                    UpdateFileListVisibility();
                    ResetUI();
                }
                else if (successCount > 0 && failedCount > 0)
                {
                    SetStatus(this.T("Stem splitting complete. {0} succeeded, {1} failed.", successCount, failedCount));
                }
                else
                {
                    SetStatus(this.T("Stem splitting failed."));
                }
            }
            catch (OperationCanceledException)
            {
                SetStatus(this.T("Stem splitting cancelled."));
            }
            catch (Exception ex)
            {
                SetStatus(this.T("Stem splitting error: {0}", ex.Message));
            }
            finally
            {
                // The shared session is disposed before the UI is reset, whatever the outcome.
                demucsSession?.Dispose();

                await ResetConversionButtonAnimated();
                isConverting = false;
                lvAudioFiles.IsEnabled = true;
                UpdateFileListVisibility();
                btnConvert.IsEnabled = audioFiles.Count > 0;

                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        #endregion
    }
}
