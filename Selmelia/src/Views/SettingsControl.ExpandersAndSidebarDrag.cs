/*
 * Settings-page behaviour covering animated expander collapse, drag-and-drop reordering of the
 * sidebar list, and module status and repair controls. A click on an expanded header is
 * intercepted. AnimateCollapseThenToggle shrinks and fades the content, and only then sets
 * IsExpanded to false, leaving a one-shot marker in _suppressNextCollapsed so
 * AnyExpander_Collapsed does not animate a second time. Sidebar reordering shares _dragStartPoint,
 * _draggedItem, _adornerLayer and _insertionAdorner across mouse-down, mouse-move, drag-over and
 * drop. Module and FFmpeg installation checks run on the thread pool, and their results are
 * applied to controls through the Dispatcher.
 */
using Selmelia.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;


namespace Selmelia.Views
{
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Handles expanders whose IsExpanded has already gone false. When the expander has a
        /// suppression marker, the marker is consumed and nothing else happens, because
        /// AnimateCollapseThenToggle has already animated that content. Otherwise the content's
        /// height is animated from its current value down to 0.
        /// </summary>
        private void AnyExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is not Expander exp) return;
                if (_suppressNextCollapsed.Contains(exp))
                {
                    _suppressNextCollapsed.Remove(exp);
                    return;
                }
                var content = exp.Content;
                if (content is FrameworkElement fe)
                {
                    
                    // Forces a layout pass so ActualHeight is current. An unmeasured element
                    // (below 1) falls back to RenderSize, or to 1 if that is also 0, which keeps
                    // the animation's From value positive.
                    fe.UpdateLayout();
                    double current = fe.ActualHeight;
                    if (current < 1) current = fe.RenderSize.Height > 0 ? fe.RenderSize.Height : 1;

                    // Durations scale with Speed. With Speed 1.5 the height runs 390 ms and the
                    // opacity 330 ms, so the fade ends before the shrink. ReduceMotion makes both
                    // 0, although in that case the animations are never started.
                    var heightAnim = new DoubleAnimation { From = current, To = 0, Duration = System.TimeSpan.FromMilliseconds((ReduceMotion ? 0 : 260) * Speed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                    var opacityAnim = new DoubleAnimation { From = 1, To = 0, Duration = System.TimeSpan.FromMilliseconds((ReduceMotion ? 0 : 220) * Speed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };

                    // When the height animation completes, the animation clocks are removed and
                    // the local Height is cleared back to auto with opacity reset to 1. Without
                    // this, the next expansion would show the content frozen at height 0 and fully
                    // transparent.
                    heightAnim.Completed += (s, args) => {
                        
                        fe.BeginAnimation(FrameworkElement.HeightProperty, null);
                        fe.BeginAnimation(UIElement.OpacityProperty, null);
                        fe.ClearValue(FrameworkElement.HeightProperty);
                        fe.Opacity = 1.0;
                    };

                    // Under ReduceMotion no animation runs, and the end state of the completion
                    // handler is applied at once.
                    if (ReduceMotion)
                    {
                        
                        fe.ClearValue(FrameworkElement.HeightProperty);
                        fe.Opacity = 1.0;
                    }
                    else
                    {
                        fe.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
                        fe.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
                    }

                    
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Wires the collapse interception onto each named settings expander; a null expander is
        /// skipped inside AttachHeaderHandler.
        /// </summary>
        private void AttachExpanderHeaderHandlers()
        {
            try
            {
                AttachHeaderHandler(BehaviorExpander);
                AttachHeaderHandler(LicenseExpander);
                AttachHeaderHandler(SidebarExpander);
                AttachHeaderHandler(ModuleManagementExpander);
                AttachHeaderHandler(FileTypesExpander);
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// ApplyTemplate builds the template so the header ToggleButton exists in the visual tree
        /// before the search. The first ToggleButton found depth-first is treated as the header. If
        /// none is found, no handler is attached and the expander keeps the default toggle.
        /// </summary>
        private void AttachHeaderHandler(Expander exp)
        {
            if (exp == null) return;
            
            exp.ApplyTemplate();
            var header = FindDescendant<System.Windows.Controls.Primitives.ToggleButton>(exp);
            if (header == null) return;

            // The Preview handler runs before the ToggleButton flips IsExpanded. With
            // ReduceMotion, or when the expander is collapsed, the default toggle proceeds. Clicks
            // during a running collapse are swallowed so the state cannot change mid-animation. An
            // expanded expander has its click handled and is collapsed by the animation instead.
            header.PreviewMouseLeftButtonDown += (s, e) =>
            {
                try {
                    
                    if (ReduceMotion)
                    {
                        
                        return;
                    }
                    
                    if (_isAnimatingExpander)
                    {
                        
                        e.Handled = true;
                        return;
                    }
                    
                    if (!exp.IsExpanded)
                    {
                        
                        return;
                    }

                    
                    e.Handled = true;
                      
                    AnimateCollapseThenToggle(exp);
                }
                catch (System.Exception ex)
                {
                }
            };
        }

        /// <summary>
        /// Depth-first preorder search of visual children. Each child is tested, then its whole
        /// subtree is searched, before the next sibling is visited, so the first match in document
        /// order is returned. A null start, or no match, gives null.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject start) where T : DependencyObject
        {
            if (start == null) return null;
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(start);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(start, i);
                if (child is T t) return t;
                var found = FindDescendant<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Reverses the order used by AnyExpander_Collapsed: the content shrinks while the expander
        /// is still expanded, and IsExpanded is set only when the shrink finishes. Under
        /// ReduceMotion, or when the content is not a FrameworkElement, the expander collapses
        /// immediately without animation.
        /// </summary>
        private void AnimateCollapseThenToggle(Expander exp)
        {
            
            if (ReduceMotion)
            {
                
                exp.IsExpanded = false;
                return;
            }
            
            var content = exp.Content as FrameworkElement;
            if (content == null)
            {
                
                exp.IsExpanded = false;
                return;
            }
            
            content.UpdateLayout();
            double current = content.ActualHeight;
            if (current < 1) current = content.RenderSize.Height > 0 ? content.RenderSize.Height : 1;
            
            // ReduceMotion is not consulted here because that case returned above; the durations
            // are simply 260 and 220 ms times Speed.
            var heightAnim = new DoubleAnimation { From = current, To = 0, Duration = System.TimeSpan.FromMilliseconds(260 * Speed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            var opacityAnim = new DoubleAnimation { From = 1, To = 0, Duration = System.TimeSpan.FromMilliseconds(220 * Speed), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            
            // The flag is raised before the animations start so header clicks during the shrink
            // are swallowed. The finally block clears it even if the completion work throws, so
            // the headers never stay locked.
            _isAnimatingExpander = true;
            heightAnim.Completed += (s, e) => {
                try
                {
                    
                    content.BeginAnimation(FrameworkElement.HeightProperty, null);
                    content.BeginAnimation(UIElement.OpacityProperty, null);
                    content.ClearValue(FrameworkElement.HeightProperty);
                    content.Opacity = 1.0;
                    
                    // The marker is added before IsExpanded is cleared, because that change raises
                    // Collapsed. AnyExpander_Collapsed then finds the marker and skips animating
                    // content that is already at rest.
                    _suppressNextCollapsed.Add(exp);
                    exp.IsExpanded = false;
                    
                }
                finally
                {
                    _isAnimatingExpander = false;
                }
            };

            content.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
            content.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        /// <summary>
        /// Ignored in safe mode. The new value is saved, and leftover animation state is cleared
        /// from the expanders so none is left stuck at partial height or opacity when the motion
        /// mode switches.
        /// </summary>
        private void chkReduceMotion_Changed(object sender, RoutedEventArgs e)
        {
            if (_isSafeMode) return;
            try
            {
                settings.ReduceMotion = chkReduceMotion.IsChecked == true;
                UserSettings.SaveSettings(settings);
                ApplySmoothScrollPreference();
                ResetExpanderContentState(BehaviorExpander);
                ResetExpanderContentState(LicenseExpander);
                ResetExpanderContentState(SidebarExpander);
                ResetExpanderContentState(FileTypesExpander);
                
            }
            catch (System.Exception ex)
            {
            }
        }

        /// <summary>
        /// Puts expander content back to its natural state: animation clocks removed, Height auto,
        /// opacity 1, and Visible, followed by a layout pass. A null expander or
        /// non-FrameworkElement content is ignored.
        /// </summary>
        private void ResetExpanderContentState(Expander exp)
        {
            try
            {
                if (exp?.Content is FrameworkElement fe)
                {
                    fe.BeginAnimation(FrameworkElement.HeightProperty, null);
                    fe.BeginAnimation(UIElement.OpacityProperty, null);
                    fe.ClearValue(FrameworkElement.HeightProperty);
                    fe.Opacity = 1.0;
                    fe.Visibility = Visibility.Visible;
                    fe.UpdateLayout();
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        
        
        
        /// <summary>
        /// One-shot markers, each consumed by the next Collapsed event of its expander. Being a
        /// set, repeated adds before that event still leave a single marker.
        /// </summary>
        private readonly HashSet<Expander> _suppressNextCollapsed = new HashSet<Expander>();

        /// <summary>
        /// Walks visual parents starting with the element itself, so the start is returned when it
        /// already matches. Reaching the root without a match gives null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Records the press point in window coordinates; the mouse-move handler measures from the
        /// same origin. Presses inside a CheckBox clear the candidate so toggling is never read as
        /// a drag. Presses on empty list space find no ListBoxItem and also leave the candidate
        /// null.
        /// </summary>
        private void lstSidebarItems_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);

            
            if (FindAncestor<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject) != null)
            {
                _draggedItem = null;
                return;
            }

            var lbi = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            _draggedItem = lbi?.DataContext as SidebarItemVM;
        }

        /// <summary>
        /// A drag begins only once the pointer passes the system minimum drag distance on either
        /// axis. With a 4-pixel minimum, a 5-pixel horizontal move starts it. The adorner layer
        /// comes from the list, or else from the main window's content. DoDragDrop returns only
        /// after the drop or cancel, so the cleanup below runs whatever the outcome.
        /// </summary>
        private void lstSidebarItems_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_draggedItem == null) return;

            var currentPos = e.GetPosition(null);
            if (Math.Abs(currentPos.X - _dragStartPoint.X) > System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPos.Y - _dragStartPoint.Y) > System.Windows.SystemParameters.MinimumVerticalDragDistance)
            {
                var listBox = (ListBox)sender;
                _adornerLayer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(listBox)
                                ?? System.Windows.Documents.AdornerLayer.GetAdornerLayer(System.Windows.Application.Current.MainWindow.Content as System.Windows.Media.Visual);
                if (_adornerLayer != null)
                {
                    _insertionAdorner = new InsertionAdorner(listBox);
                    _adornerLayer.Add(_insertionAdorner);
                }

                DragDrop.DoDragDrop((DependencyObject)sender, _draggedItem, System.Windows.DragDropEffects.Move);
                CleanupDragAdorners();
                _draggedItem = null;
            }
        }

        /// <summary>
        /// Always reports Move. The insertion line goes to the top or bottom edge of the item under
        /// the pointer, depending on which half the pointer is in. For an item at Y 120 with height
        /// 40, a pointer 25 pixels into it means insert after, so the line sits at 160. Over no
        /// item, the line sits at the bottom of the list.
        /// </summary>
        private void lstSidebarItems_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            e.Effects = System.Windows.DragDropEffects.Move;
            try
            {
                var listBox = (ListBox)sender;
                if (_insertionAdorner != null)
                {
                    var lbi = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
                    if (lbi != null)
                    {
                        var itemTopLeft = lbi.TranslatePoint(new System.Windows.Point(0, 0), listBox);
                        var posInItem = e.GetPosition(lbi);
                        bool insertAfter = posInItem.Y > lbi.ActualHeight / 2.0;
                        double y = itemTopLeft.Y + (insertAfter ? lbi.ActualHeight : 0);
                        _insertionAdorner.SetY(y);
                    }
                    else
                    {
                        
                        _insertionAdorner.SetY(listBox.ActualHeight);
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
            e.Handled = true;
        }

        /// <summary>
        /// Only SidebarItemVM payloads are accepted. The target slot follows the same half-height
        /// rule as DragOver, and a drop outside any item, or on one without a SidebarItemVM,
        /// targets the end of the list.
        /// </summary>
        private void lstSidebarItems_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(SidebarItemVM))) return;

            var dragged = (SidebarItemVM)e.Data.GetData(typeof(SidebarItemVM));
            var lbi = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);

            int oldIndex = _sidebarItemsVM.IndexOf(dragged);
            int newIndex;
            if (lbi != null)
            {
                var target = lbi.DataContext as SidebarItemVM;
                if (target != null)
                {
                    int targetIndex = _sidebarItemsVM.IndexOf(target);
                    bool insertAfter = e.GetPosition(lbi).Y > (lbi.ActualHeight / 2.0);
                    newIndex = targetIndex + (insertAfter ? 1 : 0);
                }
                else
                {
                    newIndex = _sidebarItemsVM.Count;
                }
            }
            else
            {
                newIndex = _sidebarItemsVM.Count;
            }

            // A downward move lowers the slot by one so it counts positions without the dragged
            // item. In A,B,C,D, dragging A (0) onto C's lower half gives slot 3, decremented to 2,
            // which places A between C and D. A dragged item missing from the list has oldIndex -1
            // and is not adjusted.
            if (newIndex > oldIndex && oldIndex >= 0)
            {
                newIndex--;
            }

            MoveSidebarItem(oldIndex, newIndex);
            CleanupDragAdorners();
        }

        /// <summary>
        /// Replaces the default drag cursors with the four-way move cursor for the whole drag.
        /// </summary>
        private void lstSidebarItems_GiveFeedback(object sender, System.Windows.GiveFeedbackEventArgs e)
        {
            
            try
            {
                e.UseDefaultCursors = false;
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.SizeAll);
                e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Runs from both the mouse-move path and Drop, so it can be called twice for one drag.
        /// Nulling the fields in finally makes the second call do nothing.
        /// </summary>
        private void CleanupDragAdorners()
        {
            try
            {
                if (_adornerLayer != null && _insertionAdorner != null)
                {
                    _adornerLayer.Remove(_insertionAdorner);
                }
            }
            catch { }
            finally
            {
                _insertionAdorner = null;
                _adornerLayer = null;
            }
        }

        /// <summary>
        /// Scrolls the nearest enclosing ScrollViewer, found upward from the list, by a fixed 48
        /// units per wheel event whatever the Delta size. Delta is negated because a positive Delta
        /// means the wheel moved up, toward the top. The offset is clamped, so offset 20 with the
        /// wheel up gives -28, which becomes 0.
        /// </summary>
        private void lstSidebarItems_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                var sv = FindAncestor<ScrollViewer>(sender as DependencyObject);
                if (sv == null) return;

                double delta = -e.Delta; 
                double newOffset = sv.VerticalOffset + (delta > 0 ? 48 : -48);
                if (newOffset < 0) newOffset = 0;
                if (newOffset > sv.ScrollableHeight) newOffset = sv.ScrollableHeight;

                sv.ScrollToVerticalOffset(newOffset);
                e.Handled = true; 
            }
            catch { }
        }

        private void lstSidebarItems_QueryContinueDrag(object sender, System.Windows.QueryContinueDragEventArgs e)
        {
            
        }

        
        /// <summary>
        /// Records the changed item's Id, when the sender's DataContext is a SidebarItemVM, and
        /// then saves the whole sidebar from the UI. The save runs even when no item was found.
        /// </summary>
        private void SidebarItemCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            
            
            if (sender is System.Windows.FrameworkElement fe)
            {
                var vm = fe.DataContext as SidebarItemVM;
                if (vm != null)
                {
                    Selmelia.Utilities.SidebarChangeTracker.Record(vm.Id);
                }
            }
            SaveSidebarFromUI();
        }

        private void lstSidebarItems_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            
        }


        #region Module Management Methods

        /// <summary>
        /// Shows the effective module root resolved from freshly loaded settings, not the settings
        /// field. In a build that MsStoreDetector reports as a store build, the whole module
        /// expander is hidden.
        /// </summary>
        private void InitializeModuleManagement()
        {
            try
            {
                
                var userSettings = UserSettings.LoadSettings();
                var effectiveModuleRoot = ResourcePathResolver.GetEffectiveModuleRoot(userSettings, true);
                txtModuleInstallPath.Text = effectiveModuleRoot;

                
                if (MsStoreDetector.IsMsStoreBuild())
                {
                    ModuleManagementExpander.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Repurposes the install button to open the download page through the shell. Handling the
        /// event in the Preview phase keeps the button's own Click from running. The uninstall
        /// button is hidden.
        /// </summary>
        private void ConfigureModuleButtonForMsStore(Button installBtn, Button uninstallBtn)
        {
            
            installBtn.Content = "Get Desktop Version";
            installBtn.Width = 130;
            installBtn.IsEnabled = true;

            
            installBtn.PreviewMouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.product-site.example/download",
                    UseShellExecute = true
                });
            };

            
            uninstallBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Acts only on modules that are not installed. If the bundled archive is found, the status
        /// reads "Ready to install"; otherwise the install button is redirected to the download
        /// page. Installed modules are left untouched.
        /// </summary>
        private void ConfigureBundledModuleForMsStore(Button installBtn,
            Button uninstallBtn, TextBlock statusText,
            ModuleManager.ModuleType moduleType)
        {
            if (!ModuleManager.IsModuleInstalled(moduleType))
            {
                if (CheckBundledArchiveExists(moduleType))
                {
                    
                    statusText.Text = T("Ready to install");
                    statusText.Foreground = new SolidColorBrush(
                        Color.FromRgb(0xFF, 0xA5, 0x00)); 
                }
                else
                {
                    
                    installBtn.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        e.Handled = true;
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "https://www.product-site.example/download",
                            UseShellExecute = true
                        });
                    };
                }
            }
        }

        /// <summary>
        /// Looks for a file named after the module with the .7z extension, inside the module's
        /// subfolder under each resource root in turn, and returns true at the first match. An
        /// empty subfolder or module name gives false without touching the disk.
        /// </summary>
        private static bool CheckBundledArchiveExists(ModuleManager.ModuleType moduleType)
        {
            var subFolder = ModuleManager.GetModuleSubdirectory(moduleType);
            var moduleName = ModuleManager.GetModuleFolderName(moduleType);
            if (string.IsNullOrEmpty(subFolder) || string.IsNullOrEmpty(moduleName))
                return false;

            foreach (var baseDir in ResourcePathResolver.GetResourceRoots())
            {
                var archivePath = Path.Combine(baseDir, subFolder, moduleName + ".7z");
                if (File.Exists(archivePath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The readiness check runs on the thread pool, and the controls are updated on the UI
        /// thread. The FFmpeg card is hidden once the tool is ready and shown otherwise. A null
        /// status text stops the update after the card has been set.
        /// </summary>
        private async Task RefreshFfmpegStatusAsync()
        {
            try
            {
                bool ready = await Task.Run(() =>
                    ToolExtractionService.IsToolReady(ToolExtractionService.BundledTool.FFmpeg));

                await Dispatcher.InvokeAsync(() =>
                {
                    if (FfmpegModuleCard != null)
                    {
                        FfmpegModuleCard.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
                    }

                    if (txtFfmpegStatus == null)
                    {
                        return;
                    }

                    if (ready)
                    {
                        txtFfmpegStatus.Text = "Installed";
                        txtFfmpegStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0xFF, 0x6B));
                    }
                    else
                    {
                        txtFfmpegStatus.Text = "Missing or damaged - click Repair";
                        txtFfmpegStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The button stays disabled for the whole repair and is re-enabled in finally, including
        /// on the early return after a failure. The 1200 ms pause keeps "Repaired" visible before
        /// the refresh replaces it. On an exception, the status text captured before the repair is
        /// restored, or "Unknown" if none was captured.
        /// </summary>
        private async void btnFfmpegRepair_Click(object sender, RoutedEventArgs e)
        {
            if (btnFfmpegRepair == null)
            {
                return;
            }

            btnFfmpegRepair.IsEnabled = false;
            string originalStatus = txtFfmpegStatus?.Text;

            try
            {
                if (txtFfmpegStatus != null)
                {
                    txtFfmpegStatus.Text = "Repairing...";
                    txtFfmpegStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
                }

                bool repaired = await ToolExtractionService.RepairToolAsync(
                    ToolExtractionService.BundledTool.FFmpeg);

                if (!repaired)
                {
                    if (txtFfmpegStatus != null)
                    {
                        txtFfmpegStatus.Text = "Repair failed - check your connection";
                        txtFfmpegStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
                        return;
                    }
                }

                if (txtFfmpegStatus != null)
                {
                    txtFfmpegStatus.Text = "Repaired";
                    txtFfmpegStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0xFF, 0x6B));
                    await Task.Delay(1200);
                }

                await RefreshFfmpegStatusAsync();
            }
            catch (Exception ex)
            {
                if (txtFfmpegStatus != null)
                {
                    txtFfmpegStatus.Text = originalStatus ?? "Unknown";
                }
            }
            finally
            {
                btnFfmpegRepair.IsEnabled = true;
            }
        }

        /// <summary>
        /// The FFmpeg refresh is started without awaiting, so it runs alongside the rest. Download
        /// queue caches are invalidated before the checks. The six install checks run concurrently
        /// on the thread pool and are awaited together. Their results are then applied in a single
        /// UI-thread call, and after an 800 ms pause the update check is started without awaiting.
        /// </summary>
        private async Task InitializeModuleStatusesAsync()
        {
            

            _ = RefreshFfmpegStatusAsync();

            
            try
            {
                
                DownloadQueueService.Instance.InvalidateAllCaches();
                
                
                
                
                var upscalerTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.Upscaler));
                var libreOfficeTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.LibreOffice));
                var ebookTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.EbookConverter));
                var inkscapeTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.Inkscape));
                var remBgTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.RemoveBackground));
                var demucsTask = Task.Run(() => ModuleManager.IsModuleInstalled(ModuleManager.ModuleType.Demucs));
                
                await Task.WhenAll(upscalerTask, libreOfficeTask, ebookTask, inkscapeTask, remBgTask, demucsTask);
                
                
                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateModuleStatusUI(ModuleManager.ModuleType.Upscaler, upscalerTask.Result);
                    UpdateModuleStatusUI(ModuleManager.ModuleType.LibreOffice, libreOfficeTask.Result);
                    UpdateModuleStatusUI(ModuleManager.ModuleType.EbookConverter, ebookTask.Result);
                    UpdateModuleStatusUI(ModuleManager.ModuleType.Inkscape, inkscapeTask.Result);
                    UpdateModuleStatusUI(ModuleManager.ModuleType.RemoveBackground, remBgTask.Result);
                    UpdateModuleStatusUI(ModuleManager.ModuleType.Demucs, demucsTask.Result);
                });
                
                
                await Task.Delay(800);
                
                
                _ = CheckModuleUpdatesAsync();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// When no module has an update, the UI is left as it is. Otherwise each module is
        /// refreshed in turn, so the fade animations play one after another.
        /// </summary>
        private async Task CheckModuleUpdatesAsync()
        {
            try
            {
                var hasUpdates = await ModuleVersionManager.CheckForModuleUpdatesAsync();
                if (!hasUpdates)
                {
                    return;
                }
                
                await Dispatcher.InvokeAsync(async () =>
                {
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.Upscaler, txtUpscalerStatus, btnUpscalerInstall);
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.LibreOffice, txtLibreOfficeStatus, btnLibreOfficeInstall);
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.EbookConverter, txtEbookStatus, btnEbookInstall);
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.Inkscape, txtInkscapeStatus, btnInkscapeInstall);
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.RemoveBackground, txtRemBgStatus, btnRemBgInstall);
                    await CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType.Demucs, txtDemucsStatus, btnDemucsInstall);
                });
            }
            catch (Exception ex) { }
        }
        
        
        /// <summary>
        /// Modules that are not installed, or that have a Downloading, Extracting or Queued entry,
        /// are skipped so their progress display is not overwritten. UpdateAvailable changes both
        /// the status text and the button. VersionUnknown changes only the button, and every other
        /// status changes nothing.
        /// </summary>
        private async Task CheckAndUpdateModuleUIAsync(ModuleManager.ModuleType module, TextBlock statusText, Button installButton)
        {
            if (!ModuleManager.IsModuleInstalled(module)) return;
            
            var downloadState = DownloadQueueService.Instance.GetModuleState(module);
            if (downloadState != null && (downloadState.Status == ModuleDownloadStatus.Downloading ||
                downloadState.Status == ModuleDownloadStatus.Extracting ||
                downloadState.Status == ModuleDownloadStatus.Queued)) return;
            
            var updateStatus = ModuleVersionManager.GetUpdateStatus(module);
            
            if (updateStatus == ModuleUpdateStatus.UpdateAvailable)
            {
                await FadeTextChange(statusText, "Update Available", new SolidColorBrush(Color.FromRgb(0xFF, 0xA5, 0x00)));
                await FadeButtonTextChange(installButton, "Update");
                installButton.IsEnabled = true;
                
            }
            else if (updateStatus == ModuleUpdateStatus.VersionUnknown)
            {
                await FadeButtonTextChange(installButton, "Update");
                installButton.IsEnabled = true;
                
            }
        }

        #endregion
    }
}
