/*
 * Inspects the metadata of one file, chosen by drag and drop or a browse dialog, and lets the user
 * edit selected fields or strip metadata, keeping the strip options in the user settings.
 * LoadFileAsync is the main path: it inspects the file, ShowReport renders the summary, groups and
 * thumbnail, and LoadEditableFieldsAsync builds the edit list from a separate unified metadata
 * read. Saving and stripping both write through MetadataProcessor, then re-inspect and rebuild the
 * edit fields so the view follows the file on disk. _isBusy, set through SetBusy, blocks the drop,
 * browse, save and strip handlers and drives the footer buttons' enabled state, while _report and
 * _currentFilePath hold the file being shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Selmelia.Modules.MetadataProcessing;
using Selmelia.Utilities;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace Selmelia.Views;

/// <summary>
/// Standalone metadata tool page: drop/browse a file, compact summary + grouped, filterable technical details.
/// </summary>
public partial class MetadataInspectorControl : UserControl
{
    /// <summary>
    /// Display order of categories for BuildGroups; a category not in this list sorts after every
    /// listed one.
    /// </summary>
    private static readonly string[] GroupOrder =
    {
        "File",
        "Tags",
        "Other tags",
        "EXIF",
        "Location",
        "IPTC",
        "Text chunks",
        "Profiles",
        "Technical"
    };

    /// <summary>
    /// 30 × 1024 × 1024 = 31,457,280 bytes, the largest source image UpdateThumbnail will read
    /// whole as a fallback thumbnail.
    /// </summary>
    private const long MaxSourceImageThumbnailBytes = 30L * 1024 * 1024;

    /// <summary>
    /// Replaced and then normalized by LoadOptionsFromSettings and ApplyOptions; GetCurrentOptions
    /// hands out a clone of it rather than this instance.
    /// </summary>
    private MetadataStripOptions _options = new();

    /// <summary>
    /// Stored by LoadFileAsync before the validity check, so it can hold an invalid report while
    /// the panels still show an earlier file.
    /// </summary>
    private MetadataInspectionReport? _report;
    private string? _currentFilePath;
    private bool _isBusy;
    /// <summary>
    /// Rebuilt by LoadEditableFieldsAsync; an empty list keeps the Save button disabled in
    /// SetEditMode and SetBusy.
    /// </summary>
    private List<EditableMetadataField> _editFields = new();
    /// <summary>
    /// The unified metadata read for editing; saving sets values on its Fields in place and writes
    /// this object back.
    /// </summary>
    private UnifiedMetadata? _editableMetadata;
    private bool _isEditMode;

    public MetadataInspectorControl()
    {
        InitializeComponent();
        // Loading here means GetCurrentOptions returns the saved values even before any
        // ApplyOptions call.
        LoadOptionsFromSettings();
    }

    /// <summary>
    /// Reloads the strip options from the saved settings.
    /// </summary>
    public void UpdateDefaultFormat()
    {
        LoadOptionsFromSettings();
    }

    public void SetOptionsControl(UserControl? optionsControl)
    {
        // A null control hides the whole options expander.
        OptionsHost.Content = optionsControl;
        OptionsExpander.Visibility = optionsControl == null ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // Animate the options Expander's open/close.
            ExpanderAnimations.Attach(OptionsExpander);
        }
        catch
        {
        }
    }

    public MetadataStripOptions GetCurrentOptions()
    {
        return _options.Clone();
    }

    public void ApplyOptions(MetadataStripOptions options)
    {
        // A null argument falls back to default options; the copy is normalized and persisted at
        // once, so each apply is saved to the settings.
        _options = options?.Clone() ?? new MetadataStripOptions();
        _options.Normalize();
        PersistOptionsToSettings();
    }

    private void LoadOptionsFromSettings()
    {
        var settings = UserSettings.LoadSettings();
        // Only these five settings feed the strip options; Normalize then runs on whatever the
        // settings held.
        _options = new MetadataStripOptions
        {
            CreateCopy = settings.MetadataStripCreateCopy,
            CopySuffix = settings.MetadataStripCopySuffix,
            KeepOrientation = settings.MetadataStripKeepOrientation,
            KeepColorProfile = settings.MetadataStripKeepColorProfile,
            KeepAlbumArt = settings.MetadataStripKeepAlbumArt
        };
        _options.Normalize();
    }

    private void PersistOptionsToSettings()
    {
        // The full settings object is loaded and only the five strip fields are overwritten, so
        // the other saved settings are written back as they were loaded.
        var settings = UserSettings.LoadSettings();
        settings.MetadataStripCreateCopy = _options.CreateCopy;
        settings.MetadataStripCopySuffix = _options.CopySuffix;
        settings.MetadataStripKeepOrientation = _options.KeepOrientation;
        settings.MetadataStripKeepColorProfile = _options.KeepColorProfile;
        settings.MetadataStripKeepAlbumArt = _options.KeepAlbumArt;
        UserSettings.SaveSettings(settings);
    }

    private void DropZone_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Copy is shown only for file drops while idle; anything else shows the no-drop effect.
        e.Effects = !_isBusy && e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void DropZone_Drop(object sender, System.Windows.DragEventArgs e)
    {
        e.Handled = true;

        if (_isBusy || !e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return;
        }

        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] files || files.Length == 0)
        {
            return;
        }

        // Only the first dropped path that exists as a file is inspected; directories fail
        // File.Exists and later files are ignored.
        var firstFile = files.FirstOrDefault(File.Exists);
        if (firstFile is null)
        {
            return;
        }

        await LoadFileAsync(firstFile);
    }

    private async void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        // Each extension from the processor becomes a wildcard pattern, for example ".jpg" becomes
        // "*.jpg", and the patterns are joined with semicolons into the first filter entry.
        var extensions = MetadataProcessor.GetAllSupportedExtensions().Select(ext => $"*{ext}").ToArray();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = T("Select a file to inspect"),
            Filter = $"{T("Supported files")}|{string.Join(";", extensions)}|{T("All files")}|*.*"
        };

        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            await LoadFileAsync(dialog.FileName);
        }
    }

    private async Task LoadFileAsync(string filePath)
    {
        // SetBusy disables the buttons for the whole load; the finally block always re-enables
        // them, even after an invalid report or an exception.
        SetBusy(true, T("Reading metadata..."));
        try
        {
            var report = await MetadataProcessor.InspectAsync(filePath);
            _report = report;
            _currentFilePath = filePath;

            // On an invalid report the earlier display and edit fields stay as they were, but
            // _report and _currentFilePath already point at the new file.
            if (!report.IsValid)
            {
                SetStatusText(report.ErrorMessage ?? T("Could not read this file."));
                return;
            }

            ShowReport(report);
            // Edit fields are rebuilt after the report is shown, then SetEditMode(false) returns
            // to the details view and recomputes the Save button.
            await LoadEditableFieldsAsync(filePath, report.FileType);
            SetEditMode(false);
            SetStatusText(string.Empty);
        }
        catch (Exception ex)
        {
            SetStatusText(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ShowReport(MetadataInspectionReport report)
    {
        // Read before any panel changes, because it decides between the first fade-in and the
        // in-place swap below.
        var wasShowingReport = ReportPanel.Visibility == Visibility.Visible;

        // The file path, shown under the drop prompt.
        txtDropHint.Text = report.FilePath;

        // Type glyph for the file category.
        txtTypeGlyph.Text = GetTypeGlyph(report.FileType);

        // Compute the refreshed text and grouped entries up front so they can be applied per element below.
        var fileName = Path.GetFileName(report.FilePath);
        var summary = BuildSummaryText(report);
        var groups = BuildGroups(report);

        if (!wasShowingReport)
        {
            // First report after the empty state: swap panels without a transition, then fade the panel in.
            PlaceholderPanel.Visibility = Visibility.Collapsed;
            ReportPanel.Visibility = Visibility.Visible;
            txtFileName.Text = fileName;
            txtSummary.Text = summary;
            GroupsList.ItemsSource = groups;
            UpdateThumbnail(report);
            ToolAnimations.FadeIn(ReportPanel);
        }
        else
        {
            // Subsequent reports: animate the text and swap the grouped metadata in place instead of re-fading the panel.
            ToolAnimations.SetTextAnimated(txtFileName, fileName);
            ToolAnimations.SetTextAnimated(txtSummary, summary);
            // The thumbnail is swapped inside the callback so it changes together with the grouped
            // list.
            ToolAnimations.FadeSwap(GroupsList, () =>
            {
                GroupsList.ItemsSource = groups;
                UpdateThumbnail(report);
            });
        }

        // ShowReport usually runs while busy, so the SetBusy(false) that follows in the caller
        // recomputes these enabled states.
        var isMedia = report.FileType != MetadataFileType.Unknown;
        btnStrip.IsEnabled = isMedia;
        btnCopyReport.IsEnabled = true;
    }

    private void ModeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only a click on the Edit toggle selects edit mode; any other sender selects details.
        SetEditMode(sender == btnModeEdit);
    }

    private void SetEditMode(bool editMode)
    {
        _isEditMode = editMode;
        btnModeDetails.IsChecked = !editMode;
        btnModeEdit.IsChecked = editMode;
        if (editMode)
        {
            ToolAnimations.CrossFade(DetailsScroll, EditScroll);
        }
        else
        {
            ToolAnimations.CrossFade(EditScroll, DetailsScroll);
        }

        // Save changes is edit-mode only; "Clear metadata" is details-mode only. Each mode keeps one footer action.
        btnSaveChanges.Visibility = editMode ? Visibility.Visible : Visibility.Collapsed;
        btnStrip.Visibility = editMode ? Visibility.Collapsed : Visibility.Visible;
        // Save also needs the control to be idle and at least one editable field.
        btnSaveChanges.IsEnabled = editMode && !_isBusy && _editFields.Count > 0;
    }

    private async Task LoadEditableFieldsAsync(string filePath, MetadataFileType fileType)
    {
        // Previous edit state is cleared first, so a non-editable or unreadable file leaves no
        // stale fields behind.
        _editableMetadata = null;
        _editFields = new List<EditableMetadataField>();
        EditFieldsList.ItemsSource = null;

        // The editable keys depend on the file type; Document, Unknown and any other type get an
        // empty list and take the unavailable branch.
        var editableKeys = fileType switch
        {
            MetadataFileType.Audio => MetadataFieldDefinitions.AudioFields,
            MetadataFileType.Video => MetadataFieldDefinitions.VideoFields,
            MetadataFileType.Image => MetadataFieldDefinitions.ImageFields,
            _ => Array.Empty<string>()
        };

        if (editableKeys.Length == 0)
        {
            txtEditUnavailable.Text = fileType == MetadataFileType.Document
                ? T("Document metadata cannot be edited here. Use Details to inspect it, or Clear metadata to remove it.")
                : T("This file type has no editable metadata fields.");
            EditUnavailablePanel.Visibility = Visibility.Visible;
            EditFieldsList.Visibility = Visibility.Collapsed;
            btnModeEdit.IsEnabled = false;
            return;
        }

        btnModeEdit.IsEnabled = true;
        EditUnavailablePanel.Visibility = Visibility.Collapsed;
        EditFieldsList.Visibility = Visibility.Visible;

        try
        {
            // An exception from this read is treated the same as invalid metadata below.
            var unified = await MetadataProcessor.ReadMetadataAsync(filePath);
            _editableMetadata = unified;
        }
        catch
        {
            _editableMetadata = null;
        }

        if (_editableMetadata is null || !_editableMetadata.IsValid)
        {
            txtEditUnavailable.Text = T("This file's metadata could not be opened for editing.");
            EditUnavailablePanel.Visibility = Visibility.Visible;
            EditFieldsList.Visibility = Visibility.Collapsed;
            btnModeEdit.IsEnabled = false;
            return;
        }

        // Keys listed in ReadOnlyFields or marked read-only in the file are skipped; a key missing
        // from the file still gets an empty field so it can be given a value, and its label falls
        // back to the translated key.
        foreach (var key in editableKeys)
        {
            if (MetadataFieldDefinitions.ReadOnlyFields.Contains(key))
            {
                continue;
            }

            var fieldInfo = _editableMetadata.Fields.FirstOrDefault(f =>
                string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

            if (fieldInfo?.IsReadOnly == true)
            {
                continue;
            }

            var currentValue = fieldInfo?.Value?.ToString() ?? string.Empty;
            _editFields.Add(new EditableMetadataField
            {
                Key = key,
                DisplayName = string.IsNullOrWhiteSpace(fieldInfo?.DisplayName) ? T(key) : fieldInfo.DisplayName,
                OriginalValue = currentValue,
                Value = currentValue
            });
        }

        EditFieldsList.ItemsSource = _editFields;
    }

    private async void btnSaveChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _editableMetadata is null || string.IsNullOrEmpty(_currentFilePath))
        {
            return;
        }

        // Only fields whose value differs from the original are written; if none differ, nothing
        // is saved.
        var changed = _editFields.Where(f => f.HasChanges).ToList();
        if (changed.Count == 0)
        {
            SetStatusText(T("No changes to save."));
            return;
        }

        SetBusy(true, T("Saving metadata..."));
        try
        {
            // Values are set on _editableMetadata in place before the write, and a key the file
            // lacked is added as a new field with the edited display name.
            foreach (var edit in changed)
            {
                var field = _editableMetadata.Fields.FirstOrDefault(f =>
                    string.Equals(f.Key, edit.Key, StringComparison.OrdinalIgnoreCase));

                if (field is null)
                {
                    field = new MetadataField
                    {
                        Key = edit.Key,
                        DisplayName = edit.DisplayName
                    };
                    _editableMetadata.Fields.Add(field);
                }

                field.Value = edit.Value;
            }

            var success = await MetadataProcessor.WriteMetadataDirectAsync(_editableMetadata);

            if (!success)
            {
                SetStatusText(T("Could not write metadata to this file."));
                return;
            }

            SetStatusText(T("Saved {0} change(s).", changed.Count));

            // Reload the details report so its grouped metadata and summary reflect the written values; the edit fields
            // are then rebuilt from the saved file and edit mode is kept for further edits.
            var report = await MetadataProcessor.InspectAsync(_currentFilePath);
            // Even when the re-inspection is invalid, the edit fields are still rebuilt using that
            // report's file type.
            if (report.IsValid)
            {
                _report = report;
                ShowReport(report);
            }

            await LoadEditableFieldsAsync(_currentFilePath, report.FileType);
            // SetEditMode(true) keeps the user in the edit view after LoadEditableFieldsAsync has
            // replaced the field list.
            SetEditMode(true);
        }
        catch (Exception ex)
        {
            SetStatusText(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private string BuildSummaryText(MetadataInspectionReport report)
    {
        // For example, an image report with 12 entries and 3 flagged gives "Image · 12 metadata
        // entries · 3 flagged" before translation; with 0 flagged the last part is left out.
        var entryCount = report.MetadataEntryCount;
        var flagged = report.SensitiveEntryCount;
        var kind = T(report.FileType.ToString());

        return flagged > 0
            ? T("{0} · {1} metadata entries · {2} flagged", kind, entryCount, flagged)
            : T("{0} · {1} metadata entries", kind, entryCount);
    }

    private static List<MetadataInspectionGroup> BuildGroups(MetadataInspectionReport report)
    {
        // GroupBy keeps categories in first-seen order and OrderBy is stable, so categories
        // missing from GroupOrder keep that order after the listed ones; for example, Technical,
        // Custom, File becomes File, Technical, Custom.
        return report.Entries
            .GroupBy(entry => entry.Category)
            .OrderBy(grouping =>
            {
                var index = Array.IndexOf(GroupOrder, grouping.Key);
                return index >= 0 ? index : int.MaxValue;
            })
            .Select(grouping => new MetadataInspectionGroup
            {
                Header = LocalizationManager.Instance.Translate(grouping.Key),
                Entries = grouping.ToList()
            })
            .ToList();
    }

    private void UpdateThumbnail(MetadataInspectionReport report)
    {
        // The image is cleared first so an earlier file's thumbnail never stays when the new
        // report has none.
        imgThumbnail.Visibility = Visibility.Collapsed;
        imgThumbnail.Source = null;

        var thumbData = report.Thumbnail;
        if (thumbData is null && report.FileType == MetadataFileType.Image)
        {
            // No embedded thumbnail: fall back to decoding the image itself as one
            try
            {
                var info = new FileInfo(report.FilePath);
                // Empty files and files of 30 MiB or more are not read; any read error simply
                // leaves no thumbnail.
                if (info.Length > 0 && info.Length < MaxSourceImageThumbnailBytes)
                {
                    thumbData = File.ReadAllBytes(report.FilePath);
                }
            }
            catch
            {
                // Loading detail thumbnail is not critical
            }
        }

        if (thumbData is null || thumbData.Length == 0)
        {
            return;
        }

        try
        {
            using var stream = new MemoryStream(thumbData);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole stream during EndInit, which lets the using statement
            // dispose the MemoryStream; decoding at a width of 96 pixels keeps the image small,
            // and Freeze makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.DecodePixelWidth = 96;
            bitmap.EndInit();
            bitmap.Freeze();

            imgThumbnail.Source = bitmap;
            imgThumbnail.Visibility = Visibility.Visible;
        }
        catch
        {
            // A corrupt embedded thumbnail is not worth surfacing to the user
        }
    }

    private static string GetTypeGlyph(MetadataFileType fileType)
    {
        // Every type not listed, including Unknown, uses the last glyph.
        return fileType switch
        {
            MetadataFileType.Audio => "\uE8D6",    // MusicNote
            MetadataFileType.Video => "\uE714",    // Video
            MetadataFileType.Image => "\uE722",    // Picture
            MetadataFileType.Document => "\uE7C3", // Document
            _ => "\uE946"                          // Info
        };
    }

    private async void btnStrip_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || string.IsNullOrEmpty(_currentFilePath) || !File.Exists(_currentFilePath))
        {
            return;
        }

        // The entry count before the strip and the copy setting are captured up front, so the
        // final message matches this strip even if the options change during the await.
        var entriesBefore = _report?.MetadataEntryCount ?? 0;
        var createdCopy = _options.CreateCopy;

        SetBusy(true, T("Clearing metadata..."));
        try
        {
            var result = await MetadataProcessor.StripMetadataAsync(_currentFilePath, _options);

            if (!result.Success)
            {
                SetStatusText(T("Clear failed: {0}", result.ErrorMessage ?? T("Unknown error")));
                return;
            }

            // Inspects the output path, which is either the new copy or the original file,
            // depending on the options.
            var report = await MetadataProcessor.InspectAsync(result.OutputPath);
            _report = report;

            // Keep pointing at the output so a follow-up "Clear" works on the stripped file.
            _currentFilePath = result.OutputPath;

            if (report.IsValid)
            {
                ShowReport(report);
            }

            // Edit fields are rebuilt for the output file, even when its report is invalid.
            await LoadEditableFieldsAsync(result.OutputPath, report.FileType);

            // Clamped at zero, for example 20 entries before and 3 after gives 17, while 3 before
            // and 5 after gives 0.
            var removed = Math.Max(0, entriesBefore - (report?.MetadataEntryCount ?? 0));
            SetStatusText(createdCopy
                ? T("Removed {0} entries. Saved: {1}", removed, Path.GetFileName(result.OutputPath))
                : T("Removed {0} entries from the original file.", removed));
        }
        catch (Exception ex)
        {
            SetStatusText(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void btnCopyReport_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null || _report.Entries.Count == 0)
        {
            return;
        }

        // Entries are written in report order, with a blank line and a bracketed category header
        // whenever the category changes from the previous entry, so a category whose entries are
        // not adjacent gets more than one header.
        var builder = new StringBuilder();
        builder.AppendLine(_report.FilePath);

        string? currentGroup = null;
        foreach (var entry in _report.Entries)
        {
            if (entry.Category != currentGroup)
            {
                builder.AppendLine();
                builder.AppendLine($"[{entry.Category}]");
                currentGroup = entry.Category;
            }

            builder.AppendLine($"{entry.Name}: {entry.Value}");
        }

        try
        {
            System.Windows.Clipboard.SetText(builder.ToString());
            SetStatusText(T("Report copied to clipboard."));
        }
        catch
        {
            // Clipboard can be locked by another process
        }
    }

    private void SetBusy(bool busy, string? statusText = null)
    {
        // Every button state is recomputed from the current fields, so callers can change _report
        // or the edit fields while busy and call this afterwards.
        _isBusy = busy;
        btnBrowse.IsEnabled = !busy;
        btnStrip.IsEnabled = !busy && _report != null && _report.FileType != MetadataFileType.Unknown;
        btnCopyReport.IsEnabled = !busy && _report != null;
        btnSaveChanges.IsEnabled = !busy && _isEditMode && _editFields.Count > 0;

        // A null status leaves the last message in place, which is why SetBusy(false) keeps the
        // result text set just before it.
        if (statusText != null)
        {
            SetStatusText(statusText);
        }
    }

    private void SetStatusText(string? text)
    {
        // Messages can be longer than one status line — show the full text on hover.
        txtStatus.Text = text ?? string.Empty;
        txtStatus.ToolTip = string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Formats only when arguments are given, so a translated text with literal braces and no
    /// arguments never reaches string.Format; for example, T("Saved {0} change(s).", 2) gives
    /// "Saved 2 change(s)." before translation.
    /// </summary>
    private string T(string key, params object[] args)
    {
        var value = LocalizationManager.Instance.Translate(key);
        return args == null || args.Length == 0 ? value : string.Format(value, args);
    }
}
