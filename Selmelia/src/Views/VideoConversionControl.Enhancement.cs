/*
 * Handles the video control's option persistence, button and mode-switch animations, path helpers
 * and two batch AI jobs: super-resolution upscaling and frame interpolation. LoadVideoOptions
 * fills the shared videoOptions object from UserSettings, using fallbacks where values are
 * missing, and SaveOptionsToSettings writes it back. Both batch loops read their save-location and
 * replace settings from videoOptions. Each loop takes videos from the front of videoFiles one at a
 * time, removes each one whether it succeeded or failed, records successes in ConversionHistory
 * and sends progress text to the main window. Calling an entry point again while isProcessing is
 * set cancels the shared _upscaleCts; the running loop then does its own cleanup and clears the
 * list and UI.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq;
using Selmelia.Utilities;
using System.Windows.Media;
using Selmelia.Modules;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Selmelia.Views
{
    public partial class VideoConversionControl : UserControl
    {
        /// <summary>
        /// Copies saved video settings into videoOptions and puts in a default wherever the stored
        /// value is missing or unusable. Numeric fields that must be positive fall back when they
        /// are zero or negative, so a VideoCRF of 0 gives a CRF of 23. Fields where zero means
        /// automatic, such as FrameRate, GopSize and the audio channel and sample rate, are copied
        /// as stored. Enums arrive as the names SaveOptionsToSettings writes with ToString.
        /// </summary>
        private void LoadVideoOptions()
        {
            var settings = UserSettings.LoadSettings();
            
            // For quality, use the saved value or default to Medium if none exists
            if (Enum.TryParse<VideoConversionOptions.QualityLevel>(settings.VideoQuality, out var quality))
            {
                // Enum.TryParse also accepts a numeric string and picks the member with that
                // value; a null, empty or unknown name fails and takes the else branch.
                videoOptions.Quality = quality;
            }
            else
            {
                videoOptions.Quality = VideoConversionOptions.QualityLevel.Medium;
            }
            
            // Apply quality settings
            videoOptions.UseCustomBitrate = settings.VideoUseCustomBitrate;
            
            // For bitrates, use saved values or sensible defaults based on quality type
            videoOptions.VideoBitrate = settings.VideoCustomVideoBitrate > 0 ? 
                                      settings.VideoCustomVideoBitrate : 2000000; // 2 Mbps default for video
            
            videoOptions.AudioBitrate = settings.VideoCustomAudioBitrate > 0 ? 
                                      settings.VideoCustomAudioBitrate : 128000; // 128 kbps default for audio
            
            videoOptions.CustomResolution = settings.VideoCustomResolution;
            
            // Resolution settings - default to Original if nothing else is specified
            if (Enum.TryParse<VideoConversionOptions.ResolutionType>(settings.VideoResolutionPreset, out var resolutionType))
            {
                videoOptions.ResolutionPreset = resolutionType;
            }
            else
            {
                videoOptions.ResolutionPreset = VideoConversionOptions.ResolutionType.Original;
            }
            
            // Set default width and height for 1080p if they don't exist
            videoOptions.Width = settings.VideoCustomWidth > 0 ? settings.VideoCustomWidth : 1920;
            // Width and Height fall back separately, so a stored width of 1280 with a stored
            // height of 0 gives 1280 by 1080.
            videoOptions.Height = settings.VideoCustomHeight > 0 ? settings.VideoCustomHeight : 1080;
            
            // Codecs - only set if specified
            videoOptions.VideoCodec = !string.IsNullOrEmpty(settings.VideoCodec) ? 
                                    settings.VideoCodec : "H.264"; // H.264 as default (widely compatible)
            
            // Codec names are free strings, so an unrecognised stored name passes through
            // unchanged; only null or empty is replaced.
            videoOptions.AudioCodec = !string.IsNullOrEmpty(settings.AudioCodec) ? 
                                    settings.AudioCodec : "AAC"; // AAC as default (widely compatible)
            
            // Frame rate - use saved value
            videoOptions.FrameRate = settings.VideoFrameRate; // ensure zero-value is preserved
            
            // Set optimization options
            videoOptions.OptimizeForStreaming = settings.VideoOptimizeForStreaming;
            videoOptions.PreserveMetadata = settings.VideoPreserveMetadata;
            
            // Hardware acceleration
            videoOptions.UseHardwareAcceleration = settings.EnableGPUAcceleration;
            
            // Video enhancement options
            videoOptions.Deinterlace = settings.VideoDeinterlace;
            videoOptions.Denoise = settings.VideoDenoise;
            videoOptions.Brightness = settings.VideoBrightness;
            videoOptions.Contrast = settings.VideoContrast;
            videoOptions.Saturation = settings.VideoSaturation;
            
            // File options
            videoOptions.ReplaceOriginal = settings.VideoReplaceOriginal;
            videoOptions.UseCustomSaveDirectory = settings.VideoUseCustomSaveDirectory;
            // A null stored directory becomes an empty string, so CustomSaveDirectory is not null
            // once loading is done.
            videoOptions.CustomSaveDirectory = settings.VideoCustomSaveDirectory ?? string.Empty;
            // The general default directory is borrowed only when the custom-directory option is
            // on and its own path is blank. With the option off, an empty path is left as it is.
            // SaveOptionsToSettings writes CustomSaveDirectory back, so a borrowed default becomes
            // the stored video directory on the next save.
            if (videoOptions.UseCustomSaveDirectory && string.IsNullOrWhiteSpace(videoOptions.CustomSaveDirectory))
            {
                videoOptions.CustomSaveDirectory = settings.DefaultCustomSaveDirectory ?? string.Empty;
            }
            
            // Advanced Options - Source-Preserving & Pro Suite
            videoOptions.CopyVideo = settings.VideoCopyVideo;
            videoOptions.CopyAudio = settings.VideoCopyAudio;
            videoOptions.PixelFormat = settings.VideoPixelFormat ?? "";
            // The NVENC preset and tune use IsNullOrWhiteSpace, so a stored value made only of
            // spaces also falls back to "p5" or "hq".
            videoOptions.NvencPreset = string.IsNullOrWhiteSpace(settings.VideoNvencPreset) ? "p5" : settings.VideoNvencPreset;
            videoOptions.NvencTune = string.IsNullOrWhiteSpace(settings.VideoNvencTune) ? "hq" : settings.VideoNvencTune;
            // CRF and CQ treat 0 as unset, so a stored 0 reads back as 23 or 22.
            videoOptions.CRF = settings.VideoCRF > 0 ? settings.VideoCRF : 23;
            videoOptions.CQ = settings.VideoCQ > 0 ? settings.VideoCQ : 22;
            videoOptions.GopSize = settings.VideoGopSize; // zero = auto, preserve value
            videoOptions.AudioChannels = settings.VideoAudioChannels; // zero = auto-detect
            videoOptions.AudioSampleRate = settings.VideoAudioSampleRate; // zero = auto-detect
            videoOptions.Rotation = string.IsNullOrWhiteSpace(settings.VideoRotation) ? "None" : settings.VideoRotation;
            videoOptions.MirrorH = settings.VideoMirrorH;
            videoOptions.MirrorV = settings.VideoMirrorV;
            videoOptions.UseCustomCompression = settings.VideoUseCustomCompression;
            videoOptions.CompressionLevelCustom = settings.VideoCompressionLevel;
            videoOptions.OptimizeToTargetSize = settings.VideoOptimizeToTargetSize;
            videoOptions.TargetSizeKB = settings.VideoTargetSizeKB;
            videoOptions.TargetSizeUnit = settings.VideoTargetSizeUnit;
            // The stored integer is cast straight to the enum, matching the (int) cast in
            // SaveOptionsToSettings, so the two must stay in step if the enum's numbering changes.
            videoOptions.GifDithering = (VideoConversionOptions.GifDitherMode)settings.VideoGifDithering;
            // A colour count of zero or less falls back to 256; the loop counts and the GIF frame
            // rate are copied as stored, zero included.
            videoOptions.GifMaxColors = settings.VideoGifMaxColors > 0 ? settings.VideoGifMaxColors : 256;
            videoOptions.GifLoopCount = settings.VideoGifLoopCount;
            videoOptions.GifFrameRate = settings.VideoGifFrameRate;
            videoOptions.ApngLoopCount = settings.VideoApngLoopCount;
            videoOptions.UpscaleModel = string.IsNullOrEmpty(settings.VideoUpscaleModel) ? "Fast" : settings.VideoUpscaleModel;
        }
        
        /// <summary>
        /// Loads the whole settings object first and overwrites only the fields listed here, so
        /// other settings survive the save. Enums go out as names via ToString and GifDithering as
        /// its integer, which are the forms LoadVideoOptions reads back.
        /// </summary>
        private void SaveOptionsToSettings()
        {
            var settings = UserSettings.LoadSettings();
            
            // Update all settings from current UI
            settings.VideoQuality = videoOptions.Quality.ToString();
            settings.VideoUseCustomBitrate = videoOptions.UseCustomBitrate;
            settings.VideoCustomVideoBitrate = videoOptions.VideoBitrate;
            settings.VideoCustomAudioBitrate = videoOptions.AudioBitrate;
            settings.VideoCustomResolution = videoOptions.CustomResolution;
            settings.VideoResolutionPreset = videoOptions.ResolutionPreset.ToString();
            settings.VideoCustomWidth = videoOptions.Width;
            settings.VideoCustomHeight = videoOptions.Height;
            settings.VideoCodec = videoOptions.VideoCodec;
            settings.AudioCodec = videoOptions.AudioCodec;
            settings.VideoFrameRate = videoOptions.FrameRate;
            settings.VideoOptimizeForStreaming = videoOptions.OptimizeForStreaming;
            settings.VideoPreserveMetadata = videoOptions.PreserveMetadata;
            settings.EnableGPUAcceleration = videoOptions.UseHardwareAcceleration;
            settings.VideoDeinterlace = videoOptions.Deinterlace;
            settings.VideoDenoise = videoOptions.Denoise;
            settings.VideoBrightness = videoOptions.Brightness;
            settings.VideoContrast = videoOptions.Contrast;
            settings.VideoSaturation = videoOptions.Saturation;
            settings.VideoReplaceOriginal = videoOptions.ReplaceOriginal;
            settings.VideoUseCustomSaveDirectory = videoOptions.UseCustomSaveDirectory;
            settings.VideoCustomSaveDirectory = videoOptions.CustomSaveDirectory ?? string.Empty;
            // Advanced Options - Source-Preserving & Pro Suite
            settings.VideoCopyVideo = videoOptions.CopyVideo;
            settings.VideoCopyAudio = videoOptions.CopyAudio;
            settings.VideoPixelFormat = videoOptions.PixelFormat ?? "";
            // A null string is saved as the same default LoadVideoOptions would choose ("p5",
            // "hq", "None", "Fast"), so a null in videoOptions gives the same result after a
            // reload.
            settings.VideoNvencPreset = videoOptions.NvencPreset ?? "p5";
            settings.VideoNvencTune = videoOptions.NvencTune ?? "hq";
            settings.VideoCRF = videoOptions.CRF;
            settings.VideoCQ = videoOptions.CQ;
            settings.VideoGopSize = videoOptions.GopSize;
            settings.VideoAudioChannels = videoOptions.AudioChannels;
            settings.VideoAudioSampleRate = videoOptions.AudioSampleRate;
            settings.VideoRotation = videoOptions.Rotation ?? "None";
            settings.VideoMirrorH = videoOptions.MirrorH;
            settings.VideoMirrorV = videoOptions.MirrorV;
            settings.VideoGifDithering = (int)videoOptions.GifDithering;
            settings.VideoGifMaxColors = videoOptions.GifMaxColors;
            settings.VideoGifLoopCount = videoOptions.GifLoopCount;
            settings.VideoGifFrameRate = videoOptions.GifFrameRate;
            settings.VideoApngLoopCount = videoOptions.ApngLoopCount;
            settings.VideoUpscaleModel = videoOptions.UpscaleModel ?? "Fast";
            
            // Until this call the changes exist only in the loaded object.
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Shows baseText at once, then every 500 ms adds 0 to 3 dots. dotCount runs 1, 2, 3, 0, so
        /// the label reads "Processing.", "Processing..", "Processing..." and then "Processing"
        /// again. A DispatcherTimer ticks on the dispatcher of the thread that created it, so when
        /// started from the UI thread the Tick lambda can set button.Content directly. The timer is
        /// kept in conversionTimer so StopProcessingAnimation can halt it.
        /// </summary>
        private void StartProcessingAnimation(Button button, string baseText = "Processing")
        {
            // Initialize the timer and count
            dotCount = 0;
            
            // Update button text immediately
            button.Content = baseText;
            
            // Configure the timer for button animation
            conversionTimer = new DispatcherTimer();
            conversionTimer.Interval = TimeSpan.FromMilliseconds(500);
            conversionTimer.Tick += (s, e) =>
            {
                // Animate the dots
                dotCount = (dotCount + 1) % 4;
                button.Content = baseText + new string('.', dotCount);
            };
            
            // Start the timer
            conversionTimer.Start();
        }

        /// <summary>
        /// Stops and drops the dot timer, then restores the given label; with no timer running,
        /// only the label is reset.
        /// </summary>
        private void StopProcessingAnimation(Button button, string originalText)
        {
            // Stop the timer if it's running
            if (conversionTimer != null)
            {
                conversionTimer.Stop();
                // Clearing the field marks that no animation is active, so a repeated stop skips
                // this block.
                conversionTimer = null;
            }
            
            // Reset button text
            button.Content = originalText;
        }
        
        /// <summary>
        /// Awaits the two buttons one after the other, so the call returns after about twice the
        /// 310 ms wait in ResetButtonAnimated. Both buttons get the same saved background and text.
        /// </summary>
        private async Task ResetConversionButtonAnimated()
        {
            // Animate both the regular button and the compact button
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            await ResetButtonAnimated(CompactButtonPanel, _originalConvertButtonBackground, _originalConvertButtonText);
        }
        
        /// <summary>
        /// Switches the main and compact convert buttons to the cancel colour and label without
        /// awaiting anything; a null button is skipped inside AnimateButtonToCancel.
        /// </summary>
        private void AnimateConversionButtonToCancel()
        {
            // Animate the convert buttons to red "Cancel" state
            AnimateButtonToCancel(btnConvert, T("Cancel"));
            AnimateButtonToCancel(CompactButtonPanel, T("Cancel"));
        }
        
        /// <summary>
        /// Gives the button a fresh SolidColorBrush and animates that brush's colour over 300 ms
        /// toward the theme's CancelButtonBrush. The ColorAnimation has no From value, so it starts
        /// from the fresh brush's default colour, not from the button's previous background. The
        /// label changes at once, before the colour finishes.
        /// </summary>
        private void AnimateButtonToCancel(Button button, string cancelText)
        {
            // Null check to prevent crashes
            if (button == null) return;
            
            // Use the CancelButtonBrush from resources for theme-aware coloring
            var cancelBrush = Application.Current.Resources["CancelButtonBrush"] as System.Windows.Media.SolidColorBrush;
            // The as cast gives null when the lookup yields nothing or a brush of another type,
            // and the fixed RGB colour is used instead.
            var cancelColor = cancelBrush?.Color ?? System.Windows.Media.Color.FromRgb(84, 110, 122);
            
            // Create animation for the background color
            var colorAnimation = new System.Windows.Media.Animation.ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            
            // Create a new brush to animate
            var newBrush = new System.Windows.Media.SolidColorBrush();
            button.Background = newBrush;
            
            // Apply the animation
            newBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, colorAnimation);
            
            // Update text immediately
            button.Content = cancelText;
        }
        
        /// <summary>
        /// Reverses the cancel look. It animates a fresh brush toward PrimaryButtonBrush, or a
        /// fixed fallback colour, then puts back the caller's saved background and text. The colour
        /// left on screen comes from originalBackground, not from the animation target; the
        /// animation only bridges the change. A null originalBackground or originalText sets
        /// Background or Content to null.
        /// </summary>
        private async Task ResetButtonAnimated(Button button, System.Windows.Media.Brush? originalBackground, string? originalText)
        {
            // Get the theme-aware primary color from app resources
            var primaryBrush = Application.Current.Resources["PrimaryButtonBrush"] as System.Windows.Media.SolidColorBrush;
            var primaryColor = primaryBrush?.Color ?? System.Windows.Media.Color.FromRgb(51, 102, 153);
            
            // Create animation for the background color
            var colorAnimation = new System.Windows.Media.Animation.ColorAnimation
            {
                To = primaryColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            
            // We need to create a new brush to animate since the existing one could be shared
            var newBrush = new System.Windows.Media.SolidColorBrush();
            // The 310 ms wait below outlasts the 300 ms animation by 10 ms, so the saved brush
            // replaces this one only after the fade has finished.
            button.Background = newBrush;
            
            // Apply the animation
            newBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, colorAnimation);
            
            // Wait for animation to complete
            await Task.Delay(310);
            
            // Restore original brush
            if (originalBackground is System.Windows.Media.SolidColorBrush originalSolidBrush) {
                // Use the original background directly instead of replacing it
                button.Background = originalSolidBrush;
            } else {
                // Fallback in case the original wasn't a SolidColorBrush
                button.Background = originalBackground;
            }
            
            // Restore original text
            button.Content = originalText;
        }

        /// <summary>
        /// Returns a temp copy of the input when its file name contains a space or a hyphen, and
        /// the original path otherwise. The copy goes in a SelmeliaUpScaler folder under the system
        /// temp path, named "temp_path_" plus a GUID plus the original extension; for example "my
        /// clip.mp4" becomes temp_path_&lt;guid&gt;.mp4. If creating the folder or copying fails,
        /// the original path is returned, so a caller can tell a copy was made only by comparing
        /// paths. This method does not delete the copy.
        /// </summary>
        private string GetSafeInputFile(string originalFilePath)
        {
            string fileName = Path.GetFileName(originalFilePath);
            
            if (fileName.Contains(" ") || fileName.Contains("-"))
            {
                try
                {
                    string safePath = Path.Combine(Path.GetTempPath(), "SelmeliaUpScaler");
                    if (!Directory.Exists(safePath))
                    {
                        Directory.CreateDirectory(safePath);
                    }
                    
                    string safeFile = Path.Combine(safePath, "temp_path_" + Guid.NewGuid().ToString() + Path.GetExtension(originalFilePath));
                    File.Copy(originalFilePath, safeFile, true);
                    return safeFile;
                }
                catch (Exception)
                {
                    return originalFilePath;
                }
            }
            
            return originalFilePath;
        }
        
        /// <summary>
        /// Returns desiredPath if no file exists there; otherwise it adds _1, _2 and so on to the
        /// base name until it finds a free name. For example, if clip_upscaled.mp4 and
        /// clip_upscaled_1.mp4 both exist, it tests _1, then _2, and returns clip_upscaled_2.mp4.
        /// Each suffix is added to the original base name, so suffixes do not stack.
        /// </summary>
        private string GetUniqueOutputPath(string desiredPath)
        {
            string directory = Path.GetDirectoryName(desiredPath);
            string nameWithoutExt = Path.GetFileNameWithoutExtension(desiredPath);
            string extension = Path.GetExtension(desiredPath);
            
            int counter = 1;
            string outputPath = desiredPath;
            while (File.Exists(outputPath))
            {
                outputPath = Path.Combine(directory, $"{nameWithoutExt}_{counter}{extension}");
                counter++;
            }
            
            return outputPath;
        }

        /// <summary>
        /// Returns the control to its empty drop state. It clears the file list, fades the drop
        /// prompt back in over the preview elements, hides the list and disables Convert. It also
        /// stops video playback, the GIF/APNG frame animation and the temporary loop preview. The
        /// media and image sources are cleared in the callback passed to FadeToText, not directly
        /// here.
        /// </summary>
        private void ResetUI()
        {
            // Clear file list
            videoFiles.Clear();
            
            // Reset UI
          
            DropZoneTransitionHelper.FadeToText(txtDropArea, T("Drop your Videos here or click to browse"), new UIElement[] { mediaPreview, imagePreview, videoControls }, () => { mediaPreview.Source = null; imagePreview.Source = null; });
            // FindResource throws when the key is missing; the catch swallows it and leaves the
            // current background in place.
            try
            {
                DropArea.Background = (Brush)Application.Current.FindResource("PrimaryBackgroundBrush");
            }
            catch
            {
                // Ignore if resource not found
            }
            
            if (previewContent != null)
            {
                previewContent.Background = System.Windows.Media.Brushes.Transparent;
            }
            
            lvVideoFiles.Visibility = Visibility.Collapsed;
            previewContent.Visibility = Visibility.Visible; // Show drop area content
            btnConvert.IsEnabled = false;
            
            // Reset video playback state
            _isVideoPlaying = false;
            _isLoopingFormat = false;
            this.txtVideoPlayPauseIcon.Text = "\uE768"; // Play icon
            this.sliderVideoPosition.Value = 0;
            _videoPlaybackTimer.Stop();
            
            // Stop GIF/APNG frame animation
            StopFrameAnimation();
            
            // Clean up temp loop preview
            CleanupTempLoopPreview();
        }

        /// <summary>
        /// Sends the message to the main window's status line; if the application's main window is
        /// not a MainWindow, the message is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow?.SetStatus(message);
        }
        
        /// <summary>
        /// Same forwarding as SetStatus, but to the progress line, which the two-argument overload
        /// uses for non-final messages.
        /// </summary>
        private void SetProgressStatus(string message)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            mainWindow?.SetProgressStatus(message);
        }

        /// <summary>
        /// Status written from the conversion worker thread, handed to the UI thread. With isFinal
        /// false the text is shown as progress, which stays up instead of flashing and fading.
        /// </summary>
        private void SetStatus(string message, bool isFinal)
        {
            // BeginInvoke queues the update and returns at once, so the calling thread does not
            // wait for the UI; updates queued at the same priority run in the order they were
            // posted.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (isFinal) SetStatus(message);
                else SetProgressStatus(message);
            }));
        }
        
        /// <summary>
        /// Toggles between conversion mode, where cbToFormat picks the output format, and
        /// enhancement mode, where cbEnhancementType picks upscaling or interpolation. It also
        /// relabels both convert buttons "Process" or "Convert" to match. With Reduce Motion on,
        /// the label, combo visibility and icon switch at once. Otherwise the outgoing label and
        /// combo fade out over 150 ms, swap in the Completed handler and fade back in, while the
        /// icon runs its own 240 ms cross-fade.
        /// </summary>
        private void btnEnhancementMode_Click(object sender, RoutedEventArgs e)
        {
            // _isIconAnimating is set only by AnimateEnhancementIconChange and cleared when its
            // fade-in completes, so clicks are ignored for about 240 ms after an animated toggle;
            // the Reduce Motion path never sets it.
            if (_isIconAnimating)
                return; // Prevent rapid clicking during animation
                
            // The flag is flipped first, so each branch below describes the new mode; a null
            // settings object counts as Reduce Motion off.
            _isEnhancementMode = !_isEnhancementMode;
            
            // Check if Reduce Motion is enabled
            var settings = UserSettings.LoadSettings();
            var reduceMotion = settings?.ReduceMotion ?? false;
            
            // Get the target icon based on the new mode
            string newIcon = _isEnhancementMode ? "\uE8C8" : "\uE82F";
            
            if (_isEnhancementMode)
            {
                // Show Upscale/Enhancements dropdown - enhancement mode
                if (reduceMotion)
                {
                    // Instant change - no animations
                    txtConvertTo.Text = T("Mode:");
                    cbToFormat.Visibility = Visibility.Collapsed;
                    cbEnhancementType.Visibility = Visibility.Visible;
                    // Entering enhancement mode resets the choice to index 0, so the option picked
                    // last time is not kept across toggles.
                    cbEnhancementType.SelectedIndex = 0;
                    txtEnhancementIcon.Text = newIcon;
                }
                else
                {
                    // Animated transition
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    // The swap waits for the fade-out to complete, so the text and combo change
                    // while invisible; the same fadeOut timeline is applied to both the label and
                    // the outgoing combo.
                    fadeOut.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Mode:");
                        cbToFormat.Visibility = Visibility.Collapsed;
                        cbEnhancementType.Visibility = Visibility.Visible;
                        cbEnhancementType.SelectedIndex = 0;
                        
                        // Fade back in
                        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(OpacityProperty, fadeIn);
                        // The fade-in holds opacity at 1. The combo collapsed above keeps the 0
                        // opacity its fade-out left until a later toggle fades it in again.
                        cbEnhancementType.BeginAnimation(OpacityProperty, fadeIn);
                    };
                    txtConvertTo.BeginAnimation(OpacityProperty, fadeOut);
                    cbToFormat.BeginAnimation(OpacityProperty, fadeOut);
                    AnimateEnhancementIconChange(newIcon);
                }
                
                // The button labels and tooltip change at once, without waiting for the fades; the
                // tooltip names the mode the button will switch to, not the current one.
                btnConvert.Content = T("Process");
                if (CompactButtonPanel != null)
                {
                    CompactButtonPanel.Content = T("Process");
                }
                btnEnhancementMode.ToolTip = T("Conversions");
            }
            else
            {
                if (reduceMotion)
                {
                    // Instant change - no animations
                    txtConvertTo.Text = T("Convert to:");
                    cbEnhancementType.Visibility = Visibility.Collapsed;
                    cbToFormat.Visibility = Visibility.Visible;
                    txtEnhancementIcon.Text = newIcon;
                }
                else
                {
                    // Animated transition
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    // Mirrors the enhancement branch: cbEnhancementType fades out and cbToFormat
                    // is shown and faded in. cbEnhancementType keeps its selection.
                    fadeOut.Completed += (s, args) =>
                    {
                        txtConvertTo.Text = T("Convert to:");
                        cbEnhancementType.Visibility = Visibility.Collapsed;
                        cbToFormat.Visibility = Visibility.Visible;
                        
                        // Fade back in
                        var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                        txtConvertTo.BeginAnimation(OpacityProperty, fadeIn);
                        cbToFormat.BeginAnimation(OpacityProperty, fadeIn);
                    };
                    txtConvertTo.BeginAnimation(OpacityProperty, fadeOut);
                    cbEnhancementType.BeginAnimation(OpacityProperty, fadeOut);
                    AnimateEnhancementIconChange(newIcon);
                }
                
                btnConvert.Content = T("Convert");
                if (CompactButtonPanel != null)
                {
                    CompactButtonPanel.Content = T("Convert");
                }
                btnEnhancementMode.ToolTip = T("Enhancements");
            }
        }
        
        /// <summary>
        /// Cross-fades the icon glyph: a 120 ms fade-out with ease-in, the text swapped at zero
        /// opacity, then a 120 ms fade-in with ease-out. _isIconAnimating stays true from the start
        /// until the fade-in completes, and btnEnhancementMode_Click checks it to drop rapid
        /// clicks.
        /// </summary>
        private void AnimateEnhancementIconChange(string newIcon)
        {
            _isIconAnimating = true;
            
            System.Windows.Media.Animation.QuadraticEase easeIn = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
            System.Windows.Media.Animation.QuadraticEase easeOut = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            
            // Clear any existing opacity animation to prevent conflicts
            txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, null);
            
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation 
            { 
                From = 1, 
                To = 0, 
                Duration = TimeSpan.FromMilliseconds(120),
                EasingFunction = easeIn
            };
            
            fadeOut.Completed += (s, args) =>
            {
                // Change icon in the middle of animation
                txtEnhancementIcon.Text = newIcon;
                
                // Fade back in
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation 
                { 
                    From = 0, 
                    To = 1, 
                    Duration = TimeSpan.FromMilliseconds(120),
                    EasingFunction = easeOut
                };
                
                fadeIn.Completed += (s2, args2) =>
                {
                    _isIconAnimating = false; // Animation complete
                };
                
                txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            
            txtEnhancementIcon.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        
        /// <summary>
        /// Alias for FormatBytes, which does the actual formatting.
        /// </summary>
        private string FormatFileSize(long bytes) => FormatBytes(bytes);

        /// <summary>
        /// Entry point for the enhancement action; it both starts and cancels. Index 1 of
        /// cbEnhancementType goes to frame interpolation. Otherwise, a call while isProcessing
        /// cancels the running batch. A fresh call checks the selection, licence and model files,
        /// then upscales each queued video in turn. The target height is read from the selected
        /// label, and the model tier and sessions are prepared once for the whole batch and
        /// disposed after it.
        /// </summary>
        private async Task ProcessEnhancementAsync()
        {
            // This check comes before the cancel branch, so with index 1 selected a second call
            // reaches ProcessFrameInterpolationAsync, which has its own cancel branch.
            if (cbEnhancementType.SelectedIndex == 1)
            {
                await ProcessFrameInterpolationAsync();
                return;
            }

            if (isProcessing)
            {
                // Cancelling only requests a stop. The loop below keeps _upscaleCts until it
                // notices the token and reaches its cleanup, which disposes the source and clears
                // the list. isProcessing is cleared here at once, so the next call reaches the
                // _upscaleCts check below instead of cancelling again.
                _upscaleCts?.Cancel();
                SetStatus(T("Upscaling canceled."));
                ResetConversionUIState();
                await ResetConversionButtonAnimated();
                isProcessing = false;
                return;
            }

            // A canceled batch keeps its token source until its loop has ended, so a new batch
            // does not start before then.
            if (_upscaleCts != null)
            {
                SetStatus(T("Upscaling canceled."));
                return;
            }
            
            // Needs at least one queued video and a selected item that is a string starting with
            // "Upscale to "; upscaleType is read from that string for the rest of the method.
            if (videoFiles.Count == 0 || cbEnhancementType.SelectedItem is not string upscaleType || !upscaleType.StartsWith("Upscale to "))
            {
                SetStatus(T("Please select a video and an upscale option."));
                return;
            }

            if (!FeatureAccessPolicy.IsAllowed(SelmeliaFeature.VideoAi))
            {
                SetStatus(T("Super resolution video upscaling requires a Basic or Pro license."));
                ShowUpgradeRequiredPopup(T("Super Resolution Upscale"));
                return;
            }

            // The total original size of the queued videos is the starting pool for the
            // remaining-size figure in the progress text; the finally block below subtracts each
            // file's size as the file is left.
            long totalBatchOriginalBytes = videoFiles.Sum(f => f.OriginalSize);
            long remainingBatchBytes = totalBatchOriginalBytes;

            if (!UpscaleProcessor.IsUpscaleAvailable())
            {
                SetStatus(T("Upscale models not found. Please ensure the Upscale models are installed."));
                return;
            }

            int totalFiles = videoFiles.Count;
            int processedCount = 0;
            var failedFiles = new List<string>();
            // Both fields are set only after every check has passed, so an early return above
            // leaves no half-started state.
            isProcessing = true;
            _upscaleCts = new System.Threading.CancellationTokenSource();

            // Tokens are checked from largest to smallest and the first match wins: "Upscale to
            // 4K" gives 2160, "Upscale to 1080p" gives 1080, and a label with none of them leaves
            // 0.
            int targetResolution = 0;
            if (upscaleType.Contains("8K")) targetResolution = 4320;
            else if (upscaleType.Contains("4K")) targetResolution = 2160;
            else if (upscaleType.Contains("2K")) targetResolution = 1440;
            else if (upscaleType.Contains("1080p")) targetResolution = 1080;

            // Animate convert button to Cancel during upscaling
            AnimateConversionButtonToCancel();
            
            // Disable file list interaction during conversion
            lvVideoFiles.IsEnabled = false;

            // Sessions are prepared once for the batch and passed to every UpscaleVideoAsync call;
            // both stay null when the label has no model selection in brackets, parentheses or
            // braces.
            System.ValueTuple<string, Microsoft.ML.OnnxRuntime.InferenceSession>? esrganCacheEntry = null;
            System.Collections.Concurrent.ConcurrentDictionary<string, Microsoft.ML.OnnxRuntime.InferenceSession?>? realesrganCache = null;
            // Without a model selection the tier comes from the label alone: "4x" anywhere gives
            // "4x", anything else gives "2x". With a selection, the tier from ParseModelSelection
            // replaces it.
            string upscaleTier = upscaleType.Contains("4x") ? "4x" : "2x";
            bool hasModelSelection = upscaleType.Contains("(") || upscaleType.Contains("[") || upscaleType.Contains("{");
            if (hasModelSelection)
            {
                var (model, tier) = UpscaleProcessor.ParseModelSelection(upscaleType);
                upscaleTier = tier;
                // "esrgan-real" uses one tier-specific session held in a tuple; any other model
                // uses the dictionary of sessions. Both are disposed after the loop.
                if (model == "esrgan-real")
                    esrganCacheEntry = UpscaleProcessor.GetOrCreateEsrganRealWithTierSession(tier);
                else
                    realesrganCache = UpscaleProcessor.GetOrCreateRealesrganSession();
            }

            // Each pass takes the first queued file and removes it whether it succeeded or failed.
            // The loop ends when the queue is empty, when the token is cancelled, or when choosing
            // a save location is cancelled. A file whose save location cannot be obtained is
            // counted as failed and skipped.
            while (videoFiles.Count > 0)
            {
                if (_upscaleCts.Token.IsCancellationRequested) 
                {
                    break;
                }
                
                var file = videoFiles.First();
                
                // Display the current file in preview
                DisplayPreview(file.FilePath);
                
                // Show initial upscaling status
                SetProgressStatus(T("Upscaling..."));
                
                string? scale = null;

                // Basic input/output paths
                string outputPath;
                
                // Keep the original extension
                string originalExt = Path.GetExtension(file.FilePath);
                string nameWithoutExt = Path.GetFileNameWithoutExtension(file.FilePath);
                // The output keeps the source extension with "_upscaled" before it, so clip.mov
                // gives clip_upscaled.mov, placed in the custom directory or wherever
                // GetSafeOutputPath points.
                string outFileName = nameWithoutExt + "_upscaled" + originalExt;
                
                // Determine output directory (same logic as ProcessConvertAsync)
                if (videoOptions.ReplaceOriginal)
                {
                    // Replace original file
                    outputPath = file.FilePath;
                }
                else if (videoOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(videoOptions.CustomSaveDirectory))
                {
                    // Use custom save directory
                    try 
                    {
                        // CreateDirectory does nothing if the folder already exists; if it throws,
                        // the catch falls back to GetSafeOutputPath for the input's folder.
                        Directory.CreateDirectory(videoOptions.CustomSaveDirectory);
                        outputPath = Path.Combine(videoOptions.CustomSaveDirectory, outFileName);
                    }
                    catch (Exception) 
                    {
                        // Fallback to same directory as input or smart output folder
                        string inputDir = Path.GetDirectoryName(file.FilePath);
                        var fallbackResult = GetSafeOutputPath(inputDir, outFileName);
                        
                        // A cancelled choice ends the whole batch and leaves the current file
                        // queued; the list is cleared after the loop.
                        if (fallbackResult.WasCancelled) 
                        {
                            SetStatus(T("Video upscaling canceled - no save location selected."));
                            break;
                        }
                        else if (!fallbackResult.IsSuccess)
                        {
                            failedFiles.Add(file.FileName);
                            videoFiles.Remove(file);
                            continue;
                        }
                        
                        outputPath = fallbackResult.Path;
                    }
                }
                else
                {
                    // Uses smart output folder with demo mode protection
                    string inputDir = Path.GetDirectoryName(file.FilePath);
                    var saveLocationResult = GetSafeOutputPath(inputDir, outFileName);
                    
                    if (saveLocationResult.WasCancelled) 
                    {
                        SetStatus(T("Video upscaling canceled - no save location selected."));
                        break;
                    }
                    else if (!saveLocationResult.IsSuccess)
                    {
                        failedFiles.Add(file.FileName);
                        videoFiles.Remove(file);
                        continue;
                    }
                    
                    outputPath = saveLocationResult.Path;
                }
                
                // If not replacing original, ensure we have a unique output path
                if (!videoOptions.ReplaceOriginal)
                {
                    // Replace mode writes over the input, so only the other modes get a free name;
                    // for example, an existing clip_upscaled.mp4 leads to clip_upscaled_1.mp4.
                    outputPath = GetUniqueOutputPath(outputPath);
                }

                try
                {
                    // currentPhase is shared by the two progress callbacks: the phase callback
                    // sets it and the percent callback reads it, so each percent line shows the
                    // latest phase name.
                    string currentPhase = "Extracting";
                    decimal totalDurationSec = 0;

                    var phaseProgress = new Progress<string>(phase =>
                    {
                        currentPhase = phase;
                        Dispatcher.Invoke(() => SetProgressStatus($"{Loc.Get("Upscaling")}... {currentPhase}"));
                    });

                    // The remaining-size figure takes everything not yet finished, current file
                    // included, and scales it by the current file's unfinished fraction. With 300
                    // MB left in the batch and the current file at 40%, it shows 300 × 0.6 = 180
                    // MB. A percentage above 100 is clamped to 0 remaining.
                    var percentProgress = new Progress<double>(p =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            double remainingFrac = Math.Max(0, 1.0 - p / 100.0);
                            long estimatedRemainingBytes = (long)(remainingBatchBytes * remainingFrac);
                            string sizeStr = FormatFileSize(estimatedRemainingBytes);
                            SetProgressStatus($"{Loc.Get("Upscaling")}... {currentPhase} {Math.Round(p)}% / {sizeStr}");
                        });
                    });

                    // An OperationCanceledException from this call ends the loop through the catch
                    // below; a false result counts the file as failed.
                    bool success = await UpscaleProcessor.UpscaleVideoAsync(
                        file.FilePath,
                        outputPath,
                        scale,
                        0,
                        targetResolution,
                        upscaleTier,
                        percentProgress,
                        _upscaleCts.Token,
                        phaseProgress,
                        esrganCacheEntry,
                        realesrganCache
                    );

                    if (success)
                    {
                        // Get unified video duration for Chained Actions job creation
                        try {
                            // The source duration is probed only for the history record; a probe
                            // failure leaves totalDurationSec at 0 without failing the file, and a
                            // negative duration is clamped to 0.
                            var (probeFormat, dur, srcFps, probeCodec) = await UniversalVideoProcessor.GetSourceInfoAsync(file.FilePath);
                            totalDurationSec = (decimal)Math.Max(0.0, dur);
                        } catch {}
                        
                        // Continue with the success path
                        bool fileProcessed = UniversalVideoProcessor.FinalizeOutputFileAsync(file.FilePath, outputPath, videoOptions).Result;
                        // A file counts as processed only if finalizing succeeds and the output
                        // exists on disk; otherwise it is listed as failed even though upscaling
                        // returned true.
                        if (fileProcessed && File.Exists(outputPath))
                        {
                            var fileInfo = new FileInfo(outputPath);
                            long newSize = fileInfo.Length;
                            
                            // FromFormat and ToFormat are both the source extension in upper case,
                            // so ".mp4" is recorded as MP4 to MP4.
                            ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                            {
                                FileName = file.FileName,
                                OriginalPath = file.FilePath,
                                OutputPath = outputPath,
                                OriginalSize = file.OriginalSize,
                                NewSize = newSize,
                                TimeStamp = DateTime.Now,
                                ConversionType = "Video",
                                FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                                ToFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                                WasReplaced = videoOptions.ReplaceOriginal,
                                Status = "Success",
                                OperationType = "Upscale",
                                OutputDurationSeconds = totalDurationSec // Unified video duration for Chained Actions job creation
                            });
                            processedCount++;
                        }
                        else
                        {
                            failedFiles.Add(file.FileName);
                        }
                    }
                    else 
                        failedFiles.Add(file.FileName);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) 
                { 
                    failedFiles.Add(file.FileName);
                }
                finally
                {
                    // Runs on success, failure and cancel alike, so the remaining-size pool drops
                    // by each file's original size once and never goes below zero.
                    remainingBatchBytes = Math.Max(0, remainingBatchBytes - file.OriginalSize);
                }

                // Reached only when the try did not break, so after a cancel the current file
                // stays queued until the list is cleared after the loop.
                videoFiles.Remove(file);
                
                // Update progress
                if (videoFiles.Count > 0)
                {
                    // Counts successes only: with 4 files, one done and one failed, this shows 25%
                    // although half the batch is finished. It is shown only while files remain, so
                    // the last file never produces a 100% line here.
                    int overallProgress = (int)Math.Round(((double)processedCount / totalFiles) * 100);
                    SetProgressStatus($"{Loc.Get("Upscaling")}... {overallProgress}%");
                }
                
                // Simple delay for next file
                await Task.Delay(100);
                
                // Display the next file (if any) before starting the upscaling process
                if (videoFiles.Count > 0)
                {
                    // The next file's preview is shown here and again at the start of the next
                    // pass.
                    DisplayPreview(videoFiles.First().FilePath);
                }
            }
                    
            // The token is checked first, so a cancelled batch reports cancellation even if some
            // files also failed.
            if (_upscaleCts.Token.IsCancellationRequested)
            {
                SetStatus(T("Upscaling canceled."));
            }
            else if (failedFiles.Count > 0)
            {
                SetStatus(string.Format(T("Upscaled {0} of {1} videos. {2} failed."), processedCount, totalFiles, failedFiles.Count));
            }
            else
            {
                SetStatus(string.Format(T("Upscaled {0} of {1} videos successfully."), processedCount, totalFiles));
            }
            
            // Cleanup runs in this order: UI state and buttons first, then the model sessions and
            // token source are released, and last isProcessing is cleared and the queue emptied.
            // Nulling _upscaleCts here is what lets a new batch past the guard near the top.
            ResetConversionUIState();

            // Re-animate the button back from Cancel to original state
            await ResetConversionButtonAnimated();

            // Sessions prepared before the loop are disposed now the batch is over; dictionary
            // entries holding null are skipped.
            esrganCacheEntry?.Item2?.Dispose();
            if (realesrganCache != null) foreach (var kvp in realesrganCache) kvp.Value?.Dispose();
            _upscaleCts.Dispose();
            _upscaleCts = null;
            isProcessing = false;
            
            // Files left behind by a break are dropped here, so a cancelled batch does not resume
            // on the next run.
            videoFiles.Clear();
            UpdateFileListVisibility();
            ResetUI();
        }

        /// <summary>
        /// Runs the same batch pattern as ProcessEnhancementAsync, but for RIFE frame
        /// interpolation. A call while isProcessing cancels; otherwise it checks licence and model,
        /// loads one RIFE session for the batch, and writes each video with "_2xfps" before its
        /// extension. It keeps its own reference to the token source, so if a newer run has
        /// replaced _upscaleCts by the end of the loop, it disposes only its own source and leaves
        /// the shared state and UI to the newer run.
        /// </summary>
        private async Task ProcessFrameInterpolationAsync()
        {
            // Cancelling sets the token and clears isProcessing at once. Nothing here waits for
            // _upscaleCts to clear, so a new run can begin while the cancelled loop is still
            // finishing.
            if (isProcessing)
            {
                _upscaleCts?.Cancel();
                SetStatus(T("Frame interpolation canceled."));
                ResetConversionUIState();
                await ResetConversionButtonAnimated();
                isProcessing = false;
                return;
            }

            if (videoFiles.Count == 0)
            {
                SetStatus(T("No videos to process."));
                return;
            }

            if (!FeatureAccessPolicy.IsAllowed(SelmeliaFeature.VideoAi))
            {
                SetStatus(T("Frame interpolation requires a Basic or Pro license."));
                ShowUpgradeRequiredPopup(T("Frame Interpolation (2x FPS)"));
                return;
            }

            if (!RifeProcessor.IsRifeAvailable())
            {
                SetStatus(T("RIFE model not found. Please ensure the RIFE model is installed."));
                return;
            }

            int totalFiles = videoFiles.Count;
            int processedCount = 0;
            var failedFiles = new List<string>();
            isProcessing = true;
            // Held in a local as well as in the field, so the end of this run can still reach its
            // own source after the field has been replaced.
            var cts = new System.Threading.CancellationTokenSource();
            _upscaleCts = cts;

            // Animate convert button to Cancel during interpolation
            AnimateConversionButtonToCancel();

            // Disable file list interaction during conversion
            lvVideoFiles.IsEnabled = false;

            // Pre-load and cache the RIFE model session so model load cost is amortized
            // across all files in the batch rather than paid once per file.
            Microsoft.ML.OnnxRuntime.InferenceSession? rifeSession = null;
            // A failed session load is swallowed and leaves rifeSession null, and that null is
            // then passed to every InterpolateVideoAsync call.
            try { rifeSession = RifeProcessor.CreateSession(); } catch { }

            // The try/finally disposes the RIFE session however the loop ends, including breaks
            // and exceptions not caught per file.
            try
            {
            while (videoFiles.Count > 0)
            {
                if (cts.Token.IsCancellationRequested) break;

                var file = videoFiles.First();
                DisplayPreview(file.FilePath);
                SetProgressStatus(T("Extracting..."));

                string originalExt = Path.GetExtension(file.FilePath);
                string nameWithoutExt = Path.GetFileNameWithoutExtension(file.FilePath);
                // For example, clip.mp4 becomes clip_2xfps.mp4, unless ReplaceOriginal is set, in
                // which case the input path itself is the output.
                string outFileName = nameWithoutExt + "_2xfps" + originalExt;

                string outputPath;

                if (videoOptions.ReplaceOriginal)
                {
                    outputPath = file.FilePath;
                }
                else if (videoOptions.UseCustomSaveDirectory && !string.IsNullOrWhiteSpace(videoOptions.CustomSaveDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(videoOptions.CustomSaveDirectory);
                        outputPath = Path.Combine(videoOptions.CustomSaveDirectory, outFileName);
                    }
                    catch
                    {
                        string inputDir = Path.GetDirectoryName(file.FilePath)!;
                        var fallbackResult = GetSafeOutputPath(inputDir, outFileName);
                        // Same rules as the upscale loop: a cancelled choice ends the batch with
                        // the current file still queued, and a failed lookup counts the file as
                        // failed and skips it.
                        if (fallbackResult.WasCancelled) { SetStatus(T("Frame interpolation canceled - no save location selected.")); break; }
                        else if (!fallbackResult.IsSuccess) { failedFiles.Add(file.FileName); videoFiles.Remove(file); continue; }
                        outputPath = fallbackResult.Path;
                    }
                }
                else
                {
                    string inputDir = Path.GetDirectoryName(file.FilePath)!;
                    var saveLocationResult = GetSafeOutputPath(inputDir, outFileName);
                    if (saveLocationResult.WasCancelled) { SetStatus(T("Frame interpolation canceled - no save location selected.")); break; }
                    else if (!saveLocationResult.IsSuccess) { failedFiles.Add(file.FileName); videoFiles.Remove(file); continue; }
                    outputPath = saveLocationResult.Path;
                }

                if (!videoOptions.ReplaceOriginal)
                {
                    outputPath = GetUniqueOutputPath(outputPath);
                }

                try
                {
                    string currentPhase = "Extracting";
                    // Both callbacks update the status through Dispatcher.Invoke; the phase
                    // callback stores the phase name that the percent callback prints, giving
                    // lines such as "Extracting... 37%".
                    var phaseProgress = new Progress<string>(phase => { currentPhase = phase; Dispatcher.Invoke(() => SetProgressStatus(T("{0}...", currentPhase))); });
                    var percentProgress = new Progress<double>(p =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            int percent = (int)Math.Round(p);
                            SetProgressStatus(T("{0}... {1}%", currentPhase, percent));
                        });
                    });

                    bool success = await RifeProcessor.InterpolateVideoAsync(file.FilePath, outputPath, percentProgress, cts.Token, phaseProgress, rifeSession);

                    // Success needs both a true result and an existing output file; unlike
                    // upscaling, there is no finalize step and no duration in the history entry.
                    if (success && File.Exists(outputPath))
                    {
                        processedCount++;
                        long newSize = new FileInfo(outputPath).Length;
                        ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                        {
                            FileName = file.FileName,
                            OriginalPath = file.FilePath,
                            OutputPath = outputPath,
                            OriginalSize = file.OriginalSize,
                            NewSize = newSize,
                            TimeStamp = DateTime.Now,
                            ConversionType = "Video",
                            FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            ToFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                            WasReplaced = videoOptions.ReplaceOriginal,
                            Status = "Success",
                            OperationType = "Interpolation"
                        });
                    }
                    else
                    {
                        failedFiles.Add(file.FileName);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { failedFiles.Add(file.FileName); }

                videoFiles.Remove(file);

                if (videoFiles.Count > 0)
                {
                    // Multiplying by 100d makes the division floating-point before rounding, so 1
                    // of 3 gives 33.3, rounded to 33.
                    int overallProgress = (int)Math.Round(processedCount * 100d / totalFiles);
                    SetProgressStatus(T("Smoothing... {0}%", overallProgress));
                }

                await Task.Delay(100);

                if (videoFiles.Count > 0)
                {
                    DisplayPreview(videoFiles.First().FilePath);
                }
            }
            }
            finally
            {
                // The session is released as soon as the loop ends, before the ownership check, so
                // a run that has been replaced still frees it.
                rifeSession?.Dispose();
            }

            // A newer run has started after a cancel; the shared state now belongs to it.
            if (!ReferenceEquals(_upscaleCts, cts))
            {
                cts.Dispose();
                return;
            }

            // Reached only while this run still owns _upscaleCts; as in the upscale path,
            // cancellation is reported ahead of failures.
            if (cts.Token.IsCancellationRequested)
                SetStatus(T("Frame interpolation canceled."));
            else if (failedFiles.Count > 0)
                SetStatus(T("Interpolated {0} of {1} videos. {2} failed.", processedCount, totalFiles, failedFiles.Count));
            else
                SetStatus(T("Interpolated {0} of {1} videos successfully.", processedCount, totalFiles));

            ResetConversionUIState();

            // Re-animate the button back from Cancel to original state
            await ResetConversionButtonAnimated();

            // The token source is disposed after the button animation, and the field is cleared so
            // the next call starts a fresh batch.
            cts.Dispose();
            if (ReferenceEquals(_upscaleCts, cts)) _upscaleCts = null;
            isProcessing = false;
            // Files left by a break are dropped before ResetUI restores the empty drop area.
            videoFiles.Clear();
            UpdateFileListVisibility();
            ResetUI();
        }
    }
}
