/*
 * Computes checksums for either a chosen file or typed text, shows them, and checks them against a
 * pasted expected value. The hash options are loaded from saved user settings and saved again
 * whenever new options are applied. Those options decide which algorithms HashCalculator runs and
 * whether the output is uppercased. File hashing runs asynchronously and captures a version
 * counter. Any newer file or text computation bumps that counter, so the stale run's progress,
 * results and busy-flag updates are dropped. Typed text is hashed 250 ms after the last keystroke,
 * and every displayed result set refreshes the verification badge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Selmelia.Modules.TextTools;
using Selmelia.Utilities;
using Microsoft.Win32;

namespace Selmelia.Views
{
    /// <summary>Checksums and digests to compute, and how to display them.</summary>
    public sealed class HashOptions
    {
        /// <summary>
        /// Defaults enable MD5, SHA-1, SHA-256 and CRC32; SHA-384, SHA-512 and uppercase output
        /// start off.
        /// </summary>
        public bool ShowMd5 { get; set; } = true;
        public bool ShowSha1 { get; set; } = true;
        public bool ShowSha256 { get; set; } = true;
        public bool ShowSha384 { get; set; }
        public bool ShowSha512 { get; set; }
        public bool ShowCrc32 { get; set; } = true;
        public bool UppercaseOutput { get; set; }

        /// <summary>
        /// A shallow copy is enough because every member is a bool, so a clone shares no state with
        /// the original.
        /// </summary>
        public HashOptions Clone() => (HashOptions)MemberwiseClone();

        public List<string> ToAlgorithmList()
        {
            // Names are added in the fixed order of the checks below, so default options yield
            // MD5, SHA-1, SHA-256, CRC32.
            var r = new List<string>();
            if (ShowMd5) r.Add("MD5");
            if (ShowSha1) r.Add("SHA-1");
            if (ShowSha256) r.Add("SHA-256");
            if (ShowSha384) r.Add("SHA-384");
            if (ShowSha512) r.Add("SHA-512");
            if (ShowCrc32) r.Add("CRC32");
            // When every flag is off, SHA-256 is used so that a computation never runs with an
            // empty algorithm list.
            if (r.Count == 0) r.Add("SHA-256");
            return r;
        }
    }

    public partial class HashGeneratorControl : UserControl
    {
        /// <summary>
        /// Delays text hashing until typing pauses; each keystroke restarts it.
        /// </summary>
        private readonly DispatcherTimer _textDebounce;

        private HashOptions _options = new HashOptions();
        private List<HashResult> _results = new List<HashResult>();
        private string? _currentFilePath;
        private bool _isBusy;
        /// <summary>
        /// Incremented by every file or text computation; an async file run compares its captured
        /// value with this before touching the UI.
        /// </summary>
        private int _computeVersion;
        /// <summary>
        /// Lets verification clear only its own status message, leaving messages such as "copied"
        /// or errors alone.
        /// </summary>
        private bool _lastStatusWasVerification;

        public HashGeneratorControl()
        {
            InitializeComponent();
            LoadOptionsFromSettings();

            _textDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _textDebounce.Tick += (_, _) =>
            {
                // Stopping inside Tick makes the timer fire once per pause instead of every 250
                // ms.
                _textDebounce.Stop();
                ComputeTextHashes();
            };
        }

        /// <summary>Reloads the hash options from the saved settings and recomputes.</summary>
        public void UpdateDefaultFormat()
        {
            LoadOptionsFromSettings();
            Recompute();
        }

        public void SetOptionsControl(UserControl? optionsControl)
        {
            OptionsHost.Content = optionsControl;
            OptionsExpander.Visibility = optionsControl == null ? Visibility.Collapsed : Visibility.Visible;
            try { ExpanderAnimations.Attach(OptionsExpander); } catch { /* non-fatal */ }
        }

        public HashOptions GetCurrentOptions() => _options.Clone();

        public void ApplyOptions(HashOptions options)
        {
            // A null argument falls back to defaults; cloning keeps the caller's later edits from
            // changing this control's state.
            _options = options?.Clone() ?? new HashOptions();
            PersistOptionsToSettings();
            Recompute();
        }

        private void LoadOptionsFromSettings()
        {
            var settings = UserSettings.LoadSettings();
            _options = new HashOptions
            {
                ShowMd5 = settings.HashShowMd5,
                ShowSha1 = settings.HashShowSha1,
                ShowSha256 = settings.HashShowSha256,
                ShowSha384 = settings.HashShowSha384,
                ShowSha512 = settings.HashShowSha512,
                ShowCrc32 = settings.HashShowCrc32,
                UppercaseOutput = settings.HashUppercase
            };
        }

        private void PersistOptionsToSettings()
        {
            // The full settings object is loaded first so that unrelated settings survive the
            // save.
            var settings = UserSettings.LoadSettings();
            settings.HashShowMd5 = _options.ShowMd5;
            settings.HashShowSha1 = _options.ShowSha1;
            settings.HashShowSha256 = _options.ShowSha256;
            settings.HashShowSha384 = _options.ShowSha384;
            settings.HashShowSha512 = _options.ShowSha512;
            settings.HashShowCrc32 = _options.ShowCrc32;
            settings.HashUppercase = _options.UppercaseOutput;
            UserSettings.SaveSettings(settings);
        }

        // --- Drag and drop -------------------------------------------------

        private void DropZone_DragOver(object? sender, DragEventArgs e)
        {
            // Drops are refused while a file is being hashed, and anything other than files is
            // refused.
            e.Effects = !_isBusy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void DropZone_Drop(object? sender, DragEventArgs e)
        {
            e.Handled = true;
            // Busy is checked again because a computation may have started after DragOver accepted
            // the drop.
            if (_isBusy || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;

            // Only the first path that exists as a file is hashed; directories fail File.Exists
            // and the remaining files are ignored.
            var firstFile = files.FirstOrDefault(File.Exists);
            if (firstFile != null)
            {
                await ComputeFileHashesAsync(firstFile);
            }
        }

        private async void btnBrowse_Click(object? sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            var dialog = new OpenFileDialog
            {
                Title = T("Select a file to hash"),
                Filter = $"{T("All files")}|*.*"
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                await ComputeFileHashesAsync(dialog.FileName);
            }
        }

        // --- Input handling -------------------------------------------------

        private void txtInput_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // Typing switches the source back to text, so Recompute and ComputeTextHashes no
            // longer use the file.
            _currentFilePath = null;
            // Stop then Start resets the countdown, so hashing happens 250 ms after the last
            // change, not the first.
            _textDebounce.Stop();
            _textDebounce.Start();
        }

        private void txtVerify_TextChanged(object? sender, TextChangedEventArgs e)
        {
            UpdateVerification();
        }

        private async void Recompute()
        {
            // A file is preferred while it still exists on disk; otherwise non-empty text is
            // rehashed, and with neither nothing changes.
            if (_currentFilePath != null && File.Exists(_currentFilePath))
            {
                await ComputeFileHashesAsync(_currentFilePath);
            }
            else if (!string.IsNullOrEmpty(txtInput.Text))
            {
                ComputeTextHashes();
            }
        }

        // --- Hashing ---------------------------------------------------------

        private async Task ComputeFileHashesAsync(string filePath)
        {
            _currentFilePath = filePath;
            // The captured version identifies this run; later runs make it stale.
            var version = ++_computeVersion;
            SetBusy(true, T("Hashing {0}...", Path.GetFileName(filePath)));

            try
            {
                var progress = new Progress<double>(value =>
                {
                    // Progress reports from an overtaken run are dropped; a value of 0.5 formats
                    // with P0 as roughly 50 percent, depending on culture.
                    if (version == _computeVersion)
                    {
                        SetStatusText(T("Hashing {0}... {1:P0}", Path.GetFileName(filePath), value));
                    }
                });

                var results = await HashCalculator.ComputeFileHashesAsync(filePath, _options.ToAlgorithmList(), progress);
                // Results from an overtaken run are discarded so they cannot replace newer output.
                if (version != _computeVersion) return;

                _results = results;
                txtDropHint.Text = filePath;
                ShowResults(animateSwap: true);
                SetStatusText(T("Hashed {0}.", Path.GetFileName(filePath)));
            }
            catch (Exception ex)
            {
                // Errors are shown only for the current run, using the exception message as
                // status.
                if (version == _computeVersion)
                {
                    SetStatusText(ex.Message);
                }
            }
            finally
            {
                // Only the current run clears busy; an overtaken run leaves it to whichever
                // computation replaced it.
                if (version == _computeVersion)
                {
                    SetBusy(false);
                }
            }
        }

        private void ComputeTextHashes()
        {
            var text = txtInput.Text ?? string.Empty;
            // With no text and no file, the view resets to the placeholder and clears results so
            // verification hides its badge.
            if (text.Length == 0 && _currentFilePath == null)
            {
                _results = new List<HashResult>();
                HashList.ItemsSource = null;
                ResultsPanel.Visibility = Visibility.Collapsed;
                PlaceholderPanel.Visibility = Visibility.Visible;
                txtDropHint.Text = T("Drop a file here, or type text below");
                SetStatusText(string.Empty);
                return;
            }

            // Bumping the version invalidates any file run still in flight.
            _computeVersion++;
            // The overtaken file run will not clear the busy flag itself, so it is cleared here.
            if (_isBusy) SetBusy(false);
            _results = HashCalculator.ComputeTextHashes(text, _options.ToAlgorithmList());
            txtDropHint.Text = T("Hashing typed text ({0} characters)", text.Length);
            ShowResults();
            SetStatusText(string.Empty);
        }

        private void ShowResults(bool animateSwap = false)
        {
            // Uppercasing is applied to a display copy, so _results keeps the hex as
            // HashCalculator returned it.
            var display = _results.Select(result => new HashResult
            {
                Algorithm = result.Algorithm,
                Hex = _options.UppercaseOutput ? result.Hex.ToUpperInvariant() : result.Hex
            }).ToList();

            // The first display fades the panel in, file results cross-fade the list, and text
            // updates swap it instantly.
            if (ResultsPanel.Visibility != Visibility.Visible)
            {
                HashList.ItemsSource = display;
                ResultsPanel.Visibility = Visibility.Visible;
                PlaceholderPanel.Visibility = Visibility.Collapsed;
                ToolAnimations.FadeIn(ResultsPanel, 220);
            }
            else if (animateSwap)
            {
                ToolAnimations.FadeSwap(HashList, () => HashList.ItemsSource = display, 130, 200);
            }
            else
            {
                HashList.ItemsSource = display;
            }
            // Verification reruns on every new result set, because the expected value may now
            // match or stop matching.
            UpdateVerification();
        }

        private void UpdateVerification()
        {
            // Spaces and dashes are stripped, so "AB CD-EF" is compared as "ABCDEF".
            var expected = (txtVerify.Text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("-", string.Empty);
            // Without an expected value or results, the badge hides and the status clears only if
            // verification set it.
            if (expected.Length == 0 || _results.Count == 0)
            {
                VerifyBadge.Visibility = Visibility.Collapsed;
                if (_lastStatusWasVerification)
                {
                    SetStatusText(string.Empty);
                    _lastStatusWasVerification = false;
                }
                return;
            }

            // Comparison ignores case, so uppercase display does not matter, and the first match
            // in algorithm order is reported.
            var match = _results.FirstOrDefault(result => string.Equals(result.Hex, expected, StringComparison.OrdinalIgnoreCase));
            txtVerifyBadge.Text = match != null ? T("Match") : T("No match");
            VerifyBadge.Visibility = Visibility.Visible;
            SetStatusText(match != null
                ? T("Match: the {0} checksum is identical.", match.Algorithm)
                : T("No match against any computed checksum."));
            _lastStatusWasVerification = true;
        }

        private void btnCopyHash_Click(object? sender, RoutedEventArgs e)
        {
            // The value to copy comes from the button's Tag; a missing or empty Tag does nothing.
            if (sender is Button button && button.Tag is string value && value.Length > 0)
            {
                try
                {
                    // If the clipboard call throws, the exception is swallowed and no status is
                    // shown.
                    Clipboard.SetText(value);
                    SetStatusText(T("Checksum copied to clipboard."));
                }
                catch
                {
                }
            }
        }

        // --- Helpers ---------------------------------------------------------

        private void SetBusy(bool busy, string? statusText = null)
        {
            _isBusy = busy;
            // Only the browse button is disabled here; drag and drop consult _isBusy directly.
            btnBrowse.IsEnabled = !busy;
            if (statusText != null)
            {
                SetStatusText(statusText);
            }
        }

        private void SetStatusText(string text)
        {
            txtStatus.Text = text ?? string.Empty;
        }

        private string T(string key, params object[] args)
        {
            var translated = LocalizationManager.Instance.Translate(key);
            // Without arguments the translation is returned as is, so braces in it are not treated
            // as format placeholders.
            return args == null || args.Length == 0 ? translated : string.Format(translated, args);
        }

    }
}
