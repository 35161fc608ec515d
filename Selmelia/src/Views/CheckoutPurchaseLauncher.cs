/*
 * Opens the upgrade path. A store build shows an in-app CheckoutWindow modally. If that window
 * reports a valid activated license, the main window's title, the settings view's license display
 * and the context-menu registration are refreshed. Other builds hand a URL to the system to open.
 * FadeOutPopupAndOpenUpgrade can first fade and close a popup, then defers the upgrade to a later
 * dispatcher pass. OpenUpgrade swallows every exception, so failures are silent to callers.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views;

internal static class CheckoutPurchaseLauncher
{
    private const string DefaultWebsiteUrl = "https://www.product-site.example";
    private const string StorePurchaseUrl = "https://www.product-site.example/#pricing-plans";

    public static void OpenUpgrade(Window owner = null, string fallbackUrl = DefaultWebsiteUrl)
    {
        try
        {
            if (MsStoreDetector.IsMsStoreBuild())
            {
                OpenStoreCheckout(owner);
                return;
            }

            OpenExternalUpgrade(fallbackUrl);
        }
        catch (Exception)
        {
        }
    }

    public static void FadeOutPopupAndOpenUpgrade(Window popupWindow, Window owner = null, string fallbackUrl = DefaultWebsiteUrl)
    {
        if (popupWindow == null)
        {
            OpenUpgrade(owner, fallbackUrl);
            return;
        }

        // The owner is resolved before the popup closes, because one of the fallbacks reads the
        // popup's own Owner.
        var resolvedOwner = ResolveOwner(owner, popupWindow);

        try
        {
            var settings = UserSettings.LoadSettings();
            if (settings != null && settings.ReduceMotion)
            {
                popupWindow.Close();
                OpenUpgradeAfterPopupClosed();
                return;
            }
        }
        catch
        {
        }

        // The fade starts from the popup's current opacity, or from fully opaque if that is 0 or
        // below, so the 150 ms fade always has a visible range.
        var fadeOut = new DoubleAnimation(
            popupWindow.Opacity <= 0 ? 1.0 : popupWindow.Opacity,
            0.0,
            TimeSpan.FromMilliseconds(150));
        fadeOut.Completed += (_, _) =>
        {
            popupWindow.Close();
            OpenUpgradeAfterPopupClosed();
        };

        popupWindow.BeginAnimation(Window.OpacityProperty, fadeOut);

        // The upgrade is queued at Background priority, so it runs after the popup's close has
        // been processed rather than inside the Completed handler.
        void OpenUpgradeAfterPopupClosed() =>
            popupWindow.Dispatcher.BeginInvoke(
                new Action(() => OpenUpgrade(resolvedOwner, fallbackUrl)),
                DispatcherPriority.Background);
    }

    private static void OpenStoreCheckout(Window owner)
    {
        var checkoutWindow = new CheckoutWindow(StorePurchaseUrl)
        {
            Owner = ResolveOwner(owner)
        };

        checkoutWindow.ShowDialog();

        if (checkoutWindow.LicenseWasActivated)
        {
            ApplyActivatedLicense(checkoutWindow.ActivatedLicense, checkoutWindow.Owner);
        }
    }

    private static void OpenExternalUpgrade(string fallbackUrl)
    {
        try
        {
            // A browser is first started by name. If that throws, the URL alone goes to the
            // shell's default handler, and an error there reaches OpenUpgrade's catch.
            Process.Start(new ProcessStartInfo("chrome", fallbackUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            Process.Start(new ProcessStartInfo(fallbackUrl)
            {
                UseShellExecute = true
            });
        }
    }

    private static void ApplyActivatedLicense(Utilities.LicenseManager.LicenseInfo licenseInfo, Window owner)
    {
        if (licenseInfo == null || !licenseInfo.IsValid)
        {
            return;
        }

        // The main window is looked for on the checkout window's owner, then on that owner's
        // owner, then on the application's main window.
        var mainWindow = owner as MainWindow
                         ?? owner?.Owner as MainWindow
                         ?? Application.Current?.MainWindow as MainWindow;
        mainWindow?.UpdateWindowTitle(licenseInfo.LicenseType);
        (mainWindow?.MainContent.Content as SettingsControl)
            ?.UpdateLicenseDisplay(licenseInfo);
        RefreshContextMenuForLicenseTier();
    }

    private static Window ResolveOwner(Window owner, Window popupWindow = null)
    {
        return owner
            ?? popupWindow?.Owner
            ?? Application.Current?.MainWindow;
    }

    private static void RefreshContextMenuForLicenseTier()
    {
        var settings = UserSettings.LoadSettings();
        if (settings?.ContextMenuEnabled != true)
        {
            return;
        }

        // The context-menu config is rewritten on a thread-pool task, off the UI thread. Errors
        // there are discarded.
        _ = Task.Run(() =>
        {
            try
            {
                ContextMenuRegistrar.WriteContextMenuConfig();
                ContextMenuRegistrar.EnsureContextMenu();
            }
            catch { }
        });
    }
}
