/*
 * Animates the sidebar between a collapsed and an expanded width, reacts to window state changes
 * by hiding to the tray or undoing maximize, and supplies custom drawing for WinForms tool strip
 * menus. The sidebar width lives in a dependency property so a storyboard can animate it, while
 * the IsSidebarExtended flag records which way the next toggle goes. The menu renderer and color
 * table work as a pair: the table feeds flat colors to the professional renderer base, and the
 * renderer overrides hovered items, the border and the background to add rounded shapes and a
 * faint gradient.
 */
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Selmelia.Utilities;
using Selmelia.Views;
using Selmelia.Utilities.Theming;
using Markdig;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using WinFormsControl = System.Windows.Forms.Control;
using WinFormsColor = System.Drawing.Color;
using System.Drawing.Drawing2D;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using WinFormsDockStyle = System.Windows.Forms.DockStyle;
using WinFormsDrawing = System.Drawing;
using WinFormsDrawing2D = System.Drawing.Drawing2D;
using WinFormsToolStripProfessionalRenderer = System.Windows.Forms.ToolStripProfessionalRenderer;
using WinFormsToolStripProfessionalColorTable = System.Windows.Forms.ProfessionalColorTable;
using WinFormsToolStripItemRenderEventArgs = System.Windows.Forms.ToolStripItemRenderEventArgs;
using WinFormsToolStripRenderEventArgs = System.Windows.Forms.ToolStripRenderEventArgs;
using MainWindowDoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using MainWindowStoryboard = System.Windows.Media.Animation.Storyboard;
using MainWindowAnimationTimeline = System.Windows.Media.Animation.AnimationTimeline;
using System.Text.Json;
using System.ComponentModel;
using System.Windows.Automation;
using System.Collections.Concurrent;
using System.Xml.Linq;
using System.Windows.Media.TextFormatting;

