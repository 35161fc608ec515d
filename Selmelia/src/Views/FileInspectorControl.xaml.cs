/*
 * Lets the user pick one file, by drag and drop or a browse dialog, and inspects it with
 * FileInspector.InspectAsync. The result is shown as a detection banner, a list of name/value
 * rows, and optional text and hex previews. LoadFileAsync wraps each inspection in SetBusy. Its
 * _isBusy flag makes drags, drops and browse clicks do nothing while an inspection is running. The
 * most recent report stays in _report, so the copy button can rebuild the same rows as plain text.
 * Every visible string passes through T, which translates a key and then fills in any format
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Selmelia.Modules;
using Selmelia.Modules.FileInspection;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>One-shot inspection of a single file: MIME type, extension match,
    /// encoding and entropy heuristics.</summary>
    public partial class FileInspectorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Replaced on every inspection that returns, even one whose report is not valid. Read by
        /// the copy handler and by SetBusy.
        /// </summary>
        private FileInspectionReport? _report;
        /// <summary>
        /// Set only through SetBusy. The drag, drop and browse handlers check it so that a second
        /// inspection cannot start while one is running.
        /// </summary>
        private bool _isBusy;

        public FileInspectorControl()
        {
            InitializeComponent();
        }

        public void UpdateDefaultFormat()
        {
        }

        #region Drag & drop / browse

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only when the control is idle and the data carries a file-drop
            // list. Anything else gets None.
            e.Effects = !_isBusy && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private async void DropZone_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (_isBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // A drop can carry several paths, but only the first non-null one that exists as a
            // file is inspected. File.Exists is false for directories, so dropped folders are
            // skipped.
            if (e.Data.GetData(DataFormats.FileDrop) is string?[] paths)
            {
                var firstFile = paths.FirstOrDefault(p => p != null && System.IO.File.Exists(p));
                if (firstFile != null)
                    await LoadFileAsync(firstFile);
            }
        }

        private async void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            var dialog = new OpenFileDialog
            {
                Title = T("Select a file to inspect"),
                Filter = $"{T("All files")}|*.*"
            };
            // ShowDialog returns bool?, so comparing with true treats both cancel (false) and null
            // as no choice.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
                await LoadFileAsync(dialog.FileName);
        }
        #endregion

        private async System.Threading.Tasks.Task LoadFileAsync(string filePath)
        {
            // Runs before the await, so browsing and copying are disabled and the status is shown
            // while the inspection runs.
            SetBusy(true, T("Inspecting file..."));

            try
            {
                var report = await FileInspector.InspectAsync(filePath);
                _report = report;

                // For an invalid report the panels are not refreshed. Only the status line shows
                // the error, or a fallback message if there is none.
                if (!report.IsValid)
                {
                    SetStatusText(report.ErrorMessage ?? T("Could not read this file."));
                    return;
                }

                ShowReport(report);
                SetStatusText(string.Empty);
            }
            catch (Exception ex)
            {
                SetStatusText(ex.Message);
            }
            finally
            {
                // Runs after success, after the early return for an invalid report, and after an
                // exception. The controls are always re-enabled.
                SetBusy(false);
            }
        }

        private void ShowReport(FileInspectionReport report)
        {
            // True until the first report is shown, because until then the report area is still
            // hidden.
            var first = ReportScroll.Visibility != Visibility.Visible;
            txtDropHint.Text = report.FilePath;

            // A local function, so the same filling code can run directly or be handed to FadeSwap
            // as a callback.
            void Fill()
            {
                UpdateDetectionBanner(report);
                OverviewList.ItemsSource = BuildOverviewRows(report);

                var hasText = report.IsText && !string.IsNullOrEmpty(report.TextPreview);
                TextPreviewSection.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
                if (hasText)
                    txtTextPreview.Text = report.TextPreview;

                var hasHex = !string.IsNullOrEmpty(report.HexPreview);
                HexPreviewSection.Visibility = hasHex ? Visibility.Visible : Visibility.Collapsed;
                if (hasHex)
                    txtHexPreview.Text = report.HexPreview;
            }

            // The first report replaces the placeholder and fades in. Later reports go through
            // FadeSwap with Fill.
            if (first)
            {
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                ReportScroll.Visibility = Visibility.Visible;
                Fill();
                ToolAnimations.FadeIn(ReportScroll, 220d);
            }
            else
            {
                ToolAnimations.FadeSwap(ReportScroll, Fill, 130d, 200d);
            }

            btnCopyReport.IsEnabled = true;
        }

        private void UpdateDetectionBanner(FileInspectionReport report)
        {
            if (report.DetectedFormat == null)
            {
                txtDetectionGlyph.Text = "\uE9CE";
                txtDetectionTitle.Text = T("Unknown format");
                txtDetectionNote.Text = T("No known signature matched. The hex preview below shows the raw bytes.");
                return;
            }

            txtDetectionTitle.Text = report.DetectedFormat;
            // ExtensionMatches is a bool?. False shows a warning listing up to six expected
            // extensions. True shows the match note. Null shows the MIME type, or nothing.
            if (report.ExtensionMatches == false)
            {
                txtDetectionGlyph.Text = "\uE7BA"; // warning
                txtDetectionNote.Text = T("Content does not match the file extension '{0}'. Expected: {1}",
                    report.Extension, string.Join(", ", report.DetectedExtensions.Take(6)));
            }
            else
            {
                txtDetectionGlyph.Text = "\uE73E";
                txtDetectionNote.Text = report.ExtensionMatches == true
                    ? T("Content matches the file extension.")
                    : report.MimeType ?? string.Empty;
            }
        }

        /// <summary>
        /// Used both for the on-screen list and by the copy handler, so the copied text matches
        /// what is displayed.
        /// </summary>
        private List<FileInspectionRow> BuildOverviewRows(FileInspectionReport report)
        {
            var rows = new List<FileInspectionRow>
            {
                new FileInspectionRow { Name = T("Name"), Value = report.FileName },
                new FileInspectionRow { Name = T("Size"), Value = report.SizeDisplay },
                new FileInspectionRow { Name = T("Created"), Value = report.Created.ToString("g", System.Globalization.CultureInfo.CurrentCulture) },
                new FileInspectionRow { Name = T("Modified"), Value = report.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture) },
                new FileInspectionRow { Name = T("Attributes"), Value = report.Attributes }
            };

            if (!string.IsNullOrEmpty(report.MimeType))
                rows.Add(new FileInspectionRow { Name = T("MIME type"), Value = report.MimeType });
            if (report.IsText && !string.IsNullOrEmpty(report.TextEncoding))
                rows.Add(new FileInspectionRow { Name = T("Text encoding"), Value = report.TextEncoding });
            // An entropy of 7.9876 prints as "7.99 / 8.00 — " followed by the note. The note
            // itself is passed through T as a key.
            rows.Add(new FileInspectionRow
            {
                Name = T("Entropy"),
                Value = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:F2} / 8.00 — {1}",
                    report.Entropy, T(report.EntropyNote))
            });

            // Any exception from the router is ignored. The row is added only when it returns a
            // non-empty tab name.
            try
            {
                var targetTab = FileTypeRouter.GetTargetTab(report.FilePath, string.Empty);
                if (!string.IsNullOrEmpty(targetTab))
                    rows.Add(new FileInspectionRow { Name = T("Convertible in"), Value = T(targetTab) });
            }
            catch
            {
                // Router unavailable — not critical for inspection.
            }

            return rows;
        }

        private void btnCopyReport_Click(object sender, RoutedEventArgs e)
        {
            if (_report == null) return;
            // The copied text is the path, a blank line, the detected format, one line per
            // overview row, and then the hex preview if there is one.
            var sb = new StringBuilder();
            sb.AppendLine(_report.FilePath);
            sb.AppendLine();
            sb.AppendLine($"{T("Detected format")}: {_report.DetectedFormat ?? T("Unknown format")}");
            foreach (var row in BuildOverviewRows(_report))
                sb.AppendLine($"{row.Name}: {row.Value}");
            if (!string.IsNullOrEmpty(_report.HexPreview))
            {
                sb.AppendLine();
                sb.AppendLine(T("First bytes (hex)") + ":");
                sb.AppendLine(_report.HexPreview);
            }

            try
            {
                // Clipboard.SetText can throw when the clipboard is held by another process. The
                // confirmation is set only when the call succeeds.
                System.Windows.Clipboard.SetText(sb.ToString());
                SetStatusText(T("Report copied to clipboard."));
            }
            catch
            {
                // Clipboard unavailable — not critical.
            }
        }

        private void SetBusy(bool busy, string? statusText = null)
        {
            _isBusy = busy;
            btnBrowse.IsEnabled = !busy;
            // Copying is possible only when the control is idle and a report has been stored.
            btnCopyReport.IsEnabled = !busy && _report != null;

            // A null status leaves the current text in place. That is why the error message set in
            // LoadFileAsync survives the SetBusy(false) call in its finally block.
            if (statusText != null)
                SetStatusText(statusText);
        }

        private void SetStatusText(string text)
        {
            txtStatus.Text = text ?? string.Empty;
            // The tooltip repeats the full status text, so long messages can still be read. It is
            // cleared when the status is empty.
            txtStatus.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        }

        private string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            // string.Format runs only when arguments are given, so a key with no arguments is
            // returned as translated. For example, T("Content does not match the file extension
            // '{0}'. Expected: {1}", ext, list) fills both slots after translation.
            return args is { Length: > 0 } ? string.Format(translated, args) : translated;
        }
    }

    /// <summary>One attribute row of the inspection report.</summary>
    public sealed class FileInspectionRow
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds details of one file: its name, path and extension, a size kept both as a string
    /// (FileSize) and as a number (OriginalSize), and an optional health report.
    /// </summary>
    public class RepairFileItem
    {
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string FileSize { get; set; } = string.Empty;
        public string Extension { get; set; } = string.Empty;
        public long OriginalSize { get; set; } = 0;
        public FileHealthReport? HealthReport { get; set; }
    }

    public class EBookConversionOptionsEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor and read-only after that, so the options a handler receives
        /// cannot be replaced.
        /// </summary>
        public EBookConversionOptions Options { get; }
        public EBookConversionOptionsEventArgs(EBookConversionOptions options) { Options = options; }
    }
}
