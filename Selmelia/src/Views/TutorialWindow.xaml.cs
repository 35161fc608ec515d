/*
 * Runs a first-run wizard window that steps through five pages in a fixed order and shows one
 * progress dot per page. On the last step it saves the chosen theme and language, then fades the
 * owner window back in and closes. Every navigation path moves currentPageIndex, swaps
 * ContentFrame with an animation, then refreshes the buttons and dots. On load it applies the
 * current theme and subscribes to App.ThemeChanged to redraw the rounded clip and the animated
 * background, unsubscribing on unload. The background is either hidden or, for effects prefixed
 * "WebView:", rendered as HTML in a WebView2 control whose environment and loaded theme are cached
 * in fields so repeated theme changes can skip navigation.
 */
using Selmelia.Utilities;
using global::Selmelia.Utilities.Theming;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Selmelia.Views
{
    public partial class TutorialWindow : Window
    {
        /// <summary>
        /// Page instances are kept in fields so the public refresh and advance methods can reach
        /// them after construction.
        /// </summary>
        private TutorialPages.LicenseActivationPage licenseActivationPage;
        private TutorialPages.WelcomePage welcomePage;
        private TutorialPages.ThemeSelectionPage themeSelectionPage;
        private TutorialPages.FeaturesOverviewPage featuresOverviewPage;
        private TutorialPages.CompletionPage completionPage;
        /// <summary>
        /// Index into pages of the page shown in ContentFrame; navigation keeps it between 0 and
        /// pages.Length - 1.
        /// </summary>
        private int currentPageIndex = 0;
        private System.Windows.Controls.UserControl[] pages;
        /// <summary>
        /// Shared WebView2 environment, created on first use and reused for any later core
        /// initialization.
        /// </summary>
        private CoreWebView2Environment webThemeEnvironment;
        /// <summary>
        /// Host mapping is retried on each setup until it succeeds, and webThemeInitializing blocks
        /// overlapping setups. loadedWebTheme is the theme the control last navigated to, while
        /// activeWebTheme is the one currently shown; hiding clears only the active one.
        /// </summary>
        private bool webThemeHostMappingConfigured;
        private bool webThemeInitializing;
        private bool webThemePageLoaded;
        private string loadedWebTheme = string.Empty;
        private string activeWebTheme = string.Empty;

        public TutorialWindow()
        {
            InitializeComponent();
            Title = T("Welcome to Selmelia");

            // Inicializar las páginas
            welcomePage = new TutorialPages.WelcomePage();
            themeSelectionPage = new TutorialPages.ThemeSelectionPage();
            featuresOverviewPage = new TutorialPages.FeaturesOverviewPage();
            licenseActivationPage = new TutorialPages.LicenseActivationPage();
            completionPage = new TutorialPages.CompletionPage();

            // This array fixes the wizard order, and AdvanceToLicenseActivationPage finds its
            // target by searching it.
            pages = new System.Windows.Controls.UserControl[] { welcomePage, themeSelectionPage, featuresOverviewPage, licenseActivationPage, completionPage };

            // Mostrar la primera página
            ContentFrame.Content = pages[currentPageIndex];
            UpdateNavigationButtons();

            Loaded += OnLoaded;
            Unloaded += TutorialWindow_Unloaded;
            // The clip depends on the content size, so it is rebuilt whenever the root resizes.
            TutorialContentRoot.SizeChanged += (_, _) => UpdateRoundedWindowClip();

            // Ocultar Main mientras el Welcome está abierto
            if (Owner != null)
            {
                Owner.Opacity = 0;
            }
        }

        public void RefreshThemeOptions()
        {
            themeSelectionPage?.RefreshThemeOptions();
        }

        public void RefreshLicenseActivationPage()
        {
            licenseActivationPage?.RefreshLicenseDisplay();
        }

        public void AdvanceToLicenseActivationPage()
        {
            if (pages == null || licenseActivationPage == null)
            {
                return;
            }

            int targetIndex = System.Array.IndexOf(pages, licenseActivationPage);
            // Navigation only moves forward: with the license page at index 3, a call from index 2
            // jumps to 3, while a call from index 3 or 4 does nothing.
            if (targetIndex < 0 || currentPageIndex >= targetIndex)
            {
                return;
            }

            currentPageIndex = targetIndex;
            PageTransitions.NavigateWithAnimation(ContentFrame, pages[currentPageIndex]);
            UpdateNavigationButtons();
        }

        // Traducción simple: devuelve el texto traducido (el tutorial usa claves en inglés)
        public string T(string key, params object[] args)
        {
            var val = LocalizationManager.Instance.Translate(key);
            // Formatting is applied only when arguments are passed, so translations containing
            // braces come back unchanged when no arguments are given.
            if (args != null && args.Length > 0)
            {
                return string.Format(val, args);
            }
            return val;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Aplicar el tema desde la configuración centralizada
            string theme = Application.Current.Properties["CurrentTheme"] as string;
            // Falls back to the saved setting, then to "Dark" when neither the app property nor
            // the settings supply a theme.
            if (string.IsNullOrWhiteSpace(theme))
            {
                theme = UserSettings.LoadSettings()?.Theme ?? "Dark";
            }

            ((App)Application.Current).ApplyTheme(theme);
            // Subscribing here and removing in Unloaded stops the static App.ThemeChanged event
            // from calling into a closed window.
            App.ThemeChanged += UpdateAnimatedBackground;
            App.ThemeChanged += UpdateRoundedWindowClip;
            UpdateRoundedWindowClip();
            await UpdateAnimatedBackgroundAsync();
        }

        private void TutorialWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            App.ThemeChanged -= UpdateAnimatedBackground;
            App.ThemeChanged -= UpdateRoundedWindowClip;
            // The handler also detaches itself from Unloaded.
            Unloaded -= TutorialWindow_Unloaded;
        }

        private void UpdateRoundedWindowClip()
        {
            // Skips until layout has produced a real size, since a zero-sized rectangle would give
            // no usable clip.
            if (TutorialContentRoot == null ||
                TutorialContentRoot.ActualWidth <= 0 ||
                TutorialContentRoot.ActualHeight <= 0)
            {
                return;
            }

            var borderRadius = 15d;
            if (TutorialBorder != null)
            {
                // The inner radius is the 15-unit outer corner minus the thicker of the left and
                // top border sides: a thickness of 2 gives 13, and anything above 15 gives 0
                // through Math.Max.
                var perimeterThickness = Math.Max(TutorialBorder.BorderThickness.Left, TutorialBorder.BorderThickness.Top);
                borderRadius = Math.Max(0, borderRadius - perimeterThickness);
            }

            TutorialContentRoot.Clip = new RectangleGeometry(
                new Rect(0, 0, TutorialContentRoot.ActualWidth, TutorialContentRoot.ActualHeight),
                borderRadius,
                borderRadius);
        }

        private void UpdateAnimatedBackground()
        {
            // Discards the task so the method fits the parameterless ThemeChanged handler; the web
            // setup in ShowWebAnimatedBackgroundAsync catches its own exceptions.
            _ = UpdateAnimatedBackgroundAsync();
        }

        private async Task UpdateAnimatedBackgroundAsync()
        {
            // A missing or non-string AnimatedBackgroundEffect resource counts as None, which
            // hides the web background.
            var effect = "None";
            if (Application.Current.Resources.Contains("AnimatedBackgroundEffect") &&
                Application.Current.Resources["AnimatedBackgroundEffect"] is string resourceEffect)
            {
                effect = resourceEffect;
            }

            if (!effect.StartsWith("WebView:", StringComparison.OrdinalIgnoreCase))
            {
                HideWebAnimatedBackground();
                return;
            }

            // The text after the prefix is the theme key, so "WebView:X" gives "X"; the prefix
            // match ignores case.
            string themeKey = effect.Substring("WebView:".Length);
            await ShowWebAnimatedBackgroundAsync(themeKey);
        }

        private async Task ShowWebAnimatedBackgroundAsync(string themeKey)
        {
            if (TutorialAnimatedWebBackground == null)
            {
                return;
            }

            // Blank HTML for the key hides the control rather than showing an empty page.
            var themeHtml = AnimatedThemeWebContent.BuildThemeHtml(themeKey);
            if (string.IsNullOrWhiteSpace(themeHtml))
            {
                HideWebAnimatedBackground();
                return;
            }

            TutorialAnimatedWebBackground.Visibility = Visibility.Visible;
            // Fast path when this theme is already loaded and active: the control is only made
            // visible again, without navigating.
            if (string.Equals(activeWebTheme, themeKey, StringComparison.OrdinalIgnoreCase) &&
                TutorialAnimatedWebBackground.CoreWebView2 != null &&
                webThemePageLoaded &&
                string.Equals(loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                ShowLoadedWebTheme();
                return;
            }

            // Loaded but not active happens after HideWebAnimatedBackground has cleared
            // activeWebTheme; the page is reused and marked active again.
            if (webThemePageLoaded &&
                TutorialAnimatedWebBackground.CoreWebView2 != null &&
                string.Equals(loadedWebTheme, themeKey, StringComparison.OrdinalIgnoreCase))
            {
                activeWebTheme = themeKey;
                ShowLoadedWebTheme();
                return;
            }

            // A call arriving while another setup is still awaiting returns at once, so this call
            // does not load its theme.
            if (webThemeInitializing)
            {
                return;
            }

            try
            {
                webThemeInitializing = true;
                if (TutorialAnimatedWebBackground.CoreWebView2 == null)
                {
                    // The environment is created only once per window and reused whenever the
                    // control needs a new core.
                    webThemeEnvironment ??= await AnimatedThemeWebContent.CreateEnvironmentAsync();
                    await TutorialAnimatedWebBackground.EnsureCoreWebView2Async(webThemeEnvironment);
                }

                TutorialAnimatedWebBackground.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                TutorialAnimatedWebBackground.CoreWebView2.Settings.AreDevToolsEnabled = false;
                TutorialAnimatedWebBackground.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Mapping is attempted on each setup until TryConfigureHostMapping reports
                // success.
                if (!webThemeHostMappingConfigured)
                {
                    webThemeHostMappingConfigured = AnimatedThemeWebContent.TryConfigureHostMapping(
                        TutorialAnimatedWebBackground.CoreWebView2);
                }
                try
                {
                    TutorialAnimatedWebBackground.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                }
                catch
                {
                }
                // The loaded flags are set right after NavigateToString is called, not after
                // navigation finishes.
                TutorialAnimatedWebBackground.CoreWebView2.NavigateToString(themeHtml);
                activeWebTheme = themeKey;
                webThemePageLoaded = true;
                loadedWebTheme = themeKey;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Both failure paths reset the loaded state, so the next call retries a full
                // setup, and both hide the control.
                webThemePageLoaded = false;
                loadedWebTheme = string.Empty;
                HideWebAnimatedBackground();
            }
            catch (Exception)
            {
                webThemePageLoaded = false;
                loadedWebTheme = string.Empty;
                HideWebAnimatedBackground();
            }
            finally
            {
                // Cleared in finally so a failed setup does not block later attempts.
                webThemeInitializing = false;
            }
        }

        private void ShowLoadedWebTheme()
        {
            TutorialAnimatedWebBackground.Visibility = Visibility.Visible;
            try
            {
                // The visibility script is started without awaiting, and its result is not
                // observed.
                _ = TutorialAnimatedWebBackground.CoreWebView2.ExecuteScriptAsync(
                    AnimatedThemeWebContent.BuildVisibilityScript(false));
            }
            catch
            {
            }
        }

        private void HideWebAnimatedBackground()
        {
            if (TutorialAnimatedWebBackground == null)
            {
                return;
            }

            // The hide script is sent only when a theme is active and a core exists; the loaded
            // page and loadedWebTheme are kept for later reuse.
            if (!string.IsNullOrEmpty(activeWebTheme) && TutorialAnimatedWebBackground.CoreWebView2 != null)
            {
                try
                {
                    _ = TutorialAnimatedWebBackground.CoreWebView2.ExecuteScriptAsync(
                        AnimatedThemeWebContent.BuildVisibilityScript(true));
                }
                catch
                {
                }
            }

            TutorialAnimatedWebBackground.Visibility = Visibility.Collapsed;
            activeWebTheme = string.Empty;
        }

        private void UpdateNavigationButtons()
        {
            // Hidden keeps the Back button's layout slot, so the other controls do not shift on
            // the first page.
            btnBack.Visibility = currentPageIndex > 0 ? Visibility.Visible : Visibility.Hidden;
            // The last page shows Finish, which NextButton_Click turns into saving and closing.
            btnNext.Content = currentPageIndex == pages.Length - 1 ? T("Finish") : T("Next");
            UpdateProgressIndicator();
        }

        private void UpdateProgressIndicator()
        {
            // Dots are rebuilt from scratch on each call: with five pages and index 1, the second
            // dot is blue and the other four are grey.
            ProgressPanel.Children.Clear();
            for (int i = 0; i < pages.Length; i++)
            {
                var dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Margin = new Thickness(5, 0, 5, 0),
                    Fill = i == currentPageIndex ?
                        new SolidColorBrush(Color.FromRgb(0, 120, 215)) :
                        new SolidColorBrush(Color.FromRgb(200, 200, 200))
                };
                ProgressPanel.Children.Add(dot);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing on the first page.
            if (currentPageIndex > 0)
            {
                currentPageIndex--;
                PageTransitions.NavigateWithAnimation(ContentFrame, pages[currentPageIndex]);
                UpdateNavigationButtons();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentPageIndex < pages.Length - 1)
            {
                currentPageIndex++;
                PageTransitions.NavigateWithAnimation(ContentFrame, pages[currentPageIndex]);
                UpdateNavigationButtons();
            }
            else
            {
                // Al finalizar guardamos preferencia y cerramos con animación
                SaveSettings();
                // The owner fades from 0 to 1 over 300 ms, and this window closes only when that
                // animation completes.
                if (Owner != null)
                {
                    Owner.Opacity = 0;
                    Owner.Visibility = Visibility.Visible;
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };
                    fadeIn.Completed += (s, ea) => Close();
                    Owner.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                }
                else
                {
                    Close();
                }
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Restores an owner still below full opacity, for example when the window is closed
            // some other way before the fade finishes.
            if (Owner != null && Owner.Opacity < 1)
            {
                Owner.Opacity = 1;
                Owner.Visibility = Visibility.Visible;
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the custom title bar drag the window; DragMove needs the left button held,
            // which this mouse-down event provides.
            DragMove();
        }

        private void SaveSettings()
        {
            var settings = UserSettings.LoadSettings();
            // FirstRunCompleted is set on every finish, whatever the user chose.
            settings.FirstRunCompleted = true;

            // Capturamos la preferencia temporal seleccionada en la página de tema
            var theme = Application.Current.Properties["SelectedTheme"] as string;
            // A blank theme keeps the saved one, while a language is applied whenever the property
            // holds a string, even an empty one.
            if (!string.IsNullOrWhiteSpace(theme))
            {
                settings.Theme = theme;
            }

            var language = Application.Current.Properties["SelectedLanguage"] as string;
            if (language is not null)
            {
                settings.PreferredLanguage = language;
                LocalizationManager.Instance.SetLanguage(language);
            }

            // Saved before ReloadSettingsFromDisk so that the reload reads these values.
            UserSettings.SaveSettings(settings);

            // Aplicar el tema seleccionado antes de cerrar (forzando App.ApplyTheme)
            if (Application.Current is App app)
            {
                // Recargar settings de disco por si difieren de lo que quedó en memoria durante el wizard.
                app.ReloadSettingsFromDisk();

                if (!string.IsNullOrWhiteSpace(theme))
                {
                    app.ApplyTheme(theme);
                }
            }

            RefreshOpenMainWindowAnimatedThemes();
        }

        private static void RefreshOpenMainWindowAnimatedThemes()
        {
            // Each open MainWindow is queued at Loaded and again at Background priority, so it
            // preloads its animated theme once after pending layout and again after lower-priority
            // work.
            foreach (Window windowObj in Application.Current.Windows)
            {
                if (windowObj is MainWindow mainWindow)
                {
                    mainWindow.Dispatcher.BeginInvoke(
                        new Action(mainWindow.PreloadCurrentAnimatedTheme),
                        System.Windows.Threading.DispatcherPriority.Loaded);
                    mainWindow.Dispatcher.BeginInvoke(
                        new Action(mainWindow.PreloadCurrentAnimatedTheme),
                        System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }
    }
}
