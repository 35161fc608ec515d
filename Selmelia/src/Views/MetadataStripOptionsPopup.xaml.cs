/*
 * Edits metadata-strip settings through two radio buttons, a suffix box and three keep checkboxes,
 * and reports changes by raising OptionsApplied with normalized options. LoadOptions and
 * ResetToDefaults write an options object into the controls while _isLoading mutes the change
 * handlers, so programmatic updates don't echo back as edits. Afterward each user change rebuilds
 * options from the controls and raises OptionsApplied with a clone. The close button reports once
 * more, then raises RequestClose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Modules.MetadataProcessing;
using Selmelia.Utilities;

namespace Selmelia.Views;

public partial class MetadataStripOptionsPopup : UserControl
{
    /// <summary>
    /// True while ApplyOptionsToUi writes to the controls; both change paths check it so those
    /// writes raise no OptionsApplied.
    /// </summary>
    private bool _isLoading;
    private MetadataStripOptions _currentOptions = new();

    public event EventHandler<MetadataStripOptionsEventArgs>? OptionsApplied;
    public event EventHandler? RequestClose;

    public MetadataStripOptionsPopup()
    {
        InitializeComponent();
        AttachLiveApplyHandlers();
        Loaded += (_, _) =>
        {
            // Expander animations are attached once the visual tree is loaded; any failure is
            // swallowed so the control still shows.
            try { Selmelia.Utilities.ExpanderAnimations.AttachToDescendants(this); } catch { }
        };
    }

    public void SetInlineMode()
    {
        // NaN width and height mean auto size, so the control fits its host instead of keeping a
        // fixed popup size.
        Width = double.NaN;
        Height = double.NaN;
        MinWidth = 0;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        PopupChrome.Width = double.NaN;
        PopupChrome.Height = double.NaN;
        PopupChrome.HorizontalAlignment = HorizontalAlignment.Stretch;
        PopupChrome.VerticalAlignment = VerticalAlignment.Top;
        AnimatedPopupBackground.SetIsEnabled(PopupChrome, false);
        PopupChrome.CornerRadius = new CornerRadius(0);
        PopupChrome.BorderThickness = new Thickness(0);
        PopupChrome.Padding = new Thickness(0);
        PopupChrome.Background = Brushes.Transparent;
        PopupChrome.BorderBrush = Brushes.Transparent;
        OptionsHeader.Visibility = Visibility.Collapsed;
        ButtonPanel.Visibility = Visibility.Collapsed;
    }

    public void LoadOptions(MetadataStripOptions? options)
    {
        // Cloned so edits here never touch the caller's object; null falls back to default
        // options.
        _currentOptions = options?.Clone() ?? new MetadataStripOptions();
        _currentOptions.Normalize();
        ApplyOptionsToUi();
    }

    private void ApplyOptionsToUi()
    {
        _isLoading = true;
        try
        {
            rbCreateCopy.IsChecked = _currentOptions.CreateCopy;
            rbOverwrite.IsChecked = !_currentOptions.CreateCopy;
            txtSuffix.Text = _currentOptions.CopySuffix;
            chkKeepOrientation.IsChecked = _currentOptions.KeepOrientation;
            chkKeepColorProfile.IsChecked = _currentOptions.KeepColorProfile;
            chkKeepAlbumArt.IsChecked = _currentOptions.KeepAlbumArt;
            UpdateSuffixEnabled();
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void UpdateSuffixEnabled()
    {
        SuffixPanel.IsEnabled = rbCreateCopy.IsChecked == true;
        // The suffix only applies when writing a copy, so the panel is disabled and dimmed to half
        // opacity otherwise.
        SuffixPanel.Opacity = SuffixPanel.IsEnabled ? 1.0 : 0.5;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing re-reads the controls and sends those options before asking the host to close.
        OptionsApplied?.Invoke(this, new MetadataStripOptionsEventArgs(CollectOptions()));
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    private void btnReset_Click(object sender, RoutedEventArgs e)
    {
        ResetToDefaults();
    }

    public void ResetToDefaults()
    {
        // The muted load raises nothing, so after the fade starts the defaults are announced
        // explicitly through ApplyLiveOptions.
        _currentOptions = new MetadataStripOptions();
        ApplyOptionsToUi();
        AnimateOptionsRefresh();
        ApplyLiveOptions();
    }

    private void AttachLiveApplyHandlers()
    {
        // Radio buttons only hook Checked, since switching the selection raises Checked on the
        // newly chosen one.
        rbCreateCopy.Checked += LiveOption_Changed;
        rbOverwrite.Checked += LiveOption_Changed;
        txtSuffix.TextChanged += LiveOption_Changed;
        chkKeepOrientation.Checked += LiveOption_Changed;
        chkKeepOrientation.Unchecked += LiveOption_Changed;
        chkKeepColorProfile.Checked += LiveOption_Changed;
        chkKeepColorProfile.Unchecked += LiveOption_Changed;
        chkKeepAlbumArt.Checked += LiveOption_Changed;
        chkKeepAlbumArt.Unchecked += LiveOption_Changed;
    }

    private void LiveOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        // Runs before rebuilding options so the suffix panel follows the radio choice on every
        // edit.
        UpdateSuffixEnabled();
        ApplyLiveOptions();
    }

    private void ApplyLiveOptions()
    {
        if (_isLoading)
        {
            return;
        }

        _currentOptions = CollectOptions();
        // A clone is sent so listeners that keep or alter the options cannot change
        // _currentOptions.
        OptionsApplied?.Invoke(this, new MetadataStripOptionsEventArgs(_currentOptions.Clone()));
    }

    private MetadataStripOptions CollectOptions()
    {
        // Null text becomes an empty suffix, and Normalize runs on the result just as LoadOptions
        // does.
        MetadataStripOptions options = new()
        {
            CreateCopy = rbCreateCopy.IsChecked == true,
            CopySuffix = txtSuffix.Text ?? string.Empty,
            KeepOrientation = chkKeepOrientation.IsChecked == true,
            KeepColorProfile = chkKeepColorProfile.IsChecked == true,
            KeepAlbumArt = chkKeepAlbumArt.IsChecked == true
        };
        options.Normalize();
        return options;
    }

    private void AnimateOptionsRefresh()
    {
        if (OptionsContentPanel == null || IsReduceMotionEnabled())
        {
            return;
        }

        // Clearing any running opacity animation lets the 0.72 start value apply, then it eases
        // out to 1.0 over 180 ms.
        OptionsContentPanel.BeginAnimation(OpacityProperty, null);
        OptionsContentPanel.Opacity = 0.72;
        DoubleAnimation fade = new(0.72, 1.0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
            }
        };
        // On completion the animation is removed and opacity pinned to 1.0, so no animation keeps
        // holding the property.
        fade.Completed += (_, _) =>
        {
            OptionsContentPanel.BeginAnimation(OpacityProperty, null);
            OptionsContentPanel.Opacity = 1.0;
        };
        OptionsContentPanel.BeginAnimation(OpacityProperty, fade, System.Windows.Media.Animation.HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Reads reduce motion from app settings; missing settings or any exception count as off.
    /// </summary>
    private static bool IsReduceMotionEnabled()
    {
        try
        {
            return App.CurrentSettings?.ReduceMotion == true;
        }
        catch
        {
            return false;
        }
    }
}
