using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LordeTo
{
    public enum ToastType
    {
        Success,
        Error,
        Warning,
        Info
    }

    /// <summary>
    /// 轻提示：屏幕工作区底部居中弹出一个无边框置顶小窗，几秒后自动关闭。
    /// 不需要所有者窗口，主窗口隐藏到托盘时也能显示。只能在 UI 线程调用。
    /// </summary>
    public static class Toast
    {
        private static readonly TimeSpan Duration = TimeSpan.FromSeconds(2.5);

        public static void Show(ToastType type, string message)
        {
            string color;
            switch (type)
            {
                case ToastType.Success:
                    color = "#FF4CAF50";
                    break;
                case ToastType.Error:
                    color = "#FFE8595E";
                    break;
                case ToastType.Warning:
                    color = "#FFED9C4C";
                    break;
                default:
                    color = "#FF2196F3";
                    break;
            }

            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20, 10, 20, 10),
                Child = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 400
                }
            };

            // 先测量内容，显示前就放到工作区底部居中的位置
            border.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = border.DesiredSize;
            Rect workArea = SystemParameters.WorkArea;

            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = workArea.Left + (workArea.Width - size.Width) / 2,
                Top = workArea.Bottom - size.Height - 80,
                Content = border
            };

            var timer = new DispatcherTimer { Interval = Duration };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                window.Close();
            };

            window.Show();
            timer.Start();
        }
    }
}
