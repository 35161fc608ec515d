/*
 * Binds model conversion options to checkboxes, a save-folder field and a scale box, and reports
 * them back to listeners. LoadOptions stores a clone of the incoming options in _currentOptions
 * and pushes it to the controls. Closing or resetting reads the controls back through
 * UpdateOptionsFromUi and raises OptionsApplied with a clone; closing also raises RequestClose.
 * Scale text is filtered as it is typed or pasted, and checked again on save, where anything that
 * does not parse to a positive number falls back to 1. On load, each section is enabled or dimmed
 * by comparing LicenseGuard.GetLevel() with a required level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinForms = System.Windows.Forms;
using Selmelia.Modules;
using Selmelia.Utilities;

namespace Selmelia.Views;

/// <summary>
/// Conversion options panel for 3D models.
/// </summary>
public partial class ModelConversionOptionsPopup : UserControl
{
    /// <summary>
    /// Raised by both close and reset, each time with a clone of _currentOptions taken after the
    /// controls have been read back.
    /// </summary>
    public event EventHandler<ModelConversionOptionsEventArgs>? OptionsApplied;
    /// <summary>
    /// Raised only by the close button, after OptionsApplied, so listeners get the final options
    /// before the popup is dismissed.
    /// </summary>
    public event EventHandler? RequestClose;

    /// <summary>
    /// Working copy that the controls are read into; it starts as defaults until LoadOptions or
    /// reset replaces it.
    /// </summary>
    private ModelConversionOptions _currentOptions = new();
    /// <summary>
    /// Maps each gated header to its text as first seen, trimmed and without a trailing colon, so
    /// repeated gating never stacks requirement suffixes.
    /// </summary>
    private readonly Dictionary<TextBlock, string> _headerBaseTexts = new();
    /// <summary>
    /// First string header of expGeometry, cached for the same reason as _headerBaseTexts.
    /// </summary>
    private string _geometryHeaderText = string.Empty;
    // Extensions that actually support embedded textures in the writer layer
    private static readonly HashSet<string> _formatsWithEmbeddedTextures = new(StringComparer.OrdinalIgnoreCase)
    {
        "GLTF", "GLB", "FBX", "DAE", "COLLADA", "USD", "USDZ"
    };
    /// <summary>
    /// First string header of expMeshProcessing, cached so the requirement suffix is added to the
    /// plain text only.
    /// </summary>
    private string _meshHeaderText = string.Empty;

    public ModelConversionOptionsPopup()
    {
        InitializeComponent();

        // Attach generic expander animations after the visual tree is ready
        this.Loaded += (s, e) =>
        {
            try
            {
                // Errors from attaching animations are swallowed so the popup still loads without
                // them.
                ExpanderAnimations.AttachToDescendants(this);
            }
            catch { }
        };
     
        // Registered after the animation handler, so Loaded runs the animation hookup first and
        // the license gating second.
        Loaded += ModelConversionOptionsPopup_Loaded;

        btnClose.Click += btnClose_Click;
        btnReset.Click += btnReset_Click;
        btnBrowse.Click += btnBrowse_Click;
        chkUseCustomSave.Checked += ToggleCustomSave;
        chkUseCustomSave.Unchecked += ToggleCustomSave;
        txtCustomSave.TextChanged += txtCustomSave_TextChanged;
        // Typed characters are filtered here, and the handler on the next line checks the whole
        // text after each change.
        cbScaleMultiplier.PreviewTextInput += ScaleInput_PreviewTextInput;
        // The TextChanged event of the combo box's inner text box is a bubbling routed event, so
        // it is caught here via AddHandler.
        cbScaleMultiplier.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Scale_TextChanged));
        // Pasted text bypasses PreviewTextInput, so it goes through the same character check in
        // OnScalePaste.
        DataObject.AddPastingHandler(cbScaleMultiplier, OnScalePaste);
    }

    public void LoadOptions(ModelConversionOptions options)
    {
        // A null argument yields default options; otherwise the popup works on options.Clone()
        // rather than the caller's instance.
        _currentOptions = options?.Clone() ?? new ModelConversionOptions();
        ApplyOptionsToUi();
    }

    private static ModelConversionOptions Clone(ModelConversionOptions options)
    {
        return options.Clone();
    }

    private void ApplyOptionsToUi()
    {
        chkEmbedTextures.IsChecked = _currentOptions.EmbedTextures;
        chkGenerateNormals.IsChecked = _currentOptions.GenerateNormals;
        chkGenerateTangents.IsChecked = _currentOptions.GenerateTangentSpace;
        chkOptimizeMeshes.IsChecked = _currentOptions.OptimizeMeshes;
        chkTriangulate.IsChecked = _currentOptions.TriangulateMeshes;
        chkWeldVertices.IsChecked = _currentOptions.WeldVertices;
        chkSanitizeGeometry.IsChecked = _currentOptions.CleanInvalidData;
        chkCenterScene.IsChecked = _currentOptions.CenterScene;
        chkFlipUVs.IsChecked = _currentOptions.FlipUVs;
        chkFlipWinding.IsChecked = _currentOptions.FlipWindingOrder;
        chkRemoveEmpty.IsChecked = _currentOptions.RemoveEmptyNodes;
        chkLeftHanded.IsChecked = _currentOptions.ConvertToLeftHanded;
        chkReplaceOriginal.IsChecked = _currentOptions.ReplaceOriginal;
        // Setting this box fires ToggleCustomSave, which may prefill the path from user settings;
        // the next line then sets the path to the stored value, even when that value is empty.
        chkUseCustomSave.IsChecked = _currentOptions.UseCustomSaveDirectory;
        txtCustomSave.Text = _currentOptions.CustomSaveDirectory ?? string.Empty;
        // Written with invariant culture and up to three decimals, e.g. 2.5 shows as "2.5" and 1
        // shows as "1".
        cbScaleMultiplier.Text = _currentOptions.ScaleMultiplier.ToString("0.###", CultureInfo.InvariantCulture);
    }
    
    /// <summary>
    /// Toggles the visibility of a control by name.
    /// </summary>
    /// <param name="controlName">The name of the control to toggle</param>
    /// <param name="isVisible">Whether the control should be visible</param>
    private void SetControlVisibility(string controlName, bool isVisible)
    {
        // Names that are not found, or that resolve to something other than a UIElement, are
        // ignored.
        if (FindName(controlName) is UIElement control)
        {
            control.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Updates the visibility of controls based on the selected output format.
    /// </summary>
    /// <param name="outputFormat">The currently selected output format (e.g., "GLB", "FBX", "OBJ")</param>
    public void UpdateFormatSupport(string outputFormat)
    {
        // Null or blank formats leave the current visibility unchanged.
        if (string.IsNullOrWhiteSpace(outputFormat))
            return;
        
        // The lookup ignores case, so "glb" matches; "OBJ" is not in the set, so the checkbox
        // collapses.
        bool supportsEmbeddedTextures = _formatsWithEmbeddedTextures.Contains(outputFormat);
        
        // Embed textures will only appear if the respective output format supports them
            SetControlVisibility("chkEmbedTextures", supportsEmbeddedTextures);
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        // Unchecking here fires ToggleCustomSave, which fades the path row out; the save that
        // follows then records UseCustomSaveDirectory as false.
        if (string.IsNullOrWhiteSpace(txtCustomSave.Text))
        {
            chkUseCustomSave.IsChecked = false;
        }
        SaveAndApplyOptions();
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    private void btnReset_Click(object sender, RoutedEventArgs e)
    {
        // Defaults are shown in the controls and then raised through SaveAndApplyOptions straight
        // away, without waiting for close.
        _currentOptions = new ModelConversionOptions();
        ApplyOptionsToUi();
        SaveAndApplyOptions();
    }

    private void btnBrowse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.FolderBrowserDialog();
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            txtCustomSave.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Handles both Checked and Unchecked, reading the current IsChecked value to decide what to
    /// do.
    /// </summary>
    private void ToggleCustomSave(object sender, RoutedEventArgs e)
    {
        // Prefill from user defaults when enabling and the field is empty
        if ((chkUseCustomSave.IsChecked ?? false) && string.IsNullOrWhiteSpace(txtCustomSave.Text))
        {
            try
            {
                // Any failure while loading settings is swallowed, which leaves the path field
                // empty.
                var s = UserSettings.LoadSettings();
                if (!string.IsNullOrWhiteSpace(s.DefaultCustomSaveDirectory))
                {
                    txtCustomSave.Text = s.DefaultCustomSaveDirectory;
                }
            }
            catch { }
        }
        // Runs whether or not a prefill happened, so the row's visibility always follows the
        // checkbox.
        UpdateCustomSaveState();
    }

    private void txtCustomSave_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    private void UpdateCustomSaveState()
    {
        bool isChecked = chkUseCustomSave.IsChecked ?? false;

        // Check reduce motion setting
        var settings = UserSettings.LoadSettings();
        bool reduceMotion = settings?.ReduceMotion ?? false;
        // Speeds outside the open range 0 to 10 fall back to 1.0; e.g. a speed of 2 gives a 400 ms
        // fade-in and a 300 ms fade-out.
        double animationSpeedScale = settings?.AnimationSpeed is > 0 and < 10
            ? settings.AnimationSpeed
            : 1.0;

        if (isChecked)
        {
            // The row is made visible before the fade-in starts so the opacity change can be seen.
            spCustomSave.Visibility = Visibility.Visible;
            if (reduceMotion)
            {
                spCustomSave.Opacity = 1;
            }
            else
            {
                var animation = new DoubleAnimation
                {
                    From = 0, To = 1,
                    Duration = TimeSpan.FromMilliseconds(200 * animationSpeedScale),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                spCustomSave.BeginAnimation(OpacityProperty, animation);
            }
        }
        else
        {
            if (reduceMotion)
            {
                spCustomSave.Opacity = 0;
                spCustomSave.Visibility = Visibility.Collapsed;
            }
            else
            {
                var fadeAnimation = new DoubleAnimation
                {
                    From = 1, To = 0,
                    Duration = TimeSpan.FromMilliseconds(150 * animationSpeedScale),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                // Collapsing waits until the fade-out ends, so the row stays in the layout while
                // it fades.
                fadeAnimation.Completed += (s, e) =>
                {
                    spCustomSave.Visibility = Visibility.Collapsed;
                };
                spCustomSave.BeginAnimation(OpacityProperty, fadeAnimation);
            }
        }
    }

    private void UpdateOptionsFromUi()
    {
        _currentOptions.EmbedTextures = chkEmbedTextures.IsChecked ?? false;
        _currentOptions.GenerateNormals = chkGenerateNormals.IsChecked ?? false;
        _currentOptions.GenerateTangentSpace = chkGenerateTangents.IsChecked ?? false;
        _currentOptions.TriangulateMeshes = chkTriangulate.IsChecked ?? false;
        _currentOptions.WeldVertices = chkWeldVertices.IsChecked ?? false;
        _currentOptions.CleanInvalidData = chkSanitizeGeometry.IsChecked ?? false;
        _currentOptions.OptimizeMeshes = chkOptimizeMeshes.IsChecked ?? false;
        _currentOptions.CenterScene = chkCenterScene.IsChecked ?? false;
        _currentOptions.FlipUVs = chkFlipUVs.IsChecked ?? false;
        _currentOptions.FlipWindingOrder = chkFlipWinding.IsChecked ?? false;
        _currentOptions.RemoveEmptyNodes = chkRemoveEmpty.IsChecked ?? false;
        _currentOptions.ConvertToLeftHanded = chkLeftHanded.IsChecked ?? false;
        _currentOptions.ReplaceOriginal = chkReplaceOriginal.IsChecked ?? false;
        _currentOptions.UseCustomSaveDirectory = chkUseCustomSave.IsChecked ?? false;
        _currentOptions.CustomSaveDirectory = txtCustomSave.Text ?? string.Empty;
        // Parsing uses invariant culture, so only '.' is read as a decimal point; e.g. "2.5" gives
        // 2.5, while "0", "" or "1,5" fail this test.
        if (float.TryParse(cbScaleMultiplier.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale > 0)
        {
            _currentOptions.ScaleMultiplier = scale;
        }
        else
        {
            _currentOptions.ScaleMultiplier = 1f;
            // Writes the fallback back into the box so what is shown matches what is saved.
            cbScaleMultiplier.Text = "1.0";
        }
    }

    private void SaveAndApplyOptions()
    {
        UpdateOptionsFromUi();
        // Listeners receive a clone, not _currentOptions itself.
        OptionsApplied?.Invoke(this, new ModelConversionOptionsEventArgs(Clone(_currentOptions)));
    }

    private void ScaleInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the input handled drops any typed text that contains characters other than
        // digits, '.' or ','.
        e.Handled = !IsValidScaleInput(e.Text);
    }
    
    private void Scale_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only shows parse status in the border colour; a value of zero still parses here and is
        // replaced by 1 when options are saved.
        if (!float.TryParse(cbScaleMultiplier.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
        {
            cbScaleMultiplier.BorderBrush = Brushes.OrangeRed;
            return;
        }

        // A parsable value restores the border from the "NavigationItemHoverBrush" resource.
        cbScaleMultiplier.BorderBrush = (Brush)FindResource("NavigationItemHoverBrush");
    }

    private void OnScalePaste(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes with no text data are cancelled outright.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var pasted = e.SourceDataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
        // Text such as "-2" or "1e3" contains a disallowed character, so the paste is cancelled.
        if (!IsValidScaleInput(pasted))
        {
            e.CancelCommand();
        }
    }

    private static bool IsValidScaleInput(string text)
    {
        // Blank input counts as invalid.
        if (string.IsNullOrWhiteSpace(text))
            return false;

        foreach (char c in text)
        {
            if (!char.IsDigit(c) && c != '.' && c != ',')
                return false;
        }

        return true;
    }

    /// <summary>
    /// Looks the key up through LocalizationManager and applies string.Format only when arguments
    /// are passed.
    /// </summary>
    private string T(string key, params object[] args)
    {
        var text = LocalizationManager.Instance.Translate(key);
        if (args != null && args.Length != 0)
            return string.Format(text, args);
        return text;
    }

    private void ModelConversionOptionsPopup_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyLicenseRules();
    }

    private void ApplyLicenseRules()
    {
        // General options are always enabled; UnlockPanel passes level 0 and unlocked, so no
        // suffix is added.
        UnlockPanel(spGeneralOptions, txtGeneralHeader);

        // Each gated section below requires level 1, so a license level of 0 dims and disables it.
        GateMeshProcessingExpander(1);

        UnlockPanel(spOutputOptions, txtOutputHeader);

        GateScaleSection(1);
        
        GateGeometryExpander(1);
    }

    private void UnlockPanel(FrameworkElement? panel, TextBlock? header)
    {
        // A missing panel also skips the header update.
        if (panel == null) return;
        panel.IsEnabled = true;
        panel.Opacity = 1.0;
        panel.ToolTip = null;
        UpdateHeaderText(header, 0, true);
    }

    private void GatePanel(FrameworkElement? panel, TextBlock? header, int requiredLevel)
    {
        if (panel == null) return;
        // The panel counts as unlocked when the license level is at least the required level; when
        // locked it is disabled, shown at 0.6 opacity and given a requirement tooltip.
        bool unlocked = LicenseGuard.GetLevel() >= requiredLevel;
        panel.IsEnabled = unlocked;
        panel.Opacity = unlocked ? 1.0 : 0.6;
        panel.ToolTip = unlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
        UpdateHeaderText(header, requiredLevel, unlocked);
    }

    private void GateScaleSection(int requiredLevel)
    {
        // The section and the scale box are gated separately, so each one gets the disabled state,
        // the opacity and the tooltip.
        bool unlocked = LicenseGuard.GetLevel() >= requiredLevel;
        if (spScaleSection != null)
        {
            spScaleSection.IsEnabled = unlocked;
            spScaleSection.Opacity = unlocked ? 1.0 : 0.6;
            spScaleSection.ToolTip = unlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
        }
        if (cbScaleMultiplier != null)
        {
            cbScaleMultiplier.IsEnabled = unlocked;
            cbScaleMultiplier.Opacity = unlocked ? 1.0 : 0.6;
            cbScaleMultiplier.ToolTip = unlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);
        }
        UpdateHeaderText(txtScaleHeader, requiredLevel, unlocked);
    }

    private void GateMeshProcessingExpander(int requiredLevel)
    {
        if (expMeshProcessing == null) return;

        // ensure we have base header text
        if (string.IsNullOrEmpty(_meshHeaderText))
        {
            // Only a string header is cached; any other header type falls back to the translated
            // "Mesh Processing".
            if (expMeshProcessing.Header is string s)
                _meshHeaderText = s;
        }

        var baseHeader = string.IsNullOrEmpty(_meshHeaderText) ? T("Mesh Processing") : _meshHeaderText;
        bool unlocked = LicenseGuard.GetLevel() >= requiredLevel;
        string suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

        // The suffix is always added to the cached base text, so repeated Loaded events do not
        // stack it.
        expMeshProcessing.Header = unlocked ? baseHeader : (baseHeader + suffix);

        expMeshProcessing.Opacity = unlocked ? 1.0 : 0.6;
        expMeshProcessing.ToolTip = unlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);

        // The expander stays enabled so it can still be opened; only the controls inside its
        // content are disabled.
        if (expMeshProcessing.Content is DependencyObject content)
        {
            SetChildrenEnabled(content, unlocked);
        }
    }

    /// <summary>
    /// Applies staged access rules to the Geometry & Orientation expander.
    /// Disables all controls if user lacks the required tier.
    /// </summary>
    private void GateGeometryExpander(int requiredLevel)
    {
        if (expGeometry == null) return;

        // ensure we have base header text
        if (string.IsNullOrEmpty(_geometryHeaderText))
        {
            // Only a string header is cached; any other header type falls back to the translated
            // "Geometry & Orientation".
            if (expGeometry.Header is string s)
                _geometryHeaderText = s;
        }

        var baseHeader = string.IsNullOrEmpty(_geometryHeaderText) ? T("Geometry & Orientation") : _geometryHeaderText;
        bool unlocked = LicenseGuard.GetLevel() >= requiredLevel;
        string suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);

        // The suffix is appended to the cached base text, never to the current header.
        expGeometry.Header = unlocked ? baseHeader : (baseHeader + suffix);

        expGeometry.Opacity = unlocked ? 1.0 : 0.6;
        expGeometry.ToolTip = unlocked ? null : LicenseTierLocalization.GetRequirementTooltip(requiredLevel);

        if (expGeometry.Content is DependencyObject content)
        {
            SetChildrenEnabled(content, unlocked);
        }
    }

    private void UpdateHeaderText(TextBlock? header, int requiredLevel, bool unlocked)
    {
        if (header == null) return;

        if (!_headerBaseTexts.TryGetValue(header, out var baseText))
        {
            // The first call records the text without its colon, e.g. "Scale:" is stored as
            // "Scale".
            baseText = (header.Text ?? string.Empty).Trim();
            if (baseText.EndsWith(":", StringComparison.Ordinal))
                baseText = baseText.Substring(0, baseText.Length - 1).TrimEnd();
            _headerBaseTexts[header] = baseText;
        }

        var suffix = LicenseTierLocalization.GetRequirementSuffix(requiredLevel);
        // The text is rebuilt from the stored base every time, e.g. "Scale" when unlocked or
        // "Scale" plus the suffix when locked, and then gets a trailing colon.
        var text = unlocked ? baseText : (baseText + suffix);
        if (!text.EndsWith(":", StringComparison.Ordinal))
            text += ":";

        header.Text = text;
        header.Opacity = unlocked ? 1.0 : 0.6;
    }

    private void SetChildrenEnabled(DependencyObject parent, bool enabled)
    {
        // Ends the recursion on null.
        if (parent == null)
            return;

        if (parent is UIElement element)
        {
            // Every UIElement on the way, including the starting element, gets the same enabled
            // state.
            element.IsEnabled = enabled;
        }

        // Walks the visual tree depth-first, so it reaches only the children that are currently in
        // the visual tree.
        int childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            SetChildrenEnabled(child, enabled);
        }
    }
}
