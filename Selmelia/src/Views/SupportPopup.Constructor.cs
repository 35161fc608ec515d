/*
 * Builds the support popup from user settings: ReduceMotion and a clamped AnimationSpeed are read
 * once and drive every fade and auto-hide timing in the class. The constructor also creates the
 * two dispatcher timers for the two status lines, which the status helpers start later. The Loaded
 * handler marks the tabs ready for transition animations and attaches expander animations.
 */
using System;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class SupportPopup : UserControl
    {
        private bool isSendingEmail = false;
        private bool isCheckingForUpdates = false;
        private readonly SettingsData settings;
        private readonly bool reduceMotion;
        private readonly double animationSpeed;
        private readonly System.Windows.Threading.DispatcherTimer statusHideTimer;
        private readonly System.Windows.Threading.DispatcherTimer aboutStatusHideTimer;
        private bool supportTabsInitialized = false;
        private BitmapSource? pendingTabSnapshot;
        /// <summary>
        /// Bumped on each animated tab switch, so completion handlers of superseded transitions can
        /// see they are stale and do nothing.
        /// </summary>
        private int supportTabTransitionVersion;
        public event EventHandler? CloseRequested;

        public SupportPopup()
        {
            InitializeComponent();
            settings = UserSettings.LoadSettings();
            reduceMotion = settings?.ReduceMotion ?? false;
            // Out-of-range values are pinned, so 5 becomes 3 and 0.1 becomes 0.25; missing
            // settings give 1.
            animationSpeed = Math.Clamp(settings?.AnimationSpeed ?? 1, 0.25, 3);
            statusHideTimer = new System.Windows.Threading.DispatcherTimer();
            statusHideTimer.Tick += StatusHideTimer_Tick;
            aboutStatusHideTimer = new System.Windows.Threading.DispatcherTimer();
            aboutStatusHideTimer.Tick += AboutStatusHideTimer_Tick;
            Loaded += SupportPopup_Loaded;
            txtVersion.Text = "Version " + GetApplicationVersion();
            LoadVersionLogo();
        }

        private void SupportPopup_Loaded(object sender, RoutedEventArgs e)
        {
            // Set here so that selection changes made before the control is shown skip the tab
            // transition.
            supportTabsInitialized = true;

            try
            {
                ExpanderAnimations.AttachToDescendants(this);
            }
            catch (Exception)
            {
            }
        }

        private string GetApplicationVersion()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                string? informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                // Prefers the informational version; otherwise it uses the first three parts of
                // the assembly version, e.g. 1.4.2.
                if (!string.IsNullOrWhiteSpace(informationalVersion))
                {
                    return informationalVersion;
                }

                return assembly.GetName().Version?.ToString(3) ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
    }
}
