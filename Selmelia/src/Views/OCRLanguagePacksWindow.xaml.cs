/*
 * Lists OCR language packs in a window and lets the user install or remove each one. On
 * construction the list is built from PaddleOCRUtility's available languages, each checked for
 * installation, and bound to lstLanguages. Each row is a LanguagePackInfo whose change events
 * refresh its status text, colour and button. A row button tagged with a language code either
 * deletes that language's model folder or downloads its model, plus the V3 detection model when
 * the group needs it. OnClosing and CloseWithAnimation share two flags so the window fades out
 * once before it really closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class OCRLanguagePacksWindow : Window
    {
        /// <summary>
        /// Backs the list's ItemsSource; rows are looked up here by code when a button is clicked.
        /// </summary>
        private List<LanguagePackInfo> _languages = new();
        
        // Animation (Matching Standard)
        private bool _isClosingWithAnimation;
        /// <summary>
        /// _isClosingWithAnimation marks a fade-out in progress; _allowImmediateClose is set only
        /// when the fade ends or is skipped, letting OnClosing pass the next Close through.
        /// </summary>
        private bool _allowImmediateClose;

        public OCRLanguagePacksWindow()
        {
            InitializeComponent();
            InitializeLanguages();

            // Setup Entrance Animation
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                this.Opacity = 1;
            }
            else
            {
                // Starts invisible so the Loaded handler can fade it from 0 to 1 over 200 ms; with
                // ReduceMotion the window appears at full opacity at once.
                this.Opacity = 0;
                this.Loaded += (s, e) => {
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, 
                        TimeSpan.FromMilliseconds(200));
                    this.BeginAnimation(Window.OpacityProperty, fadeIn);
                };
            }
        }

        /// <summary>
        /// Rebuilds _languages from scratch, asking once per language whether it is installed, then
        /// rebinds the list.
        /// </summary>
        private void InitializeLanguages()
        {
            _languages.Clear();
            var available = PaddleOCRUtility.GetAvailableLanguages();

            foreach (var lang in available)
            {
                _languages.Add(new LanguagePackInfo
                {
                    Code = lang.Code,
                    DisplayName = lang.DisplayName,
                    Size = lang.Size,
                    IsInstalled = PaddleOCRUtility.IsLanguageInstalled(lang.Code)
                });
            }

            lstLanguages.ItemsSource = _languages;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Toggles one pack: an installed pack is removed, otherwise installed. The button's Tag
        /// must be a string code that matches a row, or the click is ignored.
        /// </summary>
        private async void btnLanguage_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button?.Tag is not string langCode) return;

            var langInfo = _languages.FirstOrDefault(l => l.Code == langCode);
            if (langInfo == null) return;

            try
            {
                if (langInfo.IsInstalled)
                {
                    // The code is parsed case-insensitively into OcrLanguageGroup before any
                    // folder is touched.
                    if (Enum.TryParse<OcrLanguageGroup>(langCode, true, out var group)) 
                   {
                        // The engine is disposed before its language folder is deleted, so the
                        // delete does not run while the engine is still loaded.
                        PaddleOCRUtility.DisposeEngine();
                        
                        var langFolder = OcrModelManager.Instance.GetLanguagePath(group);
                        if (Directory.Exists(langFolder))
                        {
                            // The recursive delete runs on a worker thread to keep the UI
                            // responsive; the await resumes on the UI thread before the row is
                            // updated.
                            await Task.Run(() => Directory.Delete(langFolder, true));
                        }
                   }
                    langInfo.IsInstalled = false;
                }
                else
                {
                    // Install
                    langInfo.IsDownloading = true;
                    
                    // The inner finally clears IsDownloading whether the downloads succeed or
                    // throw; an exception still reaches the outer catch.
                    try
                    {
                        if (Enum.TryParse<OcrLanguageGroup>(langCode, true, out var group))
                        {
                            var progress = new Progress<(double Percent, string Status)>(update => {
                            });

                            await OcrModelManager.Instance.DownloadLanguageModelAsync(group, progress);

                            // Check Detection Model Requirement
                            var requiredVersion = OcrModelManager.GetDetectionVersionForGroup(group);
                            
                            // Only groups whose detection version is V3 trigger this step, and the
                            // V3 detection model is fetched only if it is not already installed.
                            if (requiredVersion == OcrDetectionVersion.V3 && !OcrModelManager.Instance.IsDetectionModelInstalled(OcrDetectionVersion.V3))
                            {
                                await OcrModelManager.Instance.DownloadDetectionModelAsync(OcrDetectionVersion.V3, progress);
                            }
                            
                            // Set only after every awaited download finishes, so a failed download
                            // leaves the row uninstalled.
                            langInfo.IsInstalled = true;
                        }
                    }
                    finally
                    {
                        langInfo.IsDownloading = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from either branch land here; IsDownloading is cleared again and the
                // message is shown in a modal box.
                langInfo.IsDownloading = false;
                MessageBox.Show($"Error managing language pack: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        /// <summary>
        /// The first close request is cancelled and turned into a fade-out; when the fade ends,
        /// _allowImmediateClose lets the repeated Close through. A Close during the fade also
        /// passes, because _isClosingWithAnimation is already set.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                e.Cancel = true;
                CloseWithAnimation();
                return;
            }
            base.OnClosing(e);
        }

        private void CloseWithAnimation()
        {
            // Stops a second fade from starting when both the button and OnClosing trigger
            // closing.
            if (_isClosingWithAnimation) return;
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                Close();
                return;
            }

            // Fades from the current opacity rather than from 1, so a close during the entrance
            // fade still goes to 0 over 180 ms.
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(Opacity, 0, 
                TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                Close();
            };
            BeginAnimation(Window.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Row model for the list; each setter raises change events for every computed property
        /// that depends on it, so bound text, colour and button state update together.
        /// </summary>
        private class LanguagePackInfo : System.ComponentModel.INotifyPropertyChanged
        {
            public string Code { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public string Size { get; set; } = "";
            
            private bool _isInstalled;
            public bool IsInstalled 
            { 
                get => _isInstalled; 
                set { _isInstalled = value; OnPropertyChanged(nameof(IsInstalled)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusColor)); OnPropertyChanged(nameof(ButtonText)); OnPropertyChanged(nameof(IsButtonEnabled)); }
            }

            private bool _isDownloading;
            public bool IsDownloading
            {
                get => _isDownloading;
                // StatusColor is not raised here because it depends only on IsInstalled.
                set { _isDownloading = value; OnPropertyChanged(nameof(IsDownloading)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(ButtonText)); OnPropertyChanged(nameof(IsButtonEnabled)); }
            }

            /// <summary>
            /// Downloading takes precedence over IsInstalled in both the status and the button
            /// text; a pack that is neither installed nor downloading shows an empty status.
            /// </summary>
            public string StatusText => IsDownloading ? "Downloading..." : (IsInstalled ? "Installed" : "");
            public System.Windows.Media.Brush StatusColor => IsInstalled ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 255, 107)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(153, 153, 153));
            public string ButtonText => IsDownloading ? "..." : (IsInstalled ? "Remove" : "Install");
            /// <summary>
            /// The row whose code is english never gets an enabled button, so it can be neither
            /// installed nor removed from this window.
            /// </summary>
            public bool IsButtonEnabled => !IsDownloading && Code != "english"; // English is core

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
