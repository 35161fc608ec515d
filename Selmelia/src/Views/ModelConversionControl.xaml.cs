/*
 * Hosts the model-conversion tab: users drop or browse for 3D model files, the control reads
 * vertex and face counts for each in the background, lists them, and converts them one after
 * another to the format chosen in cbToFormat. Options live in one ModelConversionOptions object
 * that is seeded from UserSettings in the constructor, edited through an options popup or the
 * replace-original checkbox, and written back to settings before every run. btnConvert_Click
 * drives the loop: it builds an output path per file, calls the retry orchestrator with a progress
 * callback, optionally replaces the original, logs history and removes each converted item from
 * the list. The same button cancels a running batch, because a non-null conversionCts marks a
 * conversion in progress. Dropped files are first routed by type, so files meant for other tabs go
 * to the main window instead of this list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Selmelia.Modules;
using Selmelia.Utilities;
using Selmelia.Views;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


namespace Selmelia.Views
{
    public partial class ModelConversionControl : UserControl
    {
        /// <summary>
        /// Items shown in lvModelFiles; adding or removing here updates the list view directly
        /// because it is the list's ItemsSource.
        /// </summary>
        private readonly ObservableCollection<ModelFileItem> modelFiles = new();
        /// <summary>
        /// Format names offered in cbToFormat, filled once in the constructor and used to check a
        /// saved default format before selecting it.
        /// </summary>
        private readonly List<string> conversionTargets;
        /// <summary>
        /// Extensions accepted by LoadFiles; a path is looked up with the extension as
        /// Path.GetExtension returns it, including the dot.
        /// </summary>
        private readonly HashSet<string> supportedExtensions;
        /// <summary>
        /// Drives the animated "Converting..." label on both convert buttons while a batch runs.
        /// </summary>
        private readonly DispatcherTimer conversionTimer = new DispatcherTimer();
        /// <summary>
        /// Non-null only while a conversion runs; btnConvert_Click uses it both to detect a running
        /// batch and to cancel it.
        /// </summary>
        private CancellationTokenSource? conversionCts;
        /// <summary>
        /// Blocks drag-and-drop and browsing while a batch is converting.
        /// </summary>
        private bool isProcessing = false;
        /// <summary>
        /// Tracks the current layout so UserControl_SizeChanged only rearranges the UI when the
        /// compact threshold is crossed.
        /// </summary>
        private bool isCompactMode = false;
        /// <summary>
        /// Number of trailing dots on the convert button label, cycling 0 to 3.
        /// </summary>
        private int dotCount = 0;
        /// <summary>
        /// Index of the last selected list item, kept so RemoveFile_Click can select a neighbour
        /// after a removal.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// The working option set passed to every conversion; replaced wholesale when the options
        /// popup applies new values.
        /// </summary>
        private ModelConversionOptions conversionOptionsSettings = new();

        public ModelConversionControl()
        {
            // InitializeComponent must run first so the named controls exist before they are
            // filled and wired below.
            InitializeComponent();
            conversionTargets = ModelConverter.BuildConversionTargets();
            supportedExtensions = ModelConverter.BuildSupportedExtensions();
            lvModelFiles.ItemsSource = modelFiles;

            // Both handlers save the chosen format as the last-used type, whether it was picked
            // from the list or typed in.
            cbToFormat.SelectionChanged += cbToFormat_SelectionChanged;
            cbToFormat.LostKeyboardFocus += cbToFormat_LostKeyboardFocus;

            foreach (var target in conversionTargets)
            {
                cbToFormat.Items.Add(target);
            }

            var settings = UserSettings.LoadSettings();
            // A stored scale multiplier of zero or below falls back to 1, so a missing or bad
            // value never shrinks the model to nothing or mirrors it.
            conversionOptionsSettings = new ModelConversionOptions
            {
                TargetFormat = (settings.DefaultModelFileType ?? "GLB").Trim('.').ToLowerInvariant(),
                ReplaceOriginal = settings.ModelReplaceOriginal,
                UseCustomSaveDirectory = settings.ModelUseCustomSaveDirectory,
                CustomSaveDirectory = settings.ModelCustomSaveDirectory ?? string.Empty,
                EmbedTextures = settings.ModelEmbedTextures,
                GenerateNormals = settings.ModelGenerateNormals,
                GenerateTangentSpace = settings.ModelGenerateTangentSpace,
                TriangulateMeshes = settings.ModelTriangulateMeshes,
                WeldVertices = settings.ModelWeldVertices,
                CleanInvalidData = settings.ModelCleanInvalidData,
                CenterScene = settings.ModelCenterScene,
                FlipUVs = settings.ModelFlipUVs,
                FlipWindingOrder = settings.ModelFlipWindingOrder,
                OptimizeMeshes = settings.ModelOptimizeMeshes,
                RemoveEmptyNodes = settings.ModelRemoveEmptyNodes,
                ConvertToLeftHanded = settings.ModelConvertToLeftHanded,
                ScaleMultiplier = settings.ModelScaleMultiplier <= 0f ? 1f : settings.ModelScaleMultiplier
            };

            string initialFormat;
            // "Last Used" is a sentinel default: the format saved by PersistDefaultFormat is used,
            // or GLB when none was saved yet.
            if (settings.DefaultModelFileType == "Last Used")
            {
                initialFormat = string.IsNullOrEmpty(settings.LastUsedModelFileType) ? "GLB" : settings.LastUsedModelFileType;
            }
            else
            {
                initialFormat = string.IsNullOrWhiteSpace(settings.DefaultModelFileType) ? "GLB" : settings.DefaultModelFileType;
            }

            // The saved format is matched against the target list ignoring case; an unknown value
            // selects the first target instead, or GLB when the list is empty.
            if (conversionTargets.Contains(initialFormat, StringComparer.OrdinalIgnoreCase))
            {
                cbToFormat.Text = initialFormat;
            }
            else
            {
                cbToFormat.Text = conversionTargets.Count > 0 ? conversionTargets.First() : "GLB";
            }

            // Brings the checkbox, the supported-formats line, the list/preview layout and the
            // info text in line with the freshly loaded state.
            ApplyOptionsToMainUi();
            UpdateSupportedFormatsText();
            UpdateFileListVisibility();
            UpdateFileSummary();

            // Each tick every 350 ms adds one dot to the "Converting" label.
            conversionTimer.Interval = TimeSpan.FromMilliseconds(350);
            conversionTimer.Tick += ConversionTimer_Tick;
        }

        /// <summary>
        /// Re-reads the default format from settings so the combo box follows a change made
        /// elsewhere; unlike the constructor, the lookup here is case-sensitive and an unknown
        /// value leaves the current selection untouched.
        /// </summary>
        public void UpdateDefaultFormat()
        {
            var settings = UserSettings.LoadSettings();
            string newDefaultFormat;
            
            if (settings.DefaultModelFileType == "Last Used")
            {
                newDefaultFormat = string.IsNullOrEmpty(settings.LastUsedModelFileType) ? "GLB" : settings.LastUsedModelFileType;
            }
            else
            {
                newDefaultFormat = settings.DefaultModelFileType;
            }
            
            if (!string.IsNullOrEmpty(newDefaultFormat) && conversionTargets.Contains(newDefaultFormat))
            {
                cbToFormat.Text = newDefaultFormat;
            }
        }

        /// <summary>
        /// Translates a key through LocalizationManager and, only when arguments are given, fills
        /// them in with string.Format, so a key without arguments is returned as translated even if
        /// it contains braces.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length > 0 ? string.Format(translated, args) : translated;
        }

        /// <summary>
        /// Fills the supported-formats line; with more than 18 targets only the first 18 are joined
        /// and "..." is appended, for example 25 targets show 18 names and an ellipsis.
        /// </summary>
        private void UpdateSupportedFormatsText()
        {
            // The text block can be missing if this runs before the XAML parts are in place.
            if (txtSupported == null)
            {
                return;
            }

            if (conversionTargets == null || conversionTargets.Count == 0)
            {
                txtSupported.Text = T("Supported: GLB, GLTF, FBX, OBJ, STL, PLY");
                return;
            }

            var display = conversionTargets.Count > 18
                ? string.Join(", ", conversionTargets.Take(18)) + "..."
                : string.Join(", ", conversionTargets);

            txtSupported.Text = "Supported: " + display;
        }

        /// <summary>
        /// Opens the options editor as a modal borderless window over the owning window, fading and
        /// scaling it in; ShowDialog blocks here until the popup closes, and any exception while
        /// building or showing it is swallowed.
        /// </summary>
        public void ShowOptionsPopup()
        {
            try
            {
                var mainWindow = Window.GetWindow(this);
                var popupWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0
                };

                var popupContent = new ModelConversionOptionsPopup
                {
                    MinWidth = 420,
                    MinHeight = 360
                };

                // The popup starts from the current option object; values only come back through
                // OptionsApplied.
                popupContent.LoadOptions(conversionOptionsSettings);
                
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                popupContent.RenderTransform = scaleTransform;
                popupContent.RenderTransformOrigin = new Point(0.5, 0.5);
                
                // Applying replaces the working options, refreshes the checkbox that mirrors
                // ReplaceOriginal and saves the options right away.
                popupContent.OptionsApplied += (s, e) =>
                {
                    conversionOptionsSettings = e.Options;
                    ApplyOptionsToMainUi();
                    PersistOptionsToSettings();
                };

                // Closing runs the fade-out first; the window itself only closes when that
                // animation ends.
                popupContent.RequestClose += (_, _) => ClosePopupWithAnimation(popupWindow, scaleTransform);
                popupWindow.Content = popupContent;
                
                // The entry animation waits for Loaded so it starts once the window is on screen;
                // the window was created with opacity 0 for this reason.
                popupWindow.Loaded += (_, _) =>
                {
                    var fadeAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fades the popup to transparent and shrinks it to 90% over 160 ms, and closes the window
        /// only when the fade completes.
        /// </summary>
        private static void ClosePopupWithAnimation(Window popupWindow, ScaleTransform scaleTransform)
        {
            var fadeOutAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160));
            fadeOutAnimation.Completed += (_, _) => popupWindow.Close();
            popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
            
            var scaleOutAnimation = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(160));
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOutAnimation);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOutAnimation);
        }

        /// <summary>
        /// Loads the current settings, overwrites every model option except the target format, and
        /// saves; the target format is saved separately by PersistDefaultFormat as the last-used
        /// type.
        /// </summary>
        private void PersistOptionsToSettings()
        {
            var settings = UserSettings.LoadSettings();
            settings.ModelReplaceOriginal = conversionOptionsSettings.ReplaceOriginal;
            settings.ModelUseCustomSaveDirectory = conversionOptionsSettings.UseCustomSaveDirectory;
            settings.ModelCustomSaveDirectory = conversionOptionsSettings.CustomSaveDirectory;
            settings.ModelEmbedTextures = conversionOptionsSettings.EmbedTextures;
            settings.ModelGenerateNormals = conversionOptionsSettings.GenerateNormals;
            settings.ModelGenerateTangentSpace = conversionOptionsSettings.GenerateTangentSpace;
            settings.ModelTriangulateMeshes = conversionOptionsSettings.TriangulateMeshes;
            settings.ModelWeldVertices = conversionOptionsSettings.WeldVertices;
            settings.ModelCleanInvalidData = conversionOptionsSettings.CleanInvalidData;
            settings.ModelCenterScene = conversionOptionsSettings.CenterScene;
            settings.ModelFlipUVs = conversionOptionsSettings.FlipUVs;
            settings.ModelFlipWindingOrder = conversionOptionsSettings.FlipWindingOrder;
            settings.ModelOptimizeMeshes = conversionOptionsSettings.OptimizeMeshes;
            settings.ModelRemoveEmptyNodes = conversionOptionsSettings.RemoveEmptyNodes;
            settings.ModelConvertToLeftHanded = conversionOptionsSettings.ConvertToLeftHanded;
            settings.ModelScaleMultiplier = conversionOptionsSettings.ScaleMultiplier;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Only ReplaceOriginal has a control on the main surface; the other options are visible
        /// only in the popup.
        /// </summary>
        private void ApplyOptionsToMainUi()
        {
            chkReplaceOriginal.IsChecked = conversionOptionsSettings.ReplaceOriginal;
        }

        private void ConversionTimer_Tick(object? sender, EventArgs e)
        {
            // Cycles 0,1,2,3,0 so the label reads "Converting", then one, two and three dots, then
            // starts over.
            dotCount = (dotCount + 1) % 4;
            string baseText = T("Converting");
            string dots = new string('.', dotCount);
            btnConvert.Content = baseText + dots;
            btnCompactConvert.Content = baseText + dots;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Compact layout applies when the control is narrower than 420 or shorter than 520;
            // for example 400 x 600 is compact because of its width.
            bool shouldBeCompact = e.NewSize.Width < 420 || e.NewSize.Height < 520;

            // Only a change of mode rearranges the layout, so ordinary resizes within one mode do
            // nothing.
            if (shouldBeCompact == isCompactMode) return;

            isCompactMode = shouldBeCompact;

            if (isCompactMode)
            {
                txtFileInfo.Visibility = Visibility.Collapsed;
                OptionsPanel.Visibility = Visibility.Collapsed;
                txtSupported.Visibility = Visibility.Collapsed;
                btnConvert.Visibility = Visibility.Collapsed;
                btnCompactConvert.Visibility = Visibility.Visible;
                // The compact button copies the enabled state of the full button it replaces.
                btnCompactConvert.IsEnabled = btnConvert.IsEnabled;

                DropArea.Height = 180;
                DropArea.MaxWidth = 350;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 10, 0, 10);

                FormatPanel.Margin = new Thickness(0, 0, 0, 10);
            }
            else
            {
                txtFileInfo.Visibility = Visibility.Visible;
                OptionsPanel.Visibility = Visibility.Visible;
                txtSupported.Visibility = Visibility.Visible;
                btnConvert.Visibility = Visibility.Visible;
                btnCompactConvert.Visibility = Visibility.Collapsed;

                DropArea.Height = 220;
                DropArea.MaxWidth = 400;
                DropArea.Padding = new Thickness(0);
                DropArea.Margin = new Thickness(0, 0, 0, 20);

                FormatPanel.Margin = new Thickness(0, 0, 0, 15);
            }

            // The drop area padding set by UpdateFileListVisibility depends on isCompactMode, so
            // it is recalculated after the switch.
            UpdateFileListVisibility();
        }

        /// <summary>
        /// Shows the copy cursor only for file drops and refuses every drop while a batch is
        /// converting.
        /// </summary>
        private void DropArea_DragEnter(object sender, DragEventArgs e)
        {
            if (isProcessing)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;

            e.Handled = true;
        }
        private void DropArea_DragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// DragOver repeats the DragEnter check because WPF asks for the allowed effect again on
        /// every move.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            if (isProcessing)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;

            e.Handled = true;
        }

        /// <summary>
        /// Clicking the drop area opens the file browser only when nothing is converting and at
        /// most one file is loaded.
        /// </summary>
        private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (isProcessing || modelFiles.Count > 1) return;

            var ofd = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "3D Models|*.obj;*.fbx;*.stl;*.ply;*.glb;*.gltf;*.dae;*.3ds;*.3mf;*.usd;*.usdz;*.off;*.x;*.ms3d|All Files|*.*"
            };

            if (ofd.ShowDialog() == true)
                LoadFiles(ofd.FileNames);
        }

        /// <summary>
        /// Routes dropped files by type: archives are extracted through the main window, files for
        /// other tabs are queued for those tabs, and files for this tab are loaded here. When none
        /// belong here, the tab that received the most files is opened; with a tie the first one
        /// met in the dictionary wins.
        /// </summary>
        public async void DropArea_Drop(object sender, DragEventArgs e)
        {
            // The event is marked handled before the async work so the drop does not bubble on to
            // parent elements.
            e.Handled = true;
            
            if (isProcessing)
                return;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var droppedFiles = (string[]?)e.Data.GetData(DataFormats.FileDrop);
                if (droppedFiles != null && droppedFiles.Length > 0)
                {
                    var routedFiles = FileTypeRouter.RouteFiles(droppedFiles, "ModelConversion", true);

                    if (routedFiles.TryGetValue("_ExtractAndRoute", out var archivesToExtract) && archivesToExtract.Count > 0)
                    {
                        if (Application.Current.MainWindow is MainWindow mw)
                        {
                            // Archive extraction is awaited before the rest of the routing so it
                            // finishes before this tab reacts to the drop.
                            await mw.ExtractAndRouteArchivesAsync(archivesToExtract);
                        }
                    }

                    string? nonCurrentTargetTab = null;
                    int maxCount = 0;

                    foreach (var kvp in routedFiles)
                    {
                        // The extraction bucket and this tab's own bucket are skipped here; this
                        // tab's files are handled after the loop.
                        if (kvp.Key == "_ExtractAndRoute" || string.Equals(kvp.Key, "ModelConversion", StringComparison.OrdinalIgnoreCase))
                            continue;

                        if (kvp.Value.Count > 0)
                        {
                            if (Application.Current.MainWindow is MainWindow mw)
                            {
                                mw.QueueFilesForTab(kvp.Key, kvp.Value);
                            }
                            
                            // Remembers the other tab with the largest batch; a tab only takes
                            // over on a strictly larger count.
                            if (kvp.Value.Count > maxCount)
                            {
                                maxCount = kvp.Value.Count;
                                nonCurrentTargetTab = kvp.Key;
                            }
                        }
                    }

                    if (routedFiles.TryGetValue("ModelConversion", out var currentFiles) && currentFiles.Count > 0)
                    {
                        LoadFiles(currentFiles.ToArray());
                    }
                    else if (nonCurrentTargetTab != null)
                    {
                        if (Application.Current.MainWindow is MainWindow mw)
                        {
                            mw.SwitchToTab(nonCurrentTargetTab);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds existing, supported, not-yet-listed files to the list, reading vertex and face
        /// counts on a worker thread. It disables the drop area while it runs and re-enables it
        /// half a second after any exit path, so a quick second drop or click lands after this load
        /// has ended. It can trigger a conversion when auto-convert is enabled in settings.
        /// </summary>
        public async void LoadFiles(string[] filePaths)
        {
            if (filePaths == null || filePaths.Length == 0)
                return;

            DispatcherTimer? dropAreaTimer = null;
            if (DropArea != null)
            {
                DropArea.IsEnabled = false;

                dropAreaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.5) };
                dropAreaTimer.Tick += (sender, args) =>
                {
                    DropArea.IsEnabled = true;
                    dropAreaTimer.Stop();
                };
            }

            // Free licences are limited to one file in the list: the check counts existing paths
            // not already listed, so dropping one new file onto an empty list passes, while a
            // second file makes the total 2 and shows the upgrade popup instead of loading
            // anything.
            if (LicenseGuard.IsFree)
            {
                int incoming = filePaths.Count(path =>
                    File.Exists(path) &&
                    !modelFiles.Any(existing => string.Equals(existing.FilePath, path, StringComparison.OrdinalIgnoreCase)));

                if (modelFiles.Count + incoming > 1)
                {
                    ShowMultiFileConversionPopup();
                    // The re-enable timer is started on every early return too, or the drop area
                    // would stay disabled.
                    dropAreaTimer?.Start();
                    return;
                }
            }

            var settings = UserSettings.LoadSettings();
            var addedCount = 0;
            ModelFileItem? lastAdded = null;
            
            foreach (var path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;

                var extension = Path.GetExtension(path);
                // Duplicate paths are compared ignoring case, so the same file dropped twice with
                // different casing is listed once.
                if (!supportedExtensions.Contains(extension) || modelFiles.Any(m => string.Equals(m.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var info = new FileInfo(path);
                (int vertices, int faces) counts;
                try
                {
                    // Counts are read off the UI thread; any failure is shown as 0 vertices and 0
                    // faces rather than rejecting the file.
                    counts = await Task.Run(() => ModelMetadataReader.Read(path));
                }
                catch (Exception)
                {
                    counts = (0, 0);
                }

                var item = new ModelFileItem
                {
                    FileName = Path.GetFileName(path),
                    FilePath = path,
                    FileSize = FormatSize(info.Length),
                    Extension = extension.TrimStart('.').ToUpperInvariant(),
                    OriginalSize = info.Length,
                    Vertices = counts.vertices,
                    Faces = counts.faces
                };

                modelFiles.Add(item);
                addedCount++;
                lastAdded = item;
            }

            // When every path was skipped, the list and status stay as they were.
            if (addedCount == 0) { dropAreaTimer?.Start(); return; }

            if (lastAdded != null)
            {
                DisplayModelInfo(lastAdded);
                txtFileInfo.Text = $"{lastAdded.FileName} | {lastAdded.FileSize} | {lastAdded.Vertices} vertices | {lastAdded.Faces} faces";
                lvModelFiles.SelectedItem = lastAdded;
                lvModelFiles.ScrollIntoView(lastAdded);
                // With exactly one file the drop zone names it; with more it shows a count
                // instead.
                if (modelFiles.Count == 1)
                {
                    DropZoneTransitionHelper.ShowText(txtDropArea, T("Loaded: {0}", lastAdded.FileName));
                }
                else
                {
                    ShowModelMultiFileSummary();
                }
            }

            btnConvert.IsEnabled = true;
            btnCompactConvert.IsEnabled = true;
            UpdateFileListVisibility();
            UpdateFileSummary();

            SetStatus(T("{0} models loaded", modelFiles.Count));

            // Auto-convert reuses the convert button handler, so it goes through the same
            // validation and cancellation logic as a click.
            if (settings.AutoConvertOnDrop && !isProcessing)
            {
                btnConvert_Click(this, new RoutedEventArgs());
            }

            dropAreaTimer?.Start();
        }

        /// <summary>
        /// Records the selected position for later removals and refreshes the info display, which
        /// falls back to the first item when nothing is selected.
        /// </summary>
        private void lvModelFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = lvModelFiles.SelectedItem as ModelFileItem;
            if (selected != null)
            {
                selectedIndex = modelFiles.IndexOf(selected);
                DisplayModelInfo(selected);
            }
            else
            {
                selectedIndex = -1;
            }

            UpdateFileSummary();
        }

        /// <summary>
        /// Shows the file count in the drop zone and hides the single-file details; the summary
        /// text is also returned.
        /// </summary>
        private string ShowModelMultiFileSummary()
        {
            var summary = T("{0} model files loaded", modelFiles.Count);
            DropZoneTransitionHelper.ShowText(txtDropArea, summary);
            txtModelInfo.Visibility = Visibility.Collapsed;
            return summary;
        }

        /// <summary>
        /// With several files loaded, per-file details are replaced by the count summary whatever
        /// item is passed; null shows the empty drop prompt.
        /// </summary>
        private void DisplayModelInfo(ModelFileItem? item)
        {
            if (modelFiles.Count > 1)
            {
                ShowModelMultiFileSummary();
                return;
            }

            if (item == null)
            {
                txtModelInfo.Visibility = Visibility.Collapsed;
                DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your 3D models here or click to browse"));
                return;
            }

            // Counts use the N0 format, so 12345 vertices show as 12,345 with the current
            // culture's group separator.
            txtModelInfo.Text = $"{item.FileName}\n{item.FileSize} | {item.Extension}\n{item.Vertices:N0} vertices | {item.Faces:N0} faces";
            DropZoneTransitionHelper.FadeIn(txtModelInfo);
            txtDropArea.Visibility = Visibility.Collapsed;
            if (txtFileInfo != null)
            {
                txtFileInfo.Text = $"{item.FileName} | {item.FileSize} | {item.Vertices:N0} vertices | {item.Faces:N0} faces";
            }
        }

        /// <summary>
        /// Either starts a batch or, when one is already running, requests cancellation and returns
        /// at once; the running loop notices the request at its next file or through the
        /// orchestrator's token.
        /// </summary>
        private async void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            if (conversionCts != null)
            {
                conversionCts.Cancel();
                SetStatus(T("Cancelling conversion..."));
                return;
            }

            if (modelFiles.Count == 0)
            {
                SetStatus(T("No model files to convert."));
                return;
            }

            // Leading dots are stripped so ".glb" and "glb" give the same target.
            var selectedFormat = cbToFormat.Text?.Trim() ?? "GLB";
            selectedFormat = selectedFormat.Trim('.');

            if (string.IsNullOrWhiteSpace(selectedFormat))
            {
                SetStatus(T("Select a target format."));
                return;
            }

            // A custom save directory that is switched on but empty stops the run before anything
            // starts.
            if (conversionOptionsSettings.UseCustomSaveDirectory && string.IsNullOrWhiteSpace(conversionOptionsSettings.CustomSaveDirectory))
            {
                SetStatus(T("Please choose a save directory in the options popup."));
                return;
            }

            isProcessing = true;
            conversionCts = new CancellationTokenSource();

            StartProcessingAnimation();
            // The convert buttons stay enabled during a run because clicking them again is how the
            // user cancels.
            btnConvert.IsEnabled = true;
            btnCompactConvert.IsEnabled = true;
            lvModelFiles.IsEnabled = false;

            conversionOptionsSettings.TargetFormat = selectedFormat.ToLowerInvariant();
            // The checkbox value wins over whatever the popup last set for ReplaceOriginal, and
            // the result is saved before converting.
            SyncOptionsFromUi();
            PersistOptionsToSettings();

            // The loop works on a copy because converted items are removed from modelFiles as it
            // goes.
            var filesToConvert = modelFiles.ToList();
            var totalFiles = filesToConvert.Count;
            var successCount = 0;
            var wasCancelled = false;
            var saveDialogCancelled = false;
            var failedFiles = new List<(string FileName, string ErrorMessage, string FilePath, string OutputFormat, string OriginalFormat)>();

            try
            {
                foreach (var item in filesToConvert)
                {
                    if (conversionCts.IsCancellationRequested)
                    {
                        wasCancelled = true;
                        break;
                    }

                    // The percentage counts only successful files, so with 4 files and 1 success
                    // each new file starts at 25%.
                    var overallPercent = (int)Math.Round(successCount * 100.0 / totalFiles);
                    
                    SetProgressStatus(T("Converting... {0}%", overallPercent));

                    // The path helper may show a save-location dialog; cancelling it ends the
                    // whole batch, not just this file.
                    var (outputPath, isCancelled) = BuildOutputPath(item.FilePath, conversionOptionsSettings.TargetFormat);
                    if (isCancelled)
                    {
                        saveDialogCancelled = true;
                        break;
                    }

                    // No usable path without a cancel records the file as failed and moves on to
                    // the next one.
                    if (string.IsNullOrWhiteSpace(outputPath))
                    {
                        failedFiles.Add((item.FileName, T("Conversion skipped - no save location available."), item.FilePath, conversionOptionsSettings.TargetFormat, null));
                        continue;
                    }

                    // Copies the current success count so progress reports that arrive later still
                    // use the value from when this file started.
                    int capturedSuccess = successCount;
                    var progress = new Progress<double>(filePercent =>
                    {
                        double normalizedProgress = ConversionProgress.NormalizePercent(filePercent);
                        int overallPercent;
                        if (totalFiles == 1)
                        {
                            overallPercent = ConversionProgress.NormalizeRoundedPercent(normalizedProgress);
                        }
                        else
                        {
                            // Blends finished files and this file's progress: with 4 files, 1
                            // success and the current file at 50, (100 + 50) / 4 = 37.5, which
                            // Math.Round turns into 38.
                            overallPercent = (int)Math.Round((capturedSuccess * 100.0 + normalizedProgress) / totalFiles);
                        }
                        SetProgressStatus(T("Converting... {0}%", overallPercent));
                    });
                    var retryResult = await ConversionRetryOrchestrator.ConvertModelWithRetryAsync(
                        item.FilePath,
                        outputPath,
                        conversionOptionsSettings,
                        progress,
                        conversionCts.Token);

                    // The orchestrator may write to a different path than requested; its resolved
                    // path is used when it gives one.
                    var resolvedOutputPath = !string.IsNullOrWhiteSpace(retryResult.ResolvedOutputPath)
                        ? retryResult.ResolvedOutputPath
                        : outputPath;

                    var result = new ModelConversionResult
                    {
                        Success = retryResult.Success,
                        OutputPath = resolvedOutputPath,
                        ErrorMessage = retryResult.FinalError ?? string.Empty,
                        OutputSizeBytes = retryResult.Success && File.Exists(resolvedOutputPath)
                            ? new FileInfo(resolvedOutputPath).Length
                            : 0,
                        OutputFormat = conversionOptionsSettings.TargetFormat
                    };

                    // Success also requires the output file to exist on disk before the item
                    // counts as converted.
                    if (result.Success && File.Exists(result.OutputPath))
                    {
                        successCount++;

                        if (conversionOptionsSettings.ReplaceOriginal)
                        {
                            TryReplaceOriginal(item.FilePath, result.OutputPath);
                        }

                        // After a replace, the converted data sits at the original path with the
                        // new extension, so history records that path instead of the output path.
                        var historyOutput = conversionOptionsSettings.ReplaceOriginal && !File.Exists(result.OutputPath)
                            ? Path.ChangeExtension(item.FilePath, Path.GetExtension(result.OutputPath))
                            : result.OutputPath;
                        // History is only written for successful conversions; failures are
                        // collected for the failure popup instead.
                        LogModelConversionHistory(item, historyOutput, conversionOptionsSettings.TargetFormat, conversionOptionsSettings.ReplaceOriginal);

                        // Converted items leave the list, so what stays listed during the run is
                        // the work still pending or failed.
                        modelFiles.Remove(item);
                    }
                    else
                    {
                        var error = !string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage : "Unknown error";
                        failedFiles.Add((item.FileName, error, item.FilePath, conversionOptionsSettings.TargetFormat, null));
                    }
                }

                // The save dialog cancel is reported first, then a user cancel, then full success,
                // then a partial count such as "Converted 2 of 3".
                if (saveDialogCancelled)
                {
                    SetStatus(T("Model conversion canceled - no save location selected."));
                }
                else if (wasCancelled)
                {
                    SetStatus(T("Model conversion canceled."));
                }
                else if (failedFiles.Count == 0)
                {
                    SetStatus(T("Converted {0} model(s) successfully.", successCount));
                }
                else
                {
                    SetStatus(T("Converted {0} of {1} model(s).", successCount, totalFiles));
                }
                
                // After a dialog cancel the list is kept so the user can retry; in every other
                // case ResetUI clears the whole list, failed items included.
                if (!saveDialogCancelled)
                {
                    ResetUI();
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown from the orchestrator is reported like a user cancel and
                // suppresses the failure popup.
                wasCancelled = true;
                SetStatus(T("Model conversion canceled."));
            }
            catch (Exception ex)
            {
                failedFiles.Add(("Unknown File", $"Model conversion failed: {ex.Message}", "", "", null));
                SetStatus(T("Error during conversion: {0}", ex.Message));
            }
            finally
            {
                // Runs on every exit path: stops the label animation, unlocks the list and drops
                // the token source so the next click starts a new batch instead of cancelling.
                StopProcessingAnimation();
                isProcessing = false;
                lvModelFiles.IsEnabled = true;
                conversionCts?.Dispose();
                conversionCts = null;
                UpdateFileListVisibility();
                UpdateFileSummary();
            }

            // The failure popup appears only after a batch that was not cancelled and had at least
            // one failure.
            if (!wasCancelled && !saveDialogCancelled && failedFiles.Count > 0)
            {
                BugReportHelper.ShowConversionFailurePopup(this, failedFiles);
            }
        }

        private void StartProcessingAnimation()
        {
            // The dot count restarts at zero so every run begins with the plain "Converting"
            // label.
            conversionTimer.Start();
            dotCount = 0;
            var convertingText = T("Converting");
            btnConvert.Content = convertingText;
            btnCompactConvert.Content = convertingText;
        }

        private void StopProcessingAnimation()
        {
            conversionTimer.Stop();
            var readyText = T("Convert");
            btnConvert.Content = readyText;
            btnCompactConvert.Content = readyText;
        }

        /// <summary>
        /// Two or more files switch from the single-file preview to the list view; the convert
        /// buttons are enabled whenever at least one file is loaded.
        /// </summary>
        private void UpdateFileListVisibility()
        {
            if (modelFiles.Count > 1)
            {
                previewContent.Visibility = Visibility.Collapsed;
                lvModelFiles.Visibility = Visibility.Visible;
                DropArea.Padding = new Thickness(0);
                AutoResizeColumns();
            }
            else
            {
                previewContent.Visibility = Visibility.Visible;
                lvModelFiles.Visibility = Visibility.Collapsed;
                // The single-file preview gets 16 units of padding except in compact mode.
                DropArea.Padding = isCompactMode ? new Thickness(0) : new Thickness(16);
            }

            var hasFiles = modelFiles.Count > 0;
            btnConvert.IsEnabled = hasFiles;
            if (btnCompactConvert != null) btnCompactConvert.IsEnabled = hasFiles;
        }

        private void AutoResizeColumns()
        {
            // Deferred to Loaded priority so DropArea.ActualWidth reflects the new layout when the
            // widths are computed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (lvModelFiles.View is GridView gridView && gridView.Columns.Count >= 4)
                {
                    double sizeWidth = 60;
                    double vertsWidth = 60;
                    double facesWidth = 60;
                    
                    gridView.Columns[1].Width = sizeWidth;
                    gridView.Columns[2].Width = vertsWidth;
                    gridView.Columns[3].Width = facesWidth;
                    
                    // The name column takes what is left after three 60-wide columns and a 10-unit
                    // margin: a 400-wide drop area leaves 400 - 180 - 10 = 210. A width of 0 (not
                    // measured yet) is treated as 400.
                    double availableWidth = (DropArea.ActualWidth > 0 ? DropArea.ActualWidth : 400) - sizeWidth - vertsWidth - facesWidth - 10;
                    
                    // When 80 or less is left the name column keeps its previous width.
                    if (availableWidth > 80)
                    {
                        gridView.Columns[0].Width = availableWidth;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Shows the selected item's details, or the first item's when nothing is selected, or the
        /// empty prompt when the list is empty.
        /// </summary>
        private void UpdateFileSummary()
        {
            if (modelFiles.Count == 0)
            {
                DisplayModelInfo(null);
                return;
            }

            var selected = lvModelFiles.SelectedItem as ModelFileItem ?? modelFiles.FirstOrDefault();
            DisplayModelInfo(selected);
        }

        /// <summary>
        /// Uses 1024 steps: 1023 gives "1023 B", 1536 gives "1.5 KB", and sizes of 1024 MB and up
        /// show two decimals in GB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("F1") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("F1") + " MB";
            double gb = mb / 1024.0;
            return gb.ToString("F2") + " GB";
        }

        /// <summary>
        /// Removes the selected item and selects the one now at the recorded position, or the new
        /// last item when that position is past the end; for example removing index 2 of 3 selects
        /// index 1.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            var selected = lvModelFiles.SelectedItem as ModelFileItem;
            if (selected != null)
            {
                modelFiles.Remove(selected);
                if (modelFiles.Count == 0)
                {
                    btnConvert.IsEnabled = false;
                    btnCompactConvert.IsEnabled = false;
                }
                else
                {
                    lvModelFiles.SelectedIndex = Math.Min(selectedIndex, modelFiles.Count - 1);
                }
                UpdateFileListVisibility();
                UpdateFileSummary();
            }
        }

        /// <summary>
        /// Removes the selected item from the preview and selects the first remaining one; with
        /// nothing selected or nothing left, the whole view is reset.
        /// </summary>
        private void RemovePreview_Click(object sender, RoutedEventArgs e)
        {
            var selected = lvModelFiles.SelectedItem as ModelFileItem;
            if (selected != null)
            {
                modelFiles.Remove(selected);
                UpdateFileListVisibility();
                if (modelFiles.Count > 0)
                {
                    lvModelFiles.SelectedIndex = 0;
                }
                else
                {
                    ResetUI();
                }
            }
            else
            {
                ResetUI();
            }
        }

        private void RemoveAllFiles_Click(object sender, RoutedEventArgs e)
        {
            ResetUI();
        }

        /// <summary>
        /// Empties the list and returns every part of the view to its startup state, with the
        /// convert buttons disabled.
        /// </summary>
        private void ResetUI()
        {
            modelFiles.Clear();
            lvModelFiles.SelectedIndex = -1;
            lvModelFiles.IsEnabled = true;
            previewContent.Visibility = Visibility.Visible;
            lvModelFiles.Visibility = Visibility.Collapsed;

            txtModelInfo.Visibility = Visibility.Collapsed;
            txtModelInfo.Text = string.Empty;
            DropZoneTransitionHelper.ShowText(txtDropArea, T("Drop your 3D models here or click to browse"));
            txtFileInfo.Text = T("File: --- | Vertices: --- | Faces: ---");

            btnConvert.IsEnabled = false;
            btnCompactConvert.IsEnabled = false;
        }

        /// <summary>
        /// Picks the input's folder, or the custom directory when it is enabled and can be created,
        /// then asks the save-location dialog whether that spot is usable and finally avoids
        /// overwriting existing files. It returns cancelled=true only when the user cancels that
        /// dialog; any other failure gives an empty path.
        /// </summary>
        private (string outputPath, bool cancelled) BuildOutputPath(string inputPath, string extension)
        {
            var directory = Path.GetDirectoryName(inputPath) ?? string.Empty;
            if (conversionOptionsSettings.UseCustomSaveDirectory &&
                !string.IsNullOrWhiteSpace(conversionOptionsSettings.CustomSaveDirectory))
            {
                var customDir = conversionOptionsSettings.CustomSaveDirectory;
                try
                {
                    // If the custom directory cannot be created the error is swallowed and the
                    // input's own folder is used instead.
                    Directory.CreateDirectory(customDir);
                    directory = customDir;
                }
                catch (Exception)
                {
                }
            }

            // Accepts the extension with or without a leading dot, so "glb" and ".glb" both give
            // "model.glb" for "model.fbx".
            var normalizedExt = extension.StartsWith('.') ? extension : "." + extension;
            var fileName = Path.GetFileNameWithoutExtension(inputPath) + normalizedExt;
            var safeResult = GetSafeOutputPath(directory, fileName);
            
            if (safeResult.WasCancelled)
            {
                return (null, true);
            }
            if (!safeResult.IsSuccess)
            {
                return (null, false);
            }
            
            return (EnsureUnique(safeResult.Path!), false);
        }

        private SaveLocationResult GetSafeOutputPath(string originalPath, string fileName)
        {
            return ThemedSaveLocationDialog.GetSafeOutputPath(originalPath, fileName);
        }

        /// <summary>
        /// Appends _1, _2 and so on until a free name is found: if "model.glb" and "model_1.glb"
        /// exist, "model_2.glb" is returned.
        /// </summary>
        private static string EnsureUnique(string desiredPath)
        {
            if (!File.Exists(desiredPath)) return desiredPath;

            var dir = Path.GetDirectoryName(desiredPath) ?? string.Empty;
            var name = Path.GetFileNameWithoutExtension(desiredPath);
            var ext = Path.GetExtension(desiredPath);

            var counter = 1;
            while (true)
            {
                var candidate = Path.Combine(dir, $"{name}_{counter}{ext}");
                if (!File.Exists(candidate)) return candidate;
                counter++;
            }
        }

        /// <summary>
        /// Puts the converted file in place of the original. With a new format the converted file
        /// is moved to the original's name with the new extension and the original is deleted; with
        /// the same format File.Replace swaps the contents, using a .bak backup that is deleted
        /// afterwards. Any error is swallowed, leaving the files as they were at that point.
        /// </summary>
        private static void TryReplaceOriginal(string originalPath, string newPath)
        {
            try
            {
                var backup = Path.ChangeExtension(originalPath, ".bak");
                var target = Path.ChangeExtension(originalPath, Path.GetExtension(newPath));

                // With a different format, the converted file takes the original's name with the
                // new extension and the original is removed.
                if (!string.Equals(target, originalPath, StringComparison.OrdinalIgnoreCase))
                {
                    // When the converted file already sits at the target path no move is needed;
                    // if a different file occupies the target, nothing is moved or deleted.
                    if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(newPath), StringComparison.OrdinalIgnoreCase))
                    {
                        if (File.Exists(target)) return;
                        File.Move(newPath, target);
                    }
                    File.Delete(originalPath);
                    return;
                }

                File.Replace(newPath, originalPath, backup, true);

                if (File.Exists(backup)) File.Delete(backup);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes a successful conversion to the history with both file sizes; it does nothing when
        /// the output file cannot be found, and any error is swallowed.
        /// </summary>
        private void LogModelConversionHistory(ModelFileItem item, string outputPath, string toFormat, bool replacedOriginal)
        {
            try
            {
                if (item == null || string.IsNullOrWhiteSpace(outputPath) || !File.Exists(outputPath))
                {
                    return;
                }

                long newSize = new FileInfo(outputPath).Length;

                var historyItem = new ConversionHistoryItem
                {
                    FileName = item.FileName,
                    OriginalPath = item.FilePath,
                    OutputPath = outputPath,
                    OriginalSize = item.OriginalSize,
                    NewSize = newSize,
                    TimeStamp = DateTime.Now,
                    ConversionType = "Model",
                    FromFormat = Path.GetExtension(item.FilePath)?.TrimStart('.')?.ToUpperInvariant(),
                    ToFormat = toFormat?.TrimStart('.')?.ToUpperInvariant(),
                    WasReplaced = replacedOriginal,
                    Status = "Success"
                };

                ConversionHistory.AddHistoryItem(historyItem);
            }
            catch (Exception)
            {
            }
        }

        private void cbToFormat_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            PersistDefaultFormat();
        }

        private void cbToFormat_LostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
        {
            PersistDefaultFormat();
        }

        /// <summary>
        /// Saves the combo box text as the last-used type and updates the working target format; a
        /// blank entry falls back to GLB. The target is stored lower-case without dots while the
        /// saved type is only upper-cased, so ".Obj" gives "obj" and ".OBJ".
        /// </summary>
        private void PersistDefaultFormat()
        {
            var selected = (cbToFormat.Text ?? "GLB").Trim();
            if (string.IsNullOrWhiteSpace(selected))
            {
                selected = "GLB";
            }

            conversionOptionsSettings.TargetFormat = selected.Trim('.').ToLowerInvariant();
            var settings = UserSettings.LoadSettings();
            settings.LastUsedModelFileType = selected.ToUpperInvariant();
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Copies the checkbox into the options just before a run, so the checkbox decides
        /// ReplaceOriginal for that run.
        /// </summary>
        private void SyncOptionsFromUi()
        {
            conversionOptionsSettings.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;
        }

        /// <summary>
        /// Status text goes to the main window's status bar; when the main window is not a
        /// MainWindow the message is dropped.
        /// </summary>
        private void SetStatus(string message)
        {
            if (Application.Current?.MainWindow is MainWindow main)
            {
                main.SetStatus(message);
            }
        }

        private void SetProgressStatus(string message)
        {
            if (Application.Current?.MainWindow is MainWindow main)
            {
                main.SetProgressStatus(message);
            }
        }

        /// <summary>
        /// Builds the licence notice in code: a rounded bordered panel with a message, a Close
        /// button and an Upgrade button, shown modally over the owning window with the same
        /// fade-and-scale entry as the options popup. Exceptions while building or showing it are
        /// swallowed.
        /// </summary>
        private void ShowMultiFileConversionPopup()
        {
            try
            {
                var mainWindow = Window.GetWindow(this);

                // Declared before the buttons so their click handlers can reach the window that is
                // only created further down.
                Window? popupWindow = null;
                var popupContainer = new Grid { Margin = new Thickness(20) };
                var contentBorder = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var popupContent = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                popupContent.Children.Add(new TextBlock
                {
                    Text = T("Multi–file conversion is only available with Basic or Pro license."),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                });

                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                var closeButton = new Button
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                // Close fades the window out over 150 ms and closes it when the fade ends.
                closeButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow?.Close();
                    popupWindow?.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                };
                var upgradeButton = new Button
                {
                    Content = T("Upgrade"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 90,
                    Height = 30,
                    Margin = new Thickness(5)
                };
                upgradeButton.Click += (s, e) =>
                {
                    // The launcher receives the popup and the owning window so it can fade out
                    // this popup before opening the upgrade page.
                    CheckoutPurchaseLauncher.FadeOutPopupAndOpenUpgrade(popupWindow, Window.GetWindow(this), "https://shop.example");
                };
                buttonPanel.Children.Add(closeButton);
                buttonPanel.Children.Add(upgradeButton);
                popupContent.Children.Add(buttonPanel);
                contentBorder.Child = popupContent;
                popupContainer.Children.Add(contentBorder);

                popupWindow = new Window
                {
                    Owner = mainWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Content = popupContainer,
                    Topmost = false
                };

                var scale = new ScaleTransform(0.9, 0.9);
                popupContainer.RenderTransformOrigin = new Point(0.5, 0.5);
                popupContainer.RenderTransform = scale;

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var scaleAnimation = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));
                    popupWindow.BeginAnimation(UIElement.OpacityProperty, fadeAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
                };

                // ShowDialog blocks LoadFiles until the notice is closed, so the drop area timer
                // is only started afterwards.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
    }
}
