namespace Selmelia
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;

    public partial class BeforeAfterPopup : Window
    {
        /// <summary>
        /// Set only between a mouse-down inside the image bounds and the next mouse-up; while
        /// false, mouse moves over the canvas are ignored.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// Rendered image bounds in ContentPanel coordinates; stays empty (width 0) until the first
        /// deferred layout pass, so the slider helpers do nothing and the percent reads as 0.5
        /// until then.
        /// </summary>
        private Rect imageRect;

        public BeforeAfterPopup(string beforeImagePath, string afterImagePath)
        {
            InitializeComponent();

            // Images are loaded on Loaded rather than in the constructor so the Viewbox has a real
            // size when the first layout pass measures it.
            this.Loaded += (s, e) =>
            {
                LoadImages(beforeImagePath, afterImagePath);
            };
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void LoadImages(string beforeImagePath, string afterImagePath)
        {
            bool beforeLoaded = false;
            bool afterLoaded = false;

            try
            {
                // Load before image
                if (File.Exists(beforeImagePath))
                {
                    var beforeBitmap = new BitmapImage();
                    beforeBitmap.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards; Freeze then makes the bitmap read-only.
                    beforeBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    beforeBitmap.UriSource = new Uri(beforeImagePath);
                    beforeBitmap.EndInit();
                    beforeBitmap.Freeze();
                    BeforeImage.Source = beforeBitmap;
                    beforeLoaded = true;
                }

                // Load after image
                if (File.Exists(afterImagePath))
                {
                    var afterBitmap = new BitmapImage();
                    afterBitmap.BeginInit();
                    afterBitmap.CacheOption = BitmapCacheOption.OnLoad;
                    afterBitmap.UriSource = new Uri(afterImagePath);
                    afterBitmap.EndInit();
                    afterBitmap.Freeze();
                    AfterImage.Source = afterBitmap;
                    afterLoaded = true;
                }

                // Handle missing images
                if (!beforeLoaded || !afterLoaded)
                {
                    // Either image missing disables dragging and shows a message instead of a
                    // half-built comparison; no size matching or slider placement happens in that
                    // case.
                    string message = !beforeLoaded && !afterLoaded
                        ? "Both before and after images could not be loaded."
                        : !beforeLoaded ? "Before image could not be loaded." : "After image could not be loaded.";

                    StatusMessage.Text = message;
                    StatusMessage.Visibility = Visibility.Visible;
                    SliderCanvas.IsEnabled = false;
                    return; // Stop further processing if either image is missing
                }

                // Ensure both images have the same size
                EnsureImagesMatchSize();

                // Initialize slider AFTER layout is complete
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    MoveSliderToPercent(0.5); // Set to center
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch (Exception ex)
            {
                // File.Exists returning false is reported by the message above; this catch covers
                // a file that exists but cannot be decoded or read.
                StatusMessage.Text = $"Error loading images: {ex.Message}";
                StatusMessage.Visibility = Visibility.Visible;
                SliderCanvas.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sizes the shared host grid to the larger width and larger height of the two bitmaps, so
        /// both Fill images stretch to the same box and the clip lines up with both. For example
        /// 800x600 and 1024x500 give a 1024x600 grid.
        /// </summary>
        private void EnsureImagesMatchSize()
        {
            if (BeforeImage.Source == null || AfterImage.Source == null)
                return;

            // Get the bitmap sources to determine actual image sizes
            var beforeSource = BeforeImage.Source as BitmapSource;
            var afterSource = AfterImage.Source as BitmapSource;

            // Use the larger dimensions of both images
            double maxWidth = Math.Max(beforeSource.PixelWidth, afterSource.PixelWidth);
            double maxHeight = Math.Max(beforeSource.PixelHeight, afterSource.PixelHeight);

            // Set the image host grid to that size
            ImageHostGrid.Width = maxWidth;
            ImageHostGrid.Height = maxHeight;

            // Update image layout
            UpdateImageLayout();
        }

        private void ContentPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateImageLayout();

            // Save current slider position as percentage
            double currentPercent = GetSliderPercent();

            // Reposition slider to maintain same relative position
            MoveSliderToPercent(currentPercent);
        }

        private void UpdateImageLayout()
        {
            if (BeforeImage.Source == null)
                return;

            // Deferred to Render priority because TranslatePoint and ActualWidth only reflect the
            // new size after layout has run.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Get the corners of the rendered image relative to the content panel
                var imagePosition = ImageViewbox.TranslatePoint(new Point(0, 0), ContentPanel);
                var imageBottomRight = ImageViewbox.TranslatePoint(new Point(ImageViewbox.ActualWidth, ImageViewbox.ActualHeight), ContentPanel);

                // Read the slider's fraction against the old bounds before they change
                double currentPercent = GetSliderPercent();

                // Calculate image boundaries
                imageRect = new Rect(imagePosition, imageBottomRight);

                // Reposition slider handle
                MoveSliderToPercent(currentPercent);

                // Update slider handle vertical position
                Canvas.SetTop(SliderHandle, imageRect.Top + (imageRect.Height / 2) - 10);
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        private double GetSliderPercent()
        {
            // Also covers the case where layout has not run yet, since imageRect starts with zero
            // width.
            if (imageRect.Width <= 0)
                return 0.5; // Default to center if something is wrong

            // For example, a line at X 300 on an image from Left 100 with Width 400 gives (300 -
            // 100) / 400 = 0.5.
            double percent = (Canvas.GetLeft(SliderLine) - imageRect.Left) / imageRect.Width;
            // Ensure percentage is between 0 and 1
            percent = Math.Max(0, Math.Min(1, percent));

            return percent;
        }

        private void MoveSliderToPercent(double percent)
        {
            // Until imageRect has a width nothing is moved, so the clip keeps its initial value.
            if (imageRect.Width <= 0)
                return; // Avoid issues if dimensions aren't set yet

            // Ensure percentage is between 0 and 1
            percent = Math.Max(0, Math.Min(1, percent));

            // Calculate the actual X position in pixels
            double sliderX = imageRect.Left + (imageRect.Width * percent);

            // Update slider line position and height
            Canvas.SetLeft(SliderLine, sliderX);
            Canvas.SetTop(SliderLine, imageRect.Top);
            SliderLine.Height = imageRect.Height;

            // Update slider handle position
            Canvas.SetLeft(SliderHandle, sliderX - 10);
            Canvas.SetTop(SliderHandle, imageRect.Top + (imageRect.Height / 2) - 10);

            // Update clip rectangle to show/hide appropriate parts of the images
            // Using the actual dimensions of the hosting grid that contains both images
            ClipRect.Rect = new Rect(0, 0, ImageHostGrid.Width * percent, ImageHostGrid.Height);
        }

        private void Slider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Allow clicking anywhere on the images to move the slider there
            Point clickPos = e.GetPosition(ContentPanel);

            // Check if click is within image bounds
            if (imageRect.Contains(clickPos))
            {
                isDragging = true;
                // Capturing keeps mouse-move and mouse-up events coming to the canvas while the
                // pointer is outside it, so a drag that ends off the window still clears
                // isDragging.
                SliderCanvas.CaptureMouse();

                // Immediately move slider to click position
                double percent = (clickPos.X - imageRect.Left) / imageRect.Width;
                MoveSliderToPercent(percent);

                e.Handled = true;
            }
        }

        private void Slider_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point pos = e.GetPosition(ContentPanel);
                // Calculate percentage based on position within image
                double percent = (pos.X - imageRect.Left) / imageRect.Width;
                MoveSliderToPercent(percent);
                e.Handled = true;
            }
        }

        private void Slider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (isDragging)
            {
                isDragging = false;
                SliderCanvas.ReleaseMouseCapture();
                e.Handled = true;
            }
        }
    }
}
