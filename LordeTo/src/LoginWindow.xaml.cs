using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LordeTo
{
    public partial class LoginWindow : Window
    {
        // 本窗口最近一次发出的登录请求的账号和密码；登录成功时 TriggerLoginSuccess 据此决定是否保存
        private string _pendingPhone;
        private string _pendingPassword;

        public LoginWindow()
        {
            InitializeComponent();
            UIScaleManager.Instance.RegisterWindow(this);

            TcpClientHandler.OnPasswordError += TcpClientHandler_OnPasswordError;
            Closed += LoginWindow_Closed;
        }

        /// <summary>
        /// 登录成功（2001 应答，原生工作线程调用，GlobalData.UserInfo 已设置）。
        /// 手动登录和自动登录都走这里；没有打开的登录窗口时只更新登录状态。
        /// </summary>
        public static void TriggerLoginSuccess(string phoneNumber)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                GlobalData.Instance.IsLoggedIn = true;
                GlobalData.Instance.UserPhoneNumber = phoneNumber;

                var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow == null)
                {
                    return;
                }

                // 只有本窗口发出过登录请求且勾选了记住密码时才保存凭据
                if (loginWindow._pendingPhone != null && loginWindow.RememberCheckBox.IsChecked == true)
                {
                    AutoLoginManager.SaveCredentials(loginWindow._pendingPhone, loginWindow._pendingPassword);
                }

                // 登录窗口都以 ShowDialog 打开，设置 DialogResult 即关闭窗口
                loginWindow.DialogResult = true;
            });
        }

        private void LoginWindow_Closed(object sender, EventArgs e)
        {
            TcpClientHandler.OnPasswordError -= TcpClientHandler_OnPasswordError;
            (Owner as MainWindow)?.HideMaskLayer();
        }

        // 20011 账号或密码错误，在原生工作线程上触发
        private void TcpClientHandler_OnPasswordError(string message)
        {
            Dispatcher.BeginInvoke(new Action(() => LoginErrorMessage.Text = message));
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string phone = LoginPhoneTextBox.Text.Trim();
            string password = LoginPasswordBox.Password;
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(password))
            {
                LoginErrorMessage.Text = "请输入手机号和密码";
                return;
            }

            LoginErrorMessage.Text = "";
            _pendingPhone = phone;
            _pendingPassword = password;

            // 与自动登录（MainWindow.CheckAutoLogin）相同的格式
            DllApi.SendRequest(2001, 8876, 1, 0, $"{phone}@{password}", null, -1, null, null, null, null);
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            string phone = RegisterPhoneTextBox.Text.Trim();
            string password = RegisterPasswordBox.Password;
            string code = RegisterCodeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(code))
            {
                RegisterErrorMessage.Text = "请输入手机号、密码和验证码";
                return;
            }

            // 应答 2002（验证码错误）、20023（帐号已经被注册）由 TcpClientHandler 写入 RegisterErrorMessage
            RegisterErrorMessage.Text = "";
            DllApi.SendRequest(2002, 8876, 1, 0, $"{phone}@{password}@{code}", null, -1, null, null, null, null);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            string phone = ResetPhoneTextBox.Text.Trim();
            string newPassword = ResetPasswordBox.Password;
            string code = ResetCodeTextBox.Text.Trim();
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(newPassword) || string.IsNullOrEmpty(code))
            {
                ResetErrorMessage.Text = "请输入手机号、新密码和验证码";
                return;
            }

            // 应答 2014（密码修改成功）由 TcpClientHandler 写入 ResetErrorMessage 并切回登录页
            ResetErrorMessage.Text = "";
            DllApi.SendRequest(2014, 8876, 1, 0, $"{phone}@{newPassword}@{code}", null, -1, null, null, null, null);
        }
    }
}
