/*
 * Runs a download dialog that installs OCR models, either the default set or, through the second
 * constructor, one language group, and reports progress through bound properties.
 * StartInstallation downloads with a CancellationTokenSource and a Progress callback, records the
 * OCR module version, refreshes module states and then closes with a true result. The No button
 * and OnClosing share that token source: cancelling or closing mid-download cancels it and deletes
 * leftover temp archives and extraction folders. OnClosing and CloseWithAnimation use two flags so
 * the window fades out once and sets DialogResult only when the fade ends.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Selmelia.Utilities;
using Path = System.IO.Path;

namespace Selmelia.Views
{
    public partial class PaddleOCRDownloadWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        // Animation
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;
        
        /// <summary>
        /// Created fresh for each StartInstallation and null before the first one, which is why
        /// CancelInstallation uses the null-conditional call.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Set only by the language-group constructor; when null, the default models are installed
        /// instead.
        /// </summary>
        private OcrLanguageGroup? _targetLanguageGroup;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// ProgressValue, StatusText and IsDownloading each raise PropertyChanged in their setters
        /// so bound elements refresh.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }
        private double _progressValue;

        public string StatusText
        {
            get => _statusText;
            set
            {
                _statusText = value;
                OnPropertyChanged(nameof(StatusText));
            }
        }
        private string _statusText = EmailSender.T("Ready to download");

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                _isDownloading = value;
                OnPropertyChanged(nameof(IsDownloading));
            }
        }
        private bool _isDownloading = false;

        public PaddleOCRDownloadWindow()
        {
            InitializeComponent();
            // The window is its own binding source, so the properties below drive the view.
            DataContext = this;

            // Setup Entrance Animation
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                this.Opacity = 1;
            }
            else
            {
                this.Opacity = 0;
                this.Loaded += (s, e) => {
                    var fadeIn = new DoubleAnimation(0, 1, 
                        TimeSpan.FromMilliseconds(200));
                    this.BeginAnimation(Window.OpacityProperty, fadeIn);
                };
            }
        }

        /// <summary>
        /// Constructor for "Pre-flight" check - asks for specific language pack
        /// </summary>
        public PaddleOCRDownloadWindow(OcrLanguageGroup targetGroup) : this()
        {
            // The chained parameterless constructor has already set up components and the fade-in;
            // here the message is replaced with one naming the group's approximate size.
            _targetLanguageGroup = targetGroup;
            var info = OcrModelManager.GetLanguageInfo(targetGroup);
            txtMessage.Text = string.Format(EmailSender.T("OCR requires additional files ({0}). Would you like to download these files now?"), info.ApproxSize);
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            StartInstallation();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // While downloading, the button acts as Cancel: it cancels the token and relabels
            // itself Close; otherwise it just fades the window out with a false result.
            if (IsDownloading)
            {
                CancelInstallation();
                btnNo.Content = EmailSender.T("Close"); // Change button to close after cancel
                DialogResult = false; // Treat cancel as false/close
            }
            else
            {
                CloseWithAnimation(false);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The first close request is cancelled and replayed through CloseWithAnimation with
            // the current DialogResult; the Close issued when the fade ends passes through.
            if (!_allowImmediateClose && !_isClosingWithAnimation)
            {
                e.Cancel = true;
                CloseWithAnimation(DialogResult);
                return;
            }

            base.OnClosing(e);
            // Once a close actually proceeds, an unfinished download or any result other than true
            // cancels the token, deletes temp files and forces the result to false.
            if (IsDownloading || DialogResult != true)
            {
                CancelInstallation();
                DialogResult = false;
            }
        }

        /// <summary>
        /// async void because it is started from a click handler; every exception is caught below,
        /// so none escapes to the dispatcher.
        /// </summary>
        private async void StartInstallation()
        {
            try
            {
                IsDownloading = true;
                btnNo.Content = EmailSender.T("Cancel");
                // A new token source per attempt, so each attempt starts with an uncancelled
                // token.
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();

                // Progress created on the UI thread posts its callback back to that thread, so the
                // bound properties are set there. Percent arrives as a fraction, for example 0.42
                // becomes 42.
                var progress = new Progress<(double Percent, string Status)>(update =>
                {
                    ProgressValue = update.Percent * 100; // Convert fraction to percent scale (0-100)
                    StatusText = update.Status;
                });

                StatusText = EmailSender.T("Installing OCR...");

                // With a target group only that language's model is downloaded; otherwise the
                // default models are ensured. Both calls receive the token.
                if (_targetLanguageGroup.HasValue) {
                    await OcrModelManager.Instance.DownloadLanguageModelAsync(
                        _targetLanguageGroup.Value, 
                        progress, 
                        _cancellationTokenSource.Token);
                } else {
                    await OcrModelManager.Instance.EnsureDefaultModelsAsync(
                        progress, 
                        _cancellationTokenSource.Token);
                }
                
                // Forced to 100 in case the last reported fraction fell short of 1.
                ProgressValue = 100;
                
                // --- Track Local Module State via Version Manager ---
                string latestVer = ModuleVersionManager.GetLatestVersion(ModuleManager.ModuleType.OCR);
                // Records the latest known OCR version as installed, falling back to 1.0.0 when
                // none is returned, then refreshes module states.
                ModuleVersionManager.SetInstalledVersion(ModuleManager.ModuleType.OCR, !string.IsNullOrEmpty(latestVer) ? latestVer : "1.0.0");
                DownloadQueueService.Instance.RefreshModuleStates();
                // ---------------------------

                StatusText = EmailSender.T("Installation complete!");
                IsDownloading = false;

                // Small delay to show success state
                await System.Threading.Tasks.Task.Delay(500);
                // After the 500 ms pause the window closes with a true result, and OnClosing lets
                // it stand because IsDownloading was already cleared.
                CloseWithAnimation(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets progress and leaves the window open with a Close button;
                // other failures below are handled the same way but show their message.
                StatusText = EmailSender.T("Installation cancelled.");
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
                ProgressValue = 0;
                IsDownloading = false;
                btnNo.Content = EmailSender.T("Close");
            }
        }

        /// <summary>
        /// Cancelling only signals the token; temp files are deleted right away, without waiting
        /// for the download task to stop.
        /// </summary>
        private void CancelInstallation()
        {
            _cancellationTokenSource?.Cancel();
            StatusText = EmailSender.T("Cancelling...");
            CleanupTempFiles();
        }

        /// <summary>
        /// Cleans up partially downloaded temp files and directories.
        /// Only preserves existing OCR models.
        /// </summary>
        private void CleanupTempFiles()
        {
            // Clean up any temp zip files created by OcrModelManager or legacy
            string[] tempPatterns = new[] { "paddleocr_*.zip", "paddle_*.zip", "onnxruntime_*.zip", "onnxruntime_*.nupkg" };
            // Each pattern search and each delete has its own empty catch, so one locked or
            // missing entry does not stop the rest. Only the system temp folder is searched.
            foreach (var pattern in tempPatterns)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(Path.GetTempPath(), pattern))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                catch { }
            }

            // Clean up any extraction temp directories
            string[] tempDirPatterns = new[] 
            { 
                "paddleocr_extract_*", 
                "paddle_extract_*",
                "onnx_extract_*"
            };
            // Extraction folders matching these patterns are removed recursively under the same
            // rules.
            foreach (var pattern in tempDirPatterns)
            {
                try
                {
                    foreach (var dir in Directory.GetDirectories(Path.GetTempPath(), pattern))
                    {
                        try { Directory.Delete(dir, true); } catch { }
                    }
                }
                catch { }
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The result is applied only when the fade completes, or at once with ReduceMotion, right
        /// before Close, so OnClosing sees both the result and _allowImmediateClose.
        /// </summary>
        private void CloseWithAnimation(bool? dialogResult)
        {
            // Calls made during a fade are ignored, so the first call's result wins.
            if (_isClosingWithAnimation)
            {
                return;
            }
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
                return;
            }

            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                Close();
            };
            BeginAnimation(Window.OpacityProperty, fadeOut);
        }
    }
}
