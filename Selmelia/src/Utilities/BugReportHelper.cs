/*
 * Shows modal WPF popups that offer to send a diagnostic report after a conversion failure or a
 * license activation failure, and quietly queues a report when a retried conversion succeeds. Each
 * popup builds its window, text and buttons in code and fades and zooms in on Loaded. On Send, a
 * popup builds an envelope through DiagnosticReportService, writes it to a temporary text file,
 * and attaches that file (plus any original inputs chosen for conversions). It then hands both to
 * SubmitDiagnosticEnvelopeAsync, which tries EmailSender first and falls back to
 * DiagnosticQueueService when sending fails or throws. The popup then shows either a thank-you or
 * a manual download message. The private helpers format plain-text reports and path diagnostics
 * that shorten paths to root, parent folder and file name, and each popup keeps its own controls
 * in closures rather than in shared state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Diagnostics;
using Selmelia.Modules;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Static, so callers need no instance; each public entry point catches its own exceptions, so
    /// report handling does not surface an error to the caller.
    /// </summary>
    public static class BugReportHelper
    {
        /// <summary>
        /// Looks the key up in LocalizationManager and runs string.Format only when arguments are
        /// passed, so T("Close") returns the translation untouched rather than parsing it as a
        /// format string, while T("{0} files", 3) formats it with 3.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            return args != null && args.Length != 0 ? string.Format(translated, args) : translated;
        }

        /// <summary>
        /// Checks if a failure should show the bug report popup.
        /// Skip showing popup for "Source file unavailable" issues as these are
        /// external issues where the source has been moved/deleted/is unreadable.
        /// </summary>
        private static bool IsSourceUnavailableFailure((string FileName, string ErrorLog, string InputPath, string OutputFormat, string OutputPath) failedFile)
        {
            // A null log becomes empty so the IndexOf checks cannot throw; an empty log matches
            // none of the patterns below and ends in false.
            string errorLog = failedFile.ErrorLog ?? string.Empty;
            // Check error log patterns
            if (errorLog.IndexOf("source file is unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorLog.IndexOf("source unavailable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorLog.IndexOf("input file was not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                errorLog.IndexOf("input file not found", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Any of these four phrases, in any letter case, marks the failure as a missing
                // source whether or not the input path exists now.
                return true;
            }
            
            // Check if generic "file not found" with inputPath that doesn't exist
            if (errorLog.IndexOf("file not found", StringComparison.OrdinalIgnoreCase) >= 0 &&
                !File.Exists(failedFile.InputPath ?? string.Empty))
            {
                // The generic phrase counts only when the input is also gone at this moment, so a
                // log saying "Output file not found" with the input still on disk returns false
                // and keeps the popup; a null InputPath is checked as an empty string, which
                // File.Exists reports as false, so it counts as missing.
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Shows a popup asking whether the user wants to send a bug report
        /// when a conversion failure occurs.
        /// </summary>
        /// <param name="ownerElement">Element used to find the owner window</param>
        /// <param name="failedFiles">List of failed files with error logs, input paths,
        /// output formats and output paths.</param>
        public static void ShowConversionFailurePopup(
            FrameworkElement ownerElement,
            List<(string FileName, string ErrorLog, string InputPath, string OutputFormat, string OutputPath)> failedFiles)
        {
            try
            {
                // Filtering reassigns the parameter itself, so the Send handler below captures and
                // reports only the failures that passed; a null list stays null through the ?.
                // chain.
                failedFiles = failedFiles?
                    .Where(failedFile => !IsSourceUnavailableFailure(failedFile))
                    .ToList();

                // Don't show popup if all failures are due to source files being moved/deleted
                if (failedFiles == null || failedFiles.Count == 0)
                {
                    // Nothing is shown when the list was null, empty, or made up entirely of
                    // missing-source failures.
                    return;
                }
                // Get owner window
                var ownerWindow = Window.GetWindow(ownerElement);

                // Create popup window
                var popupWindow = new Window
                {
                    Owner = ownerWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Width = 600,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                // The window above starts at Opacity 0 and uses AllowsTransparency, which WPF
                // permits only with WindowStyle.None, so it stays invisible until the Loaded
                // animation runs; the grid's 20-unit margin leaves transparent room around the
                // rounded border, and the grid carries the scale transform.
                var grid = new Grid()
                {
                    Margin = new Thickness(20)
                };

                // FindResource throws when a key is missing from the application resources; such
                // an exception is swallowed by the outer catch and no popup appears.
                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                // Holds the prompt, the checkbox and the button row top to bottom, in the order
                // they are added further down.
                var stackPanel = new StackPanel()
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                // Create TextBlock for the prompt
                var textBlock = new TextBlock()
                {
                    Text = T("Something went wrong during conversion. Would you like to send a bug report?"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                // Create optional checkbox for including the failed file
                var chkIncludeFile = new CheckBox
                {
                    Content = T("Include original file(s)"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsChecked = false // Unchecked by default
                };

                // Create button panel
                var buttonPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Close only fades the window out; nothing is sent or queued.
                var noButton = new Button()
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                // Disabled during a send and re-enabled only on failure, so it raises no clicks
                // while a send is running.
                var sendReportButton = new Button()
                {
                    Content = T("Send Report"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 100,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                // Add event handlers with fade animations
                noButton.Click += (s, e) =>
                {
                    // Closing from Completed lets the 150 ms fade finish first; the caller blocked
                    // in ShowDialog resumes only after this Close.
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                };

                // Helper function to animate text change with fade
                async Task AnimateTextChange(string newText)
                {
                    // Setting the text through Inlines rather than Text also removes the hyperlink
                    // left by an earlier failure message.
                    await AnimateTextChangeWithAction(() => SetTextBlockText(textBlock, newText));
                }

                // Helper function to animate text change with action
                async Task AnimateTextChangeWithAction(Action updateContent)
                {
                    // Fade out
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    textBlock.BeginAnimation(TextBlock.OpacityProperty, fadeOut);
                    // The delay matches the fade duration, so the content swap happens once the
                    // text is fully transparent; the timing is kept by the delay, not by the
                    // animation's Completed event.
                    await Task.Delay(150);

                    // Update text
                    updateContent?.Invoke();

                    // Fade in
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                    // The fade-in is started but not awaited, so callers continue while the new
                    // text is still appearing.
                    textBlock.BeginAnimation(TextBlock.OpacityProperty, fadeIn);
                }

                // Runs on the UI thread, and each await resumes there, so the controls can be
                // touched directly after every await.
                sendReportButton.Click += async (s, e) =>
                {
                    // Disable button while sending
                    sendReportButton.IsEnabled = false;

                    // Animate to "Sending..." message
                    await AnimateTextChange(T("Sending report..."));

                    // Declared before the try so the finally block can delete the file even when
                    // building or sending throws partway.
                    string? tempReportPath = null;

                    try
                    {
                        // Build bug report file
                        var tempReport = DiagnosticReportService.BuildConversionFailureEnvelope(failedFiles);
                        // The envelope is written to a temporary text file tagged bug_report; that
                        // file becomes the first attachment and is removed in finally, whatever
                        // the outcome.
                        tempReportPath = DiagnosticReportService.ExportEnvelopeToTextFile(tempReport, "bug_report");

                        // Optionally attach the original file(s) if the user chose to include them.
                        var attachmentSelection = chkIncludeFile.IsChecked == true
                            ? DiagnosticReportService.CollectOptionalOriginalFileAttachments(failedFiles.Select(f => f.InputPath))
                            : new DiagnosticAttachmentSelection();
                        // The report file comes first, followed by any original inputs the
                        // selection returned; with the box unchecked, the empty selection adds
                        // nothing.
                        var attachments = new List<string> { tempReportPath };
                        attachments.AddRange(attachmentSelection.Attachments);

                        // Send report (queued locally on failure)
                        var (success, _) = await SubmitDiagnosticEnvelopeAsync(tempReport, attachments, queueOnFailure: true);

                        // The message part of the result is discarded and only success picks the
                        // branch, so a failed send that was queued locally still lands in the else
                        // branch.
                        if (success)
                        {
                            // Show success - animate to "Report sent successfully!" message
                            var successText = T("Report sent successfully! Thank you.");
                            if (!string.IsNullOrWhiteSpace(attachmentSelection.StatusMessage))
                            {
                                // When the selection carries a status message it follows the
                                // thank-you text after a space, e.g. "Report sent successfully!
                                // Thank you. " plus that message.
                                successText = $"{successText} {attachmentSelection.StatusMessage}";
                            }
                            await AnimateTextChange(successText);

                            // Wait longer to let user see the success message
                            await Task.Delay(2000);

                            // Close popup with fade animation
                            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                            fadeOut.Completed += (s1, e1) => popupWindow.Close();
                            // After two seconds of success text the window fades over 150 ms and
                            // closes, which ends ShowDialog.
                            popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                        }
                        else
                        {
                            // Show failure - animate to manual download message
                            await AnimateTextChangeWithAction(() =>
                            {
                                // Replaces the prompt with text that contains a clickable link
                                // rather than a plain string, which is why the action overload is
                                // used instead of AnimateTextChange.
                                SetManualDownloadFailureMessage(textBlock);
                            });

                            // Re-enabling lets the user retry; a retry builds a new envelope and a
                            // new temporary file.
                            sendReportButton.IsEnabled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Show failure - animate to manual download message
                        await AnimateTextChangeWithAction(() =>
                        {
                            // Gives the same result on screen as a returned failure, so an
                            // exception and a rejected send look alike to the user.
                            SetManualDownloadFailureMessage(textBlock);
                        });

                        sendReportButton.IsEnabled = true;
                        // Discard assignment; the exception detail is neither shown nor recorded
                        // here.
                        _ = ex;
                    }
                    finally
                    {
                        // Clean up temporary report file
                        if (tempReportPath != null)
                        {
                            try
                            {
                                // Delete errors are swallowed so cleanup cannot replace the
                                // message already shown; any locally queued copy is the envelope
                                // itself, not this file.
                                File.Delete(tempReportPath);
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                    }
                };

                // The visual tree is assembled from the inside out: buttons into their row, then
                // text, checkbox and row into the stack, the stack into the border, the border
                // into the grid, and the grid as window content.
                buttonPanel.Children.Add(noButton);
                buttonPanel.Children.Add(sendReportButton);
                stackPanel.Children.Add(textBlock);
                stackPanel.Children.Add(chkIncludeFile);
                stackPanel.Children.Add(buttonPanel);
                border.Child = stackPanel;
                grid.Children.Add(border);
                popupWindow.Content = grid;

                // ==============================
                // === ANIMATION (Fade-In Only) ===
                // ==============================
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                grid.RenderTransform = scaleTransform;
                // Origin 0.5,0.5 makes the 0.9-to-1 zoom grow from the center instead of the
                // top-left corner.
                grid.RenderTransformOrigin = new Point(0.5, 0.5);

                // Starts once the window is loaded; the fade and both scale axes share the 200 ms
                // duration.
                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    // One animation object drives both ScaleX and ScaleY, keeping the two axes in
                    // step.
                    var zoomIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, zoomIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, zoomIn);
                };

                // Blocks until one of the fade-out handlers calls Close; the async send handler
                // keeps running inside the dialog's message loop meanwhile.
                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
                // Don't show error - silent failure for bug report popup
            }
        }

        /// <summary>
        /// Shows a popup asking whether user wants to send a license error report.
        /// Used when license activation/validation fails.
        /// </summary>
        /// <param name="ownerElement">Element used to find the owner window</param>
        /// <param name="errorMessage">The license error message</param>
        /// <param name="licenseKey">The license key that failed</param>
        public static void ShowLicenseErrorReportPopup(FrameworkElement ownerElement, string errorMessage, string licenseKey)
        {
            // Builds the same window, styling and animations as the conversion popup, without the
            // include-file checkbox and with a license-specific envelope.
            try
            {
                // Get owner window
                var ownerWindow = Window.GetWindow(ownerElement);

                // Create popup window
                var popupWindow = new Window
                {
                    Owner = ownerWindow,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Width = 600,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Opacity = 0,
                    Topmost = false
                };

                var grid = new Grid()
                {
                    Margin = new Thickness(20)
                };

                var border = new AnimatedPopupBorder
                {
                    CornerRadius = new CornerRadius(20),
                    BorderThickness = new Thickness(1),
                    Background = (Brush)Application.Current.FindResource("PopupBackgroundBrush"),
                    BorderBrush = (Brush)Application.Current.FindResource("NavigationItemHoverBrush"),
                    Padding = new Thickness(15)
                };

                var stackPanel = new StackPanel()
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10)
                };

                // Create TextBlock for the prompt
                var textBlock = new TextBlock()
                {
                    Text = T("Something went wrong with license activation. Would you like to send a bug report?"),
                    Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush"),
                    FontSize = 16,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                // Create button panel
                var buttonPanel = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var noButton = new Button()
                {
                    Content = T("Close"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 80,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                var sendReportButton = new Button()
                {
                    Content = T("Send Report"),
                    Style = (Style)Application.Current.FindResource("ModernButtonStyle"),
                    Width = 100,
                    Height = 30,
                    Margin = new Thickness(5)
                };

                // Add event handlers with fade animations
                noButton.Click += (s, e) =>
                {
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    fadeOut.Completed += (s1, e1) => popupWindow.Close();
                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                };

                // Helper function to animate text change with fade
                async Task AnimateTextChange(string newText)
                {
                    await AnimateTextChangeWithAction(() => SetTextBlockText(textBlock, newText));
                }

                // Helper function to animate text change with action
                async Task AnimateTextChangeWithAction(Action updateContent)
                {
                    // Fade out
                    var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                    textBlock.BeginAnimation(TextBlock.OpacityProperty, fadeOut);
                    await Task.Delay(150);

                    // Update text
                    updateContent?.Invoke();

                    // Fade in
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150));
                    textBlock.BeginAnimation(TextBlock.OpacityProperty, fadeIn);
                }

                // Captures errorMessage and licenseKey, so each click builds a fresh envelope from
                // the same values.
                sendReportButton.Click += async (s, e) =>
                {
                    // Disable button while sending
                    sendReportButton.IsEnabled = false;

                    // Animate to "Sending..." message
                    await AnimateTextChange(T("Sending report..."));

                    string? tempReportPath = null;

                    try
                    {
                        // Build license error report file
                        var tempReport = DiagnosticReportService.BuildLicenseFailureEnvelope(errorMessage, licenseKey);

                        // Tagged license_report; only this file is attached, since this popup has
                        // no option for original files.
                        tempReportPath = DiagnosticReportService.ExportEnvelopeToTextFile(tempReport, "license_report");

                        // Prepare attachment (report only, no source files)
                        var attachments = new List<string> { tempReportPath };

                        // Send report (queued locally on failure)
                        var (success, _) = await SubmitDiagnosticEnvelopeAsync(tempReport, attachments, queueOnFailure: true);

                        // Unlike the conversion popup, no selection status is appended to the
                        // success text.
                        if (success)
                        {
                            // Show success - animate to "Report sent successfully!" message
                            await AnimateTextChange(T("Report sent successfully! Thank you."));

                            // Wait longer to let user see the success message
                            await Task.Delay(2000);

                            // Close popup with fade animation
                            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
                            fadeOut.Completed += (s1, e1) => popupWindow.Close();
                            popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);
                        }
                        else
                        {
                            // Show failure - animate to manual download message
                            await AnimateTextChangeWithAction(() =>
                            {
                                SetManualDownloadFailureMessage(textBlock);
                            });

                            sendReportButton.IsEnabled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Show failure - animate to manual download message
                        await AnimateTextChangeWithAction(() =>
                        {
                            SetManualDownloadFailureMessage(textBlock);
                        });

                        sendReportButton.IsEnabled = true;
                        _ = ex;
                    }
                    finally
                    {
                        // Clean up temporary report file
                        if (tempReportPath != null)
                        {
                            try
                            {
                                // Removed after the send or queue attempt; delete failures are
                                // ignored.
                                File.Delete(tempReportPath);
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                    }
                };

                buttonPanel.Children.Add(noButton);
                buttonPanel.Children.Add(sendReportButton);
                stackPanel.Children.Add(textBlock);
                stackPanel.Children.Add(buttonPanel);
                border.Child = stackPanel;
                grid.Children.Add(border);
                popupWindow.Content = grid;

                // ==============================
                // === ANIMATION (Fade-In Only) ===
                // ==============================
                var scaleTransform = new ScaleTransform(0.9, 0.9);
                grid.RenderTransform = scaleTransform;
                grid.RenderTransformOrigin = new Point(0.5, 0.5);

                popupWindow.Loaded += (s, e) =>
                {
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                    var zoomIn = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

                    popupWindow.BeginAnimation(Window.OpacityProperty, fadeIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, zoomIn);
                    scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, zoomIn);
                };

                popupWindow.ShowDialog();
            }
            catch (Exception)
            {
                // Don't show error - silent failure for license report popup
            }
        }

        /// <summary>
        /// Builds a detailed conversion failure report.
        /// </summary>
        private static string BuildConversionReportFile(List<(string FileName, string ErrorLog, string InputPath, string OutputFormat, string OutputPath)> failedFiles)
        {
            // The name carries local time to the second, so two reports written within the same
            // second share a path and the second write replaces the first.
            var reportPath = Path.Combine(Path.GetTempPath(), $"bug_report_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("Selmelia Conversion Failure Report");
            sb.AppendLine("========================================");
            // The system details come from DiagnosticReportService through GetSystemInfo and sit
            // between the banner lines.
            sb.AppendLine(GetSystemInfo());
            sb.AppendLine("========================================");
            sb.AppendLine();

            for (int i = 0; i < failedFiles.Count; i++)
            {
                var failedFile = failedFiles[i];
                // Numbering starts at 1 for readers, e.g. i = 0 prints "--- File 1 ---".
                sb.AppendLine($"--- File {i + 1} ---");
                sb.AppendLine($"File Name: {failedFile.FileName}");
                string conversionExtension = string.Empty;
                try
                {
                    // Path.GetExtension keeps the leading dot, so an input ending in .heic with
                    // OutputFormat png prints "Conversion: .heic -> .png"; a null input prints
                    // nothing before the arrow.
                    conversionExtension = Path.GetExtension(failedFile.InputPath);
                }
                catch
                {
                    // Path is user-controlled; a malformed value must not block report building.
                }
                sb.AppendLine($"Conversion: {conversionExtension} -> .{failedFile.OutputFormat}");
                // Paths go into the report as previews, lengths and existence flags rather than as
                // full paths.
                AppendSanitizedPathDiagnostics(sb, failedFile.FileName, failedFile.InputPath, failedFile.OutputFormat, failedFile.OutputPath);
                sb.AppendLine("Error Log:");
                // The raw log goes through DescribeErrorLog together with both paths instead of
                // being appended as is.
                sb.AppendLine(DiagnosticReportService.DescribeErrorLog(
                    failedFile.ErrorLog,
                    failedFile.InputPath,
                    failedFile.OutputPath));
                sb.AppendLine("------------------------------------------");
                sb.AppendLine();
            }

            // Written as UTF-8 to the temp folder; nothing here deletes the file, and it remains
            // until whoever holds the returned path removes it.
            File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
            return reportPath;
        }

        private static void AppendSanitizedPathDiagnostics(
            StringBuilder sb,
            string fileName,
            string inputPath,
            string outputFormat,
            string outputPath)
        {
            // Input lines never include directory state and output lines do; when no output path
            // was captured, a projected name built from file name and format takes its place.
            sb.AppendLine("Path Diagnostics:");
            AppendSinglePathDiagnostics(sb, "Input", inputPath, includeDirectoryState: false);

            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                AppendSinglePathDiagnostics(sb, "Output", outputPath, includeDirectoryState: true);
            }
            else
            {
                // The projected name and its character count are printed in place of the missing
                // output path details.
                var projectedOutputName = BuildProjectedOutputName(fileName, outputFormat);
                sb.AppendLine("  Output Preview: (not captured by this conversion flow)");
                sb.AppendLine($"  Projected Output Name: {projectedOutputName}");
                sb.AppendLine($"  Projected Output Name Length: {projectedOutputName.Length}");
            }

            sb.AppendLine();
        }

        private static void AppendSinglePathDiagnostics(StringBuilder sb, string label, string path, bool includeDirectoryState)
        {
            // A null or blank path prints a single "not available" line and skips all later
            // checks.
            if (string.IsNullOrWhiteSpace(path))
            {
                sb.AppendLine($"  {label} Preview: (not available)");
                return;
            }

            // Computed before the try because BuildSanitizedPathPreview catches its own errors and
            // returns "(unavailable)".
            string pathPreview = BuildSanitizedPathPreview(path);
            string? directoryPath = null;
            bool directoryExists = false;
            bool directoryWritable = false;

            try
            {
                directoryPath = Path.GetDirectoryName(path);
                // A blank directory part, as for a bare file name, counts as not existing, so no
                // write probe runs.
                directoryExists = !string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(directoryPath);
                if (includeDirectoryState && directoryExists)
                {
                    // The probe creates and deletes a real file, so it runs only for output paths
                    // whose directory already exists.
                    directoryWritable = CanWriteToDirectory(directoryPath!);
                }
            }
            catch (Exception)
            {
                // Keep diagnostics panel resilient to malformed user/system paths.
            }

            // The flags keep their false defaults when the try above threw, so a malformed path
            // prints as a missing, unwritable directory.
            sb.AppendLine($"  {label} Preview: {pathPreview}");
            sb.AppendLine($"  {label} Path Length: {path.Length}");
            sb.AppendLine($"  {label} File Name Length: {Path.GetFileName(path).Length}");
            // Reflects the file at report time, which can differ from its state when the
            // conversion ran.
            sb.AppendLine($"  {label} Exists Now: {File.Exists(path)}");
            if (includeDirectoryState)
            {
                sb.AppendLine($"  {label} Directory Exists Now: {directoryExists}");
                sb.AppendLine($"  {label} Directory Writable Now: {directoryWritable}");
            }
        }

        private static string BuildProjectedOutputName(string fileName, string outputFormat)
        {
            // Example: fileName "photo.heic" with outputFormat " .PNG " gives "photo" and, after
            // Trim and TrimStart, "PNG", so the result is "photo.PNG"; blank values fall back to
            // "UnknownFile" and "converted".
            string safeBaseName = string.IsNullOrWhiteSpace(fileName)
                ? "UnknownFile"
                : Path.GetFileNameWithoutExtension(fileName);
            string safeFormat = string.IsNullOrWhiteSpace(outputFormat)
                ? "converted"
                : outputFormat.Trim().TrimStart('.');

            return $"{safeBaseName}.{safeFormat}";
        }

        private static string BuildSanitizedPathPreview(string path)
        {
            // Preserve useful context (drive + parent folder + file) without exposing full user paths.
            try
            {
                // GetFullPath resolves a relative path against the current directory first, so
                // relative inputs also get a root; a path it rejects throws into the catch.
                string normalized = Path.GetFullPath(path);
                string root = Path.GetPathRoot(normalized) ?? string.Empty;
                string fileName = Path.GetFileName(normalized);
                string? parentDirectory = Path.GetDirectoryName(normalized);

                if (string.IsNullOrWhiteSpace(parentDirectory))
                {
                    // Only the file name is returned when there is no parent directory part.
                    return fileName;
                }

                string parentName = new DirectoryInfo(parentDirectory).Name;
                if (string.IsNullOrWhiteSpace(parentName))
                {
                    return $"{root}...\\{fileName}";
                }

                // Example: D:\Work\Scans\page.tif becomes D:\...\Scans\page.tif, keeping drive,
                // parent folder and file name and hiding the folders in between.
                return $"{root}...\\{parentName}\\{fileName}";
            }
            catch
            {
                // Any failure yields this fixed marker instead of the raw path.
                return "(unavailable)";
            }
        }

        private static bool CanWriteToDirectory(string directoryPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                {
                    return false;
                }

                // A GUID in N format (32 hex digits, no dashes) keeps the probe name from clashing
                // with existing files or with other probes.
                string probePath = Path.Combine(directoryPath, $".selmelia_bugreport_write_test_{Guid.NewGuid():N}.tmp");
                // The using block closes the handle at once so the following delete is not blocked
                // by an open stream.
                using (File.Create(probePath))
                {
                }

                File.Delete(probePath);
                return true;
            }
            catch
            {
                // Any error, including access denied on create or delete, is reported as not
                // writable.
                return false;
            }
        }

        private static string BuildLicenseReportFile(string errorMessage, string licenseKey)
        {
            // Uses the same second-level timestamp naming as the conversion report; the masking
            // below keeps 4 characters from each end only for keys longer than 8, e.g.
            // ABCD-1234-WXYZ prints ABCD...WXYZ, while keys of 8 characters or fewer print
            // unmasked and a null or empty key prints N/A.
            var reportPath = Path.Combine(Path.GetTempPath(), $"license_report_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            // Mask license key (show first 4 and last 4 chars only)
            string maskedKey = string.IsNullOrEmpty(licenseKey)
                ? "N/A"
                : licenseKey.Length > 8
                    ? licenseKey.Substring(0, 4) + "..." + licenseKey.Substring(licenseKey.Length - 4)
                    : licenseKey;

            // Get machine ID for reference
            string machineId;
            try
            {
                // A failure to read the machine ID is recorded as text instead of stopping the
                // report.
                machineId = MachineIdentifier.GetMachineId();
            }
            catch
            {
                machineId = "Unable to retrieve";
            }

            // Truncate machine ID if too long
            string truncatedMachineId = machineId.Length > 16
                ? machineId.Substring(0, 16) + "..."
                : machineId;

            // An ID longer than 16 characters was cut above to its first 16 plus "...", so a
            // 20-character ID prints as 19 characters.
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("Selmelia License Activation Failure Report");
            sb.AppendLine("========================================");
            sb.AppendLine(GetSystemInfo());
            sb.AppendLine($"Machine ID: {truncatedMachineId}");
            sb.AppendLine($"License Key: {maskedKey}");
            sb.AppendLine("========================================");
            sb.AppendLine();
            sb.AppendLine("Error Details:");
            // A null message prints a placeholder line instead.
            sb.AppendLine(errorMessage ?? "(no error details)");
            sb.AppendLine();

            File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
            return reportPath;
        }

        /// <summary>
        /// Silently queues a diagnostic report when a conversion succeeds on retry.
        /// This helps track compatibility issues without interrupting the user.
        /// </summary>
        public static Task SendSilentRepairReportAsync(
            string fileName,
            string inputPath,
            string outputFormat,
            RetryConversionResult retryResult)
        {
            // Nothing is sent here: the envelope goes straight to DiagnosticQueueService, and its
            // result and out value are ignored.
            try
            {
                var envelope = DiagnosticReportService.BuildRetrySuccessEnvelope(
                    fileName,
                    inputPath,
                    outputFormat,
                    retryResult);
                DiagnosticQueueService.QueueReport(envelope, out _);
            }
            catch (Exception)
            {
                // Silent failure - don't interrupt user
            }

            // All the work above is synchronous; a completed task is returned so callers can still
            // await the call.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Collects system information for the bug report.
        /// Delegates to DiagnosticReportService.
        /// </summary>
        internal static string GetSystemInfo() => DiagnosticReportService.GetSystemInfoBlock();

        /// <summary>
        /// Safely sets the text content of a TextBlock, clearing inlines first.
        /// </summary>
        private static void SetTextBlockText(TextBlock textBlock, string text)
        {
            // A null TextBlock is a no-op.
            if (textBlock == null) return;
            // Clearing Inlines drops any hyperlink added by SetManualDownloadFailureMessage; a
            // null text shows as empty.
            textBlock.Inlines.Clear();
            textBlock.Inlines.Add(new Run(text ?? string.Empty));
        }

        private static void SetManualDownloadFailureMessage(TextBlock textBlock)
        {
            if (textBlock == null) return;
            textBlock.Inlines.Clear();
            // Built from three inlines (the translated sentence, a hyperlink and a closing
            // period), so the link sits inside the sentence.
            textBlock.Inlines.Add(new Run(T("Failed to send. Please download the latest update manually from ")));
            var link = new Hyperlink(new Run("downloads.example/download"))
            {
                NavigateUri = new Uri("https://downloads.example/download")
            };
            link.Foreground = (Brush)Application.Current.FindResource("PrimaryForegroundBrush");
            // A Hyperlink in a plain window does not navigate on its own, so this static handler
            // opens the address; the subscription belongs to this new Hyperlink, which the next
            // Clear removes from the text.
            link.RequestNavigate += ManualDownloadHyperlink_RequestNavigate;
            textBlock.Inlines.Add(link);
            textBlock.Inlines.Add(new Run("."));
        }

        private static void ManualDownloadHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute set to true hands the URI to the shell so the default browser
                // opens it; on .NET Core its default is false, under which starting a URL fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Marked handled only when the process start succeeded.
                e.Handled = true;
            }
            catch (Exception)
            {
                // Ignore - user can still copy the URL manually
            }
        }

        private static async Task<(bool Success, string Message)> SubmitDiagnosticEnvelopeAsync(
            DiagnosticEnvelope? envelope,
            List<string> attachments,
            bool queueOnFailure)
        {
            try
            {
                // EmailSender is tried first, and its Message is read only when sending failed.
                var result = await EmailSender.SendDiagnosticEnvelopeAsync(envelope, attachments);
                if (result.Success)
                    return (true, string.Empty);

                var suffix = string.Empty;
                // Queuing is attempted only when requested and when an envelope exists, and the
                // suffix is added only if QueueReport returned true, e.g. a rejected send that
                // queued gives (false, message + " Diagnostic saved locally.").
                if (queueOnFailure && envelope != null && DiagnosticQueueService.QueueReport(envelope, out _))
                {
                    suffix = " " + T("Diagnostic saved locally.");
                }

                // A null message from the sender is replaced by the generic manual-update text.
                return (false, (result.Message ?? EmailSender.GetManualUpdateFailureMessage()) + suffix);
            }
            catch
            {
                // An exception from the sender takes the same queue-then-report path but uses the
                // generic text, since there is no result message to show.
                var suffix = string.Empty;
                if (queueOnFailure && envelope != null && DiagnosticQueueService.QueueReport(envelope, out _))
                {
                    suffix = " " + T("Diagnostic saved locally.");
                }

                return (false, EmailSender.GetManualUpdateFailureMessage() + suffix);
            }
        }
    }
}
