/*
 * Manages the main window's content area, tray icon and window chrome. NavigateContent fades
 * MainContent out, swaps its Content and then calls AnimateFadeIn. If a new request arrives while
 * a transition is running, it is stored in _pendingNavigationTarget and
 * _pendingNavigationCallback, and ProcessPendingNavigation shows it, so the newest request wins
 * over any queued one. _isNavigatingTransition and MainContent.IsHitTestVisible are switched
 * together, which blocks input for the whole transition. The tray context menu is built once by
 * InitializeNotifyIcon and recoloured by ApplyThemeToContextMenu on each theme change, and closing
 * the window saves its size and kills external processes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Drawing;
using Forms = System.Windows.Forms;
using Selmelia.Utilities;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Pen = System.Drawing.Pen;
using Image = System.Drawing.Image;

namespace Selmelia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Shows target in MainContent with a fade-out and fade-in, and runs afterShown once the
        /// new content is fully visible and input is enabled again. Any failure skips the animation
        /// and shows the target directly.
        /// </summary>
        private void NavigateContent(UserControl target, Action afterShown = null)
        {
            try
            {
                // A null target, or the already shown control with no transition running, needs no
                // animation, so only the callback runs. During a transition, even the current
                // control goes through the queue below.
                if (target == null || (MainContent.Content == target && !_isNavigatingTransition))
                {
                    afterShown?.Invoke();
                    return;
                }

                // A request that arrives mid-transition replaces any queued one, whose callback is
                // then never run. The running opacity animation is removed and opacity is set to
                // 0, so the new target is shown at once with a fresh fade-in instead of waiting.
                if (_isNavigatingTransition)
                {
                    _pendingNavigationTarget = target;
                    _pendingNavigationCallback = afterShown;
                    MainContent.BeginAnimation(OpacityProperty, null);
                    MainContent.Opacity = 0;
                    ProcessPendingNavigation();
                    return;
                }

                // Starts a transition with an empty queue and blocks clicks on MainContent until
                // AnimateFadeIn's completion handler enables them again.
                _isNavigatingTransition = true;
                _pendingNavigationTarget = null;
                _pendingNavigationCallback = null;
                MainContent.IsHitTestVisible = false;

                var fadeOutAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                // Copies for the Completed lambda, which runs about 200 ms later.
                var capturedTarget = target;
                var capturedCallback = afterShown;

                fadeOutAnimation.Completed += (s, e) =>
                {
                    try
                    {
                        // A target queued during the fade-out takes the place of the one this call
                        // was made for.
                        if (_pendingNavigationTarget != null)
                        {
                            ProcessPendingNavigation();
                            return;
                        }

                        MainContent.Content = capturedTarget;
                        AnimateFadeIn(capturedCallback);
                    }
                    catch
                    {
                        // Fallback that leaves no transition state behind: input is enabled again,
                        // the queue is cleared and the target and its callback are applied without
                        // animation.
                        _isNavigatingTransition = false;
                        MainContent.IsHitTestVisible = true;
                        _pendingNavigationTarget = null;
                        _pendingNavigationCallback = null;
                        MainContent.Content = capturedTarget;
                        capturedCallback?.Invoke();
                    }
                };

                MainContent.BeginAnimation(OpacityProperty, fadeOutAnimation);
            }
            catch
            {
                // Same fallback as inside the Completed handler, for exceptions thrown while the
                // fade-out is being set up.
                _isNavigatingTransition = false;
                MainContent.IsHitTestVisible = true;
                _pendingNavigationTarget = null;
                _pendingNavigationCallback = null;
                MainContent.Content = target;
                afterShown?.Invoke();
            }
        }

        /// <summary>
        /// Takes the queued request and clears both fields before acting, so a request that arrives
        /// during the following fade-in is queued fresh rather than lost. With nothing queued it
        /// only ends the transition.
        /// </summary>
        private void ProcessPendingNavigation()
        {
            var target = _pendingNavigationTarget;
            var callback = _pendingNavigationCallback;

            _pendingNavigationTarget = null;
            _pendingNavigationCallback = null;

            if (target == null)
            {
                _isNavigatingTransition = false;
                MainContent.IsHitTestVisible = true;
                return;
            }

            MainContent.Content = target;
            AnimateFadeIn(callback);
        }

        /// <summary>
        /// Fades MainContent from 0 to 1 over 220 ms. If another request was queued during the
        /// fade-in, a shorter 150 ms fade-out follows and ProcessPendingNavigation shows that
        /// request, so chained requests keep looping here until the queue is empty.
        /// </summary>
        private void AnimateFadeIn(Action afterShown)
        {
            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            fadeInAnimation.Completed += (s2, e2) =>
            {
                if (_pendingNavigationTarget != null)
                {
                    var fadeOutAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(150),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    fadeOutAnimation.Completed += (s3, e3) => ProcessPendingNavigation();
                    MainContent.BeginAnimation(OpacityProperty, fadeOutAnimation);
                    return;
                }

                // Only now is the transition over: input is enabled again before the caller's
                // callback runs.
                _isNavigatingTransition = false;
                MainContent.IsHitTestVisible = true;
                afterShown?.Invoke();
            };

            MainContent.BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        /// <summary>
        /// Hands files stored for a tab to that tab's control. GetPendingFiles returning null or an
        /// empty collection does nothing.
        /// </summary>
        private void LoadPendingFilesForTab(string tabName)
        {
            var files = GetPendingFiles(tabName);
            if (files == null || files.Count == 0)
            {
                return;
            }

            // Tab names are compared exactly, including case, and an unknown name is ignored. The
            // dynamic cast resolves LoadFiles at run time, so a control without a matching
            // LoadFiles method fails only when this line runs.
            switch (tabName)
            {
                case "ImageConversion":
                    ((dynamic)_imageConversionControl).LoadFiles(files.ToArray());
                    break;
                case "ModelConversion":
                    ((dynamic)_modelConversionControl).LoadFiles(files.ToArray());
                    break;
                case "VideoConversion":
                    ((dynamic)_videoConversionControl).LoadFiles(files.ToArray());
                    break;
                case "AudioConversion":
                    ((dynamic)_audioConversionControl).LoadFiles(files.ToArray());
                    break;
                case "DocumentConversion":
                    ((dynamic)_documentConversionControl).LoadFiles(files.ToArray());
                    break;
                case "SubtitleConversion":
                    ((dynamic)_subtitleConversionControl).LoadFiles(files.ToArray());
                    break;
                case "ArchiveConversion":
                    ((dynamic)_archiveConversionControl).LoadFiles(files.ToArray());
                    break;
                case "eBookConversion":
                    ((dynamic)_eBookConversionControl).LoadFiles(files.ToArray());
                    break;
                case "FontConversion":
                    ((dynamic)_fontConversionControl).LoadFiles(files.ToArray());
                    break;
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            PerformMinimizeAnimation();
        }

        /// <summary>
        /// The tray icon is created hidden. The Open item and a double click both restore the
        /// window and hide the icon again, and Exit calls Close, which goes through OnClosing.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            _notifyIcon = new Forms.NotifyIcon();

            // The icon is loaded from a resource packed into the application rather than from a
            // file on disk.
            _notifyIcon.Icon = new Icon(
                Application.GetResourceStream(new Uri("pack://application:,,,/Resources/assets/logo.ico")).Stream);
            _notifyIcon.Text = T("Selmelia Pro");
            _notifyIcon.Visible = false;

            var contextMenu = new Forms.ContextMenuStrip
            {
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Padding = new Forms.Padding(1),
                Font = new Font("Segoe UI", 9)
            };

            var openMenuItem = new Forms.ToolStripMenuItem(T("Open Selmelia"));
            openMenuItem.Click += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                _notifyIcon.Visible = false;
            };
            openMenuItem.Padding = new Forms.Padding(12, 7, 12, 7);
            // AutoSize is turned off so that the fixed Height and Width below take effect.
            openMenuItem.AutoSize = false;
            openMenuItem.Height = 30;
            openMenuItem.Width = 400;
            contextMenu.Items.Add(openMenuItem);

            var separator = new Forms.ToolStripSeparator();
            separator.Height = 6;
            contextMenu.Items.Add(separator);

            var exitMenuItem = new Forms.ToolStripMenuItem(T("Exit"));
            exitMenuItem.Click += (s, e) => Close();
            exitMenuItem.Padding = new Forms.Padding(12, 7, 12, 7);
            exitMenuItem.AutoSize = false;
            exitMenuItem.Height = 30;
            exitMenuItem.Width = 400;
            contextMenu.Items.Add(exitMenuItem);

            ApplyThemeToContextMenu(contextMenu);
            _notifyIcon.ContextMenuStrip = contextMenu;

            _notifyIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                _notifyIcon.Visible = false;
            };

            // The lambda keeps contextMenu alive and recolours it on every theme change for as
            // long as the subscription lasts.
            Selmelia.App.ThemeChanged += () => ApplyThemeToContextMenu(contextMenu);
        }

        /// <summary>
        /// Reads the theme from the stored settings on each call and colours the menu, its items
        /// and its renderer. A missing or unknown theme name falls into the default dark palette.
        /// </summary>
        private void ApplyThemeToContextMenu(Forms.ContextMenuStrip menu)
        {
            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            var currentTheme = settings.Theme;

            Color contextMenuBackColor, contextMenuForeColor, contextMenuHighlightColor, contextMenuSeparatorColor;

            switch (currentTheme)
            {
                case "Light":
                    contextMenuBackColor = Color.FromArgb(245, 245, 245);
                    contextMenuForeColor = Color.FromArgb(30, 30, 30);
                    contextMenuHighlightColor = Color.FromArgb(200, 200, 200);
                    contextMenuSeparatorColor = Color.FromArgb(230, 230, 230);
                    break;
                case "Black":
                    contextMenuBackColor = Color.FromArgb(15, 15, 15);
                    contextMenuForeColor = Color.FromArgb(240, 240, 240);
                    contextMenuHighlightColor = Color.FromArgb(40, 40, 40);
                    contextMenuSeparatorColor = Color.FromArgb(35, 35, 35);
                    break;
                case "Ocean":
                    contextMenuBackColor = Color.FromArgb(1, 87, 155);
                    contextMenuForeColor = Color.FromArgb(220, 240, 255);
                    contextMenuHighlightColor = Color.FromArgb(0, 105, 170);
                    contextMenuSeparatorColor = Color.FromArgb(30, 110, 170);
                    break;
                case "Emerald":
                    contextMenuBackColor = Color.FromArgb(0, 77, 64);
                    contextMenuForeColor = Color.FromArgb(220, 240, 235);
                    contextMenuHighlightColor = Color.FromArgb(0, 97, 84);
                    contextMenuSeparatorColor = Color.FromArgb(20, 100, 85);
                    break;
                case "Crimson":
                    contextMenuBackColor = Color.FromArgb(97, 11, 11);
                    contextMenuForeColor = Color.FromArgb(255, 225, 225);
                    contextMenuHighlightColor = Color.FromArgb(117, 31, 31);
                    contextMenuSeparatorColor = Color.FromArgb(120, 30, 30);
                    break;
                case "Violet":
                    contextMenuBackColor = Color.FromArgb(74, 20, 140);
                    contextMenuForeColor = Color.FromArgb(230, 215, 245);
                    contextMenuHighlightColor = Color.FromArgb(90, 40, 160);
                    contextMenuSeparatorColor = Color.FromArgb(95, 40, 165);
                    break;
                default:
                    contextMenuBackColor = Color.FromArgb(30, 30, 30);
                    contextMenuForeColor = Color.FromArgb(240, 240, 240);
                    contextMenuHighlightColor = Color.FromArgb(60, 60, 60);
                    contextMenuSeparatorColor = Color.FromArgb(50, 50, 50);
                    break;
            }

            menu.BackColor = contextMenuBackColor;
            menu.ForeColor = contextMenuForeColor;
            // EnhancedMenuRenderer gets the background, highlight and separator colours, while the
            // items also get their colours set directly below.
            menu.Renderer = new EnhancedMenuRenderer(contextMenuBackColor, contextMenuHighlightColor, contextMenuSeparatorColor);

            foreach (Forms.ToolStripItem item in menu.Items)
            {
                item.BackColor = contextMenuBackColor;
                item.ForeColor = contextMenuForeColor;

                // The Exit item is found by its translated text, so its caption must match
                // T("Exit") here and where it is created.
                if (item is Forms.ToolStripMenuItem menuItem && menuItem.Text == T("Exit"))
                {
                    menuItem.DisplayStyle = Forms.ToolStripItemDisplayStyle.ImageAndText;
                    menuItem.TextImageRelation = Forms.TextImageRelation.ImageBeforeText;
                    menuItem.Image = CreateTextIcon("\uE8BB", new Font("Segoe MDL2 Assets", 10), contextMenuForeColor);
                    // Sized 4 pixels narrower than the whole menu.
                    menuItem.Width = menu.Width - 4;
                }

                if (item is Forms.ToolStripSeparator separator)
                {
                    separator.Height = 6;
                    // Tag carries contextMenuHighlightColor to SeparatorPaintHandler, which reads
                    // the line colour from it.
                    separator.Tag = contextMenuHighlightColor;
                    // The handler is removed before it is added again, so repeated theme changes
                    // leave exactly one Paint handler on each separator.
                    separator.Paint -= SeparatorPaintHandler;
                    separator.Paint += SeparatorPaintHandler;
                }
            }
        }

        /// <summary>
        /// Draws a 1-pixel line across the middle of the separator, inset 12 pixels on each side.
        /// For a 100 by 6 clip rectangle, midY is 3 and the line runs from x 12 to x 88. A
        /// separator without a Color in Tag gets no line.
        /// </summary>
        private void SeparatorPaintHandler(object sender, Forms.PaintEventArgs e)
        {
            if (sender is Forms.ToolStripSeparator separator)
            {
                if (separator.Tag is Color separatorColor)
                {
                    int midY = e.ClipRectangle.Height / 2;
                    int left = 12, right = 12;

                    using (Pen pen = new Pen(separatorColor, 1))
                    {
                        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        e.Graphics.DrawLine(pen, new Point(left, midY), new Point(e.ClipRectangle.Width - right, midY));
                    }
                }
            }
        }

        /// <summary>
        /// Renders one glyph centred in a 16 by 16 transparent bitmap, used as a menu item image.
        /// The returned bitmap belongs to the caller, and the font passed in is not disposed here.
        /// </summary>
        private Image CreateTextIcon(string text, Font font, Color color)
        {
            var bitmap = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(color))
                {
                    var sf = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString(text, font, brush, new RectangleF(0, 0, 16, 16), sf);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// The size is saved before external processes are killed. Any exception from KillAll is
        /// swallowed so that the window still closes.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            SaveWindowSize();
            try { Selmelia.Utilities.ExternalProcessManager.KillAll("main window closing"); } catch { }
            base.OnClosing(e);
        }

        /// <summary>
        /// Stores CompactWindowWidth and CompactWindowHeight, not the window's current size. The
        /// full settings are loaded and written back, so other saved fields keep their values.
        /// </summary>
        private void SaveWindowSize()
        {
            SettingsData settings = Selmelia.Utilities.UserSettings.LoadSettings();
            settings.WindowWidth = CompactWindowWidth;
            settings.WindowHeight = CompactWindowHeight;
            Selmelia.Utilities.UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Fades the window out over 200 ms while shrinking it to 90 per cent. Close runs only when
        /// the opacity animation completes, and closing then goes through OnClosing.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleAnimation = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            opacityAnimation.Completed += (s, args) => Close();

            BeginAnimation(OpacityProperty, opacityAnimation);
            // The same scale animation object drives both axes, so the window shrinks evenly.
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click does not start a drag. DragMove is called while the left button is
            // still down, which it requires.
            if (e.ClickCount == 2) return;
            DragMove();
        }
    }
}
