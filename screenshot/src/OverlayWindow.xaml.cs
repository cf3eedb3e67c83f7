/*
 * Shows a window spanning the whole virtual screen over an earlier capture, lets the user drag a
 * rectangle, and hands the cropped pixels to the app through SelectionCompleted. The capture is
 * sized to the window under a dim layer, and a second copy inside the selection host is offset so
 * the selected area appears undimmed. On mouse-up the selection is converted to screen coordinates
 * and cropped from the capture in pixels. A status message stays until the app calls ShowImage or
 * ShowError. Once a result is shown new drags are ignored, and the result can be copied, saved or
 * copied by double-click, while Escape, right-click or the close button close the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace screenshot
{
    /// <summary>
    /// OverlayWindow.xaml 的交互逻辑
    /// </summary>
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// The full capture of all monitors in pixels; both background images display it and
        /// CropRegion cuts from it.
        /// </summary>
        private readonly BitmapSource background;
        private Point selectionStart;
        private bool isSelecting;
        /// <summary>
        /// True only between ShowImage and a later ShowError; while it is true, mouse-down does not
        /// start a new selection.
        /// </summary>
        private bool resultReady;
        private BitmapSource currentResultImage;

        public OverlayWindow(BitmapSource background)
        {
            InitializeComponent();
            this.background = background;

            // Placing the window at the virtual screen origin makes canvas coordinates offsets
            // from the top-left of the whole multi-monitor desktop.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            // Use virtual screen dimensions instead of bitmap pixels
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;

            BackgroundImage.Source = background;
            // All three layers match the window size, so each canvas point lines up with the same
            // point of the capture.
            BackgroundImage.Width = Width;
            BackgroundImage.Height = Height;
            DimLayer.Width = Width;
            DimLayer.Height = Height;
            SelectionPreviewImage.Source = background;
            SelectionPreviewImage.Width = Width;
            SelectionPreviewImage.Height = Height;
        }

        public event EventHandler<SelectionCompletedEventArgs> SelectionCompleted;

        public void ShowImage(BitmapSource image)
        {
            currentResultImage = image;
            resultReady = true;
            DisplayImage.Source = image;
            StatusPanel.Visibility = Visibility.Collapsed;
            SaveButton.IsEnabled = true;
            CopyButton.IsEnabled = true;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Leaves resultReady false, so the user can drag a new selection, which raises
        /// SelectionCompleted again and retries translation.
        /// </summary>
        public void ShowError(string message)
        {
            StatusText.Text = message;
            StatusPanel.Visibility = Visibility.Visible;
            resultReady = false;
            SaveButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (resultReady)
            {
                return;
            }

            // Reached only while no result is shown: the start point is recorded in canvas units,
            // the mouse is captured so the drag keeps reporting outside the window, and earlier
            // output is cleared.
            selectionStart = e.GetPosition(RootCanvas);
            isSelecting = true;
            CaptureMouse();
            SelectionHost.Visibility = Visibility.Visible;
            StatusPanel.Visibility = Visibility.Collapsed;
            ToolBar.Visibility = Visibility.Collapsed;
            DisplayImage.Source = null;
            resultReady = false;
            currentResultImage = null;
            SaveButton.IsEnabled = false;
            CopyButton.IsEnabled = false;
            // Shows a zero-size rectangle at the start point straight away.
            UpdateSelection(selectionStart);
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isSelecting)
            {
                return;
            }

            UpdateSelection(e.GetPosition(RootCanvas));
        }

        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!isSelecting)
            {
                return;
            }

            isSelecting = false;
            ReleaseMouseCapture();

            // Recomputed from the release point with the same steps UpdateSelection uses.
            Rect rect = CreateRect(selectionStart, e.GetPosition(RootCanvas));
            rect = NormalizeRect(rect);

            // A selection under 3 units wide or tall, such as a plain click, is discarded without
            // raising the event, and the user can drag again.
            if (rect.Width < 3 || rect.Height < 3)
            {
                SelectionHost.Visibility = Visibility.Collapsed;
                return;
            }

            Cursor = Cursors.Arrow;
            StatusText.Text = "正在翻译…";
            StatusPanel.Visibility = Visibility.Visible;
            ToolBar.Visibility = Visibility.Visible;
            // Adding the window's Left and Top turns canvas units into virtual-screen coordinates,
            // which CropRegion and the event expect.
            Rect screenRect = new Rect(rect.Left + Left, rect.Top + Top, rect.Width, rect.Height);
            var croppedSource = CropRegion(screenRect);
            DisplayImage.Source = croppedSource;
            PositionToolBar(rect);

            // Raised synchronously on the UI thread; the app's handler starts translation and
            // later calls ShowImage or ShowError.
            if (SelectionCompleted != null)
            {
                SelectionCompleted(this, new SelectionCompletedEventArgs(screenRect, croppedSource));
            }
        }

        private void SelectionHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so later handlers on the route skip this click; only a double-click
            // on a finished result copies it to the clipboard and closes the overlay.
            e.Handled = true;

            if (!resultReady || e.ClickCount != 2 || currentResultImage == null)
            {
                return;
            }

            Clipboard.SetImage(currentResultImage);
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentResultImage == null)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "保存翻译图片",
                Filter = "PNG 图片 (*.png)|*.png",
                FileName = "translated-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png",
                AddExtension = true,
                DefaultExt = ".png"
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog gives a value
            // other than true, and nothing is written.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            SavePng(currentResultImage, dialog.FileName);
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentResultImage != null)
            {
                Clipboard.SetImage(currentResultImage);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void Window_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click closes the overlay whether the user is still selecting or viewing a
            // result.
            e.Handled = true;
            Close();
        }

        private void UpdateSelection(Point currentPoint)
        {
            Rect rect = CreateRect(selectionStart, currentPoint);
            rect = NormalizeRect(rect);

            Canvas.SetLeft(SelectionHost, rect.Left);
            Canvas.SetTop(SelectionHost, rect.Top);
            SelectionHost.Width = rect.Width;
            SelectionHost.Height = rect.Height;
            // The negative margin shifts the preview image so its origin stays at the canvas
            // origin, making the host show exactly the capture pixels under the selection.
            SelectionPreviewImage.Margin = new Thickness(-rect.Left, -rect.Top, 0, 0);
            PositionToolBar(rect);
        }

        /// <summary>
        /// Right-aligns the toolbar 8 units below the selection and clamps it horizontally to the
        /// window. If it would overflow the bottom, it moves above the selection: with window
        /// height 1080, toolbar height 40 and a selection from 900 to 1050, 1058 + 40 exceeds 1080,
        /// so top becomes 900 - 48 = 852. Finally, top is clamped to 0.
        /// </summary>
        private void PositionToolBar(Rect selectionRect)
        {
            // Measuring with unbounded space yields the toolbar's unconstrained desired size for
            // the calculation below.
            ToolBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = ToolBar.DesiredSize.Width;
            double height = ToolBar.DesiredSize.Height;
            double left = selectionRect.Right - width;
            double top = selectionRect.Bottom + 8;

            if (left < 0)
            {
                left = 0;
            }

            if (left + width > Width)
            {
                left = Width - width;
            }

            if (top + height > Height)
            {
                top = selectionRect.Top - height - 8;
            }

            if (top < 0)
            {
                top = 0;
            }

            Canvas.SetLeft(ToolBar, left);
            Canvas.SetTop(ToolBar, top);
        }

        /// <summary>
        /// Example: a 3840-pixel-wide capture of a 1920-unit virtual screen gives scaleX 2, so a
        /// region 100 units from the virtual left and 50 wide becomes x 200 and width 100 pixels.
        /// Width and height are at least 1 and are trimmed so the rectangle never passes the
        /// bitmap's right or bottom edge.
        /// </summary>
        private BitmapSource CropRegion(Rect region)
        {
            // The region is in device-independent units; the capture is in pixels, which differ
            // when Windows display scaling is not 100%.
            double scaleX = background.PixelWidth / SystemParameters.VirtualScreenWidth;
            double scaleY = background.PixelHeight / SystemParameters.VirtualScreenHeight;
            // Subtracting the virtual-screen origin cancels the window offset added on mouse-up,
            // leaving an offset into the capture; Math.Max keeps it from going negative.
            int x = Math.Max(0, (int)Math.Round((region.Left - SystemParameters.VirtualScreenLeft) * scaleX));
            int y = Math.Max(0, (int)Math.Round((region.Top - SystemParameters.VirtualScreenTop) * scaleY));
            int width = Math.Max(1, (int)Math.Round(region.Width * scaleX));
            int height = Math.Max(1, (int)Math.Round(region.Height * scaleY));
            width = Math.Min(width, background.PixelWidth - x);
            height = Math.Min(height, background.PixelHeight - y);

            var cropped = new CroppedBitmap(background, new Int32Rect(x, y, width, height));
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// Builds a rectangle from two corners dragged in any direction; for example, (50,80) and
        /// (10,20) give left 10, top 20, width 40 and height 60.
        /// </summary>
        private static Rect CreateRect(Point first, Point second)
        {
            return new Rect(
                Math.Min(first.X, second.X),
                Math.Min(first.Y, second.Y),
                Math.Abs(first.X - second.X),
                Math.Abs(first.Y - second.Y));
        }

        /// <summary>
        /// Rounds position and size to whole units; Math.Round rounds halves to the nearest even
        /// number by default.
        /// </summary>
        private static Rect NormalizeRect(Rect rect)
        {
            return new Rect(
                Math.Round(rect.Left),
                Math.Round(rect.Top),
                Math.Round(rect.Width),
                Math.Round(rect.Height));
        }

        /// <summary>
        /// File.Create replaces any existing file at that path.
        /// </summary>
        private static void SavePng(BitmapSource image, string fileName)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = System.IO.File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }
    }
}
