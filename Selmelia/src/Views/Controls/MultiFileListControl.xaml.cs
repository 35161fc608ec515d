/*
 * Wraps the inner list view lvFiles and mirrors its items source, selected item and selected index
 * through dependency properties, so outside bindings can drive or read the selection. Selection
 * flows both ways: a property change is pushed into the list, and a list change is copied back
 * into both properties. The _isUpdatingSelection flag stops each copy from bouncing back.
 * ResizeColumns runs on load, on each size change and when a new source is set.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Modules;

namespace Selmelia.Views.Controls
{
    public partial class MultiFileListControl : UserControl
    {
        /// <summary>
        /// True while one side of the selection is being copied to the other; the two change
        /// callbacks and the list handler all skip their copy while it is set, which keeps
        /// SelectedItem, SelectedIndex and the list from updating each other in a loop.
        /// </summary>
        private bool _isUpdatingSelection;

        // Custom properties exposed for external bindings
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(MultiFileListControl), new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(MultiFileListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        /// <summary>
        /// Starts at -1, the same no-selection value a list uses, and binds two-way by default like
        /// SelectedItem.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(MultiFileListControl), new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        // Expose SelectionChanged event so consumers can attach to it
        public event SelectionChangedEventHandler? SelectionChanged;

        public MultiFileListControl()
        {
            InitializeComponent();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl ctrl)
            {
                ctrl.lvFiles.ItemsSource = e.NewValue as IEnumerable;
                ctrl.ResizeColumns();
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl ctrl && !ctrl._isUpdatingSelection)
            {
                ctrl._isUpdatingSelection = true;
                ctrl.lvFiles.SelectedItem = e.NewValue;
                // Reading the index back from the list after setting the item keeps SelectedIndex
                // in step with it; the flag is still set, so OnSelectedIndexChanged does not push
                // that index back into the list.
                ctrl.SelectedIndex = ctrl.lvFiles.SelectedIndex;
                ctrl._isUpdatingSelection = false;
            }
        }
        
        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl ctrl && !ctrl._isUpdatingSelection)
            {
                ctrl._isUpdatingSelection = true;
                ctrl.lvFiles.SelectedIndex = (int)e.NewValue;
                // This mirrors OnSelectedItemChanged: the index drives the list and the item is
                // read back from it.
                ctrl.SelectedItem = ctrl.lvFiles.SelectedItem;
                ctrl._isUpdatingSelection = false;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeColumns();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        private void lvFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Need to forward selection updates outside properly
            if (!_isUpdatingSelection)
            {
                _isUpdatingSelection = true;
                this.SelectedItem = lvFiles.SelectedItem;
                this.SelectedIndex = lvFiles.SelectedIndex;
                _isUpdatingSelection = false;
            }
            
            // Raised for every list selection change, including changes caused by the property
            // callbacks above, so subscribers also see selections made through the properties.
            SelectionChanged?.Invoke(this, e);
        }

        // Dynamic column resizing when pane size changes
        public void ResizeColumns()
        {
            // Does nothing unless the list uses a GridView with at least two columns.
            if (lvFiles.View is GridView grid && grid.Columns.Count >= 2)
            {
                // Give fixed space to the size column (e.g. 75px)
                double maxSizeWidth = 75;
                grid.Columns[1].Width = maxSizeWidth;

                // Name column takes the rest
                double availableWidth = this.ActualWidth > 0 ? this.ActualWidth : 300;
                double margin = 10; 
                // With an ActualWidth of 400 this gives 400 - 75 - 10 = 315 for the first column;
                // before layout, when ActualWidth is 0, the 300 fallback gives 215.
                double nameWidth = availableWidth - maxSizeWidth - margin;

                // At widths of 135 or less the result is 50 or under (for example 120 - 75 - 10 =
                // 35), and the first column keeps whatever width it had.
                if (nameWidth > 50) // Ensure it doesn't get too small
                {
                    grid.Columns[0].Width = nameWidth;
                }
            }
        }
        
        // Expose inner list view directly
        public ListView InternalListView => lvFiles;
    }
}
