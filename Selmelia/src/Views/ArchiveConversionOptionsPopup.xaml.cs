/*
 * Holds one ArchiveConversionOptions object and moves it between the object and the controls in
 * both directions. LoadOptions and Reset fill the controls from the object. Close and Reset read
 * the controls back into the same object, write most of its fields into freshly loaded user
 * settings and raise OptionsApplied. The custom save directory and the split flag are not written
 * to settings. UpdateFormatSupport only shows or hides controls, so hidden controls keep their
 * values and are still read back on Close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views;

/// <summary>
/// Conversion options panel for archives. Close applies the options, raises OptionsApplied and
/// saves them to the settings that ArchiveConversionControl fills this panel from.
/// </summary>
public partial class ArchiveConversionOptionsPopup : UserControl
{
    /// <summary>
    /// Raised once per Close or Reset, after the settings save has been attempted, so it still
    /// fires when saving throws.
    /// </summary>
    public event EventHandler<ArchiveConversionOptionsEventArgs>? OptionsApplied;

    /// <summary>
    /// Output formats that show the method, encryption and password controls. The case-insensitive
    /// comparer lets "zip" or "7z" match too.
    /// </summary>
    private static readonly HashSet<string> ZipLikeFormats = new(StringComparer.OrdinalIgnoreCase) { "ZIP", "7Z" };

    /// <summary>
    /// Working options. LoadOptions and Reset replace it, and UpdateOptionsFromUi changes it in
    /// place, so the object passed to LoadOptions is the one that gets edited.
    /// </summary>
    private ArchiveConversionOptions _currentOptions = new();

    public ArchiveConversionOptionsPopup()
    {
        InitializeComponent();

        // Runs on every Loaded; a failure while attaching the expander animations is ignored so
        // the panel still works without them.
        Loaded += (s, e) =>
        {
            try { ExpanderAnimations.AttachToDescendants(this); } catch { }
        };

        // The items are the enum values themselves, so SelectedItem can be set from, and
        // pattern-matched back to, the option enums directly.
        cbCompressionLevel.ItemsSource = Enum.GetValues(typeof(ArchiveConversionOptions.CompressionLevel));
        cbMethod.ItemsSource = Enum.GetValues(typeof(ArchiveConversionOptions.CompressionMethod));

        btnClose.Click += btnClose_Click;
        btnReset.Click += btnReset_Click;
        btnBrowse.Click += btnBrowse_Click;
        chkUseCustomSave.Checked += ToggleCustomSave;
        chkUseCustomSave.Unchecked += ToggleCustomSave;
        // Checked and Unchecked fire only when the value changes, which is why ApplyOptionsToUi
        // also sets the password box state itself.
        chkEncrypt.Checked += (s, e) => txtPassword.IsEnabled = true;
        chkEncrypt.Unchecked += (s, e) => txtPassword.IsEnabled = false;
    }

    /// <summary>
    /// A null argument falls back to default options rather than failing.
    /// </summary>
    public void LoadOptions(ArchiveConversionOptions options)
    {
        _currentOptions = options ?? new ArchiveConversionOptions();
        ApplyOptionsToUi();
    }

    private void ApplyOptionsToUi()
    {
        cbCompressionLevel.SelectedItem = _currentOptions.Compression;
        cbMethod.SelectedItem = _currentOptions.Method;
        txtThreads.Text = _currentOptions.ThreadCount.ToString(CultureInfo.InvariantCulture);
        chkSolid.IsChecked = _currentOptions.SolidCompression;
        chkCompressIndividually.IsChecked = _currentOptions.CompressFilesIndividually;
        chkEncrypt.IsChecked = _currentOptions.UseEncryption;
        txtPassword.Password = _currentOptions.Password ?? string.Empty;
        txtPassword.IsEnabled = _currentOptions.UseEncryption;
        txtSplitSize.Text = _currentOptions.SplitSize.ToString(CultureInfo.InvariantCulture);
        chkPreserveFolders.IsChecked = _currentOptions.PreserveFolderStructure;
        chkPreserveAttributes.IsChecked = _currentOptions.PreserveAttributes;
        chkPreserveUnixPermissions.IsChecked = _currentOptions.PreserveUnixPermissions;
        chkIncludeHidden.IsChecked = _currentOptions.IncludeHiddenFiles;
        chkIncludeSystem.IsChecked = _currentOptions.IncludeSystemFiles;
        chkUtf8.IsChecked = _currentOptions.UseUtf8Encoding;
        chkZip64.IsChecked = _currentOptions.UseZip64;
        chkSeparateFolder.IsChecked = _currentOptions.CreateSeparateFolderForExtraction;
        chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;
        // No separate flag is stored: the checkbox is ticked whenever a non-blank directory is
        // saved. Ticking it can run ToggleCustomSave before the next line sets the real path,
        // which then overwrites any prefilled default.
        chkUseCustomSave.IsChecked = !string.IsNullOrWhiteSpace(_currentOptions.CustomSaveDirectory);
        txtCustomSave.Text = _currentOptions.CustomSaveDirectory ?? string.Empty;
        // Set explicitly because ToggleCustomSave does not run when the checkbox value is
        // unchanged.
        spCustomSave.Visibility = chkUseCustomSave.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Method, encryption, Zip64 and UTF-8 names only apply to ZIP and 7Z output; solid
    /// compression only to 7Z.
    /// </summary>
    public void UpdateFormatSupport(string outputFormat)
    {
        // A blank format leaves every control's visibility as it was.
        if (string.IsNullOrWhiteSpace(outputFormat))
            return;

        // For example, "7z" gives zipLike true and isZip false: method, encryption, password and
        // solid are shown, while Zip64 and UTF-8 are hidden. "TAR" hides all six.
        bool zipLike = ZipLikeFormats.Contains(outputFormat);
        bool isZip = string.Equals(outputFormat, "ZIP", StringComparison.OrdinalIgnoreCase);
        spMethod.Visibility = zipLike ? Visibility.Visible : Visibility.Collapsed;
        chkEncrypt.Visibility = zipLike ? Visibility.Visible : Visibility.Collapsed;
        txtPassword.Visibility = zipLike ? Visibility.Visible : Visibility.Collapsed;
        chkZip64.Visibility = isZip ? Visibility.Visible : Visibility.Collapsed;
        chkUtf8.Visibility = isZip ? Visibility.Visible : Visibility.Collapsed;
        chkSolid.Visibility = string.Equals(outputFormat, "7Z", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        // A blank path unticks custom save, which collapses its panel and makes
        // UpdateOptionsFromUi store an empty directory.
        if (string.IsNullOrWhiteSpace(txtCustomSave.Text))
            chkUseCustomSave.IsChecked = false;
        SaveAndApplyOptions();
    }

    /// <summary>
    /// The defaults are shown, saved to settings and sent to listeners at once, with no separate
    /// Close step.
    /// </summary>
    private void btnReset_Click(object sender, RoutedEventArgs e)
    {
        _currentOptions = new ArchiveConversionOptions();
        ApplyOptionsToUi();
        SaveAndApplyOptions();
    }

    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        // The chosen folder only goes into the text box; it becomes part of the options when Close
        // reads the controls.
        using var dialog = new WinForms.FolderBrowserDialog();
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            txtCustomSave.Text = dialog.SelectedPath;
    }

    private void ToggleCustomSave(object sender, RoutedEventArgs e)
    {
        bool isChecked = chkUseCustomSave.IsChecked == true;
        // When the box is ticked with an empty path, it is prefilled from the settings' default
        // save directory. A failure to load settings leaves the path empty.
        if (isChecked && string.IsNullOrWhiteSpace(txtCustomSave.Text))
        {
            try
            {
                var s = UserSettings.LoadSettings();
                if (!string.IsNullOrWhiteSpace(s.DefaultCustomSaveDirectory))
                    txtCustomSave.Text = s.DefaultCustomSaveDirectory;
            }
            catch { }
        }
        spCustomSave.Visibility = isChecked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateOptionsFromUi()
    {
        // With no selection, or a non-enum item, the previous compression level and method are
        // kept.
        if (cbCompressionLevel.SelectedItem is ArchiveConversionOptions.CompressionLevel level)
            _currentOptions.Compression = level;
        if (cbMethod.SelectedItem is ArchiveConversionOptions.CompressionMethod method)
            _currentOptions.Method = method;
        // Anything that is not a non-negative integer becomes 0. For example, "4" gives 4, while
        // "-3" and "abc" both give 0.
        _currentOptions.ThreadCount = int.TryParse(txtThreads.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var threads) && threads >= 0 ? threads : 0;
        _currentOptions.SolidCompression = chkSolid.IsChecked == true;
        _currentOptions.CompressFilesIndividually = chkCompressIndividually.IsChecked == true;
        // The password is stored even when encryption is off.
        _currentOptions.Password = txtPassword.Password ?? string.Empty;
        // Encryption without a password would produce an archive nobody can open.
        _currentOptions.UseEncryption = chkEncrypt.IsChecked == true && _currentOptions.Password.Length > 0;
        // Only positive sizes count. "100" gives 100 and turns SplitArchive on; "0", "-5" or "x"
        // give 0 and turn it off.
        _currentOptions.SplitSize = long.TryParse(txtSplitSize.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var split) && split > 0 ? split : 0;
        _currentOptions.SplitArchive = _currentOptions.SplitSize > 0;
        _currentOptions.PreserveFolderStructure = chkPreserveFolders.IsChecked == true;
        _currentOptions.PreserveAttributes = chkPreserveAttributes.IsChecked == true;
        _currentOptions.PreserveUnixPermissions = chkPreserveUnixPermissions.IsChecked == true;
        _currentOptions.IncludeHiddenFiles = chkIncludeHidden.IsChecked == true;
        _currentOptions.IncludeSystemFiles = chkIncludeSystem.IsChecked == true;
        _currentOptions.UseUtf8Encoding = chkUtf8.IsChecked == true;
        _currentOptions.UseZip64 = chkZip64.IsChecked == true;
        _currentOptions.CreateSeparateFolderForExtraction = chkSeparateFolder.IsChecked == true;
        _currentOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked == true;
        // The typed directory is kept only while the checkbox is ticked; otherwise it is cleared
        // to an empty string.
        _currentOptions.CustomSaveDirectory = chkUseCustomSave.IsChecked == true ? txtCustomSave.Text ?? string.Empty : string.Empty;
    }

    private void SaveAndApplyOptions()
    {
        // The controls are read first, so both the saved settings and the event carry what is
        // currently on screen.
        UpdateOptionsFromUi();
        try
        {
            // Settings are loaded fresh so that unrelated settings keep their stored values. Any
            // exception in load, copy or save is swallowed.
            var s = UserSettings.LoadSettings();
            // Compression and method are saved as their enum names.
            s.ArchiveQuality = _currentOptions.Compression.ToString();
            s.ArchiveMethod = _currentOptions.Method.ToString();
            s.ArchiveThreads = _currentOptions.ThreadCount;
            s.ArchiveSolidCompression = _currentOptions.SolidCompression;
            s.ArchiveCompressFilesIndividually = _currentOptions.CompressFilesIndividually;
            s.ArchiveUseZipEncryption = _currentOptions.UseEncryption;
            s.ArchiveZipPassword = _currentOptions.Password;
            s.ArchiveSplitSize = _currentOptions.SplitSize;
            s.ArchivePreserveFolderStructure = _currentOptions.PreserveFolderStructure;
            s.ArchivePreserveAttributes = _currentOptions.PreserveAttributes;
            s.ArchivePreserveUnixPermissions = _currentOptions.PreserveUnixPermissions;
            s.ArchiveIncludeHiddenFiles = _currentOptions.IncludeHiddenFiles;
            s.ArchiveIncludeSystemFiles = _currentOptions.IncludeSystemFiles;
            s.ArchiveUseUtf8 = _currentOptions.UseUtf8Encoding;
            s.ArchiveUseZip64 = _currentOptions.UseZip64;
            s.ArchiveCreateSeparateFolderForExtraction = _currentOptions.CreateSeparateFolderForExtraction;
            s.ArchiveReplaceOriginal = _currentOptions.ReplaceOriginal;
            UserSettings.SaveSettings(s);
        }
        catch { }

        OptionsApplied?.Invoke(this, new ArchiveConversionOptionsEventArgs(_currentOptions));
    }
}
