// File: Selmelia/Views/ConversionTabs/ArchiveConversionControl.xaml.cs
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using Selmelia.Utilities;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Text.Json;
using System.Linq;
using Selmelia.Modules;

namespace Selmelia.Views
{
    public partial class ArchiveConversionControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Non-null only while a conversion run is active. btnConvert_Click uses its presence to
        /// decide whether a click starts a new run or cancels the current one, and it is disposed
        /// and cleared only at the very end of that run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True for the whole conversion run. The drag, drop and click-to-browse handlers check it
        /// and refuse new files while it is set; ResetUI and the end of btnConvert_Click both clear
        /// it.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Captured once in the constructor, before any animation replaces the button's Background.
        /// ResetConversionButtonAnimated takes the color to fade back to from this brush.
        /// </summary>
        private Brush _originalConvertButtonBackground;
        private string _originalConvertButtonText;

        // Track if we're in compact mode
        private bool isCompactMode = false;

        public string Password { get; set; }
        public bool UseEncryption { get; set; }
        public long SplitSize { get; set; }

        /// <summary>
        /// Looks the key up through LocalizationManager and runs string.Format only when arguments
        /// are passed. A translation containing literal braces is therefore returned unchanged by
        /// the no-argument form, while T("Converting... {0}%", 40) fills 40 into the translated
        /// pattern.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var format = LocalizationManager.Instance.Translate(key);
            if (args?.Length > 0)
            {
                return string.Format(format, args);
            }
            return format;
        }

        // Define the list of supported file extensions
        private readonly List<string> supportedExtensions = new List<string>
        {
            ".zip", ".7z", ".rar", ".tar", ".gz", ".bz2", ".tgz", ".txz", ".tbz2", ".xz",
            ".jar", ".apk", ".war", ".pax", ".deb", ".rpm",
            ".lzma", ".br", ".zst", ".lz4", ".iso",
            ".udf", ".wim", ".cpio", ".tzst", ".tlz4"
        };

        // Define supported target formats (without the dot, uppercase)
        private readonly List<string> supportedTargetFormats = new List<string>
        {
            "ZIP", "7Z", "TAR", "GZ", "BZ2", "TGZ", "TXZ", "TBZ2", "XZ",
            "ZST", "LZ4", "BR", "TZST", "TLZ4"
        };

        // Add a dictionary to map file extensions to target formats
        private readonly Dictionary<string, string> extensionToTargetMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".zip", "ZIP" },
            { ".7z", "7Z" },
            { ".tar", "TAR" },
            { ".gz", "GZ" },
            { ".bz2", "BZ2" },
            { ".tgz", "TGZ" },
            { ".xz", "XZ" },
            { ".txz", "TXZ" },
            { ".tbz2", "TBZ2" },
            { ".zst", "ZST" },
            { ".lz4", "LZ4" },
            { ".br", "BR" },
            { ".tzst", "TZST" },
            { ".tlz4", "TLZ4" }
        };

        // List of conversion options (update if additional formats are desired)
        private readonly List<string> conversionOptions = new List<string>
        {
            "ZIP", "7Z", "TAR", "GZ", "BZ2", "TGZ", "TXZ", "TBZ2", "XZ",
            "JAR", "APK", "WAR", "PAX", "DEB", "RPM", "CPIO", "LZMA", "BR", "ZST", "LZ4"
        };

        /// <summary>
        /// Files waiting to be converted, bound to lvArchiveFiles in the constructor. The
        /// conversion loop also uses it as its work queue: it takes the first entry each time and
        /// removes it once processed.
        /// </summary>
        private ObservableCollection<ArchiveConversionOptions> archiveFiles = new ObservableCollection<ArchiveConversionOptions>();
        /// <summary>
        /// Set by lvArchiveFiles_SelectionChanged. It starts at -1, the ListView convention for no
        /// selection.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Options applied to every file conversion. They are built from saved settings when the
        /// control is created and replaced whenever the options popup raises OptionsApplied;
        /// ProcessArchiveFileAsync reads this field for each file.
        /// </summary>
        private ArchiveConversionOptions archiveConversionOptions = LoadSavedArchiveOptions();

        public ArchiveConversionControl()
        {
            InitializeComponent();

            // Store the original Convert button appearance (called ONCE here)
            this._originalConvertButtonBackground = btnConvert.Background;
            // The text is captured before any file is loaded, because AnimateButtonToCancel later
            // overwrites Content with the Cancel label and the reset needs the original back.
            this._originalConvertButtonText = btnConvert.Content.ToString();
            
            // Only sets the compact flag from the first measured width and refreshes list
            // visibility. Collapsing or showing the title, the info text and the compact buttons
            // is done by UserControl_SizeChanged, which uses the same 400 threshold.
            this.Loaded += (s, e) =>
            {
                // Initialize on loaded
                this.isCompactMode = this.ActualWidth < 400;
                UpdateFileListVisibility();
            };
                
            var settings = UserSettings.LoadSettings();
            cbToFormat.ItemsSource = supportedTargetFormats;
            string pref;
            // When the default is "Last Used", the stored last format is used, falling back to ZIP
            // if nothing has been stored yet. Any other value is taken as the format name itself.
            if (settings.DefaultArchiveFileType == "Last Used")
            {
                pref = string.IsNullOrEmpty(settings.LastUsedArchiveFileType) ? "ZIP" : settings.LastUsedArchiveFileType;
            }
            else
            {
                pref = settings.DefaultArchiveFileType;
            }
            // The comparison is upper-cased, so a stored "7z" selects "7Z". An unknown or empty
            // preference falls back to index 0, which is ZIP in supportedTargetFormats.
            if (!string.IsNullOrEmpty(pref) && supportedTargetFormats.Contains(pref.ToUpper()))
                cbToFormat.SelectedItem = pref.ToUpper();
            else if (supportedTargetFormats.Any())
                cbToFormat.SelectedIndex = 0;

            // The box is editable, but btnConvert_Click reads SelectedItem rather than the typed
            // Text when choosing the target format.
            cbToFormat.IsEditable = true;
            cbToFormat.StaysOpenOnEdit = true;
            // Persists each new selection as soon as it happens. Programmatic selections made in
            // UpdateConversionOptions and during a run also raise this event, so they are stored
            // as the last used format too.
            cbToFormat.SelectionChanged += (s, e) =>
            {
                // Save last used archive type when changed
                var selectedFormat = cbToFormat.SelectedItem as string;
                // A null selection is not saved. This happens for example while ItemsSource is
                // being replaced.
                if (selectedFormat != null)
                {
                    // Settings are reloaded just before saving, so every other field keeps the
                    // value currently stored.
                    var currentSettings = UserSettings.LoadSettings();
                    currentSettings.LastUsedArchiveFileType = selectedFormat;
                    UserSettings.SaveSettings(currentSettings);
                }
            };

            lvArchiveFiles.ItemsSource = archiveFiles;
            // The button stays disabled until UpdateFileListVisibility sees at least one loaded
            // file.
            btnConvert.IsEnabled = false;
        }

        /// <summary>
        /// Re-applies the default or last-used format for callers outside this control. The
        /// membership check is case-sensitive against conversionOptions, and a preference not found
        /// there leaves the current selection untouched.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            var settings = UserSettings.LoadSettings();
            string pref;
            if (settings.DefaultArchiveFileType == "Last Used")
            {
                pref = string.IsNullOrEmpty(settings.LastUsedArchiveFileType) ? "ZIP" : settings.LastUsedArchiveFileType;
            }
            else
            {
                pref = settings.DefaultArchiveFileType;
            }
            if (!string.IsNullOrEmpty(pref) && conversionOptions.Contains(pref))
                cbToFormat.SelectedItem = pref;
        }

        /// <summary>
        /// Switches the layout at a width of 400. Below it, the title, the info text and the main
        /// button collapse and CompactButtonPanel takes over. At 400 or more the normal layout
        /// returns. For example, a width of 399 gives a DropArea 180 high and 350 wide at most, and
        /// 400 gives 220 and 400.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Determine if we're in compact mode
            if (e.NewSize.Width < 400)
            {
                isCompactMode = true;
                TitlePanel.Visibility = Visibility.Collapsed;
                txtFileInfo.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                CompactButtonPanel.Visibility = Visibility.Visible;
                // The enabled state is copied only here. After this, UpdateFileListVisibility and
                // ResetUI keep the two buttons' states in step.
                CompactButtonPanel.IsEnabled = btnConvert.IsEnabled; // Sync enabled state
                
                // Adjust DropArea for compact mode
                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);
                
                // Adjust FormatPanel for better spacing
                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                isCompactMode = false;
                TitlePanel.Visibility = Visibility.Visible;
                txtFileInfo.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                CompactButtonPanel.Visibility = Visibility.Collapsed;
                
                // Restore normal DropArea size
                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 0, 0, 20);
                
                // Restore normal FormatPanel margin
                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }
            
            // Update file list visibility and other UI elements
            UpdateFileListVisibility();
        }

        /// <summary>
        /// Shows the options editor as a modal, borderless, transparent window centered on the
        /// owner. It fades and scales in when loaded and out when closed. The editor is filled from
        /// the saved settings each time, not from archiveConversionOptions, and options it applies
        /// replace that field. Any exception becomes a localized status message.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var mainWindow = Window.GetWindow(this);
                
                // Create popup window with improved configuration
                var optionsWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0, // Start invisible
                    Topmost = false // Don't override other windows
                };
                
                // Create the archive options popup content
                var optionsUI = new ArchiveConversionOptionsPopup();
                
                // Add transform for smooth scaling animation
                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                // The content starts at 0.9 scale around its center, so the Loaded animation can
                // grow it to full size from the middle.
                optionsUI.RenderTransform = scaleTransform;
                optionsUI.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Load current settings
                var options = LoadSavedArchiveOptions();

                // Load the options into the UI
                optionsUI.LoadOptions(options);
                
                // Pass the current target format to update format support indicators immediately on open.
                if (cbToFormat != null && cbToFormat.SelectedItem != null)
                {
                    // Gives the popup the current target format, so it can mark which options
                    // apply before the user changes anything.
                    optionsUI.UpdateFormatSupport(cbToFormat.SelectedItem.ToString());
                }
                
                // Handle options applied event
                optionsUI.OptionsApplied += (s, e) =>
                {
                    // The applied options replace the field wholesale. The next call to
                    // ProcessArchiveFileAsync uses them.
                    archiveConversionOptions = e.Options;
                };

                // Handle close button with smooth fade out
                optionsUI.btnClose.Click += (s, e) =>
                {
                    // Enhanced fade out animation
                    var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    // The window is closed only when the 150 ms fade completes. The shrink back to
                    // 0.9 runs alongside it.
                    fadeOutAnimation.Completed += (_, __) => optionsWindow.Close();
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                    
                    // Scale down animation matching the entrance
                    var scaleOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1,
                        To = 0.9,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleOutAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleOutAnimation);
                };

                // Set the content
                optionsWindow.Content = optionsUI;
                
                // Enhanced animations
                optionsWindow.Loaded += (s, e) =>
                {
                    // Fade in with slight scale animation for smooth appearance
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    
                    // Both entrance animations last 200 ms and start from the values set when the
                    // window and transform were created: Opacity 0 and scale 0.9.
                    var scaleInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0.9,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    
                    optionsWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleInAnimation);
                };

                // Show window modally
                optionsWindow.ShowDialog();
            }
            catch (Exception)
            {
                // Reached only if building or showing the window throws. The user sees just this
                // status line.
                SetStatus(T("Error showing conversion options."));
            }
        }

        // Remove file handler for the ListView context menu
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // Removes the selected row, then selects the first remaining file, or resets the whole
            // control when none is left. With three files, removing the second one leaves the
            // first selected.
            if (lvArchiveFiles.SelectedItem is ArchiveConversionOptions file)
            {
                archiveFiles.Remove(file);
                UpdateFileListVisibility();
                // The format list is rebuilt because the removed file may have been the only one
                // excluding its own format from the targets.
                UpdateConversionOptions();
                
                if (archiveFiles.Count > 0)
                {
                    lvArchiveFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                
                // This status text is built directly and is not passed through T.
                SetStatus($"Removed file: {file.FileName}");
            }
        }

        /// <summary>
        /// ResetUI empties the collection first, so UpdateConversionOptions then finds no native
        /// formats and restores every target format.
        /// </summary>
        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            ResetUI();
            UpdateConversionOptions();
            SetStatus(T("Removed all files"));
        }

        /// <summary>
        /// Returns the control to its empty state. It clears every queued file, shows the drop
        /// text, disables both convert buttons, re-enables the list and clears isProcessing.
        /// btnConvert_Click calls it at the end of every run, so files not yet converted when a run
        /// is canceled are dropped as well.
        /// </summary>
        private void ResetUI()
        {
            archiveFiles.Clear();
            previewContent.Visibility = System.Windows.Visibility.Visible;
            lvArchiveFiles.Visibility = System.Windows.Visibility.Collapsed;
            DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your Archives here or click to browse"));
            
            // Reset the convert button state only (don't use animated reset)
            btnConvert.IsEnabled = false;
            
            // Make sure compact button is also disabled
            CompactButtonPanel.IsEnabled = false;
            
            // Reset lvArchiveFiles IsEnabled state
            lvArchiveFiles.IsEnabled = true;
            isProcessing = false;
            
            // Reset info text
            UpdateFileInfoDisplay(null);
        }

        /// <summary>
        /// Chooses between the single-file preview and the list. The list appears only with two or
        /// more files. With zero or one file, the preview shows and DropArea gets 16 padding back
        /// unless compact. Both convert buttons are enabled whenever any file is loaded.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            if (archiveFiles.Count > 1)
            {
                previewContent.Visibility = System.Windows.Visibility.Collapsed;
                lvArchiveFiles.Visibility = System.Windows.Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                // Column widths are applied later on the dispatcher, so they use the DropArea
                // width at that time.
                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = System.Windows.Visibility.Visible;
                lvArchiveFiles.Visibility = System.Windows.Visibility.Collapsed;
                
                // Restore padding that was removed
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }
            
            // Update both convert buttons' enabled state
            btnConvert.IsEnabled = archiveFiles.Count > 0;
            CompactButtonPanel.IsEnabled = archiveFiles.Count > 0;
        }

        /// <summary>
        /// Deferred through the dispatcher at Render priority instead of running at once. The size
        /// column is pinned to 75 and the name column takes the rest.
        /// </summary>
        private void AutoResizeColumns()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Requires at least two columns. Column 0 holds the file name and column 1 the
                // size.
                if (lvArchiveFiles.View is GridView gridView && gridView.Columns.Count >= 2)
                {
                    // Maintain fixed size for size column
                    double sizeColumnWidth = 75;
                    gridView.Columns[1].Width = sizeColumnWidth;
                    
                    // Make filename column fill remaining space
                    double availableForName = (DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400) - sizeColumnWidth - 10;
                    if (availableForName > 100) // Ensure minimum width
                    {
                        gridView.Columns[0].Width = availableForName;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// A null file shows the placeholder line. An unprocessed file shows "---" as its new size
        /// until ProcessArchiveFileAsync sets NewSize and IsProcessed.
        /// </summary>
        private void UpdateFileInfoDisplay(ArchiveConversionOptions file)
        {
            if (file != null)
            {
                string newSizeText = file.IsProcessed ? file.NewSize : "---";
                txtFileInfo.Text = $"{file.FileName} | {file.FileSize} ➡️ {newSizeText}";
            }
            else
            {
                txtFileInfo.Text = "File: --- | Current Size: --- ➡️ ---";
            }
        }

        /// <summary>
        /// Removes from the target list every format that matches the extension of a loaded file,
        /// so an archive is not offered its own format. With a.zip and b.7z loaded, ZIP and 7Z
        /// disappear and TAR becomes the first entry. A .rar file removes nothing because .rar has
        /// no mapping. The default preference is then selected if listed, otherwise the first
        /// entry, replacing the previous choice.
        /// </summary>
        private void UpdateConversionOptions()
        {
            var nativeFormatsPresent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in archiveFiles)
            {
                // Extensions stored by LoadFiles are already lower case, and the mapping ignores
                // case anyway.
                string ext = file.FileExtension.ToLowerInvariant();
                if (extensionToTargetMapping.ContainsKey(ext))
                {
                    nativeFormatsPresent.Add(extensionToTargetMapping[ext]);
                }
            }

            var availableFormats = supportedTargetFormats
                .Where(fmt => !nativeFormatsPresent.Contains(fmt))
                .ToList();

            cbToFormat.ItemsSource = availableFormats;
            if (availableFormats.Count > 0)
            {
                var settings = UserSettings.LoadSettings();
                // Only a fixed default format can match here. A "Last Used" setting upper-cases to
                // text that is not in the list, so it falls through to the first format.
                if (!string.IsNullOrEmpty(settings.DefaultArchiveFileType) && availableFormats.Contains(settings.DefaultArchiveFileType.ToUpper()))
                    cbToFormat.SelectedItem = settings.DefaultArchiveFileType.ToUpper();
                else
                    cbToFormat.SelectedIndex = 0;
            }
            else
            {
                // Reached only when the loaded files between them cover all fourteen mapped
                // formats. The full list then comes back.
                cbToFormat.ItemsSource = supportedTargetFormats;
                cbToFormat.SelectedIndex = 0;
            }
        }

        // Method to load files (used by drop and browse)
        public void LoadFiles(string[] filePaths)
        {
            // Disable drop zone for 0.5 seconds
            var dropArea = this.FindName("DropArea") as UIElement;
            // The drop zone is disabled for half a second after each load. The timer re-enables it
            // and stops itself on its first tick, and it is started on both the gated return and
            // the normal end.
            if (dropArea != null) dropArea.IsEnabled = false;
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(0.5);
            timer.Tick += (sender, e) =>
            {
                if (dropArea != null) dropArea.IsEnabled = true;
                timer.Stop();
            };
            
            // Multifile conversion gate - show popup if trying to drop multiple files while limited
            if (LicenseGuard.IsFree)
            {
                // On a free license, this counts paths not already loaded before any filtering, so
                // unsupported or missing files count too. With one file loaded, dropping one new
                // path gives 1 + 1 > 1, shows the popup and adds nothing. Dropping one file onto
                // an empty list, or dropping the loaded file again, passes.
                int newFilesCount = filePaths.Count(filePath => 
                    !archiveFiles.Any(f => f.FilePath == filePath));
                
                if (newFilesCount > 0 && archiveFiles.Count + newFilesCount > 1)
                {
                    ShowMultiFileConversionPopup();
                    timer.Start();
                    return;
                }
            }

            bool isFirstFile = true;
            var skippedFiles = new List<string>();
            int successfulAdds = 0;
            ArchiveConversionOptions lastAddedFile = null;
            
            foreach (var filePath in filePaths)
            {
                // Paths that no longer exist are passed over without any message. Only unsupported
                // extensions are collected into skippedFiles.
                if (File.Exists(filePath))
                {
                    // The extension is lower-cased so ".ZIP" matches. supportedExtensions also
                    // accepts input-only types such as .rar and .iso, which are not in the target
                    // list.
                    string ext = Path.GetExtension(filePath).ToLower();
                    if (!supportedExtensions.Contains(ext))
                    {
                        var fileName = Path.GetFileName(filePath);
                        skippedFiles.Add(fileName);
                        continue;
                    }
                    
                    // Check for duplicate files
                    bool isDuplicate = archiveFiles.Any(f => f.FilePath == filePath);
                    if (!isDuplicate)
                    {
                        successfulAdds++;
                        // The length is read once here. FileSize holds the formatted text shown in
                        // the UI, and OriginalSize keeps the raw byte count recorded later in the
                        // conversion history.
                        long fileLength = new FileInfo(filePath).Length;
                        ArchiveConversionOptions file = new ArchiveConversionOptions
                        {
                            FileName = Path.GetFileName(filePath),
                            FileSize = FormatBytes(fileLength),
                            FilePath = filePath,
                            FileExtension = ext,
                            OriginalSize = fileLength,
                            IsProcessed = false,
                            NewSize = "-"
                        };
                        archiveFiles.Add(file);
                        lastAddedFile = file;
                        
                        if (isFirstFile)
                        {
                            isFirstFile = false;
                            var settings = UserSettings.LoadSettings();
                        }
                    }
                }
            }
            
            // Only update UI if we actually added files
            if (successfulAdds > 0 && lastAddedFile != null)
            {
                // Select the last added file for better UX
                int lastAddedIndex = archiveFiles.IndexOf(lastAddedFile);
                // The last added file becomes the selected row and the one shown in the info line,
                // even when earlier files from the same drop were added before it.
                if (lastAddedIndex >= 0)
                {
                    lvArchiveFiles.SelectedIndex = lastAddedIndex;
                }
                
                UpdateFileInfoDisplay(lastAddedFile);
                
                // Only update the drop area text if it's currently visible
                if (txtDropArea.Visibility == System.Windows.Visibility.Visible)
                {
                    // The drop text changes only while it is visible. With one file it names that
                    // file; with more it shows the total, for example "3 archive files loaded".
                    if (archiveFiles.Count == 1)
                    {
                        var fileName = $"Loaded: {lastAddedFile.FileName}";
                        DropZoneTransitionHelper.ShowText(txtDropArea, fileName);
                        SetStatus(fileName);
                    }
                    else
                    {
                        var message = $"{archiveFiles.Count} archive files loaded";
                        var statusMessage = $"{archiveFiles.Count} archives loaded";
                        DropZoneTransitionHelper.ShowText(txtDropArea, message);
                        SetStatus(statusMessage);
                    }
                }
            }
            
            // Runs even when nothing was added, so button states and the target list always match
            // the current collection.
            UpdateFileListVisibility();
            UpdateConversionOptions();
            
            // Handle skipped files notification
            if (skippedFiles.Count > 0)
            {
                string skippedMessage;
                // This message is set after the loaded message above, so it replaces that message
                // in the status bar. Example: one bad file gives "The file x.abc has an
                // unsupported format and was skipped.".
                if (skippedFiles.Count == 1)
                {
                    skippedMessage = $"The file {skippedFiles[0]} has an unsupported format and was skipped.";
                }
                else
                {
                    skippedMessage = $"{skippedFiles.Count} files had unsupported formats and were skipped.";
                }
                SetStatus(skippedMessage);
            }

            var currentSettings = UserSettings.LoadSettings();
            // With auto-convert on, a run starts right after loading through the same handler as
            // the convert button, passing null sender and arguments.
            if (currentSettings.AutoConvertOnDrop && archiveFiles.Count > 0)
            {
                btnConvert_Click(null, null);
            }
            
            timer.Start();
        }

        // Multi-file conversion popup for license gating
        private void ShowMultiFileConversionPopup()
        {
            // Builds the license-gate popup in code: a rounded AnimatedPopupBorder holding a
            // localized message plus Close and Upgrade buttons, shown modally with the same
            // fade-and-scale entrance as the options popup. It depends on application-level brush
            // and style resources. If a lookup or the dialog throws, nothing is shown, and
            // LoadFiles still returns without adding files.
            try
            {
                var mainWindow = Window.GetWindow(this);
                var popupWindow = new Window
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

                var contentGrid = new Grid { Margin = new Thickness(20) };

                // Popup border
                var border = new AnimatedPopupBorder()
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                // Create main content panel
                var contentPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                // Add message
                var messageText = new TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license."),
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                contentPanel.Children.Add(messageText);

                // Add buttons panel
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                // Close button   
                var closeButton = new System.Windows.Controls.Button
                {
                    Content = T("Close"),
                    Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    // Close waits for the 150 ms fade to complete before the window itself closes.
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                // Upgrade button
                var upgradeButton = new System.Windows.Controls.Button
                {
                    Content = T("Upgrade"),
                    Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    // Hands the popup, the owning window and the store address to
                    // CheckoutPurchaseLauncher.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(buttonPanel);

                border.Child = contentPanel;
                contentGrid.Children.Add(border);
                popupWindow.Content = contentGrid;

                // Add transform for animations
                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                // A render transform does not affect layout, so the window keeps its measured size
                // while the content inside scales from 0.9 to full size.
                contentGrid.RenderTransform = scaleTransform;
                contentGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Enhanced animations
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    var scaleInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0.9,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleInAnimation);
                };

                // ShowDialog blocks until the popup closes, and only then does LoadFiles start its
                // timer and return.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
                // Silently fail
            }
        }
        // Drag & Drop Event Handlers for the drop area
        private void DropArea_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // While a conversion runs, drags are refused. Otherwise the copy cursor appears only
            // for file-drop data.
            if (isProcessing)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void DropArea_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            // Marked handled so the leave event does not bubble to parent elements.
            e.Handled = true;
        }

        private void DropArea_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // Repeats the check from DragEnter because DragOver fires continuously and its Effects
            // decide the cursor for each move.
            if (isProcessing)
            {
                e.Effects = System.Windows.DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private void DropArea_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Handled is set first, so even an ignored drop does not reach parent elements.
            e.Handled = true;
            if (isProcessing)
            {
                return;
            }

            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                // Route files through FileTypeRouter for smart tab switching
                var routed = FileTypeRouter.RouteFiles(files, "ArchiveConversion");

                // Queue files for tabs that are NOT this one
                string? bestOtherTab = null;
                int bestOtherCount = 0;
                // Every group meant for another tab is queued on the main window. The tab with the
                // most files is remembered; on a tie the first one enumerated wins.
                foreach (var kvp in routed)
                {
                    if (kvp.Key != "ArchiveConversion" && kvp.Value.Count > 0)
                    {
                        var mw = System.Windows.Application.Current.MainWindow as MainWindow;
                        mw?.QueueFilesForTab(kvp.Key, kvp.Value);
                        if (kvp.Value.Count > bestOtherCount) { bestOtherCount = kvp.Value.Count; bestOtherTab = kvp.Key; }
                    }
                }

                // Load archive files in this tab
                if (routed.TryGetValue("ArchiveConversion", out var toLoad) && toLoad.Count > 0)
                {
                    // Archive files for this tab take priority: they are loaded here and the tab
                    // does not switch, although files for other tabs have already been queued.
                    LoadFiles(toLoad.ToArray());
                    return;
                }

                // No archive files for this tab, switch to best other tab
                if (bestOtherTab != null)
                {
                    // Only when nothing was meant for this tab does the view switch, to the tab
                    // holding the largest group.
                    var mw = System.Windows.Application.Current.MainWindow as MainWindow;
                    mw?.SwitchToTab(bestOtherTab);
                }
                return;
            }
        }

        // Click handler: show file dialog unless the file list is shown.
        private void DropArea_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // No dialog opens while a conversion is running.
            if (isProcessing)
            {
                return;
            }

            // If several files are loaded, don't open dialog on click.
            if (archiveFiles.Count > 1) return;

            // The filter is one pattern list such as "*.zip;*.7z;…" under a single localized
            // label. Several files can be picked in one go.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            string filter = string.Join(";", supportedExtensions.Select(ext => $"*{ext}"));
            openFileDialog.Filter = $"{T("Archive Files")}|{filter}";
            openFileDialog.Multiselect = true;
            if (openFileDialog.ShowDialog() == true)
            {
                LoadFiles(openFileDialog.FileNames);
            }
        }

        // Handle selection change in the ListView
        public void lvArchiveFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-archive selection clears the info line instead.
            if (lvArchiveFiles.SelectedItem is ArchiveConversionOptions selectedArchive)
            {
                selectedIndex = lvArchiveFiles.SelectedIndex;
                UpdateFileInfoDisplay(selectedArchive);
            }
            else
            {
                UpdateFileInfoDisplay(null);
            }
            // The target list is rebuilt on every selection change, and this also re-selects the
            // default format.
            UpdateConversionOptions();
        }

        /// <summary>
        /// Always starts in kilobytes, so 500 bytes shows "0.5 KB" and 0 shows "0.0 KB". 1536 gives
        /// "1.5 KB" and 1,572,864 gives "1.5 MB". Any size from 1024 GB upward stays in GB.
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

        // Handle context-menu removal on the drop area
        private void RemoveRightClick(object sender, RoutedEventArgs e)
        {
            // Removes the selected file. If nothing is selected, it removes the first file
            // instead; with no files at all, it only resets. After a removal the first remaining
            // file is selected, or the control resets when the list is empty.
            if (lvArchiveFiles.SelectedItem is ArchiveConversionOptions archiveToRemove)
            {
                archiveFiles.Remove(archiveToRemove);
                UpdateFileListVisibility();
                UpdateConversionOptions();
                
                if (archiveFiles.Count > 0)
                {
                    lvArchiveFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                
                SetStatus($"Removed file: {archiveToRemove.FileName}");
            }
            else if (archiveFiles.Count > 0)
            {
                // Without a selection the head of the list is removed. This is also the only file
                // when the single-file preview is showing.
                var fileToRemove = archiveFiles[0];
                archiveFiles.Remove(fileToRemove);
                UpdateFileListVisibility();
                UpdateConversionOptions();
                
                if (archiveFiles.Count > 0)
                {
                    lvArchiveFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
                
                SetStatus($"Removed file: {fileToRemove.FileName}");
            }
            else
            {
                // With no files at all, the UI resets and the status says the archive was cleared.
                ResetUI();
                SetStatus(T("Archive cleared."));
            }
        }

        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // Check if we're trying to cancel
            if (_cancellationTokenSource != null)
            {
                // Cancel only signals the token. The run still in progress notices it at its next
                // check or inside the conversion, and that earlier invocation does all of the
                // cleanup.
                _cancellationTokenSource.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            // Otherwise, we're starting a new conversion
            if (archiveFiles.Count == 0)
            {
                SetStatus(T("No archives to convert."));
                return;
            }
            
            // Check if a conversion format has been selected
            string explicitFormat = cbToFormat.SelectedItem as string;
            // The format is lower-cased for ProcessArchiveFileAsync. explicitFormat keeps the
            // list's casing so it can be re-selected after each file changes the list.
            string toFormat = explicitFormat?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(toFormat))
            {
                SetStatus(T("Select a target format."));
                return;
            }
            
            // Set processing state and animate button to cancel appearance
            isProcessing = true;
            AnimateConversionButtonToCancel();
            // Disabling the list also blocks selection changes during the run, since each one
            // would rebuild the format list.
            lvArchiveFiles.IsEnabled = false;
            
            _cancellationTokenSource = new CancellationTokenSource();
            
            // totalFiles is fixed at the start. Percentages stay relative to it even as files are
            // removed.
            int totalFiles = archiveFiles.Count;
            int successCount = 0;
            // Each failure keeps the name, message, source path and format. The retry-log slot is
            // filled with null here.
            var conversionFailures = new List<(string FileName, string Error, string FilePath, string Format, string RetryLog)>();
            bool conversionCanceled = false;
            
            // Single pass conversion loop
            while (!conversionCanceled && archiveFiles.Count > 0)
            {
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                    break;
                
                // Always takes the head of the queue. Each iteration removes the file it handled,
                // so the loop ends when the list is empty or the run is canceled.
                var fileToProcess = archiveFiles.First();
                
                // Update progress with current overall progress
                int currentProgress = (int)Math.Round((successCount * 100.0) / totalFiles);
                // Progress before the file starts counts only successes. With 1 of 3 succeeded,
                // round(33.3) gives 33%.
                SetProgressStatus(T("Converting... {0}%", currentProgress));
                
                // Read the target format for this file (the available list may change between files)
                string currentFormat = (cbToFormat.SelectedItem as string)?.ToLowerInvariant();
                
                // Store the current success count for use in the lambda
                var capturedSuccess = successCount;
                
                // Create progress reporter for this file with capped progress
                var progress = new Progress<double>(filePercent => 
                {
                    // A Progress<T> created on the UI thread posts its callbacks back to that
                    // thread, so the status can be set directly. Each report is normalized through
                    // ConversionProgress first.
                    double normalizedFilePercent = ConversionProgress.NormalizePercent(filePercent);
                    int overallPercent;

                    // A single file reports its own percent. With several files, each success
                    // counts as a full 100 and the current file adds its share: 4 files, 1 success
                    // and the current file at 50 give (100 + 50) / 4 = 37.5, which Math.Round
                    // takes to 38. Failed files add nothing to the base.
                    if (totalFiles == 1)
                    {
                        overallPercent = ConversionProgress.NormalizeRoundedPercent(normalizedFilePercent);
                    }
                    else
                    {
                        // For multiple files, calculate overall progress
                        overallPercent = (int)Math.Round((capturedSuccess * 100.0 + normalizedFilePercent) / totalFiles);
                    }

                    SetProgressStatus(T("Converting... {0}%", overallPercent));
                });

                // Process the single file
                var result = await ProcessArchiveFileAsync(fileToProcess, currentFormat, _cancellationTokenSource.Token, progress);
                bool success = result.Success;
                bool wasCanceled = result.Canceled;
                
                // A canceled result comes from ProcessArchiveFileAsync when the save-location step
                // is canceled. It ends the run at once, and the file stays queued until ResetUI
                // clears it.
                if (wasCanceled)
                {
                    // Cancellation was triggered during processing
                    conversionCanceled = true;  // Make sure we exit the loop
                    SetStatus(T("Conversion canceled."));
                    break;
                }
                else if (success)
                {
                    successCount++;
                }
                else
                {
                    // Failed files are recorded and then removed like successful ones; they are
                    // not attempted again in this run.
                    conversionFailures.Add((fileToProcess.FileName, result.Error, fileToProcess.FilePath, currentFormat, null));
                }
                
                // Remove processed file
                archiveFiles.Remove(fileToProcess);
                // Rebuilding after each removal can change the selection. The user's format is put
                // back whenever it is still listed; otherwise the next file uses whatever the
                // rebuild selected.
                UpdateConversionOptions();
                if (explicitFormat != null && cbToFormat.Items.Contains(explicitFormat))
                    cbToFormat.SelectedItem = explicitFormat;
                
                // Update UI
                if (archiveFiles.Count > 0)
                {
                    UpdateFileInfoDisplay(archiveFiles.First());
                }
                else
                {
                    UpdateFileInfoDisplay(null);
                }
                
                // Update progress to current after file processing (but only if not canceled)
                if (!conversionCanceled)
                {
                    // After the second of 4 files succeeds, this shows round(200 / 4) = 50%.
                    int updatedProgress = (int)Math.Round((successCount * 100.0) / totalFiles);
                    SetProgressStatus(T("Converting... {0}%", updatedProgress));
                }
                
                // Small delay between files
                await Task.Delay(100);
            }
            
            // Final status update
            if (_cancellationTokenSource?.Token.IsCancellationRequested == true)
            {
                // Token cancellation and a canceled result produce the same message. Otherwise the
                // success count is reported, for example "Converted 2 of 3 archives successfully."
                SetStatus(T("Conversion canceled."));
            }
            else if (conversionCanceled) // Conversion was canceled but cancellation token wasn't triggered yet
            {
                SetStatus(T("Conversion canceled."));
            }
            else
            {
                SetStatus($"Converted {successCount} of {totalFiles} archives successfully.");
            }
            
            // Clears any files left unconverted after a cancel, together with the rest of the UI
            // state.
            ResetUI();
            
            // Show failure popup if there were conversion failures (only if not user-canceled)
            if (_cancellationTokenSource?.Token.IsCancellationRequested != true && conversionFailures.Count > 0)
            {
                // The failure popup is skipped whenever the token was canceled, even for failures
                // that happened earlier in the run.
                BugReportHelper.ShowConversionFailurePopup(this, conversionFailures);
            }
            
            isProcessing = false;
            
            // Animate button back to original state
            await ResetConversionButtonAnimated();
            
            // Dispose and null the cancellation token source
            _cancellationTokenSource?.Dispose();
            // Cleared last, after roughly 600 ms of button animation. Until then a click reaches
            // the cancel branch at the top and starts nothing new.
            _cancellationTokenSource = null;
        }

        // Converts a single archive; returns a tuple (success, canceled, errorMessage)
        private async Task<(bool Success, bool Canceled, string Error)> ProcessArchiveFileAsync(ArchiveConversionOptions file, string toFormat, CancellationToken cancellationToken, System.IProgress<double> progress = null)
        {
            // Resolves the output path, runs the conversion through ConversionRetryOrchestrator,
            // then records the new size and history and optionally deletes the source. The result
            // is (true, false, null) on success, (false, true, null) when the save-location step
            // is canceled and (false, false, message) otherwise. Exceptions become a failure
            // message instead of propagating.
            try
            {
                // A token cancelled before work starts is returned as a failure tuple with a
                // cancel message. The caller's loop then stops at its own token check and skips
                // the failure popup.
                if (cancellationToken.IsCancellationRequested)
                    return (false, false, "Conversion cancelled.");

                // toFormat arrives lower-cased, so "zip" becomes ".zip".
                string outputExt = "." + toFormat.ToLower();
                
                // Determine output path based on user preferences
                bool replaceOriginal = archiveConversionOptions.ReplaceOriginal;
                string customSaveDir = archiveConversionOptions.CustomSaveDirectory;
                
                string outputPath;
                // There are three output choices: replace the original, a custom directory, or
                // next to the source via the safe-location helper. Replacing turns
                // "C:\in\data.rar" into "C:\in\data.zip", and this branch adds no numbered suffix.
                if (replaceOriginal)
                {
                    // Replace original - use same directory and filename
                    outputPath = Path.ChangeExtension(file.FilePath, outputExt);
                }
                else if (!string.IsNullOrEmpty(customSaveDir))
                {
                    // Custom save location
                    string fileName = Path.GetFileNameWithoutExtension(file.FilePath) + outputExt;
                    // Only the last extension is dropped, so "backup.tar.gz" becomes
                    // "backup.tar.zip". The path then gets a numbered suffix if a file already has
                    // that name.
                    outputPath = Path.Combine(customSaveDir, fileName);
                    outputPath = GetUniqueOutputPath(outputPath);
                }
                else
                {
                    // Default: Save in same directory with safe fallback
                    string originalPath = Path.GetDirectoryName(file.FilePath);
                    string fileName = Path.GetFileNameWithoutExtension(file.FilePath) + outputExt;
                    // The helper returns a result carrying IsSuccess, WasCancelled and Path, which
                    // are checked in that order below.
                    var locationResult = GetSafeOutputPath(originalPath, fileName);

                    if (locationResult.WasCancelled)
                    {
                        // Canceling the save-location step is reported as canceled, and that stops
                        // the whole run in btnConvert_Click.
                        return (false, true, null);
                    }

                    if (!locationResult.IsSuccess)
                    {
                        return (false, false, "Unable to resolve a writable save location.");
                    }

                    // Even a location the helper approves gets a numbered suffix if a file already
                    // has that name.
                    outputPath = GetUniqueOutputPath(locationResult.Path);
                }

                // Validate files exist
                if (!File.Exists(file.FilePath))
                    return (false, false, "File not found.");

                // Small delay to show progress in UI
                await Task.Delay(50);

                // The token is checked again after the short delay and before the conversion call.
                if (cancellationToken.IsCancellationRequested)
                    return (false, false, "Conversion cancelled.");

                // Perform conversion with retry logic
                bool success;
                string errorMsg = null;
                try
                {
                    // Use retry orchestrator for format opening failures
                    var retryResult = await ConversionRetryOrchestrator.ConvertArchiveWithRetryAsync(
                        file.FilePath, outputPath, toFormat, archiveConversionOptions, progress, cancellationToken);
                    
                    success = retryResult.Success;
                    if (!success)
                    {
                        // FinalError is preferred, the retry log is used when there is no final
                        // error, and a generic message fills in when both are empty.
                        errorMsg = retryResult.FinalError ?? retryResult.RetryLog;
                    }
                    
                    if (!success && string.IsNullOrEmpty(errorMsg))
                        errorMsg = "Unknown conversion error.";
                }
                catch (Exception convEx)
                {
                    success = false;
                    // An exception from the orchestrator is turned into a failure message carrying
                    // the exception text.
                    errorMsg = $"Archive conversion failed: {convEx.Message}";
                }

                if (!success)
                    return (false, false, errorMsg);

                // Update file info
                if (File.Exists(outputPath))
                {
                    // The new size is read from disk. If the orchestrator reports success but
                    // nothing exists at outputPath, size, history and the upgrade prompt are
                    // skipped, yet success is still returned.
                    long newBytes = new FileInfo(outputPath).Length;
                    string newSizeStr = FormatBytes(newBytes);
                    
                    // The item's fields are updated through the dispatcher, so the info line
                    // refresh runs on the UI thread.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        file.NewSize = newSizeStr;
                        file.IsProcessed = true;
                        UpdateFileInfoDisplay(file);
                    });

                    // Add to history
                    ConversionHistory.AddHistoryItem(new ConversionHistoryItem
                    {
                        FileName = file.FileName,
                        OriginalPath = file.FilePath,
                        OutputPath = outputPath,
                        OriginalSize = file.OriginalSize,
                        NewSize = newBytes,
                        TimeStamp = DateTime.Now,
                        ConversionType = "Archive",
                        FromFormat = Path.GetExtension(file.FilePath).TrimStart('.').ToUpper(),
                        ToFormat = toFormat.ToUpper(),
                        WasReplaced = replaceOriginal,
                        Status = T("Success")
                    });

                    // UpgradePromptManager decides whether to prompt, given whether the current
                    // license type is "Free". ThankYouPopup is modal, so the conversion loop waits
                    // until it is closed.
                    if (UpgradePromptManager.ShouldShowAfterConversion(((App)System.Windows.Application.Current).LicenseManager?.CurrentLicense?.LicenseType == "Free"))
                    {
                        ThankYouPopup();
                    }
                }

                // Handle "Replace Original" option
                if (replaceOriginal)
                {
                    try
                    {
                        // The delete is attempted 100 ms after the conversion finishes, and only
                        // if the source still exists.
                        await Task.Delay(100); // Brief delay to ensure file handles are released
                        if (File.Exists(file.FilePath))
                        {
                            File.Delete(file.FilePath);
                            // The item's path and extension change only after a successful delete.
                            // The history entry above was already written with the source
                            // extension. A failed delete is swallowed and leaves both the original
                            // file and the old path in place.
                            file.FilePath = outputPath; // Update the file path to the new converted file
                            file.FileExtension = Path.GetExtension(outputPath).ToLower(); // Update extension
                        }
                    }
                    catch (Exception)
                    {
                        // Don't fail the conversion - user can manually handle original file
                    }
                }

                // Success is returned whether or not the source was replaced.
                return (true, false, null);
            }
            catch (Exception ex)
            {
                // Any exception not caught above is turned into a failure message instead of
                // propagating to the caller.
                return (false, false, $"Archive conversion failed: {ex.Message}");
            }
        }

        private void ThankYouPopup()
        {
            // Builds the same kind of modal popup as the license gate, with a thank-you and
            // upgrade message. It uses the same resources, buttons and fade-and-scale animations,
            // and any exception is swallowed.
            try
            {
                var mainWindow = Window.GetWindow(this);
                var popupWindow = new Window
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

                var contentGrid = new Grid { Margin = new Thickness(20) };

                // Popup border
                var border = new AnimatedPopupBorder()
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (System.Windows.Media.Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                // Create main content panel
                var contentPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                // Add message
                var messageText = new TextBlock
                {
                    Text = T("Are you enjoying Selmelia? Upgrade to unlock more features, support development, and help keep future updates coming.").Replace("support development, and", "support development,\nand"),
                    Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    TextAlignment = System.Windows.TextAlignment.Center
                };
                // The Replace in the message inserts a line break only when the translated text
                // contains that exact English phrase. Other translations just wrap.
                contentPanel.Children.Add(messageText);

                // Add buttons panel
                var buttonPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                // Close button   
                var closeButton = new System.Windows.Controls.Button
                {
                    Content = T("Close"),
                    Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150)
                    };
                    // The window closes once the 150 ms fade completes.
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };

                // Upgrade button
                var upgradeButton = new System.Windows.Controls.Button
                {
                    Content = T("Upgrade"),
                    Style = (System.Windows.Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    // Upgrade uses the same launcher call as the license-gate popup, with the same
                    // store address.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://store.example");
                };

                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                contentPanel.Children.Add(buttonPanel);

                border.Child = contentPanel;
                contentGrid.Children.Add(border);
                popupWindow.Content = contentGrid;

                // Add transform for animations
                var scaleTransform = new System.Windows.Media.ScaleTransform(0.9, 0.9);
                contentGrid.RenderTransform = scaleTransform;
                contentGrid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

                // Enhanced animations
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    var scaleInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0.9,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleInAnimation);
                    scaleTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleInAnimation);
                };

                // Runs modally, blocking the awaiting conversion until the user dismisses the
                // popup.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the path unchanged when it is free. Otherwise it numbers the name: if
        /// "out\a.zip" exists it tries "out\a_1.zip", then "out\a_2.zip", and returns the first
        /// name not on disk when checked.
        /// </summary>
        private string GetUniqueOutputPath(string desiredPath)
        {
            string directory = Path.GetDirectoryName(desiredPath);
            string fileNameWithoutExt = Path.GetFileNameWithoutExtension(desiredPath);
            string ext = Path.GetExtension(desiredPath);
            int count = 1;
            string newPath = desiredPath;
            while (File.Exists(newPath))
            {
                newPath = Path.Combine(directory, $"{fileNameWithoutExt}_{count}{ext}");
                count++;
            }
            return newPath;
        }

        // Helper: Attempt to create the output directory, else fallback.
        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            // Delegates to ThemedSaveLocationDialog. ProcessArchiveFileAsync reads the result's
            // Path, IsSuccess and WasCancelled.
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        // Builds conversion options from the saved archive settings.
        private static ArchiveConversionOptions LoadSavedArchiveOptions()
        {
            // Static because it also runs from a field initializer before the constructor body.
            // Each call reads the settings afresh.
            var currentSettings = UserSettings.LoadSettings();
            var options = new ArchiveConversionOptions();
            // Enum values are parsed by name. An empty or unparsable string leaves the
            // ArchiveConversionOptions default in place.
            if (!string.IsNullOrEmpty(currentSettings.ArchiveQuality) &&
                System.Enum.TryParse<ArchiveConversionOptions.CompressionLevel>(currentSettings.ArchiveQuality, out var compressionLevel))
                options.Compression = compressionLevel;
            options.Password = currentSettings.ArchiveZipPassword;
            options.UseEncryption = currentSettings.ArchiveUseZipEncryption;
            options.SplitSize = currentSettings.ArchiveSplitSize;
            options.PreserveFolderStructure = currentSettings.ArchivePreserveFolderStructure;
            options.PreserveAttributes = currentSettings.ArchivePreserveAttributes;
            options.UseUtf8Encoding = currentSettings.ArchiveUseUtf8;
            options.CreateSeparateFolderForExtraction = currentSettings.ArchiveCreateSeparateFolderForExtraction;
            options.UseZip64 = currentSettings.ArchiveUseZip64;
            options.PreserveUnixPermissions = currentSettings.ArchivePreserveUnixPermissions;
            options.IncludeHiddenFiles = currentSettings.ArchiveIncludeHiddenFiles;
            options.IncludeSystemFiles = currentSettings.ArchiveIncludeSystemFiles;
            options.CompressFilesIndividually = currentSettings.ArchiveCompressFilesIndividually;
            if (System.Enum.TryParse<ArchiveConversionOptions.CompressionMethod>(currentSettings.ArchiveMethod, out var method))
                options.Method = method;
            options.SolidCompression = currentSettings.ArchiveSolidCompression;
            options.ThreadCount = currentSettings.ArchiveThreads;
            options.ReplaceOriginal = currentSettings.ArchiveReplaceOriginal;
            // Passed through as stored. An empty value makes ProcessArchiveFileAsync use the
            // source folder instead.
            options.CustomSaveDirectory = currentSettings.DefaultCustomSaveDirectory;
            return options;
        }

        private void SetStatus(string message)
        {
            // The message is dropped silently when the application's main window is not a
            // MainWindow.
            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.SetStatus(message);
        }

        private void SetProgressStatus(string message)
        {
            // Routed the same way as SetStatus, but to the main window's progress area.
            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.SetProgressStatus(message);
        }
        
        /// <summary>
        /// Puts a new brush on the button and animates it to the cancel color over 300 ms. If the
        /// resource is missing or not a SolidColorBrush, a fixed RGB color is used. No From is set,
        /// so the animation starts from the new brush's own color.
        /// </summary>
        private void AnimateButtonToCancel(Button button, string cancelText)
        {
            if (button == null) return;

            // Get the cancel color from resources
            var cancelBrush = Application.Current.Resources["CancelButtonBrush"] as System.Windows.Media.SolidColorBrush;
            var cancelColor = cancelBrush?.Color ?? System.Windows.Media.Color.FromRgb(84, 110, 122);
            
            // Create animated brush
            var animatedBrush = new System.Windows.Media.SolidColorBrush();
            // A new brush is needed because a brush coming from a style may be frozen, and a
            // frozen brush cannot be animated.
            button.Background = animatedBrush;
            
            var colorAnimation = new System.Windows.Media.Animation.ColorAnimation
            {
                To = cancelColor,
                Duration = TimeSpan.FromMilliseconds(300)
            };
            
            animatedBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, colorAnimation);
            button.Content = cancelText;
        }
        
        /// <summary>
        /// Fades the background to the original color, waits 300 ms, then ClearValue removes the
        /// local Background so the style's value applies again. originalBackground is used only for
        /// its color, and anything other than a SolidColorBrush fades to Transparent.
        /// </summary>
        private async Task ResetButtonAnimated(Button button, System.Windows.Media.Brush originalBackground, string originalText)
        {
            if (button == null) return;

            // Get the original color
            var originalColor = (originalBackground as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Transparent;
            var currentBrush = button.Background as System.Windows.Media.SolidColorBrush;
            
            if (currentBrush != null)
            {
                // Ensure we have a non-frozen brush before animating
                var animatedBrush = currentBrush.IsFrozen ? currentBrush.Clone() : currentBrush;
                button.Background = animatedBrush;
                
                var colorAnimation = new System.Windows.Media.Animation.ColorAnimation
                {
                    To = originalColor,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                
                animatedBrush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, colorAnimation);
            }
            
            // Wait for animation to complete
            await Task.Delay(300);
            
            // Reset to original state
            button.ClearValue(Button.BackgroundProperty);
            // The text is restored only after the wait, so it changes when the color fade ends.
            button.Content = originalText;
        }
        
        private void AnimateConversionButtonToCancel()
        {
            // Animate both main convert button and compact button panel button
            AnimateButtonToCancel(btnConvert, T("Cancel"));
            // CompactButtonPanel is passed as a Button, so the compact control gets the same
            // cancel color and text.
            AnimateButtonToCancel(CompactButtonPanel, T("Cancel"));
        }
        
        private async Task ResetConversionButtonAnimated()
        {
            // Animate both buttons back to original state
            await ResetButtonAnimated(btnConvert, _originalConvertButtonBackground, _originalConvertButtonText);
            // The two resets are awaited one after the other, so the full reset takes about 600
            // ms.
            await ResetButtonAnimated(CompactButtonPanel, _originalConvertButtonBackground, _originalConvertButtonText);
        }
    }
}
