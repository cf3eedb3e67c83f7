/*
 * Shows a small owned dialog where the user types a command, which is trimmed, joined with the
 * machine's hardware info and sent through DllApi.SendRequest, along with the signed-in user's
 * phone number as ASCII bytes if there is one. Enter or the confirm button sends. The cancel and
 * close buttons play a cloned close storyboard before ending the dialog with a false result.
 * Closing the window by any path tells a MainWindow owner to hide its mask layer.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace LordeTo
{
    public partial class CommandWindow : Window, INotifyPropertyChanged
    {
        private string _commandText;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes, so the bound text box is
        /// not notified of its own unchanged writes.
        /// </summary>
        public string CommandText
        {
            get => _commandText;
            set
            {
                if (_commandText != value)
                {
                    _commandText = value;
                    OnPropertyChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public CommandWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            // The window is its own binding source, which lets the XAML bind straight to
            // CommandText.
            DataContext = this;
            UIScaleManager.Instance.RegisterWindow(this);

            // Focus and select-all wait for Loaded because the text box cannot take keyboard focus
            // before the window is shown.
            this.Loaded += CommandWindow_Loaded;
            Closed += CommandWindow_Closed;
        }

        private void CommandWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CommandTextBox.Focus();
            CommandTextBox.SelectAll();
        }

        private void CommandWindow_Closed(object sender, EventArgs e)
        {
            // Closed fires on every close route (DialogResult, direct Close or the title-bar
            // button), so the owner's mask is always cleared.
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }

        private void CommandTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ConfirmAndSend();
                // Marking the key handled stops Enter from reaching other handlers after the
                // request is sent.
                e.Handled = true;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmAndSend();
        }

        // 取消并关闭窗口
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _pendingDialogResult = false;
            CloseWithAnimation();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _pendingDialogResult = false;
            CloseWithAnimation();
        }

        // 校验口令并携带数据发送请求
        private void ConfirmAndSend()
        {
            // Null, empty or whitespace-only input is rejected with a hint and nothing is sent;
            // the window stays open.
            if (string.IsNullOrWhiteSpace(CommandText))
            {
                SetHint("口令不能为空。");
                return;
            }

            string command = CommandText.Trim();
            string hardwareInfo = AccelerateCore.GetHardwareInfo();
            // For input "  abc " this yields "abc@" followed by the hardware info string.
            string content = $"{command}@{hardwareInfo}";
            // The binary payload is null when there is no user info or the phone number is empty.
            byte[] extraData = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber) ? System.Text.Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber) : null;

            DllApi.SendRequest(
                protocol: 4001,
                flag: 8876,
                packetNo: 2,
                packetTotal: 0,
                text: content,
                binary: extraData,
                serial: -1
            );
        }

        public void SetHint(string message)
        {
            HintTextBlock.Text = message;
        }

        // 关闭动画
        private void CloseWithAnimation()
        {
            // Repeated clicks while the animation runs are ignored, because _isClosing is set once
            // and never reset.
            if (_isClosing)
            {
                return; // 防止重复执行
            }

            _isClosing = true;

            // The as-cast gives null when the resource is not a Storyboard, and the window then
            // closes at once without animating.
            Storyboard closeStoryboard = FindResource("WindowCloseAnimation") as Storyboard;
            if (closeStoryboard == null)
            {
                Close(); // 降级处理：直接关闭
                return;
            }

            // 克隆动画实例
            Storyboard storyboard = closeStoryboard.Clone();
            // Setting DialogResult ends the modal ShowDialog with that value and closes the
            // window; with no pending result the window is closed directly.
            storyboard.Completed += (s, e) =>
            {
                if (_pendingDialogResult.HasValue)
                {
                    DialogResult = _pendingDialogResult.Value;
                }
                else
                {
                    Close();
                }
            };

            storyboard.Begin(this);
        }

        private bool _isClosing;
        /// <summary>
        /// Holds the result to apply once the close animation ends; null means a plain close.
        /// </summary>
        private bool? _pendingDialogResult;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
