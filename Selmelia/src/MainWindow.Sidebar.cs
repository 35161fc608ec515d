/*
 * Builds the main window's navigation sidebar from saved user settings and routes sidebar clicks
 * to the matching content view. RefreshSidebarFromSettings loads the settings, sorts and filters
 * the categories, and then takes one of two paths. It either animates one removed button out of
 * the panel, or it rebuilds every button through RebuildSidebarPanel and plays an entry highlight
 * on the item named by SidebarChangeTracker. _buttonCategoryMap links each live button to its
 * category; the drag-drop, hide-toggle and order-saving handlers read it, and each writes settings
 * back. _activeHighlightButton holds the button whose highlight animation is running, and
 * _sidebarItemStride caches a measured item height until it is invalidated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using Selmelia.Utilities;
using Selmelia.Views;

namespace Selmelia
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Re-reads settings and brings the sidebar in line with them, animating the change
        /// SidebarChangeTracker reported when motion is allowed.
        /// </summary>
        public void RefreshSidebarFromSettings()
        {
            // Any exception while building is shown through SetStatus instead of being thrown to
            // the caller.
            try
            {
                // Nothing can be built before the panel exists, so the call is a no-op until then.
                if (SidebarPanel == null)
                {
                    return;
                }

                var settings = UserSettings.LoadSettings();
                // Speed multiplies every duration below; values outside the open range 0 to 10
                // fall back to 1.0, and a speed of 0.5 turns the 220 ms removal fade into 110 ms.
                var reduceMotion = settings.ReduceMotion;
                // Use legacy speed directly (0.5 - 2.0)
                double speed = (settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10) ? settings.AnimationSpeed : 1.0;
                
                // Consume any change notification. If missing, fall back to diff-by-id to highlight correctly.
                var highlightId = SidebarChangeTracker.Consume() ?? string.Empty;

                // An empty highlightId turns off both the removal animation and the entry
                // highlight below. The saved list, or the defaults when it is null, is copied so
                // sorting cannot reorder the settings object's own list, then sorted ascending by
                // Order.
                var ordered = new List<SidebarItemConfig>(settings.SidebarItems ?? SidebarDefaults.Create());
                // List.Sort is not stable, so entries that share an Order value may come out in
                // either relative order.
                ordered.Sort((a, b) => a.Order.CompareTo(b.Order));

                var orderedCategories = new List<SidebarCategory>();
                foreach (var item in ordered)
                {
                    var cat = SidebarCategories.FindById(item.Id);
                    // Config entries whose id matches no known category are dropped silently.
                    if (cat == null)
                    {
                        continue;
                    }

                    // Keep legacy fallback for "customize" as a manual route if needed, but don't show it as a sidebar item.
                    if (cat.Id == SidebarCategories.Customize.Id)
                    {
                        continue;
                    }

                    // settings can never be disabled — always show it
                    if (cat.Id == SidebarCategories.Settings.Id || item.Enabled)
                    {
                        // Settings is added whatever its Enabled flag says; every other category
                        // needs Enabled set.
                        orderedCategories.Add(cat);
                    }
                }

                // The selection to restore comes first from the currently selected button's tag,
                // normalized, and otherwise from LastActiveTab.
                var selectedTag = (_selectedNavButton?.Tag as string) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(selectedTag))
                {
                    selectedTag = NormalizeNavigationModule(selectedTag);
                }

                if (string.IsNullOrWhiteSpace(selectedTag))
                {
                    try
                    {
                        // If LastActiveTab is null, ImageConversion is used; if normalizing
                        // throws, the catch below uses the same module.
                        selectedTag = NormalizeNavigationModule(settings.LastActiveTab ?? "ImageConversion");
                    }
                    catch
                    {
                        selectedTag = "ImageConversion"; // safe default fallback
                    }
                }

                // Index existing buttons by identifier for animations
                var existingButtons = new Dictionary<string, Button>();
                // Built before any rebuild, because RebuildSidebarPanel clears _buttonCategoryMap.
                // A later button with a repeated category id overwrites the earlier entry.
                foreach (var kvp in _buttonCategoryMap)
                {
                    existingButtons[kvp.Value.Id] = kvp.Key;
                }

                // These two flags pick the path: a reported id that still has a category gets a
                // rebuild plus a slide-in; an id with a live button but no category left (hidden
                // or removed) gets the animated removal; anything else gets a plain rebuild.
                bool hasCurrentButton = !string.IsNullOrEmpty(highlightId) && existingButtons.ContainsKey(highlightId);
                bool hasTargetCategory = !string.IsNullOrEmpty(highlightId) && orderedCategories.Any(c => c.Id == highlightId);

                // With reduced motion the removal animation is skipped and the full rebuild below
                // simply leaves the button out.
                if (!reduceMotion && hasCurrentButton && !hasTargetCategory)
                {
                    if (existingButtons.TryGetValue(highlightId, out var buttonToRemove))
                    {
                        // Stops a highlight running on some other button but leaves this one alone
                        // when it is the active one; its own animations are cleared just below.
                        ResetActiveHighlight(buttonToRemove);
                        
                        var removeTransform = buttonToRemove.RenderTransform as TranslateTransform;
                        if (removeTransform == null)
                        {
                            removeTransform = new TranslateTransform();
                            buttonToRemove.RenderTransform = removeTransform;
                        }
                        // Removing the animations drops the button back to its base Opacity and X
                        // before the new ones start, so the fade runs from that value rather than
                        // from a held animated one.
                        buttonToRemove.BeginAnimation(OpacityProperty, null);
                        removeTransform.BeginAnimation(TranslateTransform.XProperty, null);
                        
                        // Fades to fully transparent over 220 ms scaled by speed, accelerating
                        // toward the end.
                        var removeFadeOut = new DoubleAnimation
                        {
                            To = 0.0,
                            Duration = TimeSpan.FromMilliseconds(220 * speed),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                        };
                        // The button leaves the panel only after the fade ends. This path does no
                        // rebuild, so the other buttons and their map entries stay as they were.
                        removeFadeOut.Completed += (s, e) => {
                            if (SidebarPanel != null)
                            {
                                // Removing a child changes the layout, so the cached stride is
                                // dropped and measured again on next use.
                                SidebarPanel.Children.Remove(buttonToRemove);
                                InvalidateSidebarItemStride();
                            }
                            
                            // With no visible categories left, no replacement selection is
                            // attempted.
                            if (orderedCategories.Count > 0)
                            {
                                // The removed button counts as selected if it is the stored
                                // selection or its tag equals the selectedTag captured when the
                                // refresh began.
                                bool deletedWasSelected = (_selectedNavButton == buttonToRemove) || 
                                                          (string.Equals((buttonToRemove.Tag as string), selectedTag, StringComparison.Ordinal));
                                                                     
                                if (deletedWasSelected)
                                {
                                    // fallbackId starts as the first category and is replaced by
                                    // the entry that follows one matching highlightId, when such a
                                    // match exists.
                                    string fallbackId = orderedCategories[0].Id;
                                    bool foundPrevious = false;
                                    foreach (var cat in orderedCategories)
                                    {
                                        if (!foundPrevious && string.Equals(cat.Id, highlightId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            foundPrevious = true;
                                            continue;
                                        }

                                        if (foundPrevious)
                                        {
                                            fallbackId = cat.Id;
                                            break;
                                        }
                                    }
                                    SelectSidebarModule(fallbackId);
                                }
                            }
                        };

                        // Slides 18 px left over the same duration as the fade, so both finish
                        // together.
                        var removeSlideAnim = new DoubleAnimation
                        {
                            To = -18.0,
                            Duration = removeFadeOut.Duration,
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                        };

                        buttonToRemove.BeginAnimation(OpacityProperty, removeFadeOut);
                        removeTransform.BeginAnimation(TranslateTransform.XProperty, removeSlideAnim);

                        // Returning here skips the rebuild; the panel is updated by the Completed
                        // handler alone.
                        return;
                    }
                }

                // Full rebuild path: every button is recreated in the filtered order, and the
                // restored tag is selected.
                RebuildSidebarPanel(orderedCategories, selectedTag);
                
                if (hasTargetCategory)
                {
                    // Runs after the rebuild because AnimateSidebarHighlight finds its target
                    // through the freshly filled _buttonCategoryMap.
                    AnimateSidebarHighlight(highlightId, reduceMotion, speed);
                }
                else
                {
                    ResetActiveHighlight(null);
                }
            }
            catch (Exception ex)
            {
                SetStatus("Failed to build sidebar: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks each conversion view that has been created to reapply its default output format;
        /// views still null are skipped. An exception from one call stops the remaining calls and
        /// is swallowed.
        /// </summary>
        public void UpdateConversionTabFormats()
        {
            try
            {
                _imageConversionControl?.UpdateDefaultFormat();
                _videoConversionControl?.UpdateDefaultFormat();
                _audioConversionControl?.UpdateDefaultFormat();
                _documentConversionControl?.UpdateDefaultFormat();
                _archiveConversionControl?.UpdateDefaultFormat();
                _eBookConversionControl?.UpdateDefaultFormat();
                _modelConversionControl?.UpdateDefaultFormat();
                _subtitleConversionControl?.UpdateDefaultFormat();
                _fontConversionControl?.UpdateDefaultFormat();
                _toolsControl?.UpdateDefaultFormat();
            }
            catch (Exception)
            {
                // Silently handle any errors during format updates
            }
        }

        // ─── Sidebar selection helpers ────────────────────────────────────────────
        private void SetSidebarButtonSelected(Button? btn, bool selected)
        {
            // Swaps the button between the selected and normal navigation styles and keeps its
            // hover overlay in step with the selection.
            if (btn == null)
            {
                return;
            }
            // FindResource throws when the key is missing, so both style keys must exist in the
            // window's resources.
            btn.Style = (Style)FindResource(selected ? "SelectedNavigationButtonStyle" : "NavigationButtonStyle");
            if (selected)
            {
                ShowSidebarButtonHoverOverlay(btn);
            }
            else
            {
                ClearSidebarButtonHoverOverlay(btn);
            }
        }

        /// <summary>
        /// Forces the template's HoverBackground border fully visible so the selected button keeps
        /// its hover look.
        /// </summary>
        private static void ShowSidebarButtonHoverOverlay(Button btn)
        {
            try
            {
                // ApplyTemplate makes sure the template parts exist before FindName looks them up;
                // a button not yet shown may have none.
                btn.ApplyTemplate();
                if (btn.Template?.FindName("HoverBackground", btn) is Border hover)
                {
                    // A running animation would override the local value, so it is removed before
                    // Opacity is set.
                    hover.BeginAnimation(OpacityProperty, null);
                    hover.Opacity = 1;
                }
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Records the button as the selection and restyles every panel button, selecting only this
        /// one.
        /// </summary>
        private void SelectSidebarButton(Button selectedButton)
        {
            if (SidebarPanel == null || selectedButton == null)
            {
                return;
            }

            // Do not reset the highlight here; it stays alive through navigation.
            _selectedNavButton = selectedButton;
            foreach (var button in SidebarPanel.Children.OfType<Button>())
            {
                SetSidebarButtonSelected(button, button == selectedButton);
            }
        }

        /// <summary>
        /// Hides the overlay only when the pointer is not over the button and it is not pressed, so
        /// a deselected button under the mouse keeps its hover look.
        /// </summary>
        private static void ClearSidebarButtonHoverOverlay(Button btn)
        {
            try
            {
                btn.ApplyTemplate();
                if (btn.Template?.FindName("HoverBackground", btn) is Border hover && !btn.IsMouseOver && !btn.IsPressed)
                {
                    hover.BeginAnimation(OpacityProperty, null);
                    hover.Opacity = 0;
                }
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Stops the highlight slide-in on the active button and puts it back to Opacity 1 and X 0.
        /// When keep is that same button, nothing changes.
        /// </summary>
        private void ResetActiveHighlight(Button? keep = null)
        {
            if (_activeHighlightButton == null)
            {
                return;
            }

            if (keep != null && _activeHighlightButton == keep)
            {
                return;
            }

            _activeHighlightButton.BeginAnimation(OpacityProperty, null);
            if (_activeHighlightButton.RenderTransform is TranslateTransform transform)
            {
                transform.BeginAnimation(TranslateTransform.XProperty, null);
                transform.X = 0;
            }

            _activeHighlightButton.Opacity = 1;
            _activeHighlightButton = null;
        }

        /// <summary>
        /// Replaces the sidebar buttons with one per category, in the given order. Each button's
        /// Tag is the module name NavigationButton_Click switches on; the one matching
        /// selectedTag is selected. Buttons can be dragged to reorder, and all but Settings can be
        /// hidden from their context menu.
        /// </summary>
        private void RebuildSidebarPanel(List<SidebarCategory> orderedCategories, string selectedTag)
        {
            // Tooltips are closed and the highlight is reset before the old buttons are removed,
            // so no open tooltip or running animation is left on a button that leaves the panel.
            CloseSidebarTooltips();
            ResetActiveHighlight();
            SidebarPanel.Children.Clear();
            // The map and the selection are cleared with the panel so that neither still refers to
            // a removed button.
            _buttonCategoryMap.Clear();
            _selectedNavButton = null;

            Button selectedButton = null;
            foreach (var category in orderedCategories)
            {
                string title = T(category.TitleKey);
                // The button's Tag holds the category tag, which NavigationButton_Click normalizes
                // and switches on.
                var button = new Button
                {
                    Tag = category.Tag,
                    Style = (Style)FindResource("NavigationButtonStyle"),
                    ToolTip = new ToolTip { Content = title },
                    AllowDrop = true,
                    Content = CreateSidebarIcon(category)
                };
                // Gives screen readers the localized title, because the visible content is only an
                // icon.
                System.Windows.Automation.AutomationProperties.SetName(button, title);

                button.Click += NavigationButton_Click;
                button.PreviewMouseLeftButtonDown += SidebarButton_PreviewMouseLeftButtonDown;
                button.PreviewMouseMove += SidebarButton_PreviewMouseMove;
                button.DragOver += SidebarButton_DragOver;
                button.Drop += SidebarButton_Drop;

                // Settings gets no context menu, which keeps it from being hidden through the UI.
                if (category.Id != SidebarCategories.Settings.Id)
                {
                    var hideItem = new MenuItem { Header = T("Hide from sidebar") };
                    // The lambda captures this iteration's button, since each foreach iteration
                    // has its own variable.
                    hideItem.Click += (s, e) => ToggleSidebarItem(button);
                    var menu = new ContextMenu();
                    menu.Items.Add(hideItem);
                    button.ContextMenu = menu;
                }

                _buttonCategoryMap[button] = category;
                SidebarPanel.Children.Add(button);

                // Case-sensitive ordinal match; if several categories share a tag, the last one
                // wins.
                if (string.Equals(category.Tag, selectedTag, StringComparison.Ordinal))
                {
                    selectedButton = button;
                }
            }

            // The buttons were replaced, so the old stride measurement no longer applies. When no
            // tag matched, no button is selected.
            InvalidateSidebarItemStride();
            if (selectedButton != null)
            {
                SelectSidebarButton(selectedButton);
            }
            UpdateSidebarEdgeFade();
        }

        /// <summary>
        /// A glyph from the icon font, or a stroked path for categories that give path data.
        /// </summary>
        private static UIElement CreateSidebarIcon(SidebarCategory category)
        {
            // Categories that supply path data get a stroked shape; all others fall back to a
            // glyph from Segoe MDL2 Assets.
            if (!string.IsNullOrEmpty(category.IconPathData))
            {
                // Geometry.Parse throws on malformed path data.
                var path = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(category.IconPathData),
                    StrokeThickness = 1.5,
                    Width = 20,
                    Height = 20,
                    Stretch = Stretch.Uniform
                };
                // Stroke is bound to the Foreground of the nearest Button ancestor, so the outline
                // follows the button style's color changes as a text glyph would.
                path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1)
                });
                return path;
            }

            return new TextBlock
            {
                Text = category.IconGlyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18
            };
        }

        /// <summary>
        /// Slides the target in from 16 px right while fading it from 0.4 to full opacity. At speed
        /// 1 the fade lasts 260 ms and the slide 320 ms, so the slide is still running when the
        /// fade completes.
        /// </summary>
        private void AnimateSidebarHighlight(string categoryId, bool reduceMotion, double speed)
        {
            // With reduced motion or no id, any running highlight is stopped and nothing new
            // starts.
            if (reduceMotion || string.IsNullOrWhiteSpace(categoryId))
            {
                // If we are not targeting a valid button, just ensure nothing is stuck.
                ResetActiveHighlight();
                return;
            }

            // On no match, FirstOrDefault returns the default pair, whose Key is null.
            var target = _buttonCategoryMap.FirstOrDefault(kvp => kvp.Value.Id == categoryId).Key;
            if (target == null)
            {
                ResetActiveHighlight();
                return;
            }

            var transform = target.RenderTransform as TranslateTransform;
            if (transform == null)
            {
                transform = new TranslateTransform();
                target.RenderTransform = transform;
            }

            // Stops a highlight still running on a different button before this one takes over the
            // field.
            ResetActiveHighlight(target);
            _activeHighlightButton = target;

            target.BeginAnimation(OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.XProperty, null);

            var fadeOut = new DoubleAnimation
            {
                From = 0.4,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260 * speed),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // Clears the field only if no newer highlight has claimed it since, then leaves the
            // local values at their resting state.
            fadeOut.Completed += (s, e) =>
            {
                if (_activeHighlightButton == target)
                {
                    _activeHighlightButton = null;
                }
                target.Opacity = 1;
                transform.X = 0;
            };

            var slide = new DoubleAnimation
            {
                From = 16,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(320 * speed),
                EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseOut }
            };

            // Local starting values match the animations' From values, so the button begins in
            // place even before the first animation frame.
            target.Opacity = 0.4;
            transform.X = 16;

            target.BeginAnimation(OpacityProperty, fadeOut);
            transform.BeginAnimation(TranslateTransform.XProperty, slide);
        }

        /// <summary>
        /// Turns smooth wheel scrolling on or off for the sidebar scroller, and is a no-op before
        /// the scroller exists.
        /// </summary>
        public void ApplySidebarSmoothScroll(bool enabled)
        {
            if (SidebarScroll == null)
            {
                return;
            }
            SmoothScrollBehavior.SetIsEnabled(SidebarScroll, enabled);
        }

        /// <summary>
        /// Closes any open tooltip on the sidebar buttons, so none stays on screen after its button
        /// is removed.
        /// </summary>
        private void CloseSidebarTooltips()
        {
            if (SidebarPanel == null)
            {
                return;
            }

            foreach (var button in SidebarPanel.Children.OfType<Button>())
            {
                if (button.ToolTip is ToolTip tt)
                {
                    tt.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// -1 marks the cache empty; the next GetSidebarItemStride call measures again.
        /// </summary>
        private void InvalidateSidebarItemStride()
        {
            _sidebarItemStride = -1;
        }

        // stride = distance between successive item top edges (button height + margins).
        private double GetSidebarItemStride()
        {
            // A positive cached value is reused without measuring.
            if (_sidebarItemStride > 0)
            {
                return _sidebarItemStride;
            }
            var sample = SidebarPanel?.Children.OfType<Button>().FirstOrDefault();
            if (sample != null)
            {
                // UpdateLayout forces layout so ActualHeight is current; a 40 px button with 4 px
                // top and bottom margins gives a stride of 48.
                sample.UpdateLayout();
                double m = sample.ActualHeight + sample.Margin.Top + sample.Margin.Bottom;
                if (m > 0)
                {
                    _sidebarItemStride = m;
                    return m;
                }
            }
            // With no button, or one that measures zero, the default is cached and used until the
            // next invalidation.
            _sidebarItemStride = DefaultSidebarStride;
            return _sidebarItemStride;
        }

        /// <summary>
        /// Remembers the press point in window coordinates, so the move handler can tell a click
        /// from a drag.
        /// </summary>
        private void SidebarButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        private void SidebarButton_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only while the left button is held and the pointer has moved past the
            // system's minimum drag distance on either axis.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point mousePos = e.GetPosition(null);
                Vector diff = _dragStartPoint - mousePos;
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    if (sender is Button btn)
                    {
                        // The button itself is the drag payload, which the drop handler reads back
                        // by type; DoDragDrop returns only after the drop ends.
                        DragDrop.DoDragDrop(btn, btn, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Every sidebar button accepts a move, and marking the event handled keeps other handlers
        /// from changing the effect.
        /// </summary>
        private void SidebarButton_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void SidebarButton_Drop(object sender, DragEventArgs e)
        {
            if (sender is Button targetBtn)
            {
                // Data that is not a Button, or a drop onto the dragged button itself, is ignored.
                var dropped = e.Data.GetData(typeof(Button)) as Button;
                if (dropped != null && targetBtn != dropped)
                {
                    // Both indices are read before removal. Dragging down from 1 to 3 shifts the
                    // target to 2 after removal, and inserting at 3 puts the dropped button after
                    // it. Dragging up from 3 to 1 inserts at 1, before the target.
                    int sourceIndex = SidebarPanel.Children.IndexOf(dropped);
                    int targetIndex = SidebarPanel.Children.IndexOf(targetBtn);
                    if (sourceIndex >= 0 && targetIndex >= 0)
                    {
                        SidebarPanel.Children.RemoveAt(sourceIndex);
                        SidebarPanel.Children.Insert(targetIndex, dropped);
                        
                        // Record that this item moved
                        if (_buttonCategoryMap.TryGetValue(dropped, out var movedCat))
                        {
                            // The moved category's id is recorded for SidebarChangeTracker.
                            SidebarChangeTracker.Record(movedCat.Id);
                        }

                        // Persist latest order from UI
                        PersistSidebarOrderFromUI();
                    }
                }
            }
        }

        // Toggle a sidebar item's Enabled state, fading it out first unless motion is reduced.
        private void ToggleSidebarItem(Button btn)
        {
            // Buttons with no category in the map are ignored, as are categories with no entry in
            // the saved list.
            if (!_buttonCategoryMap.TryGetValue(btn, out var cat))
            {
                return;
            }

            // The settings loaded here are the snapshot that ApplyToggle later changes and saves,
            // even when that happens only after the fade.
            var settings = UserSettings.LoadSettings();
            var list = new List<SidebarItemConfig>(settings.SidebarItems ?? SidebarDefaults.Create());
            var entry = list.FirstOrDefault(c => c.Id == cat.Id);
            if (entry == null)
            {
                return;
            }

            // Flips Enabled on the found entry, marks the layout as user-modified, saves, and
            // refreshes the sidebar so the change shows.
            void ApplyToggle()
            {
                entry.Enabled = !entry.Enabled;
                settings.SidebarItems = list;
                settings.SidebarUserModified = true;
                UserSettings.SaveSettings(settings);
                RefreshSidebarFromSettings();
            }

            if (!settings.ReduceMotion)
            {
                var transform = btn.RenderTransform as TranslateTransform;
                if (transform == null)
                {
                    transform = new TranslateTransform();
                    btn.RenderTransform = transform;
                }

                // Same speed rule as the refresh: values outside the open range 0 to 10 fall back
                // to 1.0.
                double speed = (settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10) ? settings.AnimationSpeed : 1.0;

                // Fades out over 200 ms scaled by speed; the toggle is applied only when the fade
                // completes.
                var fadeOut = new DoubleAnimation
                {
                    To = 0.0,
                    Duration = TimeSpan.FromMilliseconds(200 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (s, e) => ApplyToggle();

                // Slides 30 px right over the fade's duration while the button fades.
                var slide = new DoubleAnimation
                {
                    To = 30.0,
                    Duration = fadeOut.Duration,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                btn.BeginAnimation(OpacityProperty, fadeOut);
                transform.BeginAnimation(TranslateTransform.XProperty, slide);
                return;
            }

            // With reduced motion the toggle applies at once, with no animation.
            ApplyToggle();
        }

        // Capture the current UI arrangement and persist it as the sidebar
        // order. Settings is skipped; every other entry found in the live
        // arrangement gets its new Order.
        private void PersistSidebarOrderFromUI()
        {
            // Order values are assigned 0, 1, 2 and so on in the panel's current child order.
            var settings = UserSettings.LoadSettings();
            var list = new List<SidebarItemConfig>(settings.SidebarItems ?? SidebarDefaults.Create());

            var newOrderIds = new List<string>();
            foreach (var child in SidebarPanel.Children.OfType<Button>())
            {
                // The id is compared with the literal "settings" here, while the rest of this file
                // uses SidebarCategories.Settings.Id.
                if (_buttonCategoryMap.TryGetValue(child, out var cat) && cat.Id != "settings")
                {
                    newOrderIds.Add(cat.Id);
                }
            }

            int ord = 0;
            foreach (var id in newOrderIds)
            {
                var entry = list.FirstOrDefault(i => i.Id == id);
                if (entry != null)
                {
                    // Entries with no button in the panel, such as disabled ones, keep their
                    // previous Order.
                    entry.Order = ord++;
                }
            }

            settings.SidebarItems = list;
            // Mark that the user has now explicitly customized the sidebar layout!
            settings.SidebarUserModified = true;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Selects the first button whose Tag equals module (ordinal, case-sensitive). Any
        /// exception is swallowed, and an unmatched module changes nothing.
        /// </summary>
        private void SelectSidebarModule(string module)
        {
            // Select the sidebar button for a module
            try
            {
                if (SidebarPanel == null)
                {
                    return;
                }

                foreach (var btn in SidebarPanel.Children.OfType<Button>())
                {
                    if (btn.Tag is string s && string.Equals(s, module, StringComparison.Ordinal))
                    {
                        SelectSidebarButton(btn);
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scrolls the sidebar just enough to bring the button for module into view, leaving an 8
        /// px margin.
        /// </summary>
        private void EnsureSidebarButtonVisible(string module)
        {
            try
            {
                var scroller = SidebarScroll;
                if (scroller == null)
                {
                    return;
                }

                foreach (var btn in SidebarPanel.Children.OfType<Button>())
                {
                    if (btn.Tag is string s && string.Equals(s, module, StringComparison.Ordinal))
                    {
                        // TransformToAncestor throws when the scroller is not an ancestor of the
                        // button; the outer catch swallows it.
                        var toScroller = btn.TransformToAncestor(scroller);
                        if (toScroller == null)
                        {
                            break;
                        }
                        var topLeft = toScroller.Transform(new Point(0, 0));
                        
                        var offset = scroller.VerticalOffset;
                        var viewportHeight = scroller.ViewportHeight;
                        
                        // topLeft.Y is relative to the visible viewport, so adding the current
                        // offset gives the button's position in content coordinates.
                        var btnTop = topLeft.Y + offset;
                        var btnBottom = btnTop + btn.ActualHeight;
                        
                        double targetOffset = offset;
                        if (topLeft.Y < 0)
                        {
                            targetOffset = btnTop - 8;
                        }
                        else if (topLeft.Y + btn.ActualHeight > viewportHeight)
                        {
                            // With offset 100, viewport 300 and a 40 px button whose top is at
                            // 280, btnBottom is 420 and the target offset is 420 - 300 + 8 = 128.
                            targetOffset = btnBottom - viewportHeight + 8;
                        }

                        // The target is clamped between 0 and the scrollable height, so the
                        // scroller never runs past either end.
                        targetOffset = Math.Max(0, Math.Min(targetOffset, scroller.ScrollableHeight));
                        
                        SmoothScrollBehavior.SmoothScrollTo(scroller, targetOffset);
                        break;
                    }
                }
            }
            catch (Exception) {}
        }


        /// <summary>
        /// Normalizes the clicked button's tag, selects the button, and shows the matching view.
        /// Settings builds a fresh SettingsControl on each click; the other modules reuse their
        /// stored controls.
        /// </summary>
        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string module)
            {
                module = NormalizeNavigationModule(module);
                bool isGoingToSettings = (module == "Settings");
                // Read before navigating, while MainContent still shows the old view.
                bool isCurrentlyOnSettings = (MainContent.Content is Views.SettingsControl);
                
                SelectSidebarButton(button);
                
                // Map module name to the corresponding UserControl
                UserControl? contentControl = null;
                switch (module)
                {
                    case "ImageConversion":
                        contentControl = _imageConversionControl;
                        break;
                    case "ModelConversion":
                        contentControl = _modelConversionControl;
                        break;
                    case "VideoConversion":
                        contentControl = _videoConversionControl;
                        break;
                    case "AudioConversion":
                        contentControl = _audioConversionControl;
                        break;
                    case "DocumentConversion":
                        contentControl = _documentConversionControl;
                        break;
                    case "SubtitleConversion":
                        contentControl = _subtitleConversionControl;
                        break;
                    case "ArchiveConversion":
                        contentControl = _archiveConversionControl;
                        break;
                    case "eBookConversion":
                        contentControl = _eBookConversionControl;
                        break;
                    case "FontConversion":
                        contentControl = _fontConversionControl;
                        break;
                    case "Tools":
                        contentControl = _toolsControl;
                        break;
                    case "Settings":
                        contentControl = new Views.SettingsControl();
                        break;
                }

                // An unknown module, or a conversion control still null, leaves the content as it
                // is even though the button is already selected.
                if (contentControl != null)
                {
                    // Save the active module only when navigating to a conversion tab (not settings)
                    if (module != "Settings")
                    {
                        try
                        {
                            // A failure to save LastActiveTab is ignored, so navigation still goes
                            // ahead.
                            var s = UserSettings.LoadSettings();
                            s.LastActiveTab = module;
                            UserSettings.SaveSettings(s);
                        }
                        catch { }
                    }

                    // Runs after the content switch: fades the conversion-options button in or out
                    // for the module, restores the title margin when leaving Settings, and loads
                    // the module's pending files.
                    NavigateContent(contentControl, () => {
                        FadeConversionOptionsButton(ShouldShowConversionOptionsButton(module));

                        if (!isGoingToSettings && isCurrentlyOnSettings)
                        {
                            RestoreApplicationTitleMargin();
                        }

                        LoadPendingFilesForTab(module);
                    });
                }
            }
        }
    }
}
