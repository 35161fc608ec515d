/*
 * Handles the support popup's interactive work: validating and sending a support message, checking
 * for updates, opening web pages, showing the version logo and animating tab switches. Both status
 * lines follow one pattern. A Show method stops its hide timer, resets any running opacity
 * animation, rewrites the inlines and fades the text in; a one-shot timer then fades it out, and
 * the matching Clear method collapses it. Timings scale with animationSpeed and become instant
 * under reduceMotion. A tab switch captures a bitmap on mouse-down, then crossfades that snapshot
 * out while the new content fades in; a version counter keeps stale animations from resetting
 * newer ones.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.IO;
using System.Net.Mail;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using Selmelia.Utilities;
using System.Windows.Threading;
using System.Windows.Navigation;

namespace Selmelia.Views
{
    public partial class SupportPopup : UserControl
    {
        /// <summary>
        /// Sends the form as a diagnostic envelope with an exported text report attached; if the
        /// send fails or throws, the envelope is queued through the queue service so it is not
        /// lost. The flag and the disabled button stop a second click from starting a parallel send
        /// while this one is awaited.
        /// </summary>
        private async void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            if (isSendingEmail)
            {
                return;
            }

            ClearStatusMessage();

            string senderEmail = txtSenderEmail.Text.Trim();
            string subject = txtEmailSubject.Text.Trim();
            string messageBody = txtEmailMessage.Text.Trim();

            if (!ValidateSupportMessage(senderEmail, subject, messageBody))
            {
                return;
            }

            // autoHide is false, so this progress text stays until a result replaces it.
            ShowStatusMessage(EmailSender.T("Sending message..."), null, false);

            isSendingEmail = true;
            if (btnSendSupportEmail != null)
            {
                btnSendSupportEmail.IsEnabled = false;
            }

            string? tempFilePath = null;

            try
            {
                DiagnosticEnvelope envelope = DiagnosticReportService.BuildSupportEnvelope(
                    senderEmail,
                    subject,
                    messageBody);

                tempFilePath = DiagnosticReportService.ExportEnvelopeToTextFile(envelope, "support_report");
                // The exported report is the only attachment, and the finally block deletes it
                // whatever the outcome.
                var attachments = new System.Collections.Generic.List<string> { tempFilePath };
                var (success, logOutput) = await EmailSender.SendDiagnosticEnvelopeAsync(envelope, attachments);

                // Only a successful send clears the form, so a failed message can be retried
                // without retyping.
                if (success)
                {
                    ShowStatusMessage(EmailSender.T("Message sent successfully!"), null, true);
                    txtSenderEmail.Text = "";
                    txtEmailSubject.Text = "";
                    txtEmailMessage.Text = "";
                }
                else
                {
                    // The link flag makes SetStatusText show its fixed download-link sentence in
                    // place of this text and gives it the long hide duration.
                    ShowStatusMessage(logOutput, null, true, true);
                    DiagnosticQueueService.QueueReport(envelope, out _);
                }
            }
            catch (Exception)
            {
                ShowStatusMessage(EmailSender.GetManualUpdateFailureMessage(), null, true, true);
                // The envelope built in the try block is out of scope here, so a fresh one is
                // built from the same trimmed inputs before queuing.
                DiagnosticQueueService.QueueReport(
                    DiagnosticReportService.BuildSupportEnvelope(senderEmail, subject, messageBody),
                    out _);
            }
            finally
            {
                // tempFilePath stays null when building or exporting the envelope threw, so there
                // is nothing to delete; errors while deleting are ignored.
                if (!string.IsNullOrEmpty(tempFilePath))
                {
                    try
                    {
                        if (System.IO.File.Exists(tempFilePath))
                        {
                            System.IO.File.Delete(tempFilePath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Runs on every path after the flag was set, including a thrown send, so the
                // button is always re-enabled.
                ResetSendingState();
            }
        }

        /// <summary>
        /// Checks the trimmed fields in order and stops at the first problem, showing its message
        /// and moving focus to that field. The sender address is optional: an empty one passes, but
        /// any text must parse as a mail address. Subject and body must not be blank.
        /// </summary>
        private bool ValidateSupportMessage(string senderEmail, string subject, string messageBody)
        {
            if (!string.IsNullOrWhiteSpace(senderEmail) && !MailAddress.TryCreate(senderEmail, out _))
            {
                ShowStatusMessage(EmailSender.T("Please enter a valid email address."), null, true);
                txtSenderEmail.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                ShowStatusMessage(EmailSender.T("Please enter a subject before sending."), null, true);
                txtEmailSubject.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(messageBody))
            {
                ShowStatusMessage(EmailSender.T("Please enter a message before sending."), null, true);
                txtEmailMessage.Focus();
                return false;
            }

            return true;
        }

        private void ResetSendingState()
        {
            isSendingEmail = false;
            if (btnSendSupportEmail != null)
            {
                btnSendSupportEmail.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a mailto URI with the subject and body escaped, appending the sender address to
        /// the body, and hands it to the shell; a failure to start a mail client is ignored.
        /// </summary>
        private void LaunchMailFallback(string subject, string messageBody, string senderEmail)
        {
            try
            {
                string fallbackBody = messageBody + "\n\nSender: " + senderEmail;
                string mailto = "mailto:support@product-site.example?subject=" + Uri.EscapeDataString(subject) +
                                "&body=" + Uri.EscapeDataString(fallbackBody);
                Process.Start(new ProcessStartInfo
                {
                    FileName = mailto,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stopping the timer first keeps an earlier countdown from hiding this new text. Removing
        /// the opacity animation drops any fade-out still running, so the new fade starts from
        /// zero.
        /// </summary>
        private void ShowStatusMessage(string message, Brush? brush = null, bool autoHide = true, bool includeManualDownloadLink = false)
        {
            if (txtEmailStatus == null)
            {
                return;
            }

            statusHideTimer.Stop();
            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, null);
            // The foreground is reset from the PrimaryForegroundBrush resource each time;
            // FindResource throws if that key is missing.
            txtEmailStatus.Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush");
            SetStatusText(txtEmailStatus, message, includeManualDownloadLink);
            txtEmailStatus.Visibility = Visibility.Visible;

            // Under reduce motion the text appears at full opacity at once, but auto-hide still
            // applies.
            if (reduceMotion)
            {
                txtEmailStatus.Opacity = 1;
                if (autoHide)
                {
                    // Messages with the download link stay longer: 12 s at speed 1, against 3 s
                    // for plain messages.
                    TimeSpan? duration = includeManualDownloadLink ? GetLongStatusHideDuration() : null;
                    StartStatusHideCountdown(duration);
                }
                return;
            }

            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, animation);

            if (autoHide)
            {
                TimeSpan? duration = includeManualDownloadLink ? GetLongStatusHideDuration() : null;
                StartStatusHideCountdown(duration);
            }
        }

        /// <summary>
        /// The timer is stopped before the null check, so a pending countdown is cancelled even
        /// without a text block. Opacity ends at 0 so the next fade-in starts from hidden.
        /// </summary>
        private void ClearStatusMessage()
        {
            statusHideTimer.Stop();

            if (txtEmailStatus == null)
            {
                return;
            }

            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, null);
            txtEmailStatus.Inlines.Clear();
            txtEmailStatus.Visibility = Visibility.Collapsed;
            txtEmailStatus.Opacity = 0;
        }

        /// <summary>
        /// Mirrors ShowStatusMessage for the update status line, with its own timer and no link
        /// variant; callers here always get the normal hide duration.
        /// </summary>
        private void ShowAboutUpdateStatus(string message, bool autoHide = true)
        {
            if (txtAboutUpdateStatus == null)
            {
                return;
            }

            aboutStatusHideTimer.Stop();
            txtAboutUpdateStatus.BeginAnimation(UIElement.OpacityProperty, null);
            txtAboutUpdateStatus.Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush");
            SetStatusText(txtAboutUpdateStatus, message, false);
            txtAboutUpdateStatus.Visibility = Visibility.Visible;

            if (reduceMotion)
            {
                txtAboutUpdateStatus.Opacity = 1;
                if (autoHide)
                {
                    StartAboutStatusHideCountdown();
                }
                return;
            }

            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            txtAboutUpdateStatus.BeginAnimation(UIElement.OpacityProperty, animation);

            if (autoHide)
            {
                StartAboutStatusHideCountdown();
            }
        }

        private void ClearAboutUpdateStatus()
        {
            aboutStatusHideTimer.Stop();

            if (txtAboutUpdateStatus == null)
            {
                return;
            }

            txtAboutUpdateStatus.BeginAnimation(UIElement.OpacityProperty, null);
            txtAboutUpdateStatus.Inlines.Clear();
            txtAboutUpdateStatus.Visibility = Visibility.Collapsed;
            txtAboutUpdateStatus.Opacity = 0;
        }

        /// <summary>
        /// When no duration is given, the normal auto-hide time is used.
        /// </summary>
        private void StartAboutStatusHideCountdown(TimeSpan? duration = null)
        {
            aboutStatusHideTimer.Interval = duration ?? GetAutoHideDuration();
            aboutStatusHideTimer.Start();
        }

        /// <summary>
        /// Replaces all inlines. With the link flag set, the block gets a fixed translated
        /// sentence, a hyperlink routed to Hyperlink_RequestNavigate and a closing period.
        /// Otherwise the message becomes a single run, and null is shown as empty.
        /// </summary>
        private void SetStatusText(TextBlock? textBlock, string message, bool includeManualDownloadLink)
        {
            if (textBlock == null)
            {
                return;
            }

            textBlock.Inlines.Clear();

            if (includeManualDownloadLink)
            {
                textBlock.Inlines.Add(new Run(EmailSender.T("Failed to send. Please download the latest update manually from ")));

                var hyperlink = new Hyperlink(new Run("product-site.example/download"))
                {
                    NavigateUri = new Uri("https://product-site.example/download"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush")
                };
                hyperlink.RequestNavigate += Hyperlink_RequestNavigate;
                textBlock.Inlines.Add(hyperlink);

                textBlock.Inlines.Add(new Run("."));
                return;
            }

            textBlock.Inlines.Add(new Run(message ?? string.Empty));
        }

        private void StartStatusHideCountdown(TimeSpan? duration = null)
        {
            statusHideTimer.Interval = duration ?? GetAutoHideDuration();
            statusHideTimer.Start();
        }

        /// <summary>
        /// Stopping first makes the timer one-shot. The fade-out has no From value, so it starts
        /// from the current opacity, and when it completes ClearStatusMessage collapses the line.
        /// </summary>
        private void StatusHideTimer_Tick(object? sender, EventArgs e)
        {
            statusHideTimer.Stop();

            if (reduceMotion)
            {
                ClearStatusMessage();
                return;
            }

            DoubleAnimation fadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) => ClearStatusMessage();
            txtEmailStatus.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Applies the same one-shot fade-and-clear as StatusHideTimer_Tick to the update status
        /// line.
        /// </summary>
        private void AboutStatusHideTimer_Tick(object? sender, EventArgs? e)
        {
            aboutStatusHideTimer.Stop();

            if (reduceMotion)
            {
                ClearAboutUpdateStatus();
                return;
            }

            DoubleAnimation fadeOut = new DoubleAnimation
            {
                To = 0,
                Duration = GetAnimationDuration(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) => ClearAboutUpdateStatus();
            txtAboutUpdateStatus.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Opens the manual download page through the shell; a failure to launch is ignored so the
        /// update flow carries on.
        /// </summary>
        private void OpenManualDownloadPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://product-site.example/download",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scales 3 s by speed and keeps the result within 2-6 s: speed 1 gives 3 s, speed 0.25
        /// gives 0.75 s raised to 2 s, and speed 3 gives 9 s capped at 6 s.
        /// </summary>
        private TimeSpan GetAutoHideDuration()
        {
            return TimeSpan.FromSeconds(Math.Clamp(3 * animationSpeed, 2, 6));
        }

        /// <summary>
        /// Scales 12 s by speed and keeps the result within 8-18 s: speed 1 gives 12 s, speed 0.5
        /// gives 6 s raised to 8 s, and speed 2 gives 24 s capped at 18 s.
        /// </summary>
        private TimeSpan GetLongStatusHideDuration()
        {
            return TimeSpan.FromSeconds(Math.Clamp(12 * animationSpeed, 8, 18));
        }

        /// <summary>
        /// Multiplies the base time by speed, so higher values slow animations down, and bounds it
        /// to 80-1500 ms. For example, 220 at speed 1 stays 220 ms, and at speed 0.25 it becomes 55
        /// ms raised to 80 ms. Reduce motion gives a zero duration.
        /// </summary>
        private Duration GetAnimationDuration(double baseMilliseconds)
        {
            if (reduceMotion)
            {
                return new Duration(TimeSpan.Zero);
            }

            double milliseconds = Math.Clamp(baseMilliseconds * animationSpeed, 80, 1500);
            return new Duration(TimeSpan.FromMilliseconds(milliseconds));
        }

        /// <summary>
        /// Returns the license type only when the app's license manager holds a valid license. No
        /// app, no license, an invalid license, a null type or any exception all yield Free.
        /// </summary>
        private string GetCurrentLicenseType()
        {
            try
            {
                if (Application.Current is App app && app.LicenseManager?.CurrentLicense != null && app.LicenseManager.CurrentLicense.IsValid)
                {
                    return app.LicenseManager.CurrentLicense.LicenseType ?? "Free";
                }
            }
            catch (Exception)
            {
            }

            return "Free";
        }

        /// <summary>
        /// Called from the constructor as async void, so it finishes on its own. A logo file beside
        /// the app is used straight away. Otherwise the logo is downloaded with a 5 s timeout,
        /// saved to that path for later runs and then shown. Any download or write failure leaves
        /// the logo as it was.
        /// </summary>
        private async void LoadVersionLogo()
        {
            string localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "assets", "logo.png");

            if (File.Exists(localPath))
            {
                SetLogoSource(localPath);
                return;
            }

            string url = "https://product-site.example/appimages/logo.png";

            // Nothing to load without a local image and no network connectivity
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return;
            }

            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(5);

                byte[] imageBytes = await httpClient.GetByteArrayAsync(url);

                // Creates the Resources/assets folder if needed, before the write.
                var directoryPath = Path.GetDirectoryName(localPath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                File.WriteAllBytes(localPath, imageBytes);

                SetLogoSource(localPath);
            }
            catch (Exception)
            {
                // Silently fail if download fails
            }
        }

        /// <summary>
        /// Invoke runs the update on the UI thread, whichever thread calls it. A missing file or a
        /// decode error hides the image rather than leaving an old one.
        /// </summary>
        private void SetLogoSource(string filePath)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    {
                        imgLogoVersion.Source = null;
                        imgLogoVersion.Visibility = Visibility.Collapsed;
                        return;
                    }

                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole file during EndInit so the file is not held open,
                    // IgnoreImageCache forces a fresh read after a download has overwritten it,
                    // and Freeze makes the bitmap immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.EndInit();
                    bitmap.Freeze();

                    imgLogoVersion.Source = bitmap;
                    imgLogoVersion.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    string _ = ex.InnerException?.Message ?? string.Empty;
                    imgLogoVersion.Source = null;
                    imgLogoVersion.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Raises CloseRequested and leaves the actual closing to subscribers.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the link through the shell and marks the event handled, so WPF does not attempt
        /// its own navigation.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            e.Handled = true;
        }

        /// <summary>
        /// Maps the button's Tag, lowercased so case does not matter, to one of three profile
        /// pages; any other tag, or a Tag that is not a string, opens nothing.
        /// </summary>
        private void SocialMedia_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string platform)
            {
                string url = platform.ToLower() switch
                {
                    "twitter" => "https://twitter.com/exampleapp",
                    "github" => "https://github.com/exampleapp",
                    "discord" => "https://discord.gg/exampleapp",
                    _ => string.Empty
                };

                if (!string.IsNullOrEmpty(url))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
            }
        }

        private void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.product-site.example/privacy",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Resets the About page to the top each time its scroll viewer loads.
        /// </summary>
        private void AboutScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ScrollViewer viewer)
            {
                viewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Runs before the tab switch, so the bitmap still shows the old tab's content. Clicking
        /// the already selected tab, or running with reduce motion, takes no snapshot. Keyboard
        /// switches never get one and only fade in.
        /// </summary>
        private void SupportTab_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (reduceMotion || sender is not TabItem tabItem || tabItem.IsSelected)
            {
                return;
            }

            pendingTabSnapshot = CaptureSupportTabsSnapshot();
        }

        private void SupportTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from any selector inside the tabs, so only changes
            // raised by the tab control itself are animated.
            if (!ReferenceEquals(e.OriginalSource, SupportTabs))
            {
                return;
            }

            if (!supportTabsInitialized)
            {
                return;
            }

            if (reduceMotion)
            {
                return;
            }

            if (SupportTabs?.SelectedItem is not TabItem selectedTab ||
                selectedTab.Content is not UIElement selectedContent)
            {
                return;
            }

            // Resets any tab being left to full opacity with no animation, so it is not found
            // half-faded when shown again.
            foreach (object removedItem in e.RemovedItems)
            {
                if (removedItem is TabItem removedTab &&
                    removedTab.Content is UIElement removedContent)
                {
                    removedContent.BeginAnimation(UIElement.OpacityProperty, null);
                    removedContent.Opacity = 1;
                }
            }

            // The snapshot is used once and then cleared. Each switch bumps the version that both
            // completion handlers compare against.
            BitmapSource? snapshot = pendingTabSnapshot;
            pendingTabSnapshot = null;
            int transitionVersion = ++supportTabTransitionVersion;

            selectedContent.BeginAnimation(UIElement.OpacityProperty, null);
            selectedContent.Opacity = 0;

            // When there is a snapshot, an image sized to the tab control shows the old view on
            // top and fades from 1 to 0 (320 ms at speed 1), so the old and new content crossfade.
            if (snapshot != null && SupportTabCrossfadeImage != null)
            {
                SupportTabCrossfadeImage.BeginAnimation(UIElement.OpacityProperty, null);
                SupportTabCrossfadeImage.Source = snapshot;
                SupportTabCrossfadeImage.Width = SupportTabs.ActualWidth;
                SupportTabCrossfadeImage.Height = SupportTabs.ActualHeight;
                SupportTabCrossfadeImage.Margin = new Thickness(0);
                SupportTabCrossfadeImage.Visibility = Visibility.Visible;
                SupportTabCrossfadeImage.Opacity = 1;

                DoubleAnimation fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = GetAnimationDuration(320),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // If a newer switch has reused the image, this stale handler leaves it alone.
                fadeOut.Completed += (_, _) =>
                {
                    if (transitionVersion != supportTabTransitionVersion)
                    {
                        return;
                    }

                    SupportTabCrossfadeImage.Source = null;
                    SupportTabCrossfadeImage.Visibility = Visibility.Collapsed;
                    SupportTabCrossfadeImage.Opacity = 0;
                };
                SupportTabCrossfadeImage.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }

            DoubleAnimation fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = GetAnimationDuration(320),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Pins the local value at 1 only if no later switch has started.
            fadeIn.Completed += (_, _) =>
            {
                if (transitionVersion == supportTabTransitionVersion)
                {
                    selectedContent.Opacity = 1;
                }
            };

            selectedContent.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Renders the tab control into a 96-dpi bitmap of its rounded-up actual size. If the
        /// control is at most one pixel wide or high, as before layout, or if rendering throws, the
        /// result is null and the switch only fades in.
        /// </summary>
        private BitmapSource? CaptureSupportTabsSnapshot()
        {
            try
            {
                if (SupportTabs == null)
                {
                    return null;
                }

                int width = Math.Max(1, (int)Math.Ceiling(SupportTabs.ActualWidth));
                int height = Math.Max(1, (int)Math.Ceiling(SupportTabs.ActualHeight));
                if (width <= 1 || height <= 1)
                {
                    return null;
                }

                // The bitmap is frozen so it can be held until the selection change uses it.
                RenderTargetBitmap bitmap = new RenderTargetBitmap(
                    width,
                    height,
                    96,
                    96,
                    PixelFormats.Pbgra32);
                bitmap.Render(SupportTabs);
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void LicenseTerms_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.product-site.example/license",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// As in SendEmail_Click, the flag and the disabled button block overlapping checks until
        /// the finally block clears them; finally also runs after the early return. The progress
        /// text stays until a result arrives. The callback passed to the app goes through
        /// Dispatcher.Invoke, so the status line is only touched on the UI thread.
        /// </summary>
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (isCheckingForUpdates)
            {
                return;
            }

            isCheckingForUpdates = true;
            if (btnCheckForUpdates != null)
            {
                btnCheckForUpdates.IsEnabled = false;
            }

            ShowAboutUpdateStatus(EmailSender.T("Checking for updates..."), autoHide: false);

            try
            {
                if (Application.Current is not App app)
                {
                    ShowAboutUpdateStatus(EmailSender.T("Unable to communicate with the update server."));
                    return;
                }

                var result = await app.CheckForUpdatesManuallyAsync(() =>
                {
                    Dispatcher.Invoke(() => ShowAboutUpdateStatus(EmailSender.T("Update available. Downloading..."), autoHide: false));
                });

                // NoUpdate auto-hides and UpdateStarted stays shown. UpdateFailed also opens the
                // download page, and any other status is reported as a server failure.
                switch (result.Status)
                {
                    case App.ManualUpdateCheckStatus.NoUpdate:
                        ShowAboutUpdateStatus(EmailSender.T("No new updates available."));
                        break;
                    case App.ManualUpdateCheckStatus.UpdateStarted:
                        ShowAboutUpdateStatus(EmailSender.T("Update available. Installing..."), autoHide: false);
                        break;
                    case App.ManualUpdateCheckStatus.UpdateFailed:
                        ShowAboutUpdateStatus(EmailSender.T("Update failed. Opening the manual download page..."));
                        OpenManualDownloadPage();
                        break;
                    default:
                        ShowAboutUpdateStatus(EmailSender.T("Unable to communicate with the update server."));
                        break;
                }
            }
            catch (Exception)
            {
                ShowAboutUpdateStatus(EmailSender.T("Unable to communicate with the update server."));
            }
            finally
            {
                isCheckingForUpdates = false;
                if (btnCheckForUpdates != null)
                {
                    btnCheckForUpdates.IsEnabled = true;
                }
            }
        }
    }
}
