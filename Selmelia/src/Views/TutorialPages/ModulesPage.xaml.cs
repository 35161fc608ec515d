/*
 * A tutorial page where ticking a module's checkbox queues its download and unticking uninstalls
 * it or cancels its download. Each row shows the module state held by the DownloadQueueService
 * singleton. On Loaded the page subscribes to ModuleStateChanged and paints every module from its
 * current state. Only after that does it set _isInitialized, so the checkbox handlers ignore the
 * IsChecked writes made during that first pass. Every state change, initial or evented, goes
 * through UpdateModuleUI, which finds the module's checkbox, status text and progress bar by enum
 * value. Checking or unchecking ends by rewriting the summary lines in UpdateSelectedCount.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class ModulesPage : UserControl
    {
        /// <summary>
        /// Stays false until the first RefreshAllModuleStates has finished, and Module_Checked and
        /// Module_Unchecked return at once while it is false. After that, state-driven IsChecked
        /// changes do reach those handlers, which is why they re-read the module's status before
        /// acting.
        /// </summary>
        private bool _isInitialized;

        public ModulesPage()
        {
            InitializeComponent();
            // Loaded and Unloaded are paired so the singleton's event gets a handler while the
            // page is shown and has it removed when the page is unloaded.
            Loaded += ModulesPage_Loaded;
            Unloaded += ModulesPage_Unloaded;
        }

        private void ModulesPage_Loaded(object sender, RoutedEventArgs e)
        {
            DownloadQueueService.Instance.ModuleStateChanged += OnModuleStateChanged;
            
            // Initialize UI from current states
            RefreshAllModuleStates();
            
            UpdateSelectedCount();
            // Set last so the IsChecked changes made by RefreshAllModuleStates do not queue
            // downloads or start uninstalls.
            _isInitialized = true;
        }

        private void ModulesPage_Unloaded(object sender, RoutedEventArgs e)
        {
            DownloadQueueService.Instance.ModuleStateChanged -= OnModuleStateChanged;
        }

        private void RefreshAllModuleStates()
        {
            foreach (ModuleManager.ModuleType module in Enum.GetValues(typeof(ModuleManager.ModuleType)))
            {
                var state = DownloadQueueService.Instance.GetModuleState(module);
                // A module with no recorded state keeps whatever its controls show from the XAML.
                if (state != null)
                {
                    UpdateModuleUI(module, state);
                }
            }
        }

        private void OnModuleStateChanged(object? sender, ModuleStateChangedEventArgs e)
        {
            // The event can be raised off the UI thread. Dispatcher.Invoke re-enters this method
            // on the UI thread and blocks the raising thread until the controls are updated.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnModuleStateChanged(sender, e));
                return;
            }

            UpdateModuleUI(e.Module, e.State);
            UpdateSelectedCount();
        }

        private void UpdateModuleUI(ModuleManager.ModuleType module, ModuleDownloadState state)
        {
            var checkbox = GetCheckboxForModule(module);
            var statusText = GetStatusTextForModule(module);
            var progressBar = GetProgressBarForModule(module);

            // A module missing from any of the three lookups gets no update at all.
            if (checkbox == null || statusText == null || progressBar == null) return;

            switch (state.Status)
            {
                case ModuleDownloadStatus.Installed:
                    checkbox.IsChecked = true;
                    checkbox.IsEnabled = true;
                    progressBar.Visibility = Visibility.Collapsed;
                    AnimateStatusTextChange(statusText, "Installed", GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.NotInstalled:
                    checkbox.IsEnabled = true;
                    // Re-reads the service's current state rather than trusting the event. If a
                    // newer Queued, Downloading or Extracting state is recorded, the box stays
                    // ticked.
                    if (!IsModuleBeingDownloaded(module))
                    {
                        checkbox.IsChecked = false;
                    }
                    progressBar.Visibility = Visibility.Collapsed;
                    AnimateStatusTextChange(statusText, "Not Installed", GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.Queued:
                    checkbox.IsEnabled = true;
                    checkbox.IsChecked = true;
                    progressBar.Visibility = Visibility.Collapsed;
                    AnimateStatusTextChange(statusText, "Queued...", GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.Downloading:
                    checkbox.IsEnabled = true;
                    checkbox.IsChecked = true;
                    // Hide progress bar - just show status text
                    progressBar.Visibility = Visibility.Collapsed;
                    // Text and colour are set directly here, with no fade, unlike the other cases.
                    statusText.Text = "Downloading...";
                    statusText.Foreground = new SolidColorBrush(GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.Extracting:
                    checkbox.IsEnabled = false; // Can't cancel mid-extraction
                    checkbox.IsChecked = true;
                    progressBar.Visibility = Visibility.Collapsed;
                    progressBar.IsIndeterminate = false;
                    // This case also shows uninstalls, because UninstallModuleAsync records an
                    // Extracting state with "Uninstalling...". Only an empty StatusText falls back
                    // to "Installing...".
                    var extractingText = !string.IsNullOrEmpty(state.StatusText) ? state.StatusText : "Installing...";
                    AnimateStatusTextChange(statusText, extractingText, GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.Failed:
                    checkbox.IsEnabled = true;
                    checkbox.IsChecked = false;
                    progressBar.Visibility = Visibility.Collapsed;
                    progressBar.IsIndeterminate = false;
                    // A long error is shortened by TruncateError so the status line stays short.
                    var failedText = string.IsNullOrEmpty(state.ErrorMessage) 
                        ? "Failed" 
                        : $"Failed: {TruncateError(state.ErrorMessage)}";
                    AnimateStatusTextChange(statusText, failedText, GetStatusColor(state.Status));
                    break;
                    
                case ModuleDownloadStatus.Cancelled:
                    checkbox.IsEnabled = true;
                    checkbox.IsChecked = false;
                    progressBar.Visibility = Visibility.Collapsed;
                    progressBar.IsIndeterminate = false;
                    AnimateStatusTextChange(statusText, "Cancelled", GetStatusColor(state.Status));
                    break;
            }
        }

        private bool IsModuleBeingDownloaded(ModuleManager.ModuleType module)
        {
            var state = DownloadQueueService.Instance.GetModuleState(module);
            // A null state gives false, since null?.Status equals none of the three statuses.
            return state?.Status == ModuleDownloadStatus.Downloading 
                   || state?.Status == ModuleDownloadStatus.Extracting
                   || state?.Status == ModuleDownloadStatus.Queued;
        }

        private string TruncateError(string error)
        {
            if (string.IsNullOrEmpty(error)) return error;
            // Strings of up to 30 characters pass unchanged. A 45-character error becomes its
            // first 27 characters plus "...", which is 30 characters.
            return error.Length > 30 ? error.Substring(0, 27) + "..." : error;
        }

        private void AnimateStatusTextChange(TextBlock textBlock, string newText, Color newColor)
        {
            // When only the colour changes, it is applied without animating, so repeated identical
            // states do not make the text blink.
            if (textBlock.Text == newText)
            {
                textBlock.Foreground = new SolidColorBrush(newColor);
                return;
            }

            // Settings are loaded on every animated change. Missing settings count as motion
            // allowed.
            var settings = UserSettings.LoadSettings();
            bool reduceMotion = settings?.ReduceMotion ?? false;
            
            if (reduceMotion)
            {
                textBlock.Text = newText;
                textBlock.Foreground = new SolidColorBrush(newColor);
                return;
            }

            // Quick fade transition
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            // The text and colour are swapped in Completed, while the block is fully transparent,
            // and then faded back in. The whole transition takes about 200 ms.
            fadeOut.Completed += (s, e) =>
            {
                textBlock.Text = newText;
                textBlock.Foreground = new SolidColorBrush(newColor);
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100));
                textBlock.BeginAnimation(OpacityProperty, fadeIn);
            };
            textBlock.BeginAnimation(OpacityProperty, fadeOut);
        }

        private Color GetStatusColor(ModuleDownloadStatus status)
        {
            // NotInstalled and Failed share the same red. Queued, Downloading and Extracting all
            // fall through to the blue default.
            return status switch
            {
                ModuleDownloadStatus.NotInstalled => Color.FromRgb(255, 107, 107), // Red #FF6B6B
                ModuleDownloadStatus.Installed => Color.FromRgb(107, 255, 107),    // Green #6BFF6B
                ModuleDownloadStatus.Failed => Color.FromRgb(255, 107, 107),       // Red
                ModuleDownloadStatus.Cancelled => Color.FromRgb(170, 170, 170),    // Grey
                _ => Color.FromRgb(107, 179, 255)                                  // Blue #6BB3FF
            };
        }

        private void Module_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            
            // The checkbox Tag must be one of the exact strings ParseModuleType knows. Any other
            // Tag queues nothing, but the summary is still refreshed.
            if ((sender as CheckBox)?.Tag is string tag)
            {
                var module = ParseModuleType(tag);
                if (module.HasValue)
                {
                    var currentState = DownloadQueueService.Instance.GetModuleState(module.Value);
                    // Skips queueing for installed modules and for Extracting, which also covers
                    // an uninstall in progress. A module with no state at all is queued.
                    if (currentState?.Status != ModuleDownloadStatus.Installed &&
                        currentState?.Status != ModuleDownloadStatus.Extracting)
                    {
                        DownloadQueueService.Instance.QueueDownload(module.Value);
                    }
                }
            }
            
            UpdateSelectedCount();
        }

        /// <summary>
        /// async void because it is an event handler. UninstallModuleAsync catches its own
        /// exceptions, so none escape here.
        /// </summary>
        private async void Module_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            
            var checkbox = sender as CheckBox;
            if (checkbox?.Tag is string tag)
            {
                var module = ParseModuleType(tag);
                if (module.HasValue)
                {
                    var state = DownloadQueueService.Instance.GetModuleState(module.Value);
                    
                    // Only Installed, Queued and Downloading lead to an action. Extracting,
                    // NotInstalled, Failed and Cancelled are left as they are.
                    if (state?.Status == ModuleDownloadStatus.Installed)
                    {
                        await UninstallModuleAsync(module.Value, checkbox);
                    }
                    else if (state?.Status == ModuleDownloadStatus.Queued || 
                             state?.Status == ModuleDownloadStatus.Downloading)
                    {
                        // Cancel the download
                        DownloadQueueService.Instance.CancelDownload(module.Value);
                    }
                }
            }
            
            // Runs only after an awaited uninstall has finished, so the summary reflects its
            // result.
            UpdateSelectedCount();
        }

        private async Task UninstallModuleAsync(ModuleManager.ModuleType module, CheckBox checkbox)
        {
            // Recording Extracting first makes UpdateModuleUI disable the checkbox, and it makes
            // Module_Checked skip queueing while the uninstall runs.
            var state = new ModuleDownloadState { Status = ModuleDownloadStatus.Extracting, StatusText = "Uninstalling..." };
            DownloadQueueService.Instance.SetModuleState(module, state);

            try
            {
                var (success, error) = await ModuleManager.UninstallModuleAsync(module);
                
                if (success)
                {
                    var newState = new ModuleDownloadState { Status = ModuleDownloadStatus.NotInstalled, StatusText = "" };
                    DownloadQueueService.Instance.SetModuleState(module, newState);
                    // After the explicit NotInstalled state, asks the service to refresh all
                    // module states as well.
                    DownloadQueueService.Instance.RefreshModuleStates();
                }
                else
                {
                    // The box is re-ticked while the status is still Extracting, so the Checked
                    // handler this raises does not queue a download. Setting the Failed state
                    // first would make that handler queue one.
                    checkbox.IsChecked = true;
                    var failedState = new ModuleDownloadState 
                    { 
                        Status = ModuleDownloadStatus.Failed, 
                        StatusText = "Uninstall failed",
                        ErrorMessage = error
                    };
                    DownloadQueueService.Instance.SetModuleState(module, failedState);
                }
            }
            catch (Exception ex)
            {
                // Same order as the failure branch above: re-tick while still Extracting, then
                // record Failed with the exception message.
                checkbox.IsChecked = true;
                var failedState = new ModuleDownloadState 
                { 
                    Status = ModuleDownloadStatus.Failed, 
                    StatusText = "Uninstall failed",
                    ErrorMessage = ex.Message
                };
                DownloadQueueService.Instance.SetModuleState(module, failedState);
            }
        }

        private void UpdateSelectedCount()
        {
            // Active downloads take priority over the installed count. For example, 2 active and 3
            // installed shows "2 download(s) in progress". The installed count asks ModuleManager
            // directly rather than using the service's states.
            int activeDownloads = DownloadQueueService.Instance.GetActiveDownloadCount();
            int installedCount = 0;
            
            foreach (ModuleManager.ModuleType module in Enum.GetValues(typeof(ModuleManager.ModuleType)))
            {
                if (ModuleManager.IsModuleInstalled(module))
                {
                    installedCount++;
                }
            }
            
            if (activeDownloads > 0)
            {
                txtSelectedCount.Text = $"{activeDownloads} download(s) in progress";
                txtDownloadNote.Text = "Downloads will continue in background";
            }
            else if (installedCount > 0)
            {
                txtSelectedCount.Text = $"{installedCount} module(s) installed";
                txtDownloadNote.Text = "You can manage modules in Settings";
            }
            else
            {
                txtSelectedCount.Text = "";
                txtDownloadNote.Text = "You can install these later from Settings";
            }
        }

        private ModuleManager.ModuleType? ParseModuleType(string tag)
        {
            // Matching is exact and case-sensitive. An unknown tag gives null, which the callers
            // treat as no module.
            return tag switch
            {
                "LibreOffice" => ModuleManager.ModuleType.LibreOffice,
                "Upscaler" => ModuleManager.ModuleType.Upscaler,
                "EbookConverter" => ModuleManager.ModuleType.EbookConverter,
                "OCR" => ModuleManager.ModuleType.OCR,
                "RemoveBackground" => ModuleManager.ModuleType.RemoveBackground,
                "Inkscape" => ModuleManager.ModuleType.Inkscape,
                "Demucs" => ModuleManager.ModuleType.Demucs,
                _ => null
            };
        }

        private CheckBox? GetCheckboxForModule(ModuleManager.ModuleType module)
        {
            // Maps each module to its checkbox. An enum value not listed returns null, which makes
            // UpdateModuleUI skip that module.
            return module switch
            {
                ModuleManager.ModuleType.LibreOffice => chkLibreOffice,
                ModuleManager.ModuleType.Upscaler => chkUpscaler,
                ModuleManager.ModuleType.EbookConverter => chkEbook,
                ModuleManager.ModuleType.OCR => chkOcr,
                ModuleManager.ModuleType.RemoveBackground => chkRemBg,
                ModuleManager.ModuleType.Inkscape => chkInkscape,
                ModuleManager.ModuleType.Demucs => chkDemucs,
                _ => null
            };
        }

        private TextBlock? GetStatusTextForModule(ModuleManager.ModuleType module)
        {
            // Same enum-to-control mapping as GetCheckboxForModule, for the status text blocks.
            return module switch
            {
                ModuleManager.ModuleType.LibreOffice => txtLibreOfficeStatus,
                ModuleManager.ModuleType.Upscaler => txtUpscalerStatus,
                ModuleManager.ModuleType.EbookConverter => txtEbookStatus,
                ModuleManager.ModuleType.OCR => txtOcrStatus,
                ModuleManager.ModuleType.RemoveBackground => txtRemBgStatus,
                ModuleManager.ModuleType.Inkscape => txtInkscapeStatus,
                ModuleManager.ModuleType.Demucs => txtDemucsStatus,
                _ => null
            };
        }

        private ProgressBar? GetProgressBarForModule(ModuleManager.ModuleType module)
        {
            // Same mapping for the progress bars. Every case in UpdateModuleUI collapses these
            // bars, yet the lookup is still needed for its null check.
            return module switch
            {
                ModuleManager.ModuleType.LibreOffice => progressLibreOffice,
                ModuleManager.ModuleType.Upscaler => progressUpscaler,
                ModuleManager.ModuleType.EbookConverter => progressEbook,
                ModuleManager.ModuleType.OCR => progressOcr,
                ModuleManager.ModuleType.RemoveBackground => progressRemBg,
                ModuleManager.ModuleType.Inkscape => progressInkscape,
                ModuleManager.ModuleType.Demucs => progressDemucs,
                _ => null
            };
        }
    }
}
