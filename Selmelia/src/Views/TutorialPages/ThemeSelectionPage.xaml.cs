/*
 * Builds the theme drop-down for a tutorial step and applies the chosen theme to the whole app as
 * soon as the selection changes. Themes that need a higher license level than the active one are
 * listed but disabled. The list is rebuilt on construction, on each Loaded, on language changes
 * while the page is loaded, and on an explicit refresh. Each rebuild keeps the previous selection
 * by Uid, or falls back to the "Dark" item. A selection change stores and applies the theme, asks
 * any open MainWindow to preload its animated theme, updates the preview and animates a
 * confirmation text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Views.TutorialPages
{
    public partial class ThemeSelectionPage : UserControl
    {
        public ThemeSelectionPage()
        {
            InitializeComponent();
            PopulateThemes();
            this.Loaded += ThemeSelectionPage_Loaded;
            this.Unloaded += ThemeSelectionPage_Unloaded;
        }

        private void ThemeSelectionPage_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateThemes();
            // The handler is subscribed on Loaded and removed on Unloaded, so a page outside the
            // visual tree stops rebuilding, and repeated Loaded/Unloaded pairs keep a single
            // subscription.
            Utilities.LocalizationManager.LanguageChanged += OnLanguageChanged;

            if (cmbTheme.SelectedItem is ComboBoxItem selectedItem)
            {
                UpdatePreviewAnimation(selectedItem.Uid);
            }
        }

        private void ThemeSelectionPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Utilities.LocalizationManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            // Re-populate to apply the new language to all theme items
            PopulateThemes();
        }

        private void PopulateThemes()
        {
            // The selected Uid is captured before Clear, because clearing the items also drops the
            // selection.
            string selectedUid = null;
            if (cmbTheme.SelectedItem is ComboBoxItem current)
                selectedUid = current.Uid;

            cmbTheme.Items.Clear();

            // Any exception while reading the license is swallowed, and a missing or invalid
            // license is ignored, so the level stays "Free", which ThemeLicenseLevel ranks 0.
            string currentLicense = "Free";
            try
            {
                var licMgr = ((App)Application.Current).LicenseManager;
                if (licMgr?.CurrentLicense != null && licMgr.CurrentLicense.IsValid)
                {
                    currentLicense = licMgr.CurrentLicense.LicenseType;
                }
            }
            catch (Exception) { }

            var themes = Utilities.Theming.ThemeRegistry.GetAllThemes(false);
            foreach (var def in themes)
            {
                var item = new ComboBoxItem
                {
                    Uid = def.Id,
                    Tag = def.RequiredLicense,
                    Content = Utilities.LocalizationManager.Instance.Translate(def.DisplayName)
                };

                // For example, a "Pro" theme under a "Basic" license compares 1 >= 2, which is
                // false. The item is disabled, a localized "(Pro only)" suffix is added and it
                // gets the Pro tooltip. Any other required license gets the Basic-or-higher
                // tooltip.
                if (!CanUseTheme(def.RequiredLicense, currentLicense))
                {
                    item.IsEnabled = false;
                    var localizedLicense = Utilities.LocalizationManager.Instance.Translate(def.RequiredLicense);
                    item.Content = $"{item.Content} ({localizedLicense} only)";
                    item.ToolTip = def.RequiredLicense == "Pro"
                        ? Utilities.LocalizationManager.Instance.Translate("This theme is available only in Pro version.")
                        : Utilities.LocalizationManager.Instance.Translate("This theme is available only in Basic version or higher.");
                }

                cmbTheme.Items.Add(item);
            }

            // If the previous Uid is gone or nothing was selected, the "Dark" item is chosen. If
            // no item has that Uid, the selection stays empty.
            bool selectionRestored = false;
            if (!string.IsNullOrEmpty(selectedUid))
            {
                foreach (ComboBoxItem item in cmbTheme.Items)
                {
                    if (item.Uid == selectedUid)
                    {
                        cmbTheme.SelectedItem = item;
                        selectionRestored = true;
                        break;
                    }
                }
            }

            if (!selectionRestored)
            {
                foreach (ComboBoxItem item in cmbTheme.Items) { if (item.Uid == "Dark") { cmbTheme.SelectedItem = item; break; } }
            }
        }

        private bool CanUseTheme(string requiredLicense, string currentLicense)
        {
            // Ranks are compared with >=, so equal levels pass: "Enterprise" can use a "Pro" theme
            // because both rank 2.
            return ThemeLicenseLevel(currentLicense) >= ThemeLicenseLevel(requiredLicense);
        }

        private static int ThemeLicenseLevel(string licenseType)
        {
            // Matching ignores case. Null, "Free" and any unrecognised string rank 0, so a theme
            // whose required license is unrecognised is allowed under every license.
            if (string.Equals(licenseType, "Pro", StringComparison.OrdinalIgnoreCase)
                || string.Equals(licenseType, "Enterprise", StringComparison.OrdinalIgnoreCase))
                return 2;
            if (string.Equals(licenseType, "Basic", StringComparison.OrdinalIgnoreCase))
                return 1;
            return 0;
        }

        private void cmbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbTheme.SelectedItem is ComboBoxItem selectedItem)
            {
                string theme = selectedItem.Uid;
                // For items without a Uid, the first word of the displayed text is used, so "Dark
                // (Pro only)" gives "Dark".
                if (string.IsNullOrEmpty(theme))
                    theme = selectedItem.Content.ToString().Split(' ')[0];

                // The theme id is written to the application-wide properties under "SelectedTheme"
                // before the theme is applied.
                Application.Current.Properties["SelectedTheme"] = theme;
                ((App)Application.Current).ApplyTheme(theme);
                PreloadMainWindowAnimatedTheme();
                UpdatePreviewAnimation(theme);

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
                var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5))
                {
                    BeginTime = TimeSpan.FromSeconds(2)
                };

                ThemeSavedText.BeginAnimation(OpacityProperty, fadeIn);
                ThemeSavedText.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        private void PreloadMainWindowAnimatedTheme()
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window is MainWindow mainWindow)
                {
                    // The preload is queued twice: once at Send priority, ahead of pending
                    // dispatcher work, and again at ContextIdle, after lower-priority work such as
                    // rendering has run.
                    mainWindow.Dispatcher.BeginInvoke(new Action(mainWindow.PreloadCurrentAnimatedTheme), System.Windows.Threading.DispatcherPriority.Send);
                    mainWindow.Dispatcher.BeginInvoke(new Action(mainWindow.PreloadCurrentAnimatedTheme), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
        }

        private void UpdatePreviewAnimation(string themeName)
        {
            if (PreviewAnimatedBackground == null) return;

            string effect = "None";
            // The switch matches exact theme names. Any name not listed falls through to "None",
            // as "Poly Waves" does explicitly.
            switch (themeName)
            {
                case "Rainy Day": effect = "Rain"; break;
                case "Poly Waves": effect = "None"; break;
                case "Cosmos": effect = "FloatingShapes"; break;
                case "Meteor Shower": effect = "MeteorShower"; break;
                case "Champagne": effect = "Bubbles"; break;
            }

            PreviewAnimatedBackground.SetEffect(effect);
        }

        private void cmbTheme_DropDownOpened(object sender, EventArgs e)
        {
            // Scroll the dropdown popup to the top each time it opens.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var template = cmbTheme.Template;
                var scrollViewer = template?.FindName("DropDownScrollViewer", cmbTheme) as ScrollViewer;
                scrollViewer?.ScrollToTop();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Refreshes the theme options so that themes allowed by the current license become selectable.
        /// </summary>
        public void RefreshThemeOptions()
        {
            // Rebuilding re-reads the license and keeps the current selection if its Uid is still
            // listed.
            PopulateThemes();
        }
    }
}
