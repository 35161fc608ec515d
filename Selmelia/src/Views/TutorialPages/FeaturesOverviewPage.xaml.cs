/*
 * Shows the tutorial's upgrade page, whose two buttons record the chosen tier in application
 * properties and open a checkout for that tier's item. Outside the store build, the checkout URL
 * goes to the shell's default handler and nothing else happens. In the store build, a modal
 * CheckoutWindow is shown instead. If it reports a valid activated license, the page refreshes the
 * tutorial's theme and license pages and the main window's title and settings view, rewrites the
 * context menu in the background when it is enabled, and moves the tutorial forward to the license
 * page.
 */
using Selmelia.Utilities;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Selmelia.Views.TutorialPages
{
    public partial class FeaturesOverviewPage : UserControl
    {
        private const string BasicItemId = "741188";
        private const string ProItemId = "741187";

        /// <summary>
        /// Translates the key through the shared localization manager and applies string.Format
        /// only when arguments are given, so a translation containing braces is returned unchanged
        /// when called with no arguments.
        /// </summary>
        private string T(string key, params object[] args)
        {
            var val = LocalizationManager.Instance.Translate(key);
            if (args == null || args.Length == 0)
                return val;
            return string.Format(val, args);
        }

        /// <summary>
        /// Builds a checkout link that adds exactly one unit of the given item to the cart.
        /// </summary>
        private static string BuildCheckoutUrl(string itemId)
        {
            return $"https://store.example/checkout/?add-to-cart={itemId}&quantity=1";
        }

        public FeaturesOverviewPage()
        {
            InitializeComponent();
            UpgradeBasicButton.Content = T("Upgrade to Basic");
            UpgradeProButton.Content = T("Upgrade to Pro");
        }
        private async void UpgradePro_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Properties["SelectedUpgrade"] = "Pro";
            await OpenUpgradeCheckoutAsync(ProItemId, "Pro");
        }

        private async void UpgradeBasic_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Properties["SelectedUpgrade"] = "Basic";
            await OpenUpgradeCheckoutAsync(BasicItemId, "Basic");
        }

        private async Task OpenUpgradeCheckoutAsync(string itemId, string tier)
        {
            var checkoutUrl = BuildCheckoutUrl(itemId);

            // Any exception raised while launching the browser or showing the checkout dialog is
            // caught here, so both click handlers return normally.
            try
            {
                // The build type decides whether payment happens in the external browser or inside
                // the app's own dialog.
                if (!MsStoreDetector.IsMsStoreBuild())
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = checkoutUrl,
                        UseShellExecute = true,
                    });
                    return;
                }

                var checkoutWindow = new CheckoutWindow(checkoutUrl, tier)
                {
                    Owner = Window.GetWindow(this),
                };
                // ShowDialog blocks until the checkout window closes, so the license result is
                // read only afterwards.
                checkoutWindow.ShowDialog();

                if (checkoutWindow.LicenseWasActivated)
                {
                    ApplyActivatedLicense(checkoutWindow.ActivatedLicense);
                }
            }
            catch (Exception)
            {
            }

            await Task.CompletedTask;
        }

        private void ApplyActivatedLicense(LicenseManager.LicenseInfo licenseInfo)
        {
            // A null or invalid license leaves every window unchanged.
            if (licenseInfo is null || !licenseInfo.IsValid)
            {
                return;
            }

            var tutorialWindow = Window.GetWindow(this) as TutorialWindow;
            tutorialWindow?.RefreshThemeOptions();
            tutorialWindow?.RefreshLicenseActivationPage();

            // The main window is reached through the tutorial's Owner, and its settings display is
            // updated only when a SettingsControl is the content currently shown.
            if (tutorialWindow?.Owner is MainWindow mainWindow)
            {
                mainWindow.UpdateWindowTitle(licenseInfo.LicenseType);

                if (mainWindow.MainContent.Content is SettingsControl settings)
                {
                    settings.UpdateLicenseDisplay(licenseInfo);
                }
            }

            RefreshContextMenuForLicenseTier();

            // The context menu refresh above runs even when the page is not hosted in a
            // TutorialWindow; only the page advance needs one.
            if (tutorialWindow is null)
            {
                return;
            }

            tutorialWindow.AdvanceToLicenseActivationPage();
        }

        private static void RefreshContextMenuForLicenseTier()
        {
            var settings = UserSettings.LoadSettings();
            // Missing settings count as the context menu being disabled.
            if (!(settings?.ContextMenuEnabled ?? false))
            {
                return;
            }

            // The config write and registration run on a thread-pool task that is not awaited, and
            // any exception stays inside that task.
            Task.Run(() =>
            {
                try
                {
                    ContextMenuRegistrar.WriteContextMenuConfig(null);
                    ContextMenuRegistrar.EnsureContextMenu(null);
                }
                catch
                {
                    // The settings/tutorial UI should never be blocked by context menu refresh.
                }
            });
        }
    }
}
