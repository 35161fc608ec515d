/*
 * Requires a paid licence before installing or updating the Demucs and background-removal modules.
 * Each click handler checks the app's licence manager and either shows that module's licence popup
 * or passes the module type and its install and uninstall buttons to HandleInstallOrUpdateAsync.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Selmelia.Views;

public partial class SettingsControl : UserControl
{
    private async void DemucsInstallOrUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var lic = ((App)Application.Current)?.LicenseManager;
            // Any one of these blocks the install: no licence manager, a licence that is missing
            // or not valid, or a type of "Free" in any letter case.
            if (lic == null || lic.CurrentLicense?.IsValid != true || 
                string.Equals(lic.CurrentLicense.LicenseType, "Free", StringComparison.OrdinalIgnoreCase))
            {
                ShowDemucsLicensePopup();
                return;
            }
        }
        catch
        {
            /* license state could not be determined, ask for a licence as when none is present */
            ShowDemucsLicensePopup();
            return;
        }

        var type = Utilities.ModuleManager.ModuleType.Demucs;
        // This runs outside the try, so failures during the install are not turned into a licence
        // popup.
        await HandleInstallOrUpdateAsync(type, btnDemucsInstall, btnDemucsUninstall);
    }

    private async void RemBgInstallOrUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var lic = ((App)Application.Current)?.LicenseManager;
            if (lic == null || lic.CurrentLicense?.IsValid != true || 
                string.Equals(lic.CurrentLicense.LicenseType, "Free", StringComparison.OrdinalIgnoreCase))
            {
                ShowRemBgLicensePopup();
                return;
            }
        }
        catch
        {
            /* license state could not be determined, ask for a licence as when none is present */
            ShowRemBgLicensePopup();
            return;
        }

        var type = Utilities.ModuleManager.ModuleType.RemoveBackground;
        await HandleInstallOrUpdateAsync(type, btnRemBgInstall, btnRemBgUninstall);
    }

}
