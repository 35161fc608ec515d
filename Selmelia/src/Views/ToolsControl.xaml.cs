/*
 * Shows a list of tool buttons that fade and slide in once, the first time the control loads,
 * unless reduced motion is on. Each tool opens in its own window owned by the main window. Each
 * click handler brings an open window to the front, or else builds the tool control and an inline
 * options popup. The popup is filled from the control's current options, and its OptionsApplied
 * event feeds changes back to the control. The window and control fields stay set while a window
 * is open and are cleared when it closes, so the next click builds a new instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class ToolsControl : UserControl
    {
        // Single-window-per-tool: every tool lives in its own window
        // (with its settings col embedded on the right).
        private ToolHostWindow _codesWindow;
        private ToolHostWindow _metadataWindow;
        private ToolHostWindow _fileInspectorWindow;
        private ToolHostWindow _renamerWindow;
        /// <summary>
        /// Controls are kept next to their windows so UpdateDefaultFormat can reach them; each is
        /// null while its window is closed.
        /// </summary>
        private BatchRenamerControl _renamerControl;
        private ToolHostWindow _hashWindow;
        private HashGeneratorControl _hashControl;

        private CodeCreationControl _codesControl;
        private MetadataInspectorControl _metadataControl;

        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree, so this flag
        /// limits the entry animation to the first load.
        /// </summary>
        private bool _entryAnimationPlayed;

        // Initial tool window size.
        private const double ToolWindowWidth = 760;
        private const double ToolWindowHeight = 620;

        public ToolsControl()
        {
            InitializeComponent();

            Loaded += ToolsControl_Loaded;
        }

        private void ToolsControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_entryAnimationPlayed) return;
            _entryAnimationPlayed = true;

            bool reduceMotion = false;
            // Any exception while reading settings is swallowed and counts as motion allowed, so
            // the animation still runs.
            try { reduceMotion = App.CurrentSettings?.ReduceMotion ?? false; } catch { }
            if (reduceMotion) return;

            int delayStep = 0;
            // Only Button children are animated, and other children do not advance the stagger, so
            // gaps in the sequence never appear.
            foreach (UIElement child in ToolListPanel.Children)
            {
                if (child is not Button btn) continue;

                // Each button starts invisible and 10 units below its final spot, and the two
                // animations below return it to full opacity at offset 0.
                var transform = new TranslateTransform(0, 10);
                btn.RenderTransform = transform;
                btn.Opacity = 0;

                // Buttons are staggered 40 ms apart; for example, the third button (delayStep 2)
                // starts at 80 ms and finishes at 300 ms.
                var offset = TimeSpan.FromMilliseconds(delayStep * 40);

                var opacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220))
                {
                    BeginTime = offset,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var translateY = new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(220))
                {
                    BeginTime = offset,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                btn.BeginAnimation(OpacityProperty, opacity);
                transform.BeginAnimation(TranslateTransform.YProperty, translateY);

                delayStep++;
            }
        }

        public void UpdateDefaultFormat()
        {
            // Null-conditional calls skip tools whose windows are not open; the file inspector
            // keeps no control field, so it is not updated here.
            _codesControl?.UpdateDefaultFormat();
            _metadataControl?.UpdateDefaultFormat();
            _renamerControl?.UpdateDefaultFormat();
            _hashControl?.UpdateDefaultFormat();
        }

        // ─── Tool card click handlers ───

        private void btnCodes_Click(object sender, RoutedEventArgs e)
        {
            // Only one window per tool exists: a second click focuses it instead of opening
            // another.
            if (_codesWindow != null) { _codesWindow.Activate(); return; }

            _codesControl = new CodeCreationControl();
            var opts = new CodeCreationOptionsPopup();
            opts.SetInlineMode();
            opts.LoadOptions(_codesControl.GetCurrentOptions());
            opts.OptionsApplied += (_, args) => _codesControl.ApplyOptions(args.Options);

            // The options popup is embedded through the tool control itself, which is why
            // optionsControl is passed as null below.
            _codesControl.SetOptionsControl(opts);

            _codesWindow = CreateToolWindow(
                "QR / Barcode Creation",
                control: _codesControl,
                optionsControl: null,
                ToolWindowWidth, ToolWindowHeight,
                resetAction: opts.ResetToDefaults);
            // Both fields must be cleared here, or the next click would only try to activate a
            // closed window.
            _codesWindow.Closed += (_, _) => { _codesWindow = null; _codesControl = null; };
            _codesWindow.Show();
        }

        private void btnMetadata_Click(object sender, RoutedEventArgs e)
        {
            if (_metadataWindow != null) { _metadataWindow.Activate(); return; }

            _metadataControl = new MetadataInspectorControl();
            var opts = new MetadataStripOptionsPopup();
            opts.SetInlineMode();
            opts.LoadOptions(_metadataControl.GetCurrentOptions());
            opts.OptionsApplied += (_, args) => _metadataControl.ApplyOptions(args.Options);

            _metadataControl.SetOptionsControl(opts);

            _metadataWindow = CreateToolWindow(
                T("Metadata Viewer + Editor"),
                control: _metadataControl,
                optionsControl: null,
                ToolWindowWidth, ToolWindowHeight,
                resetAction: opts.ResetToDefaults);
            _metadataWindow.Closed += (_, _) => { _metadataWindow = null; _metadataControl = null; };
            _metadataWindow.Show();
        }

        private void btnFileInspector_Click(object sender, RoutedEventArgs e)
        {
            if (_fileInspectorWindow != null) { _fileInspectorWindow.Activate(); return; }

            // Held only in a local because this tool has no options popup and takes no part in
            // UpdateDefaultFormat.
            var control = new FileInspectorControl();

            _fileInspectorWindow = CreateToolWindow(
                T("File Inspector"),
                control: control,
                optionsControl: null,
                ToolWindowWidth, ToolWindowHeight);
            _fileInspectorWindow.Closed += (_, _) => _fileInspectorWindow = null;
            _fileInspectorWindow.Show();
        }

        private void btnRenamer_Click(object sender, RoutedEventArgs e)
        {
            if (_renamerWindow != null) { _renamerWindow.Activate(); return; }

            _renamerControl = new BatchRenamerControl();
            var opts = new BatchRenameOptionsPopup();
            opts.SetInlineMode();
            opts.LoadOptions(_renamerControl.GetCurrentOptions());
            opts.OptionsApplied += (_, args) => _renamerControl.ApplyOptions(args.Options);

            _renamerControl.SetOptionsControl(opts);

            _renamerWindow = CreateToolWindow(
                T("Batch File Renamer"),
                control: _renamerControl,
                optionsControl: null,
                ToolWindowWidth, ToolWindowHeight,
                resetAction: opts.ResetToDefaults);
            _renamerWindow.Closed += (_, _) => { _renamerWindow = null; _renamerControl = null; };
            _renamerWindow.Show();
        }

        private void btnHash_Click(object sender, RoutedEventArgs e)
        {
            if (_hashWindow != null) { _hashWindow.Activate(); return; }

            _hashControl = new HashGeneratorControl();
            var opts = new HashOptionsPopup();
            opts.SetInlineMode();
            opts.LoadOptions(_hashControl.GetCurrentOptions());
            opts.OptionsApplied += (_, args) => _hashControl.ApplyOptions(args.Options);

            _hashControl.SetOptionsControl(opts);

            _hashWindow = CreateToolWindow(
                T("Hash Generator / Checker"),
                control: _hashControl,
                optionsControl: null,
                ToolWindowWidth, ToolWindowHeight,
                resetAction: opts.ResetToDefaults);
            _hashWindow.Closed += (_, _) => { _hashWindow = null; _hashControl = null; };
            _hashWindow.Show();
        }

        // ─── Host window factory (shared by every tool) ───
        private ToolHostWindow CreateToolWindow(
            string title,
            UserControl control,
            UserControl optionsControl,
            double width, double height,
            Action resetAction = null)
        {
            // Setting Owner keeps each tool window above the main window and ties its minimize and
            // close to it; ShowInTaskbar false leaves only the main window in the taskbar.
            return new ToolHostWindow(title, control, optionsControl, resetAction)
            {
                Width = width,
                Height = height,
                Owner = Window.GetWindow(this),
                ShowInTaskbar = false
            };
        }

        /// <summary>
        /// Looks up the display text for a key through the shared LocalizationManager instance.
        /// </summary>
        private static string T(string key) => LocalizationManager.Instance.Translate(key);
    }
}
