/*
 * Runs a step-by-step guided tour over the application's main window. StartMainTour builds a fixed
 * list of steps and lays three elements on top of the window's root Grid: a dimming overlay, a
 * highlight frame and a tooltip. It then shows one step at a time. Each step finds a named element
 * anywhere in the window's visual tree, frames it, places the tooltip on the chosen side inside
 * the window bounds, and fades both in. Next advances the shared _currentStep index; passing the
 * last step or pressing Skip removes the elements and saves the tour as completed in user
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities
{
    public class FeatureTourManager
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards, so the tour state below
        /// persists between button clicks for the rest of the process.
        /// </summary>
        private static FeatureTourManager _instance;
        private Window _mainWindow;
        /// <summary>
        /// Index into _tourSteps, advanced by Next and by skipping steps whose target is missing;
        /// reaching Count ends the tour.
        /// </summary>
        private int _currentStep;
        /// <summary>
        /// Dimming layer, highlight frame and tooltip are sibling children of the window's root
        /// Grid, not nested in each other, so EndTour can remove each one directly.
        /// </summary>
        private Grid _overlayGrid;
        private Border _highlightBorder;
        private Border _tooltipBorder;
        /// <summary>
        /// Kept as a field because ShowCurrentStep relabels it "Finish" on the last step.
        /// </summary>
        private Button _nextButton;
        private Button _skipButton;
        /// <summary>
        /// Rebuilt on every StartMainTour call, so steps cannot be added from outside.
        /// </summary>
        private List<FeatureTourStep> _tourSteps;

        public static FeatureTourManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FeatureTourManager();
                }
                return _instance;
            }
        }

        // Whether to show the tour steps UI elements (tooltips, highlights, etc)
        public bool ShowTips { get; set; } = true;
        
        /// <summary>
        /// Private so the only way to get a manager is through Instance.
        /// </summary>
        private FeatureTourManager()
        {
        }

        /// <summary>
        /// Does nothing when ShowTips is false or there is no main window. Otherwise the steps and
        /// the overlay must both exist before ShowCurrentStep runs, because it reads _tourSteps and
        /// _tooltipBorder.
        /// </summary>
        public void StartMainTour()
        {
            // Only proceed if we're supposed to show tips
            if (!ShowTips) return;
            
            // Find the main window
            _mainWindow = Application.Current.MainWindow;
            if (_mainWindow == null) return;

            // Define the tour steps
            _tourSteps = new List<FeatureTourStep>
            {
                // Header/Navigation
                new FeatureTourStep("NavButton_Image", "Convert images to different formats with just a few clicks.", TooltipPosition.Right),
                new FeatureTourStep("NavButton_Video", "Convert video files between formats and adjust quality settings.", TooltipPosition.Right),
                new FeatureTourStep("NavButton_Audio", "Extract audio from videos or convert between audio formats.", TooltipPosition.Right),
                new FeatureTourStep("NavButton_Document", "Convert documents between PDF, DOCX, and other formats.", TooltipPosition.Right),
                new FeatureTourStep("NavButton_EBook", "Convert e-books between popular formats like EPUB, MOBI, and PDF.", TooltipPosition.Right),
                new FeatureTourStep("NavButton_Settings", "Customize your Selmelia experience with these settings.", TooltipPosition.Top),
                
                // Main conversion area
                new FeatureTourStep("DropAreaPanel", "Drag and drop files here to quickly start a conversion.", TooltipPosition.Bottom)
            };

            // Start at the first step
            _currentStep = 0;
            
            // Create the overlay UI
            CreateOverlay();
            
            // Show the first step
            ShowCurrentStep();
        }

        /// <summary>
        /// Alpha 150 of 255 gives a black layer at about 59 percent opacity; with no size set, the
        /// Grid stretches over the cell it is placed in.
        /// </summary>
        private void CreateOverlay()
        {
            // Create overlay grid that will contain the highlight and tooltip
            _overlayGrid = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0))
            };

            // Create highlight border
            _highlightBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                CornerRadius = new CornerRadius(5),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.White,
                    ShadowDepth = 0,
                    BlurRadius = 15,
                    Opacity = 0.8
                }
            };

            // Create tooltip border and content
            _tooltipBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(15, 10, 15, 10),
                MaxWidth = 300,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    ShadowDepth = 5,
                    BlurRadius = 10,
                    Opacity = 0.5
                }
            };

            // Add text and navigation controls to tooltip
            var stackPanel = new StackPanel();
            // ShowCurrentStep finds this TextBlock as Children[0] of the StackPanel, so it must
            // stay the first child added below.
            var textBlock = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.White),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            _nextButton = new Button
            {
                Content = "Next",
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(5, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0, 120, 215)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0)
            };
            _nextButton.Click += NextButton_Click;

            _skipButton = new Button
            {
                Content = "Skip Tour",
                Padding = new Thickness(10, 5, 10, 5),
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0)
            };
            _skipButton.Click += SkipButton_Click;

            // Skip is added first so it sits to the left of Next in the right-aligned row.
            buttonsPanel.Children.Add(_skipButton);
            buttonsPanel.Children.Add(_nextButton);

            stackPanel.Children.Add(textBlock);
            stackPanel.Children.Add(buttonsPanel);
            _tooltipBorder.Child = stackPanel;

            // Add elements to the main window
            Panel.SetZIndex(_overlayGrid, 1000);
            // Increasing z-indices stack the tooltip above the highlight, and the highlight above
            // the dim layer, regardless of the order they are added in.
            Panel.SetZIndex(_highlightBorder, 1001);
            Panel.SetZIndex(_tooltipBorder, 1002);

            // Add to the root grid of the main window
            var mainGrid = _mainWindow.Content as Grid;
            // When the window content is not a Grid, nothing is attached, yet the tour still steps
            // through and positions the detached elements, so nothing appears on screen.
            if (mainGrid != null)
            {
                mainGrid.Children.Add(_overlayGrid);
                mainGrid.Children.Add(_highlightBorder);
                mainGrid.Children.Add(_tooltipBorder);
            }
        }

        /// <summary>
        /// Shows the step at _currentStep, or ends the tour once the index has run past the list.
        /// The text and the button label are set before the tooltip is positioned.
        /// </summary>
        private void ShowCurrentStep()
        {
            if (_currentStep >= _tourSteps.Count)
            {
                EndTour();
                return;
            }

            var step = _tourSteps[_currentStep];
            
            // Find the target element by name
            var targetElement = FindElementByName(step.TargetElementName, _mainWindow);
            // A missing target advances to the next step by recursion. For example, if
            // "NavButton_EBook" (index 4) is absent, step 5 is shown instead. If every remaining
            // step is missing, the recursion reaches Count and ends the tour, which still saves it
            // as completed.
            if (targetElement == null)
            {
                // Skip to next step if element not found
                _currentStep++;
                ShowCurrentStep();
                return;
            }

            // Position the highlight and tooltip
            PositionHighlightBorder(targetElement, step.Padding);
            
            // Update tooltip text
            var stackPanel = _tooltipBorder.Child as StackPanel;
            if (stackPanel != null && stackPanel.Children.Count > 0)
            {
                var textBlock = stackPanel.Children[0] as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Text = step.ToolTipText;
                }
            }
            
            // Set the next button's label based on if this is the last step
            if (_currentStep == _tourSteps.Count - 1)
            {
                _nextButton.Content = "Finish";
            }
            else
            {
                _nextButton.Content = "Next";
            }
            
            // Position tooltip relative to the target
            PositionTooltip(targetElement, step.Position);
            
            // Animate appearance
            AnimateHighlightAppearance();
        }

        /// <summary>
        /// TranslatePoint gives the target's top-left corner in window coordinates, and the frame
        /// grows by the padding on each side. Example: a 120x30 target at (40,100) with the default
        /// padding of 5 becomes a 130x40 frame with margin (35,95).
        /// </summary>
        private void PositionHighlightBorder(FrameworkElement targetElement, Thickness padding)
        {
            var elementPosition = targetElement.TranslatePoint(new Point(0, 0), _mainWindow);
            
            _highlightBorder.Width = targetElement.ActualWidth + padding.Left + padding.Right;
            _highlightBorder.Height = targetElement.ActualHeight + padding.Top + padding.Bottom;
            _highlightBorder.Margin = new Thickness(
                elementPosition.X - padding.Left,
                elementPosition.Y - padding.Top,
                0, 0);
            
            // Make sure the highlight is at the same position as the target on screen
            _highlightBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            // Top-left alignment makes the Margin act as an absolute offset instead of being
            // combined with centering or stretching.
            _highlightBorder.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        }

        /// <summary>
        /// Places the tooltip 10 units away from the target on the requested side, centered along
        /// the other axis. Example for Right: a 120x30 target at (40,100) and a tooltip 60 high
        /// gives left = 40+120+10 = 170 and top = 100+15-30 = 85.
        /// </summary>
        private void PositionTooltip(FrameworkElement targetElement, TooltipPosition position)
        {
            var elementPosition = targetElement.TranslatePoint(new Point(0, 0), _mainWindow);
            var targetWidth = targetElement.ActualWidth;
            var targetHeight = targetElement.ActualHeight;
            
            double left = 0;
            double top = 0;
            
            switch (position)
            {
                case TooltipPosition.Top:
                    left = elementPosition.X + (targetWidth / 2) - (_tooltipBorder.ActualWidth / 2);
                    top = elementPosition.Y - _tooltipBorder.ActualHeight - 10;
                    break;
                    
                case TooltipPosition.Right:
                    left = elementPosition.X + targetWidth + 10;
                    top = elementPosition.Y + (targetHeight / 2) - (_tooltipBorder.ActualHeight / 2);
                    break;
                    
                case TooltipPosition.Bottom:
                    left = elementPosition.X + (targetWidth / 2) - (_tooltipBorder.ActualWidth / 2);
                    top = elementPosition.Y + targetHeight + 10;
                    break;
                    
                case TooltipPosition.Left:
                    left = elementPosition.X - _tooltipBorder.ActualWidth - 10;
                    top = elementPosition.Y + (targetHeight / 2) - (_tooltipBorder.ActualHeight / 2);
                    break;
            }
            
            // Ensure tooltip stays within window bounds
            left = Math.Max(10, Math.Min(_mainWindow.ActualWidth - _tooltipBorder.ActualWidth - 10, left));
            top = Math.Max(10, Math.Min(_mainWindow.ActualHeight - _tooltipBorder.ActualHeight - 10, top));
            
            _tooltipBorder.Margin = new Thickness(left, top, 0, 0);
            _tooltipBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _tooltipBorder.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        }

        /// <summary>
        /// Each call restarts both fades from 0, so every step fades in afresh over 300 ms.
        /// BeginAnimation replaces any animation still running on Opacity.
        /// </summary>
        private void AnimateHighlightAppearance()
        {
            // Animate opacity for smooth appearance
            var highlightOpacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            var tooltipOpacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            
            _highlightBorder.BeginAnimation(UIElement.OpacityProperty, highlightOpacity);
            _tooltipBorder.BeginAnimation(UIElement.OpacityProperty, tooltipOpacity);
        }

        /// <summary>
        /// Depth-first, pre-order search of the visual tree that returns the first element whose
        /// Name matches exactly, or null when none does. Elements inside a collapsed or
        /// not-yet-rendered part of the tree are not found.
        /// </summary>
        private FrameworkElement FindElementByName(string name, DependencyObject parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                
                if (child is FrameworkElement frameworkElement && frameworkElement.Name == name)
                {
                    return frameworkElement;
                }
                
                var result = FindElementByName(name, child);
                if (result != null)
                {
                    return result;
                }
            }
            
            return null;
        }

        /// <summary>
        /// On the last step this moves the index to Count, which makes ShowCurrentStep end the
        /// tour.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _currentStep++;
            ShowCurrentStep();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            EndTour();
        }

        /// <summary>
        /// Removing an element that is not in Children does nothing, so this works even if the
        /// overlay was never attached. Finishing, skipping and running out of findable targets all
        /// mark the tour completed; ShowTips and _currentStep are left as they are.
        /// </summary>
        private void EndTour()
        {
            // Cleanup UI elements
            var mainGrid = _mainWindow.Content as Grid;
            if (mainGrid != null)
            {
                mainGrid.Children.Remove(_overlayGrid);
                mainGrid.Children.Remove(_highlightBorder);
                mainGrid.Children.Remove(_tooltipBorder);
            }
            
            // Mark the tour as completed in settings
            var settings = UserSettings.LoadSettings();
            settings.FeatureTourCompleted = true;
            UserSettings.SaveSettings(settings);
        }

        /// <summary>
        /// Describes one stop on the tour: which named element to frame, the text to show and where
        /// the tooltip goes.
        /// </summary>
        public class FeatureTourStep
        {
            public string TargetElementName { get; set; }
            public string ToolTipText { get; set; }
            public TooltipPosition Position { get; set; } = TooltipPosition.Bottom;
            /// <summary>
            /// The constructor never sets this, so every step uses 5 units on each side unless the
            /// property is changed afterwards.
            /// </summary>
            public Thickness Padding { get; set; } = new Thickness(5);
            
            /// <summary>
            /// The Position initializer above is always overwritten here; the parameter's own
            /// default of Bottom applies when the argument is left out.
            /// </summary>
            public FeatureTourStep(string targetElementName, string toolTipText, TooltipPosition position = TooltipPosition.Bottom)
            {
                TargetElementName = targetElementName;
                ToolTipText = toolTipText;
                Position = position;
            }
        }

        /// <summary>
        /// The side of the target on which PositionTooltip places the tooltip.
        /// </summary>
        public enum TooltipPosition
        {
            Top,
            Right,
            Bottom,
            Left
        }
    }
}
