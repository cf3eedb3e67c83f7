/*
 * Shows a modal, draggable message dialog and returns which button closed it. Callers use the
 * static Show overloads, which fill in defaults and build an instance. Show sets the icon glyph,
 * its colour and the button labels, then blocks in ShowDialog. The click, close-button and Escape
 * handlers store a Result and close the dialog, and Show returns that Result. The button handlers
 * pick the result by reading back the label text that Show assigned, so the two sets of strings
 * must stay identical.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LordeTo
{
    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Set only by the handlers below, and read by Show after ShowDialog returns.
        /// </summary>
        public CustomMessageBoxResult Result { get; private set; }

        /// <summary>
        /// Private, so instances are created only through Show. Every left-button press starts
        /// DragMove, so the window can be dragged from any point.
        /// </summary>
        private CustomMessageBox()
        {
            InitializeComponent();

            UIScaleManager.Instance.RegisterWindow(this);
            MouseLeftButtonDown += (sender, e) => DragMove();
        }

        /// <summary>
        /// The shortest overload uses the default title, a single OK button and the information
        /// icon.
        /// </summary>
        public static CustomMessageBoxResult Show(string message)
        {
            return Show(message, "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title)
        {
            return Show(message, title, CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title, CustomMessageBoxButton button)
        {
            return Show(message, title, button, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title, CustomMessageBoxButton button, CustomMessageBoxIcon icon)
        {
            var msgBox = new CustomMessageBox();
            msgBox.TitleTextBlock.Text = title;
            msgBox.MessageTextBlock.Text = message;

            // An icon value without a case leaves IconTextBlock as it was.
            switch (icon)
            {
                case CustomMessageBoxIcon.Information:
                    msgBox.IconTextBlock.Text = "ℹ";
                    msgBox.IconTextBlock.Foreground = Brushes.DeepSkyBlue;
                    break;
                case CustomMessageBoxIcon.Warning:
                    msgBox.IconTextBlock.Text = "⚠";
                    msgBox.IconTextBlock.Foreground = Brushes.Orange;
                    break;
                case CustomMessageBoxIcon.Error:
                    msgBox.IconTextBlock.Text = "✕";
                    msgBox.IconTextBlock.Foreground = Brushes.Red;
                    break;
                case CustomMessageBoxIcon.Question:
                    msgBox.IconTextBlock.Text = "?";
                    msgBox.IconTextBlock.Foreground = Brushes.LimeGreen;
                    break;
            }

            // OK hides the second button, while the two-button layouts set both labels and make
            // the second button visible.
            switch (button)
            {
                case CustomMessageBoxButton.OK:
                    msgBox.Button1.Content = "确定";
                    msgBox.Button2.Visibility = Visibility.Collapsed;
                    break;
                case CustomMessageBoxButton.OKCancel:
                    msgBox.Button1.Content = "确定";
                    msgBox.Button2.Content = "取消";
                    msgBox.Button2.Visibility = Visibility.Visible;
                    break;
                case CustomMessageBoxButton.YesNo:
                    msgBox.Button1.Content = "是";
                    msgBox.Button2.Content = "否";
                    msgBox.Button2.Visibility = Visibility.Visible;
                    break;
            }

            // Owner is set only when a main window exists and is loaded, because WPF does not let
            // a window that has not been shown own a dialog.
            if (System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
            {
                msgBox.Owner = System.Windows.Application.Current.MainWindow;
            }

            // Blocks until one of the handlers below, or any other close, ends the dialog.
            msgBox.ShowDialog();

            return msgBox.Result;
        }

        /// <summary>
        /// Maps the first button's label back to a result. Any label other than the two known ones
        /// counts as OK.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            switch (Button1.Content.ToString())
            {
                case "确定":
                    Result = CustomMessageBoxResult.OK;
                    break;
                case "是":
                    Result = CustomMessageBoxResult.Yes;
                    break;
                default:
                    Result = CustomMessageBoxResult.OK;
                    break;
            }
            Close();
        }

        /// <summary>
        /// Works like Button1_Click, except that unknown labels count as Cancel.
        /// </summary>
        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            switch (Button2.Content.ToString())
            {
                case "取消":
                    Result = CustomMessageBoxResult.Cancel;
                    break;
                case "否":
                    Result = CustomMessageBoxResult.No;
                    break;
                default:
                    Result = CustomMessageBoxResult.Cancel;
                    break;
            }
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// Escape closes with Cancel, and the base handler still runs for every key.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = CustomMessageBoxResult.Cancel;
                Close();
            }
            base.OnKeyDown(e);
        }
    }

}
