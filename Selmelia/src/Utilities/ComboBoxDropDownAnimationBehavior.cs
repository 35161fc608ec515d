/*
 * Animates a ComboBox's drop-down popup with a fade and a short vertical slide, and pulls the
 * popup's list back when it scrolls at a time the user did not ask for. Setting IsEnabled to true
 * on a ComboBox hooks its events, and each IsDropDownOpen change then runs OpenPopup or
 * ClosePopup. Per-control state lives in private attached properties. The combo holds an animation
 * version counter that lets deferred callbacks detect they are stale, and a UTC deadline during
 * which scrolling is allowed. The popup scroll viewer holds the last offset the behavior accepted,
 * which ScrollChanged restores. Keys, the mouse wheel, scroll bar presses and opening all extend
 * the deadline, and clicking an editable combo's text box opens the drop-down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities;

/// <summary>
/// Static attached behavior with no instance fields. All state sits in attached properties on the
/// combo, its popup child and that child's scroll viewer, so one class serves any number of combos.
/// </summary>
public static class ComboBoxDropDownAnimationBehavior
{
    /// <summary>
    /// Only a ComboBox reacts to changes of this property. Setting it on any other element stores
    /// the value and does nothing else.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// True from OpenPopup until a close animation finishes, or until Detach, Unloaded or
    /// ClosePopup clears it when nothing is animating. It therefore stays true while the popup
    /// fades out.
    /// </summary>
    public static readonly DependencyProperty IsPopupOpenProperty =
        DependencyProperty.RegisterAttached(
            "IsPopupOpen",
            typeof(bool),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// Guards Attach and Detach, so repeating either call adds or removes handlers only once.
    /// </summary>
    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached",
            typeof(bool),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// Incremented by every open and close. Deferred callbacks capture the value and do nothing if
    /// it has moved on. For example, open sets it to 1 and a fast close sets it to 2, so the queued
    /// open animation sees 1 != 2 and skips.
    /// </summary>
    private static readonly DependencyProperty AnimationVersionProperty =
        DependencyProperty.RegisterAttached(
            "AnimationVersion",
            typeof(int),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(0));

    /// <summary>
    /// Stored on the combo: the popup child that currently carries the RequestBringIntoView
    /// handler, kept so the handler can be removed from that same instance later.
    /// </summary>
    private static readonly DependencyProperty PopupHostProperty =
        DependencyProperty.RegisterAttached(
            "PopupHost",
            typeof(FrameworkElement),
            typeof(ComboBoxDropDownAnimationBehavior));

    /// <summary>
    /// Stored on the combo: the scroll viewer found inside the popup host that currently carries
    /// the wheel, mouse and ScrollChanged handlers.
    /// </summary>
    private static readonly DependencyProperty PopupScrollViewerProperty =
        DependencyProperty.RegisterAttached(
            "PopupScrollViewer",
            typeof(ScrollViewer),
            typeof(ComboBoxDropDownAnimationBehavior));

    /// <summary>
    /// Set on the popup host and on its scroll viewer as a back-reference, because the static
    /// handlers receive only the sender.
    /// </summary>
    private static readonly DependencyProperty OwnerComboBoxProperty =
        DependencyProperty.RegisterAttached(
            "OwnerComboBox",
            typeof(ComboBox),
            typeof(ComboBoxDropDownAnimationBehavior));

    /// <summary>
    /// UTC deadline. While DateTime.UtcNow is at or before it, bring-into-view requests pass and
    /// scroll changes are accepted. MinValue means the window is closed.
    /// </summary>
    private static readonly DependencyProperty AllowBringIntoViewUntilProperty =
        DependencyProperty.RegisterAttached(
            "AllowBringIntoViewUntil",
            typeof(DateTime),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(DateTime.MinValue));

    /// <summary>
    /// Kept on the scroll viewer: the offset ScrollChanged scrolls back to when a change arrives
    /// outside an allowed window.
    /// </summary>
    private static readonly DependencyProperty LastAllowedVerticalOffsetProperty =
        DependencyProperty.RegisterAttached(
            "LastAllowedVerticalOffset",
            typeof(double),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(0d));

    /// <summary>
    /// True from the moment a restore is queued until it runs, so further ScrollChanged events in
    /// that gap queue no second restore.
    /// </summary>
    private static readonly DependencyProperty IsRestoringScrollProperty =
        DependencyProperty.RegisterAttached(
            "IsRestoringScroll",
            typeof(bool),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(false));

    /// <summary>
    /// True from a mouse press on a scroll bar until any mouse release in the scroll viewer. While
    /// set, every scroll change is accepted and the edge filter on mouse moves is off.
    /// </summary>
    private static readonly DependencyProperty IsScrollBarInteractionProperty =
        DependencyProperty.RegisterAttached(
            "IsScrollBarInteraction",
            typeof(bool),
            typeof(ComboBoxDropDownAnimationBehavior),
            new PropertyMetadata(false));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static bool GetIsPopupOpen(DependencyObject obj) => (bool)obj.GetValue(IsPopupOpenProperty);

    public static void SetIsPopupOpen(DependencyObject obj, bool value) => obj.SetValue(IsPopupOpenProperty, value);

    private static bool GetIsAttached(DependencyObject obj) => (bool)obj.GetValue(IsAttachedProperty);

    private static void SetIsAttached(DependencyObject obj, bool value) => obj.SetValue(IsAttachedProperty, value);

    private static int GetAnimationVersion(DependencyObject obj) => (int)obj.GetValue(AnimationVersionProperty);

    private static void SetAnimationVersion(DependencyObject obj, int value) => obj.SetValue(AnimationVersionProperty, value);

    private static FrameworkElement? GetPopupHost(DependencyObject obj) => (FrameworkElement?)obj.GetValue(PopupHostProperty);

    /// <summary>
    /// A null value clears the local value instead of storing null, so the getter falls back to the
    /// property default. The other reference setters below follow the same pattern.
    /// </summary>
    private static void SetPopupHost(DependencyObject obj, FrameworkElement? value)
    {
        if (value is null)
        {
            obj.ClearValue(PopupHostProperty);
            return;
        }

        obj.SetValue(PopupHostProperty, value);
    }

    private static ScrollViewer? GetPopupScrollViewer(DependencyObject obj) => (ScrollViewer?)obj.GetValue(PopupScrollViewerProperty);

    private static void SetPopupScrollViewer(DependencyObject obj, ScrollViewer? value)
    {
        if (value is null)
        {
            obj.ClearValue(PopupScrollViewerProperty);
            return;
        }

        obj.SetValue(PopupScrollViewerProperty, value);
    }

    private static ComboBox? GetOwnerComboBox(DependencyObject obj) => (ComboBox?)obj.GetValue(OwnerComboBoxProperty);

    private static void SetOwnerComboBox(DependencyObject obj, ComboBox? value)
    {
        if (value is null)
        {
            obj.ClearValue(OwnerComboBoxProperty);
            return;
        }

        obj.SetValue(OwnerComboBoxProperty, value);
    }

    private static DateTime GetAllowBringIntoViewUntil(DependencyObject obj) => (DateTime)obj.GetValue(AllowBringIntoViewUntilProperty);

    private static void SetAllowBringIntoViewUntil(DependencyObject obj, DateTime value) => obj.SetValue(AllowBringIntoViewUntilProperty, value);

    private static double GetLastAllowedVerticalOffset(DependencyObject obj) => (double)obj.GetValue(LastAllowedVerticalOffsetProperty);

    private static void SetLastAllowedVerticalOffset(DependencyObject obj, double value) => obj.SetValue(LastAllowedVerticalOffsetProperty, value);

    private static bool GetIsRestoringScroll(DependencyObject obj) => (bool)obj.GetValue(IsRestoringScrollProperty);

    private static void SetIsRestoringScroll(DependencyObject obj, bool value) => obj.SetValue(IsRestoringScrollProperty, value);

    private static bool GetIsScrollBarInteraction(DependencyObject obj) => (bool)obj.GetValue(IsScrollBarInteractionProperty);

    private static void SetIsScrollBarInteraction(DependencyObject obj, bool value) => obj.SetValue(IsScrollBarInteractionProperty, value);

    /// <summary>
    /// Any element that is not a ComboBox is ignored.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ComboBox comboBox)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            Attach(comboBox);
        }
        else
        {
            Detach(comboBox);
        }
    }

    /// <summary>
    /// Subscribes once per combo. Popup handlers are not hooked here because the template parts may
    /// not exist yet; Loaded or OpenPopup hooks them.
    /// </summary>
    private static void Attach(ComboBox combo)
    {
        if (GetIsAttached(combo))
        {
            return;
        }

        combo.Loaded += Combo_Loaded;
        combo.Unloaded += Combo_Unloaded;
        combo.PreviewKeyDown += Combo_PreviewKeyDown;
        // handledEventsToo is true, so clicks that the template's text box already handled still
        // reach the behavior.
        combo.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(Combo_PreviewMouseDown), true);
        // Uses the property descriptor's value-change notification, so every IsDropDownOpen
        // change, whether from a binding or from code, drives the animation. FromProperty may
        // return null, hence the null-conditional call.
        DependencyPropertyDescriptor
            .FromProperty(ComboBox.IsDropDownOpenProperty, typeof(ComboBox))
            ?.AddValueChanged(combo, Combo_IsDropDownOpenChanged);
        // Seeds IsPopupOpen with the current drop-down state before any change notification
        // arrives.
        SetIsPopupOpen(combo, combo.IsDropDownOpen);
        SetIsAttached(combo, true);
    }

    private static void Detach(ComboBox combo)
    {
        if (!GetIsAttached(combo))
        {
            return;
        }

        combo.Loaded -= Combo_Loaded;
        combo.Unloaded -= Combo_Unloaded;
        combo.PreviewKeyDown -= Combo_PreviewKeyDown;
        // RemoveHandler matches by target and method, so a new delegate for the same static method
        // removes the one added in Attach.
        combo.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(Combo_PreviewMouseDown));
        DependencyPropertyDescriptor
            .FromProperty(ComboBox.IsDropDownOpenProperty, typeof(ComboBox))
            ?.RemoveValueChanged(combo, Combo_IsDropDownOpenChanged);
        DetachPopupHandlers(combo);
        SetIsPopupOpen(combo, false);
        SetIsAttached(combo, false);
    }

    private static void Combo_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        // Removed first so a repeated Loaded never adds the handler twice.
        var descriptor = DependencyPropertyDescriptor.FromProperty(ComboBox.IsDropDownOpenProperty, typeof(ComboBox));
        descriptor?.RemoveValueChanged(combo, Combo_IsDropDownOpenChanged);
        descriptor?.AddValueChanged(combo, Combo_IsDropDownOpenChanged);
        // By Loaded the template is applied, so the popup host and possibly its scroll viewer can
        // be hooked now.
        EnsurePopupHandlers(combo);
        SetIsPopupOpen(combo, combo.IsDropDownOpen);
    }

    private static void Combo_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        // Unloaded releases the popup and drop-down hooks. Loaded hooks them again.
        DependencyPropertyDescriptor
            .FromProperty(ComboBox.IsDropDownOpenProperty, typeof(ComboBox))
            ?.RemoveValueChanged(combo, Combo_IsDropDownOpenChanged);
        DetachPopupHandlers(combo);
        SetIsPopupOpen(combo, false);
    }

    /// <summary>
    /// The six navigation keys open a 250 ms window, so the scroll that follows a keyboard
    /// selection change is accepted.
    /// </summary>
    private static void Combo_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        if (IsScrollNavigationKey(e.Key))
        {
            AllowBringIntoView(combo, TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>
    /// A left click inside the editable text box of a closed, enabled, editable combo opens the
    /// drop-down. Every other click is left alone.
    /// </summary>
    private static void Combo_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        if (e.ChangedButton != MouseButton.Left || !combo.IsEditable || !combo.IsEnabled || combo.IsDropDownOpen)
        {
            return;
        }

        var source = e.OriginalSource as DependencyObject;
        if (!IsWithinEditableTextBox(combo, source))
        {
            return;
        }

        // Deferred at Input priority so the text box finishes handling the click first. The
        // conditions are checked again because the combo may have changed in between.
        combo.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (!combo.IsEditable || !combo.IsEnabled || combo.IsDropDownOpen || !combo.IsVisible)
                {
                    return;
                }

                // The 180 ms window lets the popup's initial scroll toward the selected item pass.
                AllowBringIntoView(combo, TimeSpan.FromMilliseconds(180));
                combo.IsDropDownOpen = true;
            }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private static void Combo_IsDropDownOpenChanged(object? sender, EventArgs e)
    {
        if (sender is not ComboBox combo)
        {
            return;
        }

        if (combo.IsDropDownOpen)
        {
            OpenPopup(combo);
        }
        else
        {
            ClosePopup(combo);
        }
    }

    /// <summary>
    /// The version is bumped first so any pending close completion from an earlier ClosePopup sees
    /// a newer value and does not hide the popup.
    /// </summary>
    private static void OpenPopup(ComboBox combo)
    {
        var version = BumpAnimationVersion(combo);
        AllowBringIntoView(combo, TimeSpan.FromMilliseconds(180));
        // Called on every open because the scroll viewer inside the popup may only exist once the
        // popup has content.
        EnsurePopupHandlers(combo);

        // If the popup is still marked open because a close animation is running, the fade
        // restarts from the current opacity and offset. Otherwise it starts at opacity 0, 8 px
        // above its rest position.
        var wasVisible = GetIsPopupOpen(combo);
        var host = GetPopupAnimationHost(combo);
        if (host is not null)
        {
            var startOpacity = wasVisible ? host.Opacity : 0;
            var transform = GetTranslateTransform(host);
            var startOffset = wasVisible ? transform.Y : -8;

            // Running animations override local values, so they are cleared before the start
            // values are written.
            host.BeginAnimation(UIElement.OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            host.Opacity = startOpacity;
            transform.Y = startOffset;
            host.IsHitTestVisible = true;
        }

        SetIsPopupOpen(combo, true);

        // The fade-in is queued at Render priority. It is skipped if another open or close bumped
        // the version, or if the drop-down closed, before the callback ran.
        combo.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                if (version != GetAnimationVersion(combo) || !combo.IsDropDownOpen)
                {
                    return;
                }

                var animatedHost = GetPopupAnimationHost(combo);
                if (animatedHost is null)
                {
                    return;
                }

                animatedHost.IsHitTestVisible = true;
                // Animates from the current values to opacity 1 and offset 0 over 140 ms.
                StartAnimation(
                    animatedHost,
                    animatedHost.Opacity,
                    1,
                    GetTranslateTransform(animatedHost).Y,
                    0,
                    140,
                    null);
            }),
            System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// With no host, or with the popup already marked closed, nothing is animated and only the flag
    /// is cleared.
    /// </summary>
    private static void ClosePopup(ComboBox combo)
    {
        var version = BumpAnimationVersion(combo);
        var host = GetPopupAnimationHost(combo);
        if (host is null || !GetIsPopupOpen(combo))
        {
            SetIsPopupOpen(combo, false);
            return;
        }

        // The fading popup stops taking mouse input at once, not only when the fade ends.
        host.IsHitTestVisible = false;
        // Fades to 0 and slides to -8 over 120 ms. The completion only finalizes if no newer open
        // or close happened and the drop-down is still closed, then resets the host to its resting
        // values.
        StartAnimation(host, host.Opacity, 0, GetTranslateTransform(host).Y, -8, 120, () =>
        {
            if (version != GetAnimationVersion(combo) || combo.IsDropDownOpen)
            {
                return;
            }

            SetIsPopupOpen(combo, false);
            ResetHost(host);
        });
    }

    /// <summary>
    /// Rehooks only when the host or the scroll viewer instance has changed, so repeated calls add
    /// no duplicate handlers.
    /// </summary>
    private static void EnsurePopupHandlers(ComboBox combo)
    {
        var host = GetPopupAnimationHost(combo);
        if (host is null)
        {
            return;
        }

        // DetachPopupHandlers also clears the stored scroll viewer, so the block below then hooks
        // the one inside the new host.
        if (!ReferenceEquals(GetPopupHost(combo), host))
        {
            DetachPopupHandlers(combo);
            host.AddHandler(FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(Popup_RequestBringIntoView), true);
            SetOwnerComboBox(host, combo);
            SetPopupHost(combo, host);
        }

        // The first ScrollViewer in a depth-first search. It may be null before items are
        // generated; null is stored and a later call retries.
        var scrollViewer = FindVisualChild<ScrollViewer>(host);
        var existingScrollViewer = GetPopupScrollViewer(combo);
        if (!ReferenceEquals(existingScrollViewer, scrollViewer))
        {
            if (existingScrollViewer is not null)
            {
                existingScrollViewer.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PopupScrollViewer_PreviewMouseWheel));
                existingScrollViewer.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseDown));
                existingScrollViewer.RemoveHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseUp));
                existingScrollViewer.RemoveHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(PopupScrollViewer_PreviewMouseMove));
                existingScrollViewer.ScrollChanged -= PopupScrollViewer_ScrollChanged;
                SetOwnerComboBox(existingScrollViewer, null);
            }

            if (scrollViewer is not null)
            {
                scrollViewer.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PopupScrollViewer_PreviewMouseWheel), true);
                scrollViewer.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseDown), true);
                scrollViewer.AddHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseUp), true);
                scrollViewer.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(PopupScrollViewer_PreviewMouseMove), true);
                scrollViewer.ScrollChanged += PopupScrollViewer_ScrollChanged;
                SetOwnerComboBox(scrollViewer, combo);
                // Seeds the baseline with the current offset, so the first unrequested change is
                // restored to where the list was when it was hooked.
                SetLastAllowedVerticalOffset(scrollViewer, scrollViewer.VerticalOffset);
            }

            SetPopupScrollViewer(combo, scrollViewer);
        }
    }

    /// <summary>
    /// Removes handlers only from parts that were stored, then clears both stored references on the
    /// combo.
    /// </summary>
    private static void DetachPopupHandlers(ComboBox combo)
    {
        var host = GetPopupHost(combo);
        if (host is not null)
        {
            host.RemoveHandler(FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(Popup_RequestBringIntoView));
            SetOwnerComboBox(host, null);
        }

        var scrollViewer = GetPopupScrollViewer(combo);
        if (scrollViewer is not null)
        {
            scrollViewer.RemoveHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(PopupScrollViewer_PreviewMouseWheel));
            scrollViewer.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseDown));
            scrollViewer.RemoveHandler(UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(PopupScrollViewer_PreviewMouseUp));
            scrollViewer.RemoveHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(PopupScrollViewer_PreviewMouseMove));
            scrollViewer.ScrollChanged -= PopupScrollViewer_ScrollChanged;
            SetOwnerComboBox(scrollViewer, null);
        }

        SetPopupHost(combo, null);
        SetPopupScrollViewer(combo, null);
    }

    /// <summary>
    /// Marks a bring-into-view request from the popup as handled unless one of these holds: the
    /// owner combo is missing or closed, the allow window is open, or the target or the element
    /// under the mouse lies within a scroll bar.
    /// </summary>
    private static void Popup_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        if (sender is not DependencyObject popupHost)
        {
            return;
        }

        var combo = GetOwnerComboBox(popupHost);
        if (combo is null || !combo.IsDropDownOpen)
        {
            return;
        }

        // Within the window opened by a key, the wheel, a scroll bar press or opening, requests go
        // through untouched.
        if (DateTime.UtcNow <= GetAllowBringIntoViewUntil(combo))
        {
            return;
        }

        var target = e.TargetObject;
        if (target is not null && IsWithinScrollBar(target))
        {
            return;
        }

        // Mouse.DirectlyOver also lets requests through while the pointer rests on a scroll bar,
        // even if their target lies elsewhere.
        var directlyOver = Mouse.DirectlyOver as DependencyObject;
        if (directlyOver is not null && IsWithinScrollBar(directlyOver))
        {
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Each wheel notch opens a 250 ms window, so the resulting ScrollChanged is accepted as the
    /// new baseline.
    /// </summary>
    private static void PopupScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not DependencyObject dependencyObject)
        {
            return;
        }

        var combo = GetOwnerComboBox(dependencyObject);
        if (combo is not null)
        {
            AllowBringIntoView(combo, TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>
    /// While the drop-down is open and no scroll bar is in use, mouse moves within 18 px of the
    /// scroll viewer's top or bottom edge are marked handled before they reach the items. For a
    /// height of 200, that means Y &lt;= 18 or Y &gt;= 182. For a height of 10, the lower bound
    /// clamps to 0, so every move is handled.
    /// </summary>
    private static void PopupScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var combo = GetOwnerComboBox(scrollViewer);
        if (combo is null || !combo.IsDropDownOpen)
        {
            return;
        }

        if (GetIsScrollBarInteraction(scrollViewer))
        {
            return;
        }

        var original = e.OriginalSource as DependencyObject;
        if (IsWithinScrollBar(original))
        {
            return;
        }

        var position = e.GetPosition(scrollViewer);
        const double edgeBuffer = 18;

        if (position.Y <= edgeBuffer || position.Y >= Math.Max(0, scrollViewer.ActualHeight - edgeBuffer))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only presses whose original source lies inside a scroll bar count. They set the drag flag
    /// and open a 500 ms window.
    /// </summary>
    private static void PopupScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DependencyObject dependencyObject)
        {
            return;
        }

        if (!IsWithinScrollBar(e.OriginalSource as DependencyObject))
        {
            return;
        }

        var combo = GetOwnerComboBox(dependencyObject);
        if (combo is null)
        {
            return;
        }

        if (sender is ScrollViewer scrollViewer)
        {
            SetIsScrollBarInteraction(scrollViewer, true);
        }

        AllowBringIntoView(combo, TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Clears the drag flag for any release in the scroll viewer. It then opens a 120 ms window and
    /// takes the current offset as the new baseline, so the dragged position sticks.
    /// </summary>
    private static void PopupScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        SetIsScrollBarInteraction(scrollViewer, false);

        var combo = GetOwnerComboBox(scrollViewer);
        if (combo is null)
        {
            return;
        }

        AllowBringIntoView(combo, TimeSpan.FromMilliseconds(120));
        SetLastAllowedVerticalOffset(scrollViewer, scrollViewer.VerticalOffset);
    }

    /// <summary>
    /// Accepts or reverts each scroll change of the popup list against LastAllowedVerticalOffset.
    /// </summary>
    private static void PopupScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var combo = GetOwnerComboBox(scrollViewer);
        if (combo is null)
        {
            return;
        }

        if (GetIsRestoringScroll(scrollViewer))
        {
            return;
        }

        // While the drop-down is closed, or while scrolling is allowed, every change simply
        // becomes the new baseline.
        if (!combo.IsDropDownOpen || IsDropdownScrollAllowed(combo, scrollViewer))
        {
            SetLastAllowedVerticalOffset(scrollViewer, scrollViewer.VerticalOffset);
            return;
        }

        // Changes with no vertical movement, such as extent or viewport updates, are ignored.
        if (Math.Abs(e.VerticalChange) < 0.01)
        {
            return;
        }

        // Restore to the last viewport change the user clearly asked for.
        var allowedOffset = GetLastAllowedVerticalOffset(scrollViewer);
        // Skips the restore when the list already sits at the baseline, which also covers the
        // ScrollChanged raised by a restore itself.
        if (Math.Abs(scrollViewer.VerticalOffset - allowedOffset) < 0.01)
        {
            return;
        }

        SetIsRestoringScroll(scrollViewer, true);
        // Send is the highest dispatcher priority, so the restore runs ahead of other queued work.
        // For example, with a baseline of 40 and an unrequested jump to 120, the list is scrolled
        // back to 40.
        scrollViewer.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                scrollViewer.ScrollToVerticalOffset(allowedOffset);
                SetIsRestoringScroll(scrollViewer, false);
            }),
            System.Windows.Threading.DispatcherPriority.Send);
    }

    private static bool IsDropdownScrollAllowed(ComboBox combo, ScrollViewer scrollViewer)
        => DateTime.UtcNow <= GetAllowBringIntoViewUntil(combo) || GetIsScrollBarInteraction(scrollViewer);

    /// <summary>
    /// Overwrites the deadline instead of extending it, so a shorter window set later can end an
    /// earlier, longer one. For example, 500 ms from a press followed by a 120 ms release leaves
    /// 120 ms from the release.
    /// </summary>
    private static void AllowBringIntoView(ComboBox combo, TimeSpan duration)
    {
        SetAllowBringIntoViewUntil(combo, DateTime.UtcNow.Add(duration));
    }

    private static bool IsScrollNavigationKey(Key key)
        => key == Key.Up
           || key == Key.Down
           || key == Key.PageUp
           || key == Key.PageDown
           || key == Key.Home
           || key == Key.End;

    /// <summary>
    /// Returns false for a null source. First it walks up from the source to a TextBox named
    /// PART_EditableTextBox whose nearest ComboBox ancestor is this combo, which rules out combos
    /// nested inside one another. Failing that, it compares against the template's named part.
    /// </summary>
    private static bool IsWithinEditableTextBox(ComboBox combo, DependencyObject? source)
    {
        if (source is null)
        {
            return false;
        }

        if (FindEditableTextBoxFromSource(source) is { } textBox &&
            ReferenceEquals(FindAncestor<ComboBox>(textBox), combo))
        {
            return true;
        }

        combo.ApplyTemplate();
        if (combo.Template?.FindName("PART_EditableTextBox", combo) is not TextBox editableTextBox)
        {
            return false;
        }

        return ReferenceEquals(source, editableTextBox) || editableTextBox.IsAncestorOf(source);
    }

    /// <summary>
    /// Walks visual parents, falling back to logical parents, and starts with the source itself.
    /// </summary>
    private static TextBox? FindEditableTextBoxFromSource(DependencyObject source)
    {
        for (var element = source; element is not null; element = GetParent(element))
        {
            if (element is TextBox { Name: "PART_EditableTextBox" } textBox)
            {
                return textBox;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the nearest match, which can be the source itself, or null when the walk reaches the
    /// root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        for (var current = source; current is not null; current = GetParent(current))
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the visual parent. It falls back to the logical parent when there is no visual
    /// parent or when VisualTreeHelper throws for a non-Visual.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject? source)
    {
        if (source is null)
        {
            return null;
        }

        try
        {
            var visualParent = VisualTreeHelper.GetParent(source);
            if (visualParent is not null)
            {
                return visualParent;
            }
        }
        catch (InvalidOperationException)
        {
            // Some transient WPF content elements are not Visuals. Fall back to the
            // logical tree in that case so source/ancestor checks can still work.
        }

        if (source is FrameworkElement frameworkElement)
        {
            return frameworkElement.Parent;
        }

        if (source is FrameworkContentElement frameworkContentElement)
        {
            return frameworkContentElement.Parent;
        }

        return null;
    }

    /// <summary>
    /// Walks the visual tree only. The source itself counts, and null returns false.
    /// </summary>
    private static bool IsWithinScrollBar(DependencyObject? source)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first pre-order search, so a child's descendants are searched before its later
    /// siblings, and the first match wins.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
        {
            return null;
        }

        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
            {
                return typed;
            }

            var nested = FindVisualChild<T>(child);
            if (nested is not null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the new value so callers can capture it for their deferred callbacks.
    /// </summary>
    private static int BumpAnimationVersion(ComboBox combo)
    {
        var version = GetAnimationVersion(combo) + 1;
        SetAnimationVersion(combo, version);
        return version;
    }

    /// <summary>
    /// ApplyTemplate makes sure the template parts exist. Returns null when the template has no
    /// Popup named PART_Popup or when the popup's child is not a FrameworkElement.
    /// </summary>
    private static FrameworkElement? GetPopupAnimationHost(ComboBox combo)
    {
        combo.ApplyTemplate();
        return combo.Template?.FindName("PART_Popup", combo) is System.Windows.Controls.Primitives.Popup popup
            ? popup.Child as FrameworkElement
            : null;
    }

    /// <summary>
    /// Reuses an existing TranslateTransform. Otherwise it replaces the current RenderTransform,
    /// whatever it is, with a new one.
    /// </summary>
    private static TranslateTransform GetTranslateTransform(FrameworkElement host)
    {
        if (host.RenderTransform is TranslateTransform existing)
        {
            return existing;
        }

        var transform = new TranslateTransform();
        host.RenderTransform = transform;
        return transform;
    }

    /// <summary>
    /// Both animations share the easing and duration, and HoldEnd keeps their end values until the
    /// animations are cleared.
    /// </summary>
    private static void StartAnimation(
        FrameworkElement host,
        double fromOpacity,
        double toOpacity,
        double fromOffset,
        double toOffset,
        int milliseconds,
        Action? onCompleted)
    {
        var transform = GetTranslateTransform(host);
        var duration = TimeSpan.FromMilliseconds(milliseconds);
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };

        var opacityAnimation = new DoubleAnimation(fromOpacity, toOpacity, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };

        var yAnimation = new DoubleAnimation(fromOffset, toOffset, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };

        if (onCompleted is not null)
        {
            // Completion is tied to the Y animation only, which ends together with the opacity
            // animation because both have the same duration.
            yAnimation.Completed += (_, _) => onCompleted();
        }

        // SnapshotAndReplace stops any running animation on the property and starts the new one in
        // its place.
        host.BeginAnimation(UIElement.OpacityProperty, opacityAnimation, HandoffBehavior.SnapshotAndReplace);
        transform.BeginAnimation(TranslateTransform.YProperty, yAnimation, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Clears the held animations first, because a held end value would mask the local values
    /// written afterwards.
    /// </summary>
    private static void ResetHost(FrameworkElement host)
    {
        host.BeginAnimation(UIElement.OpacityProperty, null);
        host.Opacity = 1;

        var transform = GetTranslateTransform(host);
        transform.BeginAnimation(TranslateTransform.YProperty, null);
        transform.Y = 0;
        host.IsHitTestVisible = true;
    }
}