namespace Selmelia
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private static readonly System.Windows.Duration PinHighlightDuration =
            new System.Windows.Duration(TimeSpan.FromMilliseconds(220));

        /// <summary>
        /// Registered as a dependency property so the storyboard in ToggleSidebar_Click can animate
        /// it through the "SidebarWidth" path, which must match this registered name; the default
        /// of 60 equals the collapsed width used there.
        /// </summary>
        public static readonly System.Windows.DependencyProperty SidebarWidthProperty =
            DependencyProperty.Register("SidebarWidth", typeof(double), typeof(MainWindow), new PropertyMetadata(60.0));

        private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            // The target comes from the state before the flag flips: extended goes to 60,
            // collapsed goes to 200.
            var targetWidth = IsSidebarExtended ? 60.0 : 200.0;
            // No From value is set, so the animation starts from the current width, and a click
            // during a running animation reverses smoothly from wherever the width has reached.
            var animation = new DoubleAnimation
            {
                To = targetWidth,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            var storyboard = new Storyboard();
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath("SidebarWidth"));

            storyboard.Children.Add(animation);
            storyboard.Begin();

            // The flag flips as soon as the animation starts, not when it finishes, so a second
            // click in the 300 ms window already aims at the opposite width.
            IsSidebarExtended = !IsSidebarExtended;
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                _isMinimized = true;
                // Settings are read again on every minimize, so a change to the tray option
                // applies the next time the window is minimized.
                if (UserSettings.LoadSettings().MinimizeToSystemTray)
                {
                    // Hiding takes the window off the taskbar, and the tray icon is made visible
                    // in its place.
                    Hide();
                    _notifyIcon.Visible = true;
                }
            }
            else if (WindowState == WindowState.Maximized)
            {
                // Maximize is undone at once: the state goes back to Normal and the size resets to
                // the compact constants. Setting WindowState here raises StateChanged again with
                // Normal, which matches neither branch and ends there.
                WindowState = WindowState.Normal;
                Width = CompactWindowWidth;
                Height = CompactWindowHeight;
            }
        }
        
        private class EnhancedMenuRenderer : WinFormsToolStripProfessionalRenderer
        {
            private WinFormsColor _backColor;
            private WinFormsColor _borderColor;
            private WinFormsColor _hoverColor;

            /// <summary>
            /// The color table goes to the base class, so any drawing left to the base, such as
            /// unselected items, uses these colors.
            /// </summary>
            public EnhancedMenuRenderer(WinFormsColor backColor, WinFormsColor borderColor, WinFormsColor hoverColor)
                : base(new EnhancedColorTable(backColor, hoverColor))
            {
                _backColor = backColor;
                _borderColor = borderColor;
                _hoverColor = hoverColor;
            }

            protected override void OnRenderMenuItemBackground(WinFormsToolStripItemRenderEventArgs e)
            {
                // Only the hovered item gets a custom shape; for example, a 120 by 24 item gives a
                // fill rectangle of (2, 0, 116, 23), inset 2 pixels on each side.
                if (e.Item.Selected)
                {
                    WinFormsDrawing.Rectangle bounds = new WinFormsDrawing.Rectangle(2, 0, e.Item.Width - 4, e.Item.Height - 1);
                    using (WinFormsDrawing.SolidBrush brush = new WinFormsDrawing.SolidBrush(_hoverColor))
                    {
                        WinFormsDrawing2D.GraphicsPath path = new WinFormsDrawing2D.GraphicsPath();
                        int radius = 4;

                        // Each arc is a quarter circle of diameter 8 in one corner, and
                        // CloseAllFigures joins the four arcs with straight edges into a rounded
                        // rectangle.
                        path.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 180, 90); // Top-left
                        path.AddArc(bounds.Right - radius * 2, bounds.Y, radius * 2, radius * 2, 270, 90); // Top-right
                        path.AddArc(bounds.Right - radius * 2, bounds.Bottom - radius * 2, radius * 2, radius * 2, 0, 90); // Bottom-right
                        path.AddArc(bounds.X, bounds.Bottom - radius * 2, radius * 2, radius * 2, 90, 90); // Bottom-left

                        path.CloseAllFigures();
                        e.Graphics.SmoothingMode = WinFormsDrawing2D.SmoothingMode.AntiAlias;
                        e.Graphics.FillPath(brush, path);
                    }
                }
                else
                {
                    base.OnRenderMenuItemBackground(e);
                }
            }

            protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
            {
                // Width and height are reduced by 1 so the pen's right and bottom edges fall
                // inside the strip instead of being clipped.
                WinFormsDrawing.Rectangle bounds = new WinFormsDrawing.Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);

                using (WinFormsDrawing.Pen borderPen = new WinFormsDrawing.Pen(_borderColor))
                {
                    e.Graphics.SmoothingMode = WinFormsDrawing2D.SmoothingMode.AntiAlias;
                    WinFormsDrawing2D.GraphicsPath path = new WinFormsDrawing2D.GraphicsPath();
                    // The border radius of 6 is larger than the item radius of 4, so hovered items
                    // sit inside the outer curve.
                    int radius = 6;

                    path.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 180, 90); // Top-left
                    path.AddArc(bounds.Right - radius * 2, bounds.Y, radius * 2, radius * 2, 270, 90); // Top-right
                    path.AddArc(bounds.Right - radius * 2, bounds.Bottom - radius * 2, radius * 2, radius * 2, 0, 90); // Bottom-right
                    path.AddArc(bounds.X, bounds.Bottom - radius * 2, radius * 2, radius * 2, 90, 90); // Bottom-left

                    path.CloseAllFigures();
                    e.Graphics.DrawPath(borderPen, path);
                }
            }

            protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
            {
                // The base background is painted first, then a vertical white gradient from alpha
                // 15 down to 0 is laid over it, giving a faint sheen at the top.
                base.OnRenderToolStripBackground(e);
                WinFormsDrawing.Rectangle bounds = new WinFormsDrawing.Rectangle(0, 0, e.ToolStrip.Width, e.ToolStrip.Height);

                using (WinFormsDrawing2D.LinearGradientBrush brush = new WinFormsDrawing2D.LinearGradientBrush(bounds, WinFormsDrawing.Color.FromArgb(15, WinFormsColor.White), WinFormsDrawing.Color.FromArgb(0, WinFormsColor.White), WinFormsDrawing2D.LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(brush, bounds);
                }
            }
        }

        /// <summary>
        /// All selected-item colors, gradient ends included, are set to the hover color so the base
        /// draws them flat. Both borders are transparent so only the rounded border from the
        /// renderer shows, and the image margin takes the background color so it blends into the
        /// drop-down.
        /// </summary>
        private class EnhancedColorTable : WinFormsToolStripProfessionalColorTable
        {
            private WinFormsColor _backColor;
            private WinFormsColor _hoverColor;

            public EnhancedColorTable(WinFormsColor backColor, WinFormsColor hoverColor)
            {
                _backColor = backColor;
                _hoverColor = hoverColor;
            }

            public override WinFormsColor MenuItemSelected => _hoverColor;
            public override WinFormsColor MenuItemSelectedGradientBegin => _hoverColor;
            public override WinFormsColor MenuItemSelectedGradientEnd => _hoverColor;
            public override WinFormsColor MenuItemBorder => WinFormsColor.Transparent;
            public override WinFormsColor MenuBorder => WinFormsColor.Transparent;
            public override WinFormsColor ToolStripDropDownBackground => _backColor;
            public override WinFormsColor ImageMarginGradientBegin => _backColor;
            public override WinFormsColor ImageMarginGradientMiddle => _backColor;
            public override WinFormsColor ImageMarginGradientEnd => _backColor;
        }
    }
}
