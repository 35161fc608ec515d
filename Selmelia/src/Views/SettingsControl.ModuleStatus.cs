/*
 * Drives the module rows of the settings panel. Each row has a status text, a size label and
 * install/uninstall buttons. Rows are set either from ModuleManager's installed check
 * (UpdateModuleStatusUI, UpdateModuleStatus) or from DownloadQueueService states
 * (OnDownloadServiceModuleStateChanged). UpdateModuleStatusUI hands off to that handler whenever a
 * module is queued, downloading or extracting, so live progress is not overwritten. Size labels
 * first show the estimated size; for installed modules, GetModuleActualSize, computed off the UI
 * thread, later replaces it. Text and button swaps fade over 150 ms unless the ReduceMotion
 * setting, reloaded on every call, is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;
using Selmelia.Views;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using UserControl = System.Windows.Controls.UserControl;
using Window = System.Windows.Window;
using static Selmelia.Utilities.LocalizationManager;

namespace Selmelia.Views;

/// <summary>
/// UserControl for application settings
/// </summary>
public partial class SettingsControl : UserControl
{
    #region Module Install UI Setup

    // Module Installation helper methods
    private async Task FadeButtonTextChange(Button button, string newText)
    {
        // Skip animation if reduce motion is enabled
        var settings = UserSettings.LoadSettings();
        // Settings are loaded on each call rather than cached, so a change to ReduceMotion applies
        // to the very next fade without recreating the control.
        if (settings.ReduceMotion)
        {
            button.Content = newText;
            return;
        }

        // The 150 ms Task.Delay below matches this fade-out's duration, so the label is swapped
        // just as the button reaches zero opacity and the change itself is never visible.
        var fadeOut = new DoubleAnimation(button.Opacity, 0, TimeSpan.FromMilliseconds(150));
        button.BeginAnimation(OpacityProperty, fadeOut);

        await Task.Delay(150);
        button.Content = newText;

        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
        // Removing the animation once the fade-in completes releases the Opacity property; a
        // finished WPF animation otherwise keeps holding its end value, and later direct
        // assignments to Opacity would not show.
        fadeIn.Completed += (s, e) => button.BeginAnimation(OpacityProperty, null);
        button.BeginAnimation(OpacityProperty, fadeIn);
    }

    /// <summary>
    /// Picks the text and colour for a module that is not installed: amber "Ready to install",
    /// passed through T, when CheckBundledArchiveExists reports true, otherwise red "Not
    /// Installed". Callers are both refresh methods and the NotInstalled branch of the download
    /// handler, which keeps only the brush's Color.
    /// </summary>
    private (string text, SolidColorBrush brush) GetNotInstalledStatus(ModuleManager.ModuleType module)
    {
        var redBrush = new SolidColorBrush(Color.FromRgb(255, 107, 107));
        var amberBrush = new SolidColorBrush(Color.FromRgb(255, 165, 0));

        // Only show "Ready" if bundled zip actually exists (MSIX or dev environment)
        if (CheckBundledArchiveExists(module))
        {
            return (T("Ready to install"), amberBrush);
        }

        return ("Not Installed", redBrush);
    }

    /// <summary>
    /// Synchronously sets one module row from an installed flag supplied by the caller, covering
    /// six modules; a module with no case changes nothing. If the download queue holds a Queued,
    /// Downloading or Extracting state for the module, the row is drawn by the download handler
    /// instead. That way a refresh during a download cannot re-enable the install button or replace
    /// the progress text.
    /// </summary>
    private void UpdateModuleStatusUI(ModuleManager.ModuleType module, bool isInstalled)
    {
        var greenBrush = new SolidColorBrush(Color.FromRgb(107, 255, 107));
        var estimatedSize = ModuleManager.GetModuleSize(module);
        var downloadState = DownloadQueueService.Instance.GetModuleState(module);

        // Check if module is currently downloading/extracting — don't override
        if (downloadState != null &&
            (downloadState.Status == ModuleDownloadStatus.Downloading ||
             downloadState.Status == ModuleDownloadStatus.Extracting ||
             downloadState.Status == ModuleDownloadStatus.Queued))
        {
            // Replays the current queue state through the same handler the service event uses, so
            // the row shows the progress text and the Cancel button. Only the size label is
            // refreshed here, with the estimated size.
            OnDownloadServiceModuleStateChanged(this, new ModuleStateChangedEventArgs
            {
                Module = module,
                State = downloadState
            });
            switch (module)
            {
                case ModuleManager.ModuleType.LibreOffice:
                    txtLibreOfficeSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
                case ModuleManager.ModuleType.Upscaler:
                    txtUpscalerSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
                case ModuleManager.ModuleType.EbookConverter:
                    txtEbookSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
                case ModuleManager.ModuleType.Inkscape:
                    txtInkscapeSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
                case ModuleManager.ModuleType.RemoveBackground:
                    txtRemBgSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
                case ModuleManager.ModuleType.Demucs:
                    txtDemucsSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                    break;
            }
            // Returning here skips the installed/not-installed text, the button states and the
            // actual-size lookup, even when isInstalled is true.
            return;
        }

        // Each case writes the status text and colour, resets the status opacity to 1 and shows
        // the estimated size. It enables exactly one of the two buttons: installed gives Install
        // off and Uninstall on, not installed the reverse.
        switch (module)
        {
            case ModuleManager.ModuleType.LibreOffice:
                if (isInstalled)
                {
                    txtLibreOfficeStatus.Text = "Installed";
                    txtLibreOfficeStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtLibreOfficeStatus.Text = text;
                    txtLibreOfficeStatus.Foreground = brush;
                }
                txtLibreOfficeStatus.Opacity = 1;
                txtLibreOfficeSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnLibreOfficeInstall.IsEnabled = !isInstalled;
                btnLibreOfficeUninstall.IsEnabled = isInstalled;
                break;

            case ModuleManager.ModuleType.Upscaler:
                if (isInstalled)
                {
                    txtUpscalerStatus.Text = "Installed";
                    txtUpscalerStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtUpscalerStatus.Text = text;
                    txtUpscalerStatus.Foreground = brush;
                }
                txtUpscalerStatus.Opacity = 1;
                txtUpscalerSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnUpscalerInstall.IsEnabled = !isInstalled;
                btnUpscalerUninstall.IsEnabled = isInstalled;
                break;

            case ModuleManager.ModuleType.EbookConverter:
                if (isInstalled)
                {
                    txtEbookStatus.Text = "Installed";
                    txtEbookStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtEbookStatus.Text = text;
                    txtEbookStatus.Foreground = brush;
                }
                txtEbookStatus.Opacity = 1;
                txtEbookSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnEbookInstall.IsEnabled = !isInstalled;
                btnEbookUninstall.IsEnabled = isInstalled;
                break;

            case ModuleManager.ModuleType.Inkscape:
                if (isInstalled)
                {
                    txtInkscapeStatus.Text = "Installed";
                    txtInkscapeStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtInkscapeStatus.Text = text;
                    txtInkscapeStatus.Foreground = brush;
                }
                txtInkscapeStatus.Opacity = 1;
                txtInkscapeSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnInkscapeInstall.IsEnabled = !isInstalled;
                btnInkscapeUninstall.IsEnabled = isInstalled;
                break;

            case ModuleManager.ModuleType.RemoveBackground:
                if (isInstalled)
                {
                    txtRemBgStatus.Text = "Installed";
                    txtRemBgStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtRemBgStatus.Text = text;
                    txtRemBgStatus.Foreground = brush;
                }
                txtRemBgStatus.Opacity = 1;
                txtRemBgSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnRemBgInstall.IsEnabled = !isInstalled;
                btnRemBgUninstall.IsEnabled = isInstalled;
                break;

            case ModuleManager.ModuleType.Demucs:
                if (isInstalled)
                {
                    txtDemucsStatus.Text = "Installed";
                    txtDemucsStatus.Foreground = greenBrush;
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    txtDemucsStatus.Text = text;
                    txtDemucsStatus.Foreground = brush;
                }
                txtDemucsStatus.Opacity = 1;
                txtDemucsSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                btnDemucsInstall.IsEnabled = !isInstalled;
                btnDemucsUninstall.IsEnabled = isInstalled;
                break;
        }

        // Update actual size asynchronously if installed
        if (isInstalled)
        {
            // The task is discarded, so this method returns at once. The estimated size text stays
            // until UpdateModuleActualSizeAsync replaces it with the measured value.
            _ = UpdateModuleActualSizeAsync(module);
        }
    }

    /// <summary>
    /// Runs GetModuleActualSize on the thread pool so the UI thread is not blocked by the
    /// measurement. It then writes the formatted result through the Dispatcher, because the
    /// TextBlocks may only be touched on their owning thread. A module outside the six cases is
    /// measured but changes nothing.
    /// </summary>
    private async Task UpdateModuleActualSizeAsync(ModuleManager.ModuleType module)
    {
        var actualSize = await Task.Run(() => ModuleManager.GetModuleActualSize(module));

        await Dispatcher.InvokeAsync(() =>
        {
            switch (module)
            {
                case ModuleManager.ModuleType.LibreOffice:
                    txtLibreOfficeSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.Upscaler:
                    txtUpscalerSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.EbookConverter:
                    txtEbookSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.Inkscape:
                    txtInkscapeSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.RemoveBackground:
                    txtRemBgSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.Demucs:
                    txtDemucsSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
            }
        });
    }

    #region Animation Helpers
    
    /// <summary>
    /// Event handler run each time the module management expander opens. The resets are plain local
    /// assignments and cover the install path text and the LibreOffice, Upscaler and Ebook status
    /// and size texts.
    /// </summary>
    private void ModuleManagementExpander_Expanded(object sender, RoutedEventArgs e)
    {
        // Reset opacity in case it was left faded during download
        txtModuleInstallPath.Opacity = 1;
        txtLibreOfficeSize.Opacity = 1;
        txtLibreOfficeStatus.Opacity = 1;
        txtUpscalerSize.Opacity = 1;
        txtUpscalerStatus.Opacity = 1;
        txtEbookSize.Opacity = 1;
        txtEbookStatus.Opacity = 1;
    }
    
    /// <summary>
    /// TextBlock counterpart of FadeButtonTextChange that swaps the text, and the foreground when a
    /// brush is given, at the midpoint of the fade. The returned task completes right after the
    /// swap and the start of the fade-in, about 150 ms after the call, not when the fade-in ends.
    /// The fade-in is not removed on completion, so it keeps holding Opacity at 1 until something
    /// calls BeginAnimation(OpacityProperty, null).
    /// </summary>
    private async Task FadeTextChange(TextBlock textBlock, string newText, Brush newBrush = null)
    {
        // Skip animation if reduce motion is enabled
        var settings = UserSettings.LoadSettings();
        if (settings.ReduceMotion)
        {
            textBlock.Text = newText;
            // A null brush keeps the current foreground, for callers that change only the text.
            if (newBrush != null)
                textBlock.Foreground = newBrush;
            return;
        }

        // Starting from the current opacity rather than from 1 means a fade that interrupts an
        // earlier one continues smoothly instead of flashing back to full opacity first.
        var fadeOut = new DoubleAnimation(textBlock.Opacity, 0, TimeSpan.FromMilliseconds(150));
        textBlock.BeginAnimation(OpacityProperty, fadeOut);
        
        await Task.Delay(150);
        textBlock.Text = newText;
        if (newBrush != null)
            textBlock.Foreground = newBrush;
            
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
        textBlock.BeginAnimation(OpacityProperty, fadeIn);
    }

    /// <summary>
    /// Updates module status with animated text change
    /// </summary>
    private async void UpdateModuleStatus(ModuleManager.ModuleType module, bool animate = true)
    {
        // Reads the installed flag itself instead of taking it from the caller. Only LibreOffice,
        // Upscaler and EbookConverter are handled; other modules get no text or button change.
        // Being async void, it cannot be awaited, and an exception from it surfaces on the
        // dispatcher rather than to the caller.
        var isInstalled = ModuleManager.IsModuleInstalled(module);
        var estimatedSize = ModuleManager.GetModuleSize(module);
        var greenBrush = new SolidColorBrush(Color.FromRgb(107, 255, 107));
        
        switch (module)
        {
            case ModuleManager.ModuleType.LibreOffice:
                // Update LibreOffice status
                if (isInstalled)
                {
                    // With animation on, the button states below are set only after FadeTextChange
                    // returns, about 150 ms later, so the buttons change together with the new
                    // text. With ReduceMotion on, the fade helper returns at once and the buttons
                    // change immediately.
                    if (animate)
                        await FadeTextChange(txtLibreOfficeStatus, "Installed", greenBrush);
                    else
                    {
                        txtLibreOfficeStatus.Text = "Installed";
                        txtLibreOfficeStatus.Foreground = greenBrush;
                        txtLibreOfficeStatus.Opacity = 1;
                    }
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    if (animate)
                        await FadeTextChange(txtLibreOfficeStatus, text, brush);
                    else
                    {
                        txtLibreOfficeStatus.Text = text;
                        txtLibreOfficeStatus.Foreground = brush;
                        txtLibreOfficeStatus.Opacity = 1;
                    }
                }
                // The estimated size is shown first; for an installed module it is replaced at the
                // end of this method once the measured size is ready.
                txtLibreOfficeSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                
                // Update buttons
                btnLibreOfficeInstall.IsEnabled = !isInstalled;
                btnLibreOfficeUninstall.IsEnabled = isInstalled;
                break;
                
            case ModuleManager.ModuleType.Upscaler:
                // Update Upscaler status
                if (isInstalled)
                {
                    if (animate)
                        await FadeTextChange(txtUpscalerStatus, "Installed", greenBrush);
                    else
                    {
                        txtUpscalerStatus.Text = "Installed";
                        txtUpscalerStatus.Foreground = greenBrush;
                        txtUpscalerStatus.Opacity = 1;
                    }
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    if (animate)
                        await FadeTextChange(txtUpscalerStatus, text, brush);
                    else
                    {
                        txtUpscalerStatus.Text = text;
                        txtUpscalerStatus.Foreground = brush;
                        txtUpscalerStatus.Opacity = 1;
                    }
                }
                txtUpscalerSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                
                // Update buttons
                btnUpscalerInstall.IsEnabled = !isInstalled;
                btnUpscalerUninstall.IsEnabled = isInstalled;
                break;
                
            case ModuleManager.ModuleType.EbookConverter:
                // Update Ebook Converter status
                if (isInstalled)
                {
                    if (animate)
                        await FadeTextChange(txtEbookStatus, "Installed", greenBrush);
                    else
                    {
                        txtEbookStatus.Text = "Installed";
                        txtEbookStatus.Foreground = greenBrush;
                        txtEbookStatus.Opacity = 1;
                    }
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(module);
                    if (animate)
                        await FadeTextChange(txtEbookStatus, text, brush);
                    else
                    {
                        txtEbookStatus.Text = text;
                        txtEbookStatus.Foreground = brush;
                        txtEbookStatus.Opacity = 1;
                    }
                }
                txtEbookSize.Text = "Size: " + ModuleManager.FormatSize(estimatedSize);
                
                // Update buttons
                btnEbookInstall.IsEnabled = !isInstalled;
                btnEbookUninstall.IsEnabled = isInstalled;
                break;
        }
        
        // Update actual size if installed
        if (isInstalled)
        {
            // When this method runs on the UI thread, the await resumes there. That is why the
            // TextBlocks below are set directly, unlike in UpdateModuleActualSizeAsync, which goes
            // through the Dispatcher.
            var actualSize = await Task.Run(() => ModuleManager.GetModuleActualSize(module));
            // Only the three modules this method handles have a size case here.
            switch (module)
            {
                case ModuleManager.ModuleType.LibreOffice:
                    txtLibreOfficeSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.Upscaler:
                    txtUpscalerSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
                case ModuleManager.ModuleType.EbookConverter:
                    txtEbookSize.Text = "Size: " + ModuleManager.FormatSize(actualSize);
                    break;
            }
        }
    }
    
    #endregion
    
    /// <summary>
    /// Applies a DownloadQueueService state to one module row. The event may arrive on any thread,
    /// so an off-thread call re-posts itself through Dispatcher.InvokeAsync and returns, and the
    /// posted call then passes CheckAccess. UpdateModuleStatusUI also calls it directly on the UI
    /// thread to replay an active state.
    /// </summary>
    private void OnDownloadServiceModuleStateChanged(object sender, ModuleStateChangedEventArgs e)
    {
        // Ensure we're on UI thread
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnDownloadServiceModuleStateChanged(sender, e));
            return;
        }
        
        ModuleManager.ModuleType module = e.Module;
        ModuleDownloadState state = e.State;
        
        // Get UI elements for this module
        TextBlock statusText = null;
        Button installButton = null;
        Button uninstallButton = null;
        
        // Maps the module to its three controls; for a module without a case, statusText stays
        // null and the method returns before changing anything.
        switch (module)
        {
            case ModuleManager.ModuleType.LibreOffice:
                statusText = txtLibreOfficeStatus;
                installButton = btnLibreOfficeInstall;
                uninstallButton = btnLibreOfficeUninstall;
                break;
            case ModuleManager.ModuleType.Upscaler:
                statusText = txtUpscalerStatus;
                installButton = btnUpscalerInstall;
                uninstallButton = btnUpscalerUninstall;
                break;
            case ModuleManager.ModuleType.EbookConverter:
                statusText = txtEbookStatus;
                installButton = btnEbookInstall;
                uninstallButton = btnEbookUninstall;
                break;
            case ModuleManager.ModuleType.Inkscape:
                statusText = txtInkscapeStatus;
                installButton = btnInkscapeInstall;
                uninstallButton = btnInkscapeUninstall;
                break;
            case ModuleManager.ModuleType.RemoveBackground:
                statusText = txtRemBgStatus;
                installButton = btnRemBgInstall;
                uninstallButton = btnRemBgUninstall;
                break;
            case ModuleManager.ModuleType.Demucs:
                statusText = txtDemucsStatus;
                installButton = btnDemucsInstall;
                uninstallButton = btnDemucsUninstall;
                break;
        }
        
        if (statusText == null) return;
        
        // Clear any error tooltip
        statusText.ToolTip = null;
        
        // Stop any running button animations
        if (installButton != null)
        {
            // Removing any opacity animation on the buttons returns them to their base opacity
            // before their content and enabled state are set below.
            installButton.BeginAnimation(OpacityProperty, null);
        }
        if (uninstallButton != null)
        {
            uninstallButton.BeginAnimation(OpacityProperty, null);
        }
        
        // Update UI based on state
        string statusMessage;
        Color brushColor;
        
        // Each case picks the message and colour and sets the buttons. Downloading and Extracting
        // write the text directly and return, while the other states fall through to the animated
        // change at the end. An unrecognised status returns with only the tooltip cleared and the
        // button animations stopped.
        switch (state.Status)
        {
            case ModuleDownloadStatus.NotInstalled:
                // Check if this is MS Store build and bundle doesn't exist
                if (MsStoreDetector.IsMsStoreBuild() && !CheckBundledArchiveExists(state.Module))
                {
                    statusMessage = "Not Installed";
                    brushColor = Color.FromRgb(255, 107, 107); // Red
                    
                    if (installButton != null)
                    {
                        installButton.Content = T("Get Desktop Version");
                        installButton.Width = 130;
                        installButton.IsEnabled = true;
                    }
                    
                    if (uninstallButton != null)
                    {
                        uninstallButton.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    var (text, brush) = GetNotInstalledStatus(state.Module);
                    statusMessage = text;
                    // Only the colour is kept from the returned brush, because the shared update
                    // at the end of the method builds its own brush from a Color.
                    brushColor = brush.Color;
                    
                    if (installButton != null)
                    {
                        installButton.IsEnabled = true;
                        // Restores the normal Install label and width 65 if an earlier state left
                        // the button reading "Update" or the desktop-version text. The uninstall
                        // button is made visible again below in case the store branch hid it.
                        if (installButton.Content as string == "Update" ||
                            installButton.Content as string == T("Get Desktop Version"))
                        {
                            installButton.Content = T("Install");
                            installButton.Width = 65;
                        }
                    }
                    
                    if (uninstallButton != null)
                    {
                        uninstallButton.IsEnabled = false;
                        uninstallButton.Visibility = Visibility.Visible;
                        uninstallButton.Content = T("Uninstall");
                    }
                }
                break;
                
            // Queued, Downloading and Extracting all disable Install and turn the uninstall button
            // into an enabled button labelled Cancel.
            case ModuleDownloadStatus.Queued:
                statusMessage = "Queued...";
                brushColor = Color.FromRgb(107, 179, 255); // Blue
                
                if (installButton != null)
                {
                    installButton.IsEnabled = false;
                }
                
                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = true;
                    uninstallButton.Content = T("Cancel");
                }
                break;
                
            case ModuleDownloadStatus.Downloading:
                // Uses the service's StatusText when it is non-empty, else "Downloading...";
                // FormatModuleDownloadStatusText decides between them.
                statusMessage = FormatModuleDownloadStatusText(state.Module, state, "Downloading...");
                brushColor = Color.FromRgb(107, 179, 255); // Blue
                
                if (installButton != null)
                {
                    installButton.IsEnabled = false;
                }
                
                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = true;
                    uninstallButton.Content = T("Cancel");
                }
                
                // Progress states skip the fade and write the text at once. The _pendingStatusText
                // entry for this TextBlock is set to the same message. The opacity animation is
                // cleared before Opacity is set to 1, because a held animation value overrides a
                // local one.
                _pendingStatusText[statusText] = statusMessage;
                statusText.BeginAnimation(OpacityProperty, null);
                statusText.Opacity = 1;
                statusText.Text = statusMessage;
                statusText.Foreground = new SolidColorBrush(brushColor);
                return; // Skip the common update below
                
            case ModuleDownloadStatus.Extracting:
                // Same direct write as the Downloading case, with "Installing..." as the fallback
                // when the service gives no StatusText.
                statusMessage = FormatModuleDownloadStatusText(state.Module, state, "Installing...");
                brushColor = Color.FromRgb(107, 179, 255); // Blue
                
                if (installButton != null)
                {
                    installButton.IsEnabled = false;
                }
                
                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = true;
                    uninstallButton.Content = T("Cancel");
                }
                
                _pendingStatusText[statusText] = statusMessage;
                statusText.BeginAnimation(OpacityProperty, null);
                statusText.Opacity = 1;
                statusText.Text = statusMessage;
                statusText.Foreground = new SolidColorBrush(brushColor);
                return;
                
            // Installed mirrors UpdateModuleStatusUI's installed case: Install off, Uninstall on
            // and labelled Uninstall again, replacing the Cancel label set during the download
            // states.
            case ModuleDownloadStatus.Installed:
                statusMessage = "Installed";
                brushColor = Color.FromRgb(107, 255, 107); // Green

                if (installButton != null)
                {
                    installButton.IsEnabled = false;
                    
                    // Reset install button text if it was showing "Update"
                    if (installButton.Content as string == "Update")
                    {
                        installButton.Content = "Install";
                    }
                }

                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = true;
                    uninstallButton.Content = T("Uninstall");
                }
                break;
                
            case ModuleDownloadStatus.Failed:
                // With UsesCompactModuleStatus returning false, the message is "Failed" when
                // ErrorMessage is null or empty, else "Failed: " plus the error cut to at most 40
                // characters. The tooltip test uses IsNullOrWhiteSpace, so an all-space error
                // shows after "Failed: " but adds no tooltip.
                statusMessage = UsesCompactModuleStatus(state.Module)
                    ? "Failed"
                    : string.IsNullOrEmpty(state.ErrorMessage) ? "Failed" : "Failed: " + TruncateErrorMessage(state.ErrorMessage);
                
                // Set tooltip with full error message for failed downloads
                if (!string.IsNullOrWhiteSpace(state.ErrorMessage))
                {
                    statusText.ToolTip = state.ErrorMessage;
                }
                
                brushColor = Color.FromRgb(255, 107, 107); // Red
                
                // Failed and Cancelled both re-enable Install for another attempt and turn the
                // Cancel button back into a disabled Uninstall.
                if (installButton != null)
                {
                    installButton.IsEnabled = true;
                }

                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = false;
                    uninstallButton.Content = T("Uninstall");
                }
                break;
                
            case ModuleDownloadStatus.Cancelled:
                statusMessage = "Cancelled";
                // Cancelled uses gray rather than red, so it reads differently from a failure
                // while the buttons are reset the same way.
                brushColor = Color.FromRgb(170, 170, 170); // Gray
                
                if (installButton != null)
                {
                    installButton.IsEnabled = true;
                }

                if (uninstallButton != null)
                {
                    uninstallButton.IsEnabled = false;
                    uninstallButton.Content = T("Uninstall");
                }
                break;
                
            default:
                return;
        }
        
        // Animate text change with deferred update
        AnimateModuleStatusTextChange(statusText, statusMessage, brushColor);
    }

    /// <summary>
    /// Returns false for every module, so with this body the compact branches in the Failed case
    /// and in FormatModuleDownloadStatusText are never taken.
    /// </summary>
    private static bool UsesCompactModuleStatus(ModuleManager.ModuleType module)
    {
        return false;
    }

    /// <summary>
    /// Builds the progress text for Downloading and Extracting. The non-compact path returns the
    /// service's StatusText, or the fallback when that is null or empty. The compact path rounds
    /// Progress with Math.Round, which rounds halves to even, and clamps it to 0..100. For example,
    /// 42.5 gives "Downloading (42%)", 130 gives "(100%)", and anything at or below 0 gives the
    /// bare action.
    /// </summary>
    private static string FormatModuleDownloadStatusText(ModuleManager.ModuleType module, ModuleDownloadState state, string fallback)
    {
        if (!UsesCompactModuleStatus(module))
        {
            return string.IsNullOrEmpty(state.StatusText) ? fallback : state.StatusText;
        }

        var action = state.Status == ModuleDownloadStatus.Extracting ? "Installing" : "Downloading";
        var progress = (int)Math.Max(0, Math.Min(100, Math.Round(state.Progress)));
        return progress <= 0 ? action : $"{action} ({progress}%)";
    }

    /// <summary>
    /// Truncates long error messages to keep UI clean
    /// </summary>
    private string TruncateErrorMessage(string error)
    {
        // Null or empty input comes back unchanged.
        if (string.IsNullOrEmpty(error)) return error;

        // Messages of up to 40 characters are kept as they are.
        if (error.Length <= 40) return error;

        // Longer messages become their first 37 characters plus "...", exactly 40 characters; a
        // 55-character error, for instance, shows 37 + 3.
        return error.Substring(0, 37) + "...";
    }

    #endregion
}
