/*
 * Adapts the settings panel to its width, stores each edited setting as soon as it changes, and
 * manages the sidebar customization list and the scrolling and expanding of sections. Every
 * handler that edits a value writes it into the shared settings object and saves it at once with
 * UserSettings.SaveSettings, and sidebar edits also ask the hosting MainWindow to rebuild its
 * sidebar. The sidebar list lives in _sidebarItemsVM, which LoadSidebarItemsIntoUI fills and binds
 * to lstSidebarItems before MoveSidebarItem and SaveSidebarFromUI work on it. Animated scrolling
 * shares one DispatcherTimer and its current tick handler, so a new scroll replaces the previous
 * one. Most handlers return early in safe mode, and the motion-related code honours ReduceMotion
 * and scales its durations by Speed.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Threading.Tasks;
using Selmelia.Utilities;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;

namespace Selmelia.Views
{
    /// <summary>
    /// Interaction logic for SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : UserControl
    {
        /// <summary>
        /// Switches between two layouts at a width of 400: a width of 400 or less gives the
        /// condensed layout and 401 or more the normal one. Every property set in one branch is set
        /// again in the other, so crossing the threshold in either direction fully restores the
        /// matching layout.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // In safe mode the layout is left exactly as it is.
            if (_isSafeMode) return;
            
            // Adjust layout based on available width
            Size newSize = e.NewSize;
            
            // Change margins and sizes based on width
            if (newSize.Width <= 400)
            {
                // Narrow width - ultra condensed layout
                MainGrid.Margin = new Thickness(10, 5, 10, 5);
                HeaderText.FontSize = 20;
                HeaderText.Margin = new Thickness(0, 0, 0, 10);
                
                // Language, Theme and Scale settings - stack vertically
                LanguagePanel.Orientation = Orientation.Vertical;
                LanguagePanel.Margin = new Thickness(5, 2, 0, 5);
                
                ThemePanel.Orientation = Orientation.Vertical;
                ThemePanel.Margin = new Thickness(5, 2, 0, 5);
                
                ScalePanel.Orientation = Orientation.Vertical;
                ScalePanel.Margin = new Thickness(5, 2, 0, 5);
                

                // Only the first TextBlock in each panel is treated as its label, and a NaN width
                // lets it size to its text while the panel is stacked vertically.
                foreach (var p in new[] { LanguagePanel, ThemePanel, ScalePanel })
                {
                    var lbl = p.Children.OfType<TextBlock>().FirstOrDefault();
                    if (lbl != null)
                    {
                        lbl.Margin = new Thickness(0, 0, 0, 5);
                        lbl.Width = Double.NaN;
                    }
                }

                // The license controls are checked for null before use, while the other named
                // elements in this method are not.
                if (LicenseButtonsPanel != null)
                {
                    LicenseButtonsPanel.Orientation = Orientation.Vertical;
                    LicenseButtonsPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                    if (btnActivateLicense != null)
                    {
                        btnActivateLicense.Margin = new Thickness(0);
                        btnActivateLicense.HorizontalAlignment = HorizontalAlignment.Center;
                        btnActivateLicense.Width = Double.NaN;
                    }
                    if (btnPurchaseLicense != null)
                    {
                        btnPurchaseLicense.Margin = new Thickness(0, 5, 0, 0);
                        btnPurchaseLicense.HorizontalAlignment = HorizontalAlignment.Center;
                        btnPurchaseLicense.Width = Double.NaN;
                    }
                }
                if (txtLicenseKey != null)
                {
                    txtLicenseKey.Width = Double.NaN;
                    txtLicenseKey.HorizontalAlignment = HorizontalAlignment.Stretch;
                }

                // Clearing the fixed width and stretching lets each combo box fill the narrow
                // column under its label.
                foreach (var cb in new[] { cmbLanguage, cmbTheme, cmbAppScale })
                {
                    cb.Width = Double.NaN;
                    cb.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
                
                // Collapse (minimize) Behavior expander in compact mode
                BehaviorExpander.IsExpanded = false;


                // File types grid - organize vertically and wider
                FileTypesExpander.IsExpanded = false;
                // Each row is searched for a TextBlock in column 0 and a ComboBox in column 1, and
                // only the first match in each cell gets the tighter uniform margin of 3.
                for (int i = 0; i < FileTypesGrid.RowDefinitions.Count; i++)
                {
                    var label = FileTypesGrid.Children.OfType<TextBlock>().FirstOrDefault(t => 
                        Grid.GetRow(t) == i && Grid.GetColumn(t) == 0);
                    if (label != null)
                    {
                        label.Margin = new Thickness(0, 3, 0, 3);
                    }
                    
                    var comboBox = FileTypesGrid.Children.OfType<ComboBox>().FirstOrDefault(cb => 
                        Grid.GetRow(cb) == i && Grid.GetColumn(cb) == 1);
                    if (comboBox != null)
                    {
                        comboBox.Margin = new Thickness(0, 3, 0, 3);
                    }
                }
                
                // Adjust the column width
                FileTypesGrid.ColumnDefinitions[0].Width = new GridLength(80);
            }
            else
            {
                // Normal width - restore standard layout
                MainGrid.Margin = new Thickness(20);
                // These are the normal-width values that the condensed branch overrides.
                HeaderText.FontSize = 24;
                HeaderText.Margin = new Thickness(0, 0, 0, 15);
                
                // Language, Theme and Scale settings - back to horizontal
                LanguagePanel.Orientation = Orientation.Horizontal;
                LanguagePanel.Margin = new Thickness(10, 5, 0, 10);
                
                ThemePanel.Orientation = Orientation.Horizontal;
                ThemePanel.Margin = new Thickness(10, 5, 0, 10);

                ScalePanel.Orientation = Orientation.Horizontal;
                ScalePanel.Margin = new Thickness(10, 5, 0, 10);
                

                foreach (var p in new[] { LanguagePanel, ThemePanel, ScalePanel })
                {
                    var lbl = p.Children.OfType<TextBlock>().FirstOrDefault();
                    if (lbl != null)
                    {
                        lbl.Margin = new Thickness(0, 0, 10, 0);
                        // A fixed label width of 120 keeps the combo boxes of the three panels
                        // aligned in one column.
                        lbl.Width = 120;
                    }
                }

                if (LicenseButtonsPanel != null)
                {
                    LicenseButtonsPanel.Orientation = Orientation.Horizontal;
                    LicenseButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
                    if (btnActivateLicense != null)
                    {
                        btnActivateLicense.Margin = new Thickness(0);
                        btnActivateLicense.HorizontalAlignment = HorizontalAlignment.Right;
                        btnActivateLicense.Width = Double.NaN;
                    }
                    if (btnPurchaseLicense != null)
                    {
                        btnPurchaseLicense.Margin = new Thickness(10, 0, 0, 0);
                        btnPurchaseLicense.HorizontalAlignment = HorizontalAlignment.Right;
                        btnPurchaseLicense.Width = Double.NaN;
                    }
                }
                if (txtLicenseKey != null)
                {
                    txtLicenseKey.Width = Double.NaN;
                    txtLicenseKey.HorizontalAlignment = HorizontalAlignment.Stretch;
                }

                foreach (var cb in new[] { cmbLanguage, cmbTheme, cmbAppScale })
                {
                    // Fixed-width, left-aligned combo boxes restore the side-by-side look of the
                    // normal layout.
                    cb.Width = 200;
                    cb.HorizontalAlignment = HorizontalAlignment.Left;
                }
                
                // Expand Behavior expander in standard mode
                BehaviorExpander.IsExpanded = true;


                // File types grid - back to horizontal layout
                FileTypesExpander.IsExpanded = true;
                for (int i = 0; i < FileTypesGrid.RowDefinitions.Count; i++)
                {
                    var label = FileTypesGrid.Children.OfType<TextBlock>().FirstOrDefault(t => 
                        Grid.GetRow(t) == i && Grid.GetColumn(t) == 0);
                    if (label != null)
                    {
                        // The first row gets a top margin of 10 and the last row a bottom margin
                        // of 10, and all other rows get 5 on both sides. With seven rows, row 0 is
                        // (0,10,0,5) and row 6 is (0,5,0,10). With a single row, the i == 0 test
                        // matches first, so that row gets (0,10,0,5).
                        label.Margin = i == 0 ? new Thickness(0, 10, 0, 5) : 
                                      i == FileTypesGrid.RowDefinitions.Count - 1 ? new Thickness(0, 5, 0, 10) : 
                                      new Thickness(0, 5, 0, 5);
                    }
                    
                    var comboBox = FileTypesGrid.Children.OfType<ComboBox>().FirstOrDefault(cb => 
                        Grid.GetRow(cb) == i && Grid.GetColumn(cb) == 1);
                    if (comboBox != null)
                    {
                        comboBox.Margin = i == 0 ? new Thickness(0, 10, 0, 5) : 
                                         i == FileTypesGrid.RowDefinitions.Count - 1 ? new Thickness(0, 5, 0, 10) : 
                                         new Thickness(0, 5, 0, 5);
                    }
                }
                
                // Restore original column width
                FileTypesGrid.ColumnDefinitions[0].Width = new GridLength(120);
            }
        }



        /// <summary>
        /// Cancelling the dialog leaves the setting unchanged, and choosing OK stores the selected
        /// path and saves at once.
        /// </summary>
        private void btnBrowseDefaultSaveDirectory_Click(object sender, RoutedEventArgs e)
        {
            using (var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    settings.DefaultCustomSaveDirectory = folderBrowserDialog.SelectedPath;
                    UserSettings.SaveSettings(settings);
                }
            }
        }

        private void chkAutoConvertOnDrop_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate check box, where IsChecked is null, is stored as false.
            settings.AutoConvertOnDrop = chkAutoConvertOnDrop.IsChecked ?? false;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// One handler serves all the default-file-type combo boxes and picks the setting to change
        /// from the sender's Name.
        /// </summary>
        private void DefaultFileType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSafeMode) return;
            if (sender is ComboBox comboBox)
            {
                if (comboBox.SelectedItem is ComboBoxItem selectedItem)
                {
                    // An item tagged "LastUsed" is always stored as the literal "Last Used",
                    // whatever it shows on screen. Any other item is stored as its Content text.
                    string content = selectedItem.Tag as string == "LastUsed" ? "Last Used" : selectedItem.Content.ToString();
                    
                    // Save the selected file type to settings based on which ComboBox it is
                    if (comboBox.Name == "cbDefaultImageType")
                    {
                        settings.DefaultImageFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultModelType")
                    {
                        settings.DefaultModelFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultVideoType")
                    {
                        settings.DefaultVideoFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultAudioType")
                    {
                        settings.DefaultAudioFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultDocumentType")
                    {
                        settings.DefaultDocumentFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultArchiveType")
                    {
                        settings.DefaultArchiveFileType = content;
                    }
                    else if (comboBox.Name == "cbDefaultEBookType")
                    {
                        settings.DefaultEBookFileType = content;
                    }

                    // Saving and the conversion-tab refresh happen even when the combo box name
                    // matched none of the seven branches.
                    UserSettings.SaveSettings(settings);
                    
                    // Notify MainWindow that default file type has changed
                    ApplyDefaultFileTypeChanges();
                }
            }
        }

        // Apply changes to Conversion tab
        private void ApplyDefaultFileTypeChanges()
        {
            try
            {
                // If the control is not hosted in a MainWindow, the cast gives null and nothing is
                // refreshed. Any exception from the refresh is swallowed.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                mainWindow?.UpdateConversionTabFormats();
            }
            catch (Exception) 
            { 
                // Suppress exceptions to prevent crashes
            }
        }

        // ==== Sidebar Customization Logic ====
        private void LoadSidebarItemsIntoUI()
        {
            // The list is rebuilt from the saved configuration, or from the defaults when nothing
            // is saved. The Customize entry and any id that SidebarCategories does not know are
            // skipped, and titles are translated when the list is loaded.
            _sidebarItemsVM.Clear();
            var source = settings.SidebarItems ?? SidebarDefaults.Create();
            foreach (var cfg in source)
            {
                if (cfg.Id == SidebarCategories.Customize.Id) continue;
                var def = SidebarCategories.FindById(cfg.Id);
                if (def == null) continue;
                _sidebarItemsVM.Add(new SidebarItemVM
                {
                    Id = cfg.Id,
                    Title = LocalizationManager.Instance.Translate(def.TitleKey),
                    Enabled = cfg.Enabled,
                    Order = cfg.Order
                });
            }
            // OrderBy returns a new list, so the field is replaced, and entries with equal Order
            // keep their source order because OrderBy is stable.
            _sidebarItemsVM = _sidebarItemsVM.OrderBy(i => i.Order).ToList();
            // Setting ItemsSource to null first makes the list control re-read the items, because
            // assigning the same reference again would not refresh it.
            lstSidebarItems.ItemsSource = null;
            lstSidebarItems.ItemsSource = _sidebarItemsVM;
        }

        private void SaveSidebarFromUI()
        {
            // The Settings entry is forced to enabled before saving, so the saved configuration
            // can never hide it.
            foreach (var vm in _sidebarItemsVM)
            {
                if (vm.Id == SidebarCategories.Settings.Id)
                {
                    vm.Enabled = true;
                }
            }
            // Order is renumbered from each item's position in the list after filtering, not
            // copied from vm.Order. For example, three remaining items are saved with orders 0, 1
            // and 2.
            settings.SidebarItems = _sidebarItemsVM
                .Where(vm => vm.Id != SidebarCategories.Customize.Id)
                .Select((vm, idx) => new SidebarItemConfig
                {
                    Id = vm.Id,
                    Enabled = vm.Enabled,
                    Order = idx
                })
                .ToList();
            // This flag marks the configuration as user-edited, and the reset handler clears it
            // again.
            settings.SidebarUserModified = true;
            UserSettings.SaveSettings(settings);
            (Window.GetWindow(this) as MainWindow)?.RefreshSidebarFromSettings();
        }

        /// <summary>
        /// Requests with equal or out-of-range indices are ignored. The item is removed and then
        /// inserted at newIndex of the shortened list: moving index 0 to 2 in A,B,C,D gives B,C,D
        /// and then B,C,A,D. Orders are renumbered and the list is rebound with the moved item
        /// selected. Each move is saved immediately.
        /// </summary>
        private void MoveSidebarItem(int oldIndex, int newIndex)
        {
            if (oldIndex == newIndex || oldIndex < 0 || newIndex < 0 || oldIndex >= _sidebarItemsVM.Count || newIndex >= _sidebarItemsVM.Count) return;
            var item = _sidebarItemsVM[oldIndex];
            _sidebarItemsVM.RemoveAt(oldIndex);
            _sidebarItemsVM.Insert(newIndex, item);
            for (int i = 0; i < _sidebarItemsVM.Count; i++) _sidebarItemsVM[i].Order = i;
            lstSidebarItems.ItemsSource = null;
            lstSidebarItems.ItemsSource = _sidebarItemsVM;
            lstSidebarItems.SelectedIndex = newIndex;
            // The moved item's id is recorded with the change tracker, and the reset handler
            // clears the tracker.
            SidebarChangeTracker.Record(item.Id);
            SaveSidebarFromUI();
        }

        /// <summary>
        /// Replaces the sidebar with the defaults and clears the user-modified flag and the change
        /// tracker. It then refreshes the main window and reloads this list, and a failure is shown
        /// as a status message.
        /// </summary>
        private void btnSidebarReset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                settings.SidebarItems = SidebarDefaults.Create();
                settings.SidebarUserModified = false;
                UserSettings.SaveSettings(settings);
                SidebarChangeTracker.Clear();
                (Window.GetWindow(this) as MainWindow)?.RefreshSidebarFromSettings();
                LoadSidebarItemsIntoUI();
            }
            catch (Exception ex)
            {
                // The status text includes the exception message.
                SetStatus(T("Failed to reset sidebar: {0}", ex.Message));
            }
        }

        // Config button scrolling
        public void FocusSidebarCustomization()
        {
            // Expands the section and then scrolls to centre it immediately, and any failure,
            // including a layout where the expander cannot be transformed to RootScroll, is
            // swallowed.
            try
            {
                if (_isSafeMode) return;
                // Scroll to and expand sidebar section
                SidebarExpander.IsExpanded = true;
                // Forcing layout here makes the position and ActualHeight reflect the newly
                // expanded content before they are read.
                RootScroll.UpdateLayout();
                // Calculate target offset to bring the section into view
                // Compute offset relative to ScrollViewer
                var transform = SidebarExpander.TransformToAncestor(RootScroll);
                if (transform != null)
                {
                    var p = transform.Transform(new Point(0,0));
                    // Y is relative to the visible area, so the current offset is added. This
                    // centres the section in the viewport. For example, offset 0, Y 900, viewport 600
                    // and height 200 give 900 - 200 = 700. A negative result is clamped to 0.
                    double target = RootScroll.VerticalOffset + p.Y - (RootScroll.ViewportHeight - SidebarExpander.ActualHeight) / 2.0;
                    if (target < 0) target = 0;
                    RootScroll.ScrollToVerticalOffset(target);
                }
            }
            catch { }
        }

        // Smooth scroll animation to sidebar expander
        public async void FocusSidebarCustomizationAnimated()
        {
            // Unlike FocusSidebarCustomization, this version scrolls first and expands the section
            // only after the scroll has had time to finish. Any exception falls back to the
            // instant version.
            if (_isSafeMode) return;
            try
            {
                // The short delay lets pending layout settle before the position is read.
                await Task.Delay(50);
                RootScroll.UpdateLayout();
                var transform = SidebarExpander.TransformToAncestor(RootScroll);
                if (transform != null)
                {
                    var p = transform.Transform(new Point(0, 0));
                    // The factor 0.25 places the section a quarter of the free viewport space
                    // lower than the plain offset, so it sits nearer the top instead of centred.
                    // Offset 0, Y 900, viewport 600 and height 200 give 900 - 100 = 800.
                    double target = RootScroll.VerticalOffset + p.Y - (RootScroll.ViewportHeight - SidebarExpander.ActualHeight) * 0.25;
                    if (target < 0) target = 0;
                    // Speed scales the 420 ms duration, so a Speed of 0.5 gives 210 ms, and
                    // ReduceMotion gives 0, which makes AnimateScrollTo jump.
                    var dur = TimeSpan.FromMilliseconds(ReduceMotion ? 0 : 420 * Speed);
                    AnimateScrollTo(RootScroll, target, dur);
                }
                // If reduced motion, skip delay; otherwise small pause to approximate animation duration
                if (!ReduceMotion)
                {
                    // Waiting the same duration keeps the expansion from shifting content while
                    // the scroll animation is still running.
                    await Task.Delay((int)(420 * Speed));
                }
                if (!SidebarExpander.IsExpanded)
                {
                    SidebarExpander.IsExpanded = true;
                    // Yielding at Render priority lets the expanded content render before the
                    // method finishes.
                    await Dispatcher.Yield(DispatcherPriority.Render);
                }
            }
            catch (Exception)
            {
                FocusSidebarCustomization();
            }
        }

        /// <summary>
        /// Animates the vertical offset with a shared DispatcherTimer that ticks about every 16 ms.
        /// A change smaller than 1 pixel jumps straight to the target.
        /// </summary>
        private void AnimateScrollTo(ScrollViewer scroll, double targetOffset, TimeSpan duration)
        {
            try
            {
                double start = scroll.VerticalOffset;
                double delta = targetOffset - start;
                if (Math.Abs(delta) < 1)
                {
                    scroll.ScrollToVerticalOffset(targetOffset);
                    return;
                }

                // Stop any existing scroll animation
                if (_scrollAnimationTimer != null)
                {
                    // The previous animation is stopped and its handler detached, so only one tick
                    // handler ever drives the shared timer.
                    _scrollAnimationTimer.Stop();
                    if (_currentScrollTickHandler != null)
                    {
                        _scrollAnimationTimer.Tick -= _currentScrollTickHandler;
                        _currentScrollTickHandler = null;
                    }
                }

                // With ReduceMotion or a zero duration, the offset jumps directly to the target.
                if (!ReduceMotion && duration.TotalMilliseconds > 0)
                {
                    var sw = Stopwatch.StartNew();
                    var ease = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
                    if (_scrollAnimationTimer == null)
                    {
                        _scrollAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                    }
                    // Each tick computes t as elapsed time over duration and applies a quadratic
                    // ease-in-out. Start 100, target 500 and 400 ms give t = 0.5 at 200 ms, an
                    // eased value of 0.5 and an offset of 300. Once t reaches 1, the timer stops,
                    // the handler is detached and the offset is set exactly to the target.
                    _currentScrollTickHandler = (s, e) =>
                    {
                        double t = sw.Elapsed.TotalMilliseconds / duration.TotalMilliseconds;
                        if (t >= 1)
                        {
                            _scrollAnimationTimer!.Stop();
                            if (_currentScrollTickHandler != null)
                            {
                                _scrollAnimationTimer!.Tick -= _currentScrollTickHandler;
                                _currentScrollTickHandler = null;
                            }
                            scroll.ScrollToVerticalOffset(targetOffset);
                            return;
                        }
                        double eased = ease.Ease(t);
                        scroll.ScrollToVerticalOffset(start + delta * eased);
                    };
                    _scrollAnimationTimer.Tick += _currentScrollTickHandler;
                    _scrollAnimationTimer.Start();
                }
                else
                {
                    scroll.ScrollToVerticalOffset(targetOffset);
                }
            }
            catch { }
        }

        // Navigate to specific module
        public void NavigateToModule(string moduleName)
        {
            // Any exception is swallowed, and an unknown module name only expands the section.
            try
            {
                // Expand the module management section first
                ModuleManagementExpander.IsExpanded = true;
                
                // Find the corresponding module element
                FrameworkElement? moduleElement = moduleName switch
                {
                    "Upscaler" => UpscalerMainContent,
                    "RemoveBackground" => RemBgMainContent,
                    "Demucs" => DemucsMainContent,
                    "EbookConverter" => EbookMainContent,
                    "LibreOffice" => LibreOfficeMainContent,
                    "Inkscape" => InkscapeMainContent,
                    _ => null
                };
                
                if (moduleElement != null)
                {
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    // The delay is never below 400 ms: a Speed of 0.5 gives 400 ms and a Speed of
                    // 2 gives 800 ms, which leaves the expand animation time to lay the content
                    // out.
                    timer.Interval = TimeSpan.FromMilliseconds(Math.Max(400, 400 * Speed));
                    timer.Tick += (s, e) =>
                    {
                        // The timer is stopped on its first tick, so each call scrolls only once.
                        timer.Stop();
                        try
                        {
                            // Find topmost parent in StackPanel for better positioning
                            FrameworkElement? item = moduleElement;
                            FrameworkElement? parent = item?.Parent as FrameworkElement;
                            // The walk climbs to the ancestor whose parent is a StackPanel, so the
                            // whole module block is brought into view. Without such an ancestor it
                            // ends at the topmost FrameworkElement parent.
                            while (parent != null && !(parent is StackPanel))
                            {
                                item = parent;
                                parent = item.Parent as FrameworkElement;
                            }
                            item?.BringIntoView();
                        }
                        catch { }
                    };
                    timer.Start();
                }
            }
            catch (Exception)
            {
                // Silently ignore navigation errors.
            }
        }

        private void AnyExpander_Expanded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Expander expander)
                {
                    // Module statuses are initialized only on the first expansion of this section.
                    // The flag is set before the call, so later expansions skip it, and the async
                    // call is not awaited.
                    if (expander == ModuleManagementExpander && !_moduleStatusesInitialized)
                    {
                        _moduleStatusesInitialized = true;
                        InitializeModuleStatusesAsync();
                        UpdateContextMenuStatus();
                    }

                    object? content = expander.Content;
                    if (content is FrameworkElement fe)
                    {
                        // Stop any running animations from a previous toggle so the
                        // content starts cleanly every time, and the static
                        // local-value Height the animation leftover left on the
                        // element does not override our explicit height.
                        fe.BeginAnimation(FrameworkElement.HeightProperty, null);
                        fe.BeginAnimation(UIElement.OpacityProperty, null);
                        fe.ClearValue(FrameworkElement.HeightProperty);
                        fe.Visibility = Visibility.Visible;
                        fe.Opacity = 1.0;

                        // Measure the content to get the true target height even when
                        // ActualHeight is still 0 because the Expander was collapsed.
                        fe.UpdateLayout();
                        // If layout still reports a height of 0, the content is measured at the
                        // expander's width, or at an unlimited width when no width is known, to
                        // get its desired height.
                        double targetHeight = fe.ActualHeight;
                        if (targetHeight <= 0)
                        {
                            double width = expander.ActualWidth > 0 ? expander.ActualWidth :
                                          fe.ActualWidth > 0 ? fe.ActualWidth : double.PositiveInfinity;
                            fe.Measure(new Size(width, double.PositiveInfinity));
                            targetHeight = fe.DesiredSize.Height;
                        }

                        // When the real height is unknown, skip the height animation
                        // (which would animate from 0 to Max = effectively invisible)
                        // and only fade the content in instead.
                        bool unknownHeight = targetHeight <= 0;

                        // Starting values are set before the animations begin, so the full content
                        // does not flash into view for a frame.
                        if (!ReduceMotion && !unknownHeight)
                        {
                            fe.Opacity = 0;
                            fe.Height = 0;
                        }
                        else if (!ReduceMotion)
                        {
                            fe.Opacity = 0;
                        }
                        // Both animations are created in every case, but under ReduceMotion
                        // neither is started.
                        var heightAnim = new System.Windows.Media.Animation.DoubleAnimation
                        {
                            From = 0,
                            To = Math.Max(0, targetHeight),
                            Duration = TimeSpan.FromMilliseconds(ReduceMotion ? 0 : 300 * Speed),
                            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                        };
                        // Per-element completion handler that releases the animated height.
                        heightAnim.Completed += (s, args) =>
                        {
                            // Clearing the local Height releases the fixed value used for the
                            // animation.
                            fe.ClearValue(FrameworkElement.HeightProperty);
                        };
                        var fadeAnim = new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = 1.0, Duration = TimeSpan.FromMilliseconds(ReduceMotion ? 0 : 260 * Speed), EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
                        if (ReduceMotion)
                        {
                            // Reduced motion: apply final state directly so content is never hidden.
                            fe.Opacity = 1.0;
                            fe.ClearValue(FrameworkElement.HeightProperty);
                            fe.UpdateLayout();
                        }
                        else if (unknownHeight)
                        {
                            // Animating Height from 0 to Max would leave the content
                            // effectively invisible; fade the height-less content in.
                            fe.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                        }
                        else
                        {
                            // Height grows from 0 to the measured height while the content fades
                            // in. The Completed handler above then clears the local Height that
                            // was set to 0 before the animation started.
                            fe.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
                            fe.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently ignore animation errors.
            }
        }
    }
}
