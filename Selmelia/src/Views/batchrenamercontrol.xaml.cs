/*
 * Lets the user build a list of existing files by drag-and-drop or a file dialog, previews their
 * new names, and applies or undoes the renames through BatchRenamer. Any change to the file list,
 * the pattern, find or replace text, or the applied options rebuilds the preview, and the rename
 * button applies exactly that preview. Options live in _options, and text-box edits and
 * ApplyOptions write them back to user settings. While a rename or undo is awaited, _isBusy blocks
 * new input. Afterwards, tracked paths are moved to their new names before the preview is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Modules.FileRenaming;
using Selmelia.Utilities;
using Microsoft.Win32;

namespace Selmelia.Views;

public partial class BatchRenamerControl : UserControl
{
	/// <summary>
	/// Paths the preview is built from; AddFiles rejects case-insensitive duplicates, and rename
	/// and undo rewrite entries in place so the list follows the files on disk.
	/// </summary>
	private readonly List<string> _files = new List<string>();

	private BatchRenameOptions _options = new BatchRenameOptions();

	/// <summary>
	/// Rename applies this list as it stands, so it has to be rebuilt after every change to _files
	/// or _options.
	/// </summary>
	private List<BatchRenamePreviewItem> _preview = new List<BatchRenamePreviewItem>();

	/// <summary>
	/// Maps each renamed path back to its original path from the most recent rename that renamed
	/// anything; null once undone or before any rename.
	/// </summary>
	private Dictionary<string, string>? _lastUndoMap;

	private bool _isBusy;

	/// <summary>
	/// Input_TextChanged skips its work while this is set, so filling the text boxes in the
	/// constructor does not persist settings or rebuild the preview.
	/// </summary>
	private bool _isLoadingUi;

	public BatchRenamerControl()
	{
		InitializeComponent();
		LoadOptionsFromSettings();
		// Settings are loaded first because the text boxes are filled from _options.
		_isLoadingUi = true;
		txtPattern.Text = _options.Pattern;
		txtFind.Text = _options.FindText;
		txtReplace.Text = _options.ReplaceText;
		_isLoadingUi = false;
		runTokenHint.Text = "{name} {num} {date} {time} {ext} {parent}";
		// The literal tokens are passed as format arguments, so the translated text only holds the
		// placeholders {0} to {5}.
		txtPattern.ToolTip = T("Tokens: {0} original name, {1} counter, {2} modified date, {3} modified time, {4} extension, {5} folder name", "{name}", "{num}", "{date} / {date:yyyyMMdd}", "{time}", "{ext}", "{parent}");
	}

	public void UpdateDefaultFormat()
	{
		LoadOptionsFromSettings();
		RebuildPreview();
	}

	public void SetOptionsControl(UserControl? optionsControl)
	{
		OptionsHost.Content = optionsControl;
		OptionsExpander.Visibility = ((optionsControl == null) ? Visibility.Collapsed : Visibility.Visible);
		try
		{
			ExpanderAnimations.Attach(OptionsExpander);
		}
		catch
		{
		}
	}

	public BatchRenameOptions GetCurrentOptions()
	{
		return _options.Clone();
	}

	public void ApplyOptions(BatchRenameOptions? options)
	{
		// The pattern and the find and replace text come from the text boxes, so they are carried
		// over; the incoming options only supply the numbering, regex and case settings.
		string pattern = _options.Pattern;
		string findText = _options.FindText;
		string replaceText = _options.ReplaceText;
		// A null argument resets these settings to defaults, and the clone keeps the caller's
		// object separate from _options.
		_options = options?.Clone() ?? new BatchRenameOptions();
		_options.Pattern = pattern;
		_options.FindText = findText;
		_options.ReplaceText = replaceText;
		_options.Normalize();
		PersistOptionsToSettings();
		RebuildPreview();
	}

	private void LoadOptionsFromSettings()
	{
		SettingsData settingsData = UserSettings.LoadSettings();
		_options = new BatchRenameOptions
		{
			Pattern = settingsData.RenamePattern,
			NumberStart = settingsData.RenameNumberStart,
			NumberStep = settingsData.RenameNumberStep,
			NumberPadding = settingsData.RenameNumberPadding,
			UseRegex = settingsData.RenameUseRegex,
			CaseSensitiveFind = settingsData.RenameCaseSensitiveFind,
			CaseTransform = settingsData.RenameCaseTransform,
			LowercaseExtension = settingsData.RenameLowercaseExtension
		};
		_options.Normalize();
	}

	/// <summary>
	/// Find and replace text are not written to settings, so after a reload they start from the
	/// BatchRenameOptions defaults.
	/// </summary>
	private void PersistOptionsToSettings()
	{
		SettingsData settingsData = UserSettings.LoadSettings();
		settingsData.RenamePattern = _options.Pattern;
		settingsData.RenameNumberStart = _options.NumberStart;
		settingsData.RenameNumberStep = _options.NumberStep;
		settingsData.RenameNumberPadding = _options.NumberPadding;
		settingsData.RenameUseRegex = _options.UseRegex;
		settingsData.RenameCaseSensitiveFind = _options.CaseSensitiveFind;
		settingsData.RenameCaseTransform = _options.CaseTransform;
		settingsData.RenameLowercaseExtension = _options.LowercaseExtension;
		UserSettings.SaveSettings(settingsData);
	}

	private void DropZone_DragOver(object sender, DragEventArgs e)
	{
		// Offers a copy effect only when idle and the payload is a file drop; anything else shows
		// the no-drop cursor.
		e.Effects = ((!_isBusy && e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None);
		e.Handled = true;
	}

	private void DropZone_Drop(object sender, DragEventArgs e)
	{
		e.Handled = true;
		if (!_isBusy && e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
		{
			AddFiles(paths);
		}
	}

	private void btnAddFiles_Click(object sender, RoutedEventArgs e)
	{
		if (!_isBusy)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog
			{
				Title = T("Select files to rename"),
				Filter = T("All files") + "|*.*",
				Multiselect = true
			};
			if (openFileDialog.ShowDialog(Window.GetWindow(this)) == true)
			{
				AddFiles(openFileDialog.FileNames);
			}
		}
	}

	private void AddFiles(IEnumerable<string> paths)
	{
		int addedCount = 0;
		foreach (string path in paths)
		{
			// File.Exists drops folders and missing paths, and the case-insensitive check means
			// adding C:\A.txt while c:\a.txt is listed adds nothing.
			if (File.Exists(path) && !_files.Contains(path, StringComparer.OrdinalIgnoreCase))
			{
				_files.Add(path);
				addedCount++;
			}
		}
		// If nothing new was added, the preview is left as it is.
		if (addedCount > 0)
		{
			RebuildPreview();
		}
	}

	private void btnClear_Click(object sender, RoutedEventArgs e)
	{
		_files.Clear();
		RebuildPreview();
	}

	private void Input_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (!_isLoadingUi)
		{
			_options.Pattern = txtPattern.Text;
			_options.FindText = txtFind.Text;
			_options.ReplaceText = txtReplace.Text;
			PersistOptionsToSettings();
			RebuildPreview();
		}
	}

	private void RebuildPreview()
	{
		// With no files, the preview is cleared, the placeholder is shown and both buttons are
		// disabled.
		if (_files.Count == 0)
		{
			_preview = new List<BatchRenamePreviewItem>();
			PreviewList.ItemsSource = null;
			ToolAnimations.CrossFade(PreviewScroll, PlaceholderPanel);
			btnClear.IsEnabled = false;
			btnRename.IsEnabled = false;
			txtDropHint.Text = T("Drop files here to rename them");
			SetStatusText(string.Empty);
			return;
		}
		// Read before the list is filled, so the cross-fade only runs when switching from the
		// placeholder, not on every rebuild.
		bool wasShowingPlaceholder = PreviewScroll.Visibility != Visibility.Visible;
		_preview = BatchRenamer.BuildPreview(_files, _options);
		PreviewList.ItemsSource = _preview;
		if (wasShowingPlaceholder)
		{
			ToolAnimations.CrossFade(PlaceholderPanel, PreviewScroll);
		}
		btnClear.IsEnabled = !_isBusy;
		// Counts items that are neither unchanged nor in conflict; with 5 files, 1 unchanged and 1
		// conflicting, this gives 3 to rename and 1 skipped.
		int changedCount = _preview.Count((BatchRenamePreviewItem item) => !item.IsUnchanged && !item.HasConflict);
		int skipped = _preview.Count((BatchRenamePreviewItem item) => item.HasConflict);
		btnRename.IsEnabled = !_isBusy && changedCount > 0;
		txtDropHint.Text = T("{0} file(s) selected", _files.Count);
		SetStatusText((skipped > 0) ? T("{0} will be renamed, {1} conflict(s) will be skipped.", changedCount, skipped) : ((changedCount > 0) ? T("{0} will be renamed.", changedCount) : T("No name changes yet — adjust the pattern or find/replace.")));
	}

	private async void btnRename_Click(object sender, RoutedEventArgs e)
	{
		if (!_isBusy && _preview.Count != 0)
		{
			SetBusy(busy: true, T("Renaming files..."));
			try
			{
				// Resuming on the captured context keeps the code after the await on the UI
				// thread, where the controls can be updated.
				BatchRenameResult result = await BatchRenamer.ApplyAsync(_preview).ConfigureAwait(continueOnCapturedContext: true);
				if (result.UndoMap.Count > 0)
				{
					// An empty map leaves any earlier undo map and the Undo button as they were.
					_lastUndoMap = new Dictionary<string, string>(result.UndoMap, StringComparer.OrdinalIgnoreCase);
					btnUndo.IsEnabled = true;
				}
				for (int i = 0; i < _files.Count; i++)
				{
					BatchRenamePreviewItem batchRenamePreviewItem = _preview.FirstOrDefault((BatchRenamePreviewItem p) => string.Equals(p.OriginalPath, _files[i], StringComparison.OrdinalIgnoreCase));
					if (batchRenamePreviewItem != null && !batchRenamePreviewItem.HasConflict && !batchRenamePreviewItem.IsUnchanged)
					{
						// Rebuilds the expected target from the original folder plus NewName. The
						// list entry is moved only when the undo map holds that path, which means
						// this file was actually renamed.
						string newPath = Path.Combine(Path.GetDirectoryName(_files[i]) ?? string.Empty, batchRenamePreviewItem.NewName);
						if (result.UndoMap.ContainsKey(newPath))
						{
							_files[i] = newPath;
						}
					}
				}
				RebuildPreview();
				// Only the count and the first error message are shown.
				SetStatusText((result.Errors.Count > 0) ? T("Renamed {0} file(s), {1} failed: {2}", result.RenamedCount, result.Errors.Count, result.Errors[0]) : T("Renamed {0} file(s).", result.RenamedCount));
			}
			catch (Exception ex)
			{
				SetStatusText(ex.Message);
			}
			finally
			{
				SetBusy(busy: false);
			}
		}
	}

	private async void btnUndo_Click(object sender, RoutedEventArgs e)
	{
		if (!_isBusy && _lastUndoMap != null && _lastUndoMap.Count != 0)
		{
			SetBusy(busy: true, T("Undoing rename..."));
			try
			{
				int restoredCount = await BatchRenamer.UndoAsync(_lastUndoMap).ConfigureAwait(continueOnCapturedContext: true);
				// Each entry maps a new path to its original path. A list entry is pointed back
				// only when the original file exists again, so entries whose undo failed keep
				// their renamed path.
				foreach (var item in _lastUndoMap)
				{
					item.Deconstruct(out var newPath, out var originalPath);
					int index = _files.FindIndex((string f) => string.Equals(f, newPath, StringComparison.OrdinalIgnoreCase));
					if (index >= 0 && File.Exists(originalPath))
					{
						_files[index] = originalPath;
					}
				}
				// The undo map is dropped even when only some files were restored, so a second
				// undo cannot be run.
				_lastUndoMap = null;
				btnUndo.IsEnabled = false;
				RebuildPreview();
				SetStatusText(T("Restored {0} file name(s).", restoredCount));
			}
			catch (Exception ex)
			{
				SetStatusText(ex.Message);
			}
			finally
			{
				SetBusy(busy: false);
			}
		}
	}

	private void SetBusy(bool busy, string? statusText = null)
	{
		_isBusy = busy;
		btnAddFiles.IsEnabled = !busy;
		btnClear.IsEnabled = !busy && _files.Count > 0;
		// Worked out again from the preview, since SetBusy(false) runs after RebuildPreview has
		// already set the buttons.
		btnRename.IsEnabled = !busy && _preview.Any((BatchRenamePreviewItem item) => !item.IsUnchanged && !item.HasConflict);
		btnUndo.IsEnabled = !busy && _lastUndoMap != null && _lastUndoMap.Count > 0;
		if (statusText != null)
		{
			SetStatusText(statusText);
		}
	}

	private void SetStatusText(string? text)
	{
		txtStatus.Text = text ?? string.Empty;
		// The tooltip repeats the status so long messages can be read in full; with no text there
		// is no tooltip.
		txtStatus.ToolTip = (string.IsNullOrEmpty(text) ? null : text);
	}

	/// <summary>
	/// Translates the key and calls string.Format only when arguments are given, so untranslated
	/// texts with literal braces and no arguments are returned unchanged.
	/// </summary>
	private string T(string key, params object[] args)
	{
		string text = LocalizationManager.Instance.Translate(key);
		if (args != null && args.Length != 0)
		{
			return string.Format(text, args);
		}
		return text;
	}
}
