/*
 * Drives a settings window whose pages (profile, feedback, system settings, other settings, about,
 * CDK) share one panel. The constructor only stores the requested page name. The Loaded handler
 * fills the controls from GlobalData and UIScaleManager, shows that page, checks the matching
 * navigation button and starts the open storyboard. Navigation buttons carry the page name in
 * their Tag, so clicks and the initial selection both go through ShowPage by that string. Checkbox
 * handlers write into GlobalData, and the DNS proxy flag is also written into the games JSON
 * through ConfigManager. Feedback and CDK requests go through DllApi.SendRequest with the user's
 * phone number as ASCII bytes.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LordeTo
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private const string AppName = "Solo加速器";
        /// <summary>
        /// Page name chosen by the caller; it must equal one of the ShowPage case labels and a
        /// navigation button Tag, otherwise no page is shown and no button is checked.
        /// </summary>
        private string _initialPage = "Profile"; // 存储初始页面参数
        /// <summary>
        /// Holds the last template FeedbackType_Checked wrote into the description box, so text
        /// equal to it counts as untouched and may be replaced; any other non-blank text counts as
        /// the user's own.
        /// </summary>
        private string? _lastAutoFilledFeedbackTemplate;

        public SettingsWindow(string initialPage = "Profile")
        {
            InitializeComponent();
            // The page is only remembered here and applied in the Loaded handler, after the window
            // has loaded.
            _initialPage = initialPage;
            UIScaleManager.Instance.RegisterWindow(this);

            // 初始化加载设置
            Loaded += SettingsWindow_Loaded;

            // 窗口关闭时恢复主窗口按钮状态
            Closed += SettingsWindow_Closed;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Controls are filled before the page is shown, so the page appears with its values
            // already set.
            LoadSettings();
            // 根据传入的初始页面动态设置
            ShowPage(_initialPage);
            // 同步设置导航按钮状态
            SetNavigationButton(_initialPage);

            // 淡入+缩放动画（从小到大）
            var openAnimation = (Storyboard)FindResource("WindowOpenAnimation");
            // Begin(this) animates the window itself; FindResource throws if the key is missing,
            // and the cast fails if the resource is not a Storyboard.
            openAnimation.Begin(this);
        }

        /// <summary>
        /// Closed fires however the window is closed, so an owning MainWindow gets its mask layer
        /// hidden even when the close button is not used.
        /// </summary>
        private void SettingsWindow_Closed(object? sender, EventArgs e)
        {
            // 恢复主窗口按钮状态
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }

        #region 用户信息数据

        /// <summary>
        /// 加载所有设置
        /// </summary>
        private void LoadSettings()
        {
            LoadUserInfo();
            // 显示版本号
            Version? version = Assembly.GetExecutingAssembly()?.GetName().Version;
            if (VersionText != null)
            {
                VersionText.Text = $"{version.Major}.{version.Minor}.{version.Build}";
            }

            // The DNS proxy and tray checkboxes mirror values already held in GlobalData; nothing
            // is read from disk here.
            LoadDnsProxySetting();
            MinimizeToTrayCheckBox.IsChecked = GlobalData.Instance.MinimizeToTray;

            // 延迟加载缩放信息，确保UI和UIScaleManager已完全初始化
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at Loaded priority on the dispatcher, so this runs after the current
                // handler returns instead of inside LoadSettings; the scale selection then
                // detaches and reattaches ScaleRadio_Checked around its own change.
                UpdateScaleInfo();
                LoadCurrentScaleSelection(); // 加载并显示当前缩放选择
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 加载DNS代理设置
        /// </summary>
        private void LoadDnsProxySetting()
        {
            try
            {
                // If reading the GlobalData flag throws, the catch below falls back to a checked
                // box.
                DnsProxyCheckBox.IsChecked = GlobalData.Instance.DnsProxy;
            }
            catch (Exception)
            {
                DnsProxyCheckBox.IsChecked = true; // 默认启用
            }
        }

        /// <summary>
        /// 保存DNS代理设置
        /// </summary>
        private void SaveDnsProxySetting(bool enabled)
        {
            try
            {
                // GlobalData is updated first, so the in-memory flag changes even when the file
                // update below fails.
                GlobalData.Instance.DnsProxy = enabled;

                // The whole games JSON is read and parsed dynamically so only settings.dnsProxy is
                // touched; other keys pass through and the file is written back indented.
                string gamesJson = ConfigManager.ReadGamesJson();
                var config = JsonConvert.DeserializeObject<dynamic>(gamesJson);

                // A missing settings node is created, e.g. {"games":[]} becomes
                // {"games":[],"settings":{"dnsProxy":true}} when enabling.
                if (config.settings == null)
                {
                    config.settings = new JObject();
                }

                config.settings.dnsProxy = enabled;

                string updatedJson = JsonConvert.SerializeObject(config, Formatting.Indented);
                ConfigManager.WriteGamesJson(updatedJson);
            }
            catch (Exception)
            {
                // Any failure, including unreadable or unparsable JSON, only shows a toast; the
                // exception is discarded and the checkbox keeps its new state.
                Toast.Show(ToastType.Error, $"保存DNS代理设置失败");
            }
        }

        /// <summary>
        /// 加载当前缩放选择
        /// </summary>
        private void LoadCurrentScaleSelection()
        {
            try
            {
                // The stored scale is matched with a 0.01 tolerance because it is a double: 0.851
                // selects small, 1.3 selects large, and 1.0 or any other value such as 1.15
                // selects medium.
                double currentScale = UIScaleManager.Instance.GetCurrentScale();

                // 临时移除事件处理程序，避免触发SelectionChanged事件
                ScaleSmallRadio.Checked -= ScaleRadio_Checked;
                // All three radios are detached because setting IsChecked raises Checked;
                // otherwise loading would call SetGlobalScale again and show a success toast each
                // time the window opens.
                ScaleMediumRadio.Checked -= ScaleRadio_Checked;
                ScaleLargeRadio.Checked -= ScaleRadio_Checked;

                try
                {
                    // 根据当前缩放比例选择对应的选项
                    if (Math.Abs(currentScale - 0.85) < 0.01)
                    {
                        ScaleSmallRadio.IsChecked = true;
                    }
                    else if (Math.Abs(currentScale - 1.3) < 0.01)
                    {
                        ScaleLargeRadio.IsChecked = true;
                    }
                    else
                    {
                        // 默认选择中等 (1.0)
                        ScaleMediumRadio.IsChecked = true;
                    }
                }
                finally
                {
                    // 重新添加事件处理程序
                    ScaleSmallRadio.Checked += ScaleRadio_Checked;
                    // Reattaching in finally restores the handlers even when setting IsChecked
                    // throws.
                    ScaleMediumRadio.Checked += ScaleRadio_Checked;
                    ScaleLargeRadio.Checked += ScaleRadio_Checked;
                }
            }
            catch (Exception)
            {
                // 如果出错，回退到默认选择
                ScaleSmallRadio.Checked -= ScaleRadio_Checked;
                // Removing before adding leaves one subscription per radio whether or not the
                // finally block already ran; because the handlers are attached again first,
                // checking the medium radio below goes through ScaleRadio_Checked and applies that
                // scale.
                ScaleMediumRadio.Checked -= ScaleRadio_Checked;
                ScaleLargeRadio.Checked -= ScaleRadio_Checked;
                ScaleSmallRadio.Checked += ScaleRadio_Checked;
                ScaleMediumRadio.Checked += ScaleRadio_Checked;
                ScaleLargeRadio.Checked += ScaleRadio_Checked;

                ScaleMediumRadio.IsChecked = true;
            }
        }

        /// <summary>
        /// 加载用户信息
        /// </summary>
        private void LoadUserInfo()
        {
            var userInfo = GlobalData.Instance.UserInfo;
            if (userInfo != null)
            {
                // A null user name shows the not-logged-in text while the other fields are still
                // filled from the user info.
                UsernameText.Text = userInfo.UserName ?? "未登录";
                // The phone number is masked by keeping the first three characters and everything
                // from index 7, so 12345678901 shows as 123****8901.
                PhoneText.Text = userInfo.PhoneNumber != null
                    ? $"{userInfo.PhoneNumber.Substring(0, 3)}****{userInfo.PhoneNumber.Substring(7)}"
                    : "未绑定";


                // 包月到期时间处理
                MonthlyExpireText.Text = !string.IsNullOrEmpty(userInfo.ExpiryTimeString) &&
                                         userInfo.ExpiryTimeString != "0"
                    ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(userInfo.ExpiryTimeString)).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
                    : "未开通";


                // 计次剩余时间处理
                if (!string.IsNullOrEmpty(userInfo.DkTime) && userInfo.DkTime != "0")
                {
                    // Both the expiry above and this counter treat an empty string or "0" as not
                    // opened; the expiry is Unix seconds shown in local time, and DkTime is a
                    // count of seconds shown with total hours, so 90061 reads 25小时1分1秒.
                    int seconds = int.Parse(userInfo.DkTime);
                    TimeSpan time = TimeSpan.FromSeconds(seconds);
                    PointCardExpireText.Text = $"{(int)time.TotalHours}小时{time.Minutes}分{time.Seconds}秒";
                }
                else
                {
                    PointCardExpireText.Text = "未开通";
                }
            }
            else
            {
                // 默认值
                UsernameText.Text = "未登录";
                PhoneText.Text = "未绑定";
                MonthlyExpireText.Text = "未开通";
                PointCardExpireText.Text = "未开通";
            }
        }

        #endregion

        #region 页面切换

        /// <summary>
        /// 显示指定页面
        /// </summary>
        private void ShowPage(string pageName)
        {
            // Returns without changing anything while any of these named elements is still null.
            if (ProfilePage == null || SystemSettingsPage == null || OtherSettingsPage == null || PageTitle == null)
            {
                return;
            }

            // 隐藏所有页面
            ProfilePage.Visibility = Visibility.Collapsed;
            // Every page is collapsed first so that at most one is visible afterwards; a name
            // matching no case leaves all pages collapsed and the title unchanged.
            SystemSettingsPage.Visibility = Visibility.Collapsed;
            OtherSettingsPage.Visibility = Visibility.Collapsed;
            AboutPage.Visibility = Visibility.Collapsed;
            FeedbackPage.Visibility = Visibility.Collapsed;
            CDKPage.Visibility = Visibility.Collapsed;

            // 显示选中的页面
            switch (pageName)
            {
                // These labels are the same strings compared against button Tags in
                // SetNavigationButton and passed as the constructor's initialPage.
                case "Profile":
                    ProfilePage.Visibility = Visibility.Visible;
                    PageTitle.Text = "个人资料";
                    break;
                case "Feedback":
                    FeedbackPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "反馈问题";
                    break;
                case "SystemSettings":
                    SystemSettingsPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "系统设置";
                    break;
                case "OtherSettings":
                    OtherSettingsPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "其他设置";
                    break;
                case "About":
                    AboutPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "关于";
                    break;
                case "CDK":
                    CDKPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "CDK兑换";
                    break;
            }
        }

        /// <summary>
        /// 设置导航按钮选中状态
        /// </summary>
        private void SetNavigationButton(string pageName)
        {
            // Searches the whole window for radio buttons in the NavMenu group and checks only the
            // one whose Tag text equals the page name; a button with a null Tag is always
            // unchecked.
            var navButtons = UIHelpers.FindChildren<RadioButton>(this)
                .Where(rb => rb.GroupName == "NavMenu")
                .ToList();

            foreach (var button in navButtons)
            {
                button.IsChecked = button.Tag?.ToString() == pageName;
            }
        }

        /// <summary>
        /// 导航菜单项选中事件（统一处理）
        /// </summary>
        private void NavButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button && button.Tag != null)
            {
                // The Tag text is the page name; buttons without a Tag are ignored.
                ShowPage(button.Tag.ToString()!);
            }
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// 标题栏拖动
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove only works while the left button is held down, which is why it is
                // guarded by the pressed state.
                DragMove();
            }
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 缩小+淡出动画
            var closeAnimation = (Storyboard)FindResource("WindowCloseAnimation");
            // Close is deferred to the storyboard's Completed event so the shrink and fade can
            // play; the mask is hidden right away, and the Closed handler calls HideMaskLayer
            // again once the window closes.
            closeAnimation.Completed += (s, _) => Close();
            closeAnimation.Begin(this);

            // 通知主窗口恢复按钮状态
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }

        /// <summary>
        /// 开机自启动复选框勾选事件
        /// </summary>
        private void AutoStartCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            Toast.Show(ToastType.Info, "开机自启动暂未开放,敬请期待");
            // Unchecking the box right after it is checked keeps the option off; this raises
            // AutoStartCheckBox_Unchecked, which has an empty body.
            AutoStartCheckBox.IsChecked = false;
        }

        /// <summary>
        /// 开机自启动复选框取消勾选事件
        /// </summary>
        private void AutoStartCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 最小化到托盘复选框勾选事件
        /// </summary>
        private void MinimizeToTrayCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Only the in-memory GlobalData flag changes here; unlike the DNS proxy option,
            // nothing is written to the games JSON.
            GlobalData.Instance.MinimizeToTray = true;
        }

        /// <summary>
        /// 最小化到托盘复选框取消勾选事件
        /// </summary>
        private void MinimizeToTrayCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            GlobalData.Instance.MinimizeToTray = false;
        }

        /// <summary>
        /// 智能配置复选框勾选事件
        /// </summary>
        private void SmartConfigCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 智能配置复选框取消勾选事件
        /// </summary>
        private void SmartConfigCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 异步连接复选框勾选事件
        /// </summary>
        private void AsyncConnectCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 异步连接复选框取消勾选事件
        /// </summary>
        private void AsyncConnectCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// DNS代理复选框勾选事件
        /// </summary>
        private void DnsProxyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each toggle rewrites the games JSON through SaveDnsProxySetting.
            SaveDnsProxySetting(true);
        }

        /// <summary>
        /// DNS代理复选框取消勾选事件
        /// </summary>
        private void DnsProxyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveDnsProxySetting(false);
        }

        /// <summary>
        /// 清除缓存按钮点击事件
        /// </summary>
        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CustomMessageBox.Show("缓存清除成功！", "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"清除缓存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 官方网站链接点击事件
        /// </summary>
        private void WebsiteLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    // UseShellExecute lets the shell open the address with the default handler
                    // instead of treating it as an executable path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "https://www.speedbooster.example", UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"打开网站失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 隐私协议链接点击事件
        /// </summary>
        private void PrivacyLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    { FileName = "https://www.speedbooster.example/faq.html", UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"打开隐私协议失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion

        #region 反馈问题功能

        /// <summary>
        /// 提交反馈按钮点击事件
        /// </summary>
        private void SubmitFeedback_Click(object sender, RoutedEventArgs e)
        {
            // 获取当前选中的问题类型
            var selectedType = UIHelpers.FindChildren<RadioButton>(FeedbackPage)
                .FirstOrDefault(rb => rb.GroupName == "FeedbackType" && rb.IsChecked == true);

            // 获取当前选中的网络类型
            var selectedNetwork = UIHelpers.FindChildren<RadioButton>(FeedbackPage)
                .FirstOrDefault(rb => rb.GroupName == "NetworkType" && rb.IsChecked == true);

            // 验证必填字段
            if (selectedType == null)
            {
                // Validation stops at the first missing field with its own toast, in the order
                // type, network, description; nothing is cleared or sent until all three pass.
                // Both groups are searched only inside FeedbackPage, and the first checked button
                // of each is used.
                Toast.Show(ToastType.Error, "请选择问题类型");
                return;
            }

            if (selectedNetwork == null)
            {
                Toast.Show(ToastType.Error, "请选择网络类型");
                return;
            }

            if (string.IsNullOrWhiteSpace(FeedbackTextBox.Text))
            {
                Toast.Show(ToastType.Error, "请输入问题描述");
                return;
            }

            try
            {
                // The radio Content text is what goes into the request, so the displayed wording
                // is the label that is sent.
                string feedbackType = selectedType.Content.ToString();
                string networkType = selectedNetwork.Content.ToString();
                string feedbackText = FeedbackTextBox.Text;
                string contactInfo = ContactTextBox.Text;


                // 清空输入框
                selectedType.IsChecked = false;
                selectedNetwork.IsChecked = false;
                FeedbackTextBox.Text = string.Empty;
                ContactTextBox.Text = string.Empty;

                // The phone number is passed as ASCII bytes, or null when the user has none.
                byte[] phoneBytes = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber) ? Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber) : null;
                // Contact info comes first, followed by '@' and the labelled fields, e.g. contact
                // abc with type 订单相关 gives "abc@反馈类型：订单相关 网络类型：… 问题描述：…".
                var data = contactInfo + "@反馈类型：" + feedbackType + " 网络类型：" + networkType + " 问题描述：" + feedbackText;
                // The success toast follows as soon as this call returns without throwing; its
                // result is not inspected.
                DllApi.SendRequest(9001, 8876, 9,0, data, phoneBytes, -1, null, null, null, null);
                Toast.Show(ToastType.Success, "反馈提交成功，感谢您的反馈！");
            }
            catch (Exception ex)
            {
                // A failure shows both a message box with the exception text and an error toast.
                MessageBox.Show($"提交反馈失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Toast.Show(ToastType.Error, "提交反馈失败,请检测网络设置");
            }
        }

        /// <summary>
        /// 问题类型选择改变事件（自动填充问题描述模板）
        /// </summary>
        private void FeedbackType_Checked(object sender, RoutedEventArgs e)
        {
            // Returns if the sender is not a radio button or the description box does not exist
            // yet.
            if (sender is not RadioButton radioButton || FeedbackTextBox == null)
            {
                return;
            }

            // A label without a template, meaning any text not listed in GetFeedbackTemplate,
            // leaves the description untouched.
            string? template = GetFeedbackTemplate(radioButton.Content?.ToString());
            if (string.IsNullOrEmpty(template))
            {
                return;
            }

            string currentText = FeedbackTextBox.Text ?? string.Empty;

            // 用户手动输入过，不覆盖
            if (!string.IsNullOrWhiteSpace(currentText) && currentText != _lastAutoFilledFeedbackTemplate)
            {
                // Switching from 订单相关 to 其它问题/需求 replaces the untouched 订单相关 template, but once
                // the user edits that text it is kept.
                return;
            }

            FeedbackTextBox.Text = template;
            // The caret is moved to the end so typing continues after the last template label.
            FeedbackTextBox.CaretIndex = FeedbackTextBox.Text.Length;
            _lastAutoFilledFeedbackTemplate = template;
        }

        /// <summary>
        /// 根据反馈类型返回问题描述模板（统一使用 \r\n 换行）
        /// </summary>
        private static string? GetFeedbackTemplate(string? feedbackType)
        {
            // Matches the exact radio Content text; templates use \r\n so each label sits on its
            // own line in the TextBox.
            return feedbackType switch
            {
                "掉线/延迟高" => "游戏：\r\n区服：\r\n具体情况：",
                "缺少游戏/区服" => "游戏名：\r\n厂商名称：\r\n平台名称：\r\n游戏官网地址：",
                "订单相关" => "订单号：\r\n订单问题：",
                "其它问题/需求" => "具体问题：",
                _ => null
            };
        }

        #endregion

        #region 网络选择名称变化

        /// <summary>
        /// 网络选择按钮鼠标悬停事件
        /// </summary>
        private void NetworkButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // The Tag holds an image path where 1.png marks the normal image and 2.png the
                // highlighted one; hovering turns wifi1.png into wifi2.png. Replace acts on every
                // match in the string.
                string currentImage = radioButton.Tag.ToString();
                radioButton.Tag = currentImage.Replace("1.png", "2.png");
            }
        }

        /// <summary>
        /// 网络选择按钮鼠标离开事件
        /// </summary>
        private void NetworkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                // 只有未选中时才恢复原图
                if (radioButton.IsChecked != true)
                {
                    // A checked button keeps its highlighted image when the mouse leaves.
                    string currentImage = radioButton.Tag.ToString();
                    radioButton.Tag = currentImage.Replace("2.png", "1.png");
                }
            }
        }

        /// <summary>
        /// 网络选择按钮选中事件
        /// </summary>
        private void NetworkButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                string currentImage = radioButton.Tag.ToString();
                // If hovering already switched the image, the path contains no 1.png and the Tag
                // stays as it is.
                radioButton.Tag = currentImage.Replace("1.png", "2.png");
            }
        }

        /// <summary>
        /// 网络选择按钮取消选中事件
        /// </summary>
        private void NetworkButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton)
            {
                string currentImage = radioButton.Tag.ToString();
                // Unchecking restores the normal image, whether or not the mouse is still over the
                // button.
                radioButton.Tag = currentImage.Replace("2.png", "1.png");
            }
        }

        #endregion

        #region 领取CDK

        /// <summary>
        /// 界面缩放选项改变事件
        /// </summary>
        private void ScaleRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton && radioButton.Tag != null)
            {
                try
                {
                    double scale = Convert.ToDouble(radioButton.Tag.ToString()!);

                    // 获取缩放级别名称用于提示
                    string scaleName;
                    // Exact comparison with the literals chosen for the radios; a Tag of 0.85
                    // parses to the same double as the literal, and any value other than 0.85 or
                    // 1.3 is labelled medium.
                    if (scale == 0.85) scaleName = "小 (85%)";
                    else if (scale == 1.3) scaleName = "大 (130%)";
                    else scaleName = "中 (100%)";

                    // 执行缩放设置
                    UIScaleManager.Instance.SetGlobalScale(scale);

                    // 更新缩放信息显示
                    UpdateScaleInfo();

                    // The toast comes after SetGlobalScale and UpdateScaleInfo, so it appears only
                    // when both complete without throwing.
                    Toast.Show(ToastType.Success, $"全局界面缩放已设置为{scaleName}");
                }
                catch (Exception)
                {
                    Toast.Show(ToastType.Error, $"应用缩放设置失败");
                }
            }
        }

        /// <summary>
        /// 更新缩放信息显示
        /// </summary>
        private void UpdateScaleInfo()
        {
            try
            {
                // Skips the update while the text block does not exist.
                if (ScaleInfoText == null)
                {
                    return;
                }

                // 显示屏幕分辨率和DPI信息
                ScaleInfoText.Text = $"当前屏幕信息: {GetScreenInfo()}";
            }
            catch (Exception)
            {
                if (ScaleInfoText != null)
                {
                    ScaleInfoText.Text = $"屏幕信息获取失败";
                }
            }
        }

        /// <summary>
        /// 获取屏幕信息
        /// </summary>
        private string GetScreenInfo()
        {
            try
            {
                // The primary screen size is in device-independent units, so a 1920x1080 display
                // at 150% reports 1280x720; only the X DPI from UIScaleManager is shown, with no
                // decimals.
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                var dpi = UIScaleManager.Instance.GetSystemDPI();

                return $"屏幕: {screenWidth}x{screenHeight}, DPI: {dpi.X:F0}";
            }
            catch
            {
                // Errors are turned into a fixed message instead of propagating to
                // UpdateScaleInfo.
                return $"屏幕信息获取失败";
            }
        }


        private void ExchangeCDK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 验证输入
                string cdkCode = CDKTextBox.Text.Trim();
                // The trimmed copy is used only for this blank check.
                if (string.IsNullOrWhiteSpace(cdkCode))
                {
                    Toast.Show(ToastType.Error, "请输入CDK激活码");
                    return;
                }

                // 验证用户登录状态
                if (GlobalData.Instance.UserInfo?.PhoneNumber == null)
                {
                    // A user whose phone number is null is treated as not logged in, so nothing is
                    // sent.
                    Toast.Show(ToastType.Error, "用户未登录，无法兑换CDK");
                    return;
                }

                // 保存当前输入的CDK码，用于中断恢复
                string currentCDKCode = CDKTextBox.Text;

                // 清空输入框
                CDKTextBox.Text = string.Empty;

                // The hardware info string is appended to the code and sent with it.
                string deviceInfo = AccelerateCore.GetHardwareInfo();
                byte[] phoneBytes = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber) ? Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber) : null;
                // The request text is the box's untrimmed text, then '@', then the hardware info;
                // e.g. code ABC123 with device info X gives ABC123@X.
                var data = currentCDKCode + "@" + deviceInfo;
                // Its result is not inspected here and no success toast is shown; only an
                // exception reaches the catch below.
                DllApi.SendRequest(4001, 8876, 1,0, data, phoneBytes, -1, null, null, null, null);
            }
            catch (Exception ex)
            {
                // The exception message is shown in the error toast.
                Toast.Show(ToastType.Error, $"CDK兑换失败：{ex.Message}");
            }
        }
        #endregion


    }
}
