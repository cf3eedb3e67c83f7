/*
 * Handles the main window's side features: closing the game-links drawer and running a chosen game
 * link, swapping the two background images and the glow animation, the bottom ad carousel, saving
 * the games file, the tray icon and its menu, the settings drop-down, logout, and the modal mask.
 * The carousel's state is shared: _adItems, _currentAdIndex, _adTimer and _indicatorPanel are set
 * in InitializeAdCarousel, and NextAd, ShowCurrentAd, the indicator methods and the click handlers
 * all read them afterwards. The tray menu and OnStateChanged work together through _isClosing and
 * _closeToTray. Both logout paths clear the same GlobalData fields in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.IO;
using LordeTo.Models;

namespace LordeTo
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// 隐藏游戏链接更多面板（带方向控制）
        /// </summary>
        /// <param name="animated">是否执行下滑动画</param>
        private void HideGameLinksMorePanel(bool animated = true)
        {
            // When the drawer is already hidden, the rest state is applied directly and nothing is
            // animated. Every exit path leaves the host and overlay collapsed with the transform
            // at Y = 260, so the next open always starts from the same offset.
            if (GameLinksMorePanelHost.Visibility != Visibility.Visible)
            {
                GameLinksMorePanelHost.Visibility = Visibility.Collapsed;
                GameLinksMoreDrawerOverlay.Visibility = Visibility.Collapsed;
                GameLinksMorePanelTransform.Y = 260;
                return;
            }

            if (!animated)
            {
                // A running animation on YProperty overrides the local value, so it is removed
                // first; otherwise the assignment to Y = 260 below would have no visible effect.
                GameLinksMorePanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                GameLinksMorePanelTransform.Y = 260;
                GameLinksMorePanelHost.Visibility = Visibility.Collapsed;
                GameLinksMoreDrawerOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            // The animation slides the panel to Y = 260 over 140 ms, with ease-in so it speeds up
            // as it leaves. No From is set, so it starts from wherever the panel is now, including
            // partway through an opening slide.
            var closeAnimation = new System.Windows.Media.Animation.DoubleAnimation(260, TimeSpan.FromMilliseconds(140))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                }
            };
            // The panel and overlay are collapsed only after the slide ends, so the panel stays
            // visible while it moves. Y is set again to hold the end value.
            closeAnimation.Completed += (s, e) =>
            {
                GameLinksMorePanelHost.Visibility = Visibility.Collapsed;
                GameLinksMoreDrawerOverlay.Visibility = Visibility.Collapsed;
                GameLinksMorePanelTransform.Y = 260;
            };

            GameLinksMorePanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, closeAnimation);
        }

        /// <summary>
        /// 点击游戏链接蒙版时关闭更多面板
        /// </summary>
        private void GameLinksMoreDrawerOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the event handled stops the click from routing on to elements behind the
            // overlay.
            e.Handled = true;
            HideGameLinksMorePanel();
        }

        private void ExecuteGameLink(GameLinkItem link)
        {
            // Type is trimmed and lower-cased, so " ToolBox " still counts as the toolbox type. A
            // null Type or Url is treated as empty.
            if (link == null) return;

            var type = (link.Type ?? string.Empty).Trim().ToLowerInvariant();
            var url = link.Url ?? string.Empty;

            // Paid links are blocked only when both checks fail. For example, RemainingDays = 0
            // with IsTimerRunning = false shows the warning, while RemainingDays = 0 with the
            // timer running lets the link through.
            if (link.RequirePaid && GlobalData.Instance.RemainingDays <= 0 && !GlobalData.Instance.IsTimerRunning)
            {
                Toast.Show(ToastType.Warning, "该功能需要付费用户或开启计时后使用");
                return;
            }

            if (type == "toolbox" || url.StartsWith("solo://toolbox", StringComparison.OrdinalIgnoreCase))
            {
                // The mask is shown before the window is built. The finally block collapses it
                // even if the constructor or ShowDialog throws.
                try
                {
                    MaskLayer.Visibility = Visibility.Visible;
                    var win = new ToolboxWindow(this, link.Tool);
                    win.ShowDialog();
                }
                finally
                {
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // Only URLs that parse as absolute URIs go on, and file and UNC URIs are dropped. A
            // relative or empty URL returns with no message.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var linkUri) || linkUri.IsFile || linkUri.IsUnc)
            {
                return;
            }

            try
            {
                // UseShellExecute hands the absolute URI to its default handler. Any failure to
                // launch is swallowed, so the user gets no feedback.
                Process.Start(new ProcessStartInfo { FileName = linkUri.AbsoluteUri, UseShellExecute = true });
            }
            catch (Exception)
            {
                // ignored
            }
        }



        /// <summary>
        /// 设置动态图动画状态
        /// </summary>
        /// <param name="enabled">是否启用动画</param>
        public void SetAnimationState(bool enabled)
        {
            // The flag is stored first because ImageTimer_Tick checks it; a tick already queued
            // still does nothing once the flag is false.
            _isAnimationEnabled = enabled;

            if (enabled)
            {
                // 启用动画：启动定时器并开始光点动画
                _imageTimer?.Start();
                if (GlowPoint != null)
                {
                    GlowPoint.Visibility = Visibility.Visible;
                    var sb = GlowPoint.Resources["GlowPointAnimation"] as Storyboard;
                    // Passing true makes the storyboard controllable, which the Stop call in the
                    // disabled branch needs in order to take effect.
                    sb?.Begin(GlowPoint, true); // 使用true启用追踪，允许调用Stop方法
                }
            }
            else
            {
                // 禁用动画：停止定时器并停止光点动画
                _imageTimer?.Stop();
                if (GlowPoint != null)
                {
                    // 停止所有动画
                    var allAnimations = GlowPoint.Resources.Values.OfType<Storyboard>().ToList();
                    foreach (var animation in allAnimations)
                    {
                        animation.Stop(GlowPoint);
                    }
                    GlowPoint.Visibility = Visibility.Collapsed;
                }
                // 恢复静态背景
                if (Image1 != null) Image1.Opacity = 1;
                // Image1 at full opacity and Image2 hidden is the static background.
                // ImageTimer_Tick treats this as its starting state.
                if (Image2 != null) Image2.Opacity = 0;
            }
        }

        /// <summary>
        /// 图片定时器Tick事件
        /// </summary>
        private void ImageTimer_Tick(object sender, EventArgs e)
        {
            // 检查动画开关，如果关闭则不执行动画
            if (!_isAnimationEnabled) return;

            // 切换两张图片的显示
            if (Image1.Opacity == 1)
            {
                // The branch is chosen by exact equality with 1. Any other opacity, such as 0.5
                // left over from elsewhere, takes the else branch, which resets to Image1 = 1 and
                // Image2 = 0.
                Image1.Opacity = 0;
                Image2.Opacity = 1;
            }
            else
            {
                // Each tick flips which of the two images is shown; the opacity values switch
                // instantly, with no animation.
                Image1.Opacity = 1;
                Image2.Opacity = 0;
            }
        }

        /// <summary>
        /// 初始化广告轮播
        /// </summary>
        private void InitializeAdCarousel()
        {
            // 初始化广告数据
            _adItems = new List<AdItem>
            {
                new AdItem { ImagePath = "pack://application:,,,/LordeTo;component/Images/pitch/index1.png", Title = "独享ip 买一送一", Url = "https://www.accel-site.example/blog/affduxiang.html" },
                new AdItem { ImagePath = "pack://application:,,,/LordeTo;component/Images/pitch/index2.png", Title = "推广官招募计划", Url = "https://www.accel-site.example/blog/affDMS.html" }
            };

            // 初始化定时器
            _adTimer = new DispatcherTimer();
            // Ads rotate every 8 seconds. Indicator_Click restarts this interval when the user
            // picks an ad by hand.
            _adTimer.Interval = TimeSpan.FromSeconds(8);
            _adTimer.Tick += AdTimer_Tick;
            // The timer starts before the first ad is shown. Its first tick still comes only after
            // a full interval, so ShowCurrentAd below runs first.
            _adTimer.Start();

            // 获取指示器面板引用
            _indicatorPanel = this.FindName("IndicatorPanel") as StackPanel;

            //给底部广告加鼠标事件
            if (BottomImage != null)
            {
                // Clicks on the banner open the current ad's Url via BottomImage_Click.
                BottomImage.Cursor = Cursors.Hand;
                BottomImage.MouseLeftButtonDown += BottomImage_Click;
            }

            // 动态创建指示器按钮
            CreateIndicators();

            // 显示第一个广告
            ShowCurrentAd();
        }

        /// <summary>
        /// 创建指示器按钮
        /// </summary>
        private void CreateIndicators()
        {
            // If FindName found no IndicatorPanel, no indicators are built. UpdateIndicators then
            // does nothing as well, while the carousel itself keeps running.
            if (_indicatorPanel != null)
            {
                // The panel is cleared first, so calling this again rebuilds the buttons instead
                // of adding duplicates.
                _indicatorPanel.Children.Clear();

                // One button is made per ad in list order. Tag holds the index that
                // Indicator_Click reads, and UpdateIndicators relies on child i matching ad i.
                for (int i = 0; i < _adItems.Count; i++)
                {
                    var button = new System.Windows.Controls.Button
                    {
                        Style = FindResource("AdIndicatorStyle") as Style,
                        Tag = i,
                        Content = _adItems[i].Title,
                        FontSize = 14,
                        FontWeight = FontWeights.Normal,
                        UseLayoutRounding = true,
                        SnapsToDevicePixels = true
                    };

                    // 当前广告使用白色背景和线条
                    if (i == _currentAdIndex)
                    {
                        // The active look is white text, a left-to-right white gradient from alpha
                        // 0 through 17 to 34, and semibold weight. UpdateIndicators applies the
                        // same look. Inactive buttons keep whatever AdIndicatorStyle gives them
                        // until UpdateIndicators sets them explicitly.
                        button.Foreground = new SolidColorBrush(Colors.White);
                        button.Background = new LinearGradientBrush
                        {
                            StartPoint = new Point(0, 0.5),
                            EndPoint = new Point(1, 0.5),
                            GradientStops = new GradientStopCollection
                            {
                                new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.0),
                                new GradientStop(System.Windows.Media.Color.FromArgb(17, 255, 255, 255), 0.5),
                                new GradientStop(System.Windows.Media.Color.FromArgb(34, 255, 255, 255), 1.0)
                            }
                        };
                        // The weight set in the initializer is overridden here only for the active
                        // button.
                        button.FontWeight = FontWeights.SemiBold;
                    }

                    // Each button shares one click handler, which tells ads apart by Tag.
                    button.Click += Indicator_Click;
                    // Buttons are added in index order, and that order is what UpdateIndicators
                    // uses to match children to _currentAdIndex.
                    _indicatorPanel.Children.Add(button);
                }
            }
        }


        /// <summary>
        /// 更新指示器按钮状态
        /// </summary>
        private void UpdateIndicators()
        {
            // Children are matched to ads by position. A child that isn't a Button is skipped but
            // still takes up its index.
            if (_indicatorPanel != null)
            {
                // Every indicator is restyled on each call, so the previously active one is reset
                // without the code having to know which it was.
                for (int i = 0; i < _indicatorPanel.Children.Count; i++)
                {
                    if (_indicatorPanel.Children[i] is System.Windows.Controls.Button button)
                    {
                        // The active branch uses the same brushes as CreateIndicators. New brush
                        // objects are made each time.
                        if (i == _currentAdIndex)
                        {
                            // 激活状态：白色文字，白色背景和线条
                            button.Foreground = new SolidColorBrush(Colors.White);
                            button.Background = new LinearGradientBrush
                            {
                                StartPoint = new Point(0, 0.5),
                                EndPoint = new Point(1, 0.5),
                                GradientStops = new GradientStopCollection
                                {
                                    new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.0),
                                    new GradientStop(System.Windows.Media.Color.FromArgb(17, 255, 255, 255), 0.5),
                                    new GradientStop(System.Windows.Media.Color.FromArgb(34, 255, 255, 255), 1.0)
                                }
                            };
                            // Semibold marks the active ad. The else branch sets it back to
                            // normal.
                            button.FontWeight = FontWeights.SemiBold;
                        }
                        else
                        {
                            // 未激活状态：灰色文字，透明背景
                            button.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)); // #CCCCCC
                            // Inactive buttons get #CCCCCC text, a transparent background and
                            // normal weight.
                            button.Background = new SolidColorBrush(Colors.Transparent);
                            button.FontWeight = FontWeights.Normal;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 显示当前广告
        /// </summary>
        private void ShowCurrentAd()
        {
            // An empty ad list or a missing image element leaves the banner unchanged.
            if (BottomImage != null && _adItems.Count > 0)
            {
                // 添加淡入动画
                var fadeInAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };
                
                // 切换内容
                BottomImage.Source = new BitmapImage(new Uri(_adItems[_currentAdIndex].ImagePath));
                // The new source is set before the fade, so the new ad fades in from 0 to 1 over
                // 300 ms. The animation holds opacity at 1 when it ends.
                BottomImage.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                
                // 更新指示器状态
                UpdateIndicators();
            }
        }

        /// <summary>
        /// 广告定时器Tick事件 - 自动切换到下一个广告
        /// </summary>
        private void AdTimer_Tick(object sender, EventArgs e)
        {
            // Each timer tick moves forward one ad.
            NextAd();
        }

        /// <summary>
        /// 切换到下一个广告
        /// </summary>
        private void NextAd()
        {
            // The index wraps by modulo; with two ads, index 1 becomes (1 + 1) % 2 = 0.
            _currentAdIndex = (_currentAdIndex + 1) % _adItems.Count;
            // Showing the ad also refreshes the indicators, so the active button follows the
            // automatic rotation.
            ShowCurrentAd();
        }

        /// <summary>
        /// 指示器按钮点击事件
        /// </summary>
        private void Indicator_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is an int is handled; that int is the index given in
            // CreateIndicators.
            if (sender is System.Windows.Controls.Button button && button.Tag is int index)
            {
                // 重置定时器，避免自动切换干扰
                _adTimer.Stop();
                
                // 直接跳转到指定广告
                _currentAdIndex = index;
                // The timer is stopped before the jump and started after it. This restarts the
                // 8-second interval, so the next automatic change comes a full interval after the
                // click.
                ShowCurrentAd();
                
                // 重新启动定时器
                _adTimer.Start();
            }
        }

        /// <summary>
        /// 底部图片点击跳转
        /// </summary>
        private void BottomImage_Click(object sender, MouseButtonEventArgs e)
        {
            // Any failure to launch is swallowed, and the click then has no visible effect.
            try
            {
                // The index is bounds-checked against the list before use.
                if (_adItems != null && _currentAdIndex >= 0 && _currentAdIndex < _adItems.Count)
                {
                    // Only a null or empty Url is rejected; any other string is passed straight to
                    // the shell.
                    string url = _adItems[_currentAdIndex].Url;
                    if (!string.IsNullOrEmpty(url))
                    {
                        // UseShellExecute lets the shell open the address with its default
                        // handler.
                        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }
        

        /// <summary>
        /// 保存游戏列表到JSON文件
        /// </summary>
        private void SaveGames()
        {
            // If reading, parsing, serializing or writing throws, an error box is shown and the
            // refreshes below are skipped.
            try
            {
                // 读取原始JSON文件内容
                string jsonContent = ConfigManager.ReadGamesJson();
                // The file is re-read so the existing servers and settings nodes can be carried over
                // unchanged. Only games is replaced with the in-memory list.
                dynamic root = JsonConvert.DeserializeObject<dynamic>(jsonContent);
                
                // 保留原有servers节点，只更新games
                var gameList = new GameList();
                // The servers node is converted to a list only when it exists; otherwise gameList
                // keeps its own default for servers.
                if (root.servers != null)
                {
                    // ToObject turns the JSON array into plain objects so they serialize back out
                    // as they were read.
                    gameList.servers = root.servers.ToObject<List<object>>();
                }
                
                // The settings node is copied as it is, including when it is absent.
                gameList.settings = root.settings;
                // The games list is replaced with the in-memory _games.
                gameList.games = _games;
                
                // 序列化为JSON
                string json = JsonConvert.SerializeObject(gameList, Formatting.Indented);
                
                // 写入文件
                ConfigManager.WriteGamesJson(json);
                // The cards and page buttons are redrawn only after the write succeeds.
                UpdateGameCards();
                // The page buttons are refreshed after the cards.
                UpdatePageButtons();
            }
            catch (Exception ex)
            {
                // The message box shows only the exception text; the list in memory stays as it
                // is.
                MessageBox.Show($"保存游戏列表失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 初始化通知区域图标
        /// </summary>
        private void InitializeNotifyIcon()
        {
            // The tray icon is built once here, and its menu controls restoring the window and
            // exiting.
            _notifyIcon = new System.Windows.Forms.NotifyIcon();

            // 获取favicon.ico路径
            var iconUri = new Uri("pack://application:,,,/Images/favicon.ico", UriKind.Absolute);
            // If the icon resource can't be found, the tray icon is left without an image.
            var iconResource = System.Windows.Application.GetResourceStream(iconUri);
            if (iconResource != null)
            {
                // The resource stream is disposed when the using block ends, after the Icon has
                // been built from it.
                using (var stream = iconResource.Stream)
                {
                    _notifyIcon.Icon = new System.Drawing.Icon(stream);
                }
            }

            // This text is the tooltip shown when hovering over the tray icon.
            _notifyIcon.Text = "Solo加速器";
            // The icon is visible from startup, not only when the window is hidden.
            _notifyIcon.Visible = true;


            // 创建右键菜单
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            // The menu's own colours match its items, so the whole menu shares one dark
            // background.
            contextMenu.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);  // 暗黑背景色
            contextMenu.ForeColor = System.Drawing.Color.White;  // 白色文字
            // CustomToolStripRenderer draws the menu.
            contextMenu.Renderer = new CustomToolStripRenderer();  // 自定义渲染器
            // There are no item images, so the image margin is turned off.
            contextMenu.ShowImageMargin = false;  // 隐藏左侧边距
            contextMenu.Padding = new System.Windows.Forms.Padding(3, 2, 3, 2);  // 增加菜单内边距
            // The menu uses an 11 pt font.
            contextMenu.Font = new System.Drawing.Font("Microsoft YaHei UI", 11, System.Drawing.FontStyle.Regular);  // 增大菜单字体

            // Each item gets the same dark background, white text and 10 px top and bottom
            // padding.
            var showMainWindowMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            showMainWindowMenuItem.Text = "显示主界面";
            showMainWindowMenuItem.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);
            showMainWindowMenuItem.ForeColor = System.Drawing.Color.White;
            showMainWindowMenuItem.Padding = new System.Windows.Forms.Padding(0, 10, 0, 10);  // 增加内部上下padding
            
            // The exit item gets the same dark background, white text and padding.
            var exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            exitMenuItem.Text = "退出程序";
            exitMenuItem.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);
            exitMenuItem.ForeColor = System.Drawing.Color.White;
            exitMenuItem.Padding = new System.Windows.Forms.Padding(0, 10, 0, 10);  // 增加内部上下padding

            // 鼠标离开事件
            showMainWindowMenuItem.MouseLeave += (s, e) => 
            { 
                // White text is set back when the pointer leaves an item.
                if (s is System.Windows.Forms.ToolStripMenuItem item)
                {
                    item.ForeColor = System.Drawing.Color.White;
                }
            };
            exitMenuItem.MouseLeave += (s, e) => 
            { 
                // The exit item's text is set back to white in the same way.
                if (s is System.Windows.Forms.ToolStripMenuItem item)
                {
                    item.ForeColor = System.Drawing.Color.White;
                }
            };

            // Clearing _isClosing stops OnStateChanged from hiding the window again on a later
            // minimize. Show, Normal and then Activate bring it back in front, un-minimized.
            showMainWindowMenuItem.Click += (s, e) =>
            {
                _isClosing = false; // 用户主动从托盘恢复窗口时，清除关闭标记
                Show();
                WindowState = WindowState.Normal;
                Activate(); // 强制激活窗口，确保置顶
            };

            // _closeToTray is cleared before Close. Close raises the window's closing events right
            // away, and those run with the flag already false.
            exitMenuItem.Click += (s, e) =>
            {
                _closeToTray = false;
                Close();
            };

            // The menu lists restore first, then exit.
            contextMenu.Items.Add(showMainWindowMenuItem);
            contextMenu.Items.Add(exitMenuItem);

            // A double-click on the tray icon restores the window in the same way as the menu
            // item.
            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += (s, e) =>
            {
                // The double-click handler follows the same order: clear the flag, then Show,
                // Normal and Activate.
                _isClosing = false; // 用户主动从托盘恢复窗口时，清除关闭标记
                Show();
                WindowState = WindowState.Normal;
                Activate(); // 强制激活窗口，确保置顶
            };
        }

        /// <summary>
        /// 窗口状态改变事件
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            // 如果程序正在关闭或隐藏流程中（_isClosing=true），最小化时直接隐藏窗口
            if (WindowState == WindowState.Minimized && _isClosing)
            {
                // Minimizing while _isClosing is set hides the window from the taskbar. Otherwise
                // the window minimizes normally.
                Hide();
            }
            // The base method is always called after the check, so state-change handling further
            // down the chain still runs.
            base.OnStateChanged(e);
        }

        #region 顶部按钮事件


        /// <summary>
        /// 用户详情菜单点击
        /// </summary>
        private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Each settings entry follows the same order: close the drop-down, open SettingsWindow
            // on the page named by the string, make this window its owner, show the mask, and
            // block on ShowDialog.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("Profile");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// CDK兑换菜单点击
        /// </summary>
        private void CDKExchangeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The same steps open the "CDK" page.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("CDK");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 问题反馈菜单点击
        /// </summary>
        private void FeedbackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The same steps open the "Feedback" page.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("Feedback");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 系统设置菜单点击
        /// </summary>
        private void SystemSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The same steps open the "SystemSettings" page.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("SystemSettings");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 其他设置菜单点击
        /// </summary>
        private void OtherSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The same steps open the "OtherSettings" page.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("OtherSettings");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 关于菜单点击
        /// </summary>
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The same steps open the "About" page.
            settingsPopup.IsOpen = false;
            var settingsWindow = new SettingsWindow("About");
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 退出账号菜单点击（带确认提示）
        /// </summary>
        public void ExitUserMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The drop-down closes before any prompt appears.
            settingsPopup.IsOpen = false;

            // When not logged in, the user gets an information box and nothing is cleared. When
            // logged in, any answer other than Yes cancels.
            if (GlobalData.Instance.IsLoggedIn)
            {
                var result = CustomMessageBox.Show(
                    "确定要退出登录吗？",
                    "退出登录",
                    CustomMessageBoxButton.YesNo,
                    CustomMessageBoxIcon.Question);
                if (result != CustomMessageBoxResult.Yes) return;
            }
            else
            {
                CustomMessageBox.Show("请先登录", "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
                return;
            }

            // 清除登录信息（内存）
            GlobalData.Instance.IsLoggedIn = false;
            GlobalData.Instance.UserInfo = null;

            // 清除本地保存的登录凭证
            try
            {
                // A failure to clear the saved credentials is ignored, so the rest of the logout
                // still runs.
                AutoLoginManager.ClearCredentials();
            }
            catch (Exception)
            {
                // ignored
            }

            GlobalData.Instance.RemainingDays = 0;
            // The time display goes back to all zeros: "0000" hours, "00" minutes, "00" seconds.
            GlobalData.Instance.TimeDisplay = new TimeDisplay
            {
                Hours = "0000",
                Minutes = "00",
                Seconds = "00"
            };

            GlobalData.Instance.ExclusiveNode = null;
            // A new empty list is set rather than null.
            GlobalData.Instance.ExclusiveNodes = new List<ExclusiveNode>();
            GlobalData.Instance.IsExclusiveMode = false;

            // Acceleration is stopped only when it is Running. IsAccelerationActive is then
            // cleared whatever the state was.
            if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
            {
                AccelerationStopHandler.StopAcceleration();
            }

            GlobalData.Instance.IsAccelerationActive = false;

            // The start button goes back to its "开始计时" label, amber background and dark text, and
            // it is enabled again.
            StartTimerButton.Content = "开始计时";
            StartTimerButton.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFC107"));
            StartTimerButton.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF1A1D23"));
            StartTimerButton.IsEnabled = true;

            // 发送登出请求，通知服务器清除登录状态
            if (GlobalData.Instance.UserPhoneNumber != null)
            {
                // The logout request is sent only when a phone number is known. It has to go
                // before the phone number is cleared, because the number is one of its arguments.
                DllApi.SendRequest(2001, 8876, 9, 0, GlobalData.Instance.UserPhoneNumber, null, -1, null, null, null, null);
            }

            // 清除保存的手机号
            GlobalData.Instance.UserPhoneNumber = null;
        }

        /// <summary>
        /// 强制退出账号（不显示确认提示）
        /// </summary>
        public void ForceLogout()
        {
            // Same reset as ExitUserMenuItem_Click, but without the login check or the
            // confirmation prompt.
            settingsPopup.IsOpen = false;
            
            // 清除登录信息（内存）
            GlobalData.Instance.IsLoggedIn = false;
            GlobalData.Instance.UserInfo = null;

            // 清除本地保存的登录凭证
            try
            {
                // A failure to clear the credentials is ignored here as well.
                AutoLoginManager.ClearCredentials();
            }
            catch (Exception)
            {
                // ignored
            }

            GlobalData.Instance.RemainingDays = 0;
            GlobalData.Instance.TimeDisplay = new TimeDisplay
            {
                Hours = "0000",
                Minutes = "00",
                Seconds = "00"
            };

            GlobalData.Instance.ExclusiveNode = null;
            GlobalData.Instance.ExclusiveNodes = new List<ExclusiveNode>();
            GlobalData.Instance.IsExclusiveMode = false;

            if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
            {
                // Acceleration is stopped only when it is Running, as in the confirmed logout.
                AccelerationStopHandler.StopAcceleration();
            }

            GlobalData.Instance.IsAccelerationActive = false;

            StartTimerButton.Content = "开始计时";
            StartTimerButton.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFC107"));
            StartTimerButton.Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FF1A1D23"));
            StartTimerButton.IsEnabled = true;

            // 发送登出请求，通知服务器清除登录状态
            if (GlobalData.Instance.UserPhoneNumber != null)
            {
                // The number must still be set when this request is sent; it is cleared on the
                // next line.
                DllApi.SendRequest(2001, 8876, 9, 0, GlobalData.Instance.UserPhoneNumber, null, -1, null, null, null, null);
            }

            // 清除保存的手机号
            GlobalData.Instance.UserPhoneNumber = null;
        }

        /// <summary>
        /// 设置按钮点击（切换下拉菜单）
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // A click toggles the drop-down, while hovering only opens it.
            settingsPopup.IsOpen = !settingsPopup.IsOpen;
        }

        /// <summary>
        /// 设置按钮鼠标进入事件（打开下拉菜单）
        /// </summary>
        private void SettingsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Stopping the close timer first cancels a close already pending from an earlier
            // mouse-leave.
            _popupCloseTimer.Stop();
            settingsPopup.IsOpen = true;
        }

        /// <summary>
        /// 设置按钮鼠标离开事件（延迟关闭下拉菜单）
        /// </summary>
        private void SettingsButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving does not close the drop-down at once; PopupCloseTimer_Tick closes it unless
            // the pointer re-enters the button or the popup first.
            _popupCloseTimer.Start();
        }

        /// <summary>
        /// 弹窗区域鼠标进入事件（停止关闭定时器）
        /// </summary>
        private void PopupBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Moving from the button into the popup cancels the pending close, so the drop-down
            // stays open.
            _popupCloseTimer.Stop();
        }

        /// <summary>
        /// 弹窗区域鼠标离开事件（延迟关闭）
        /// </summary>
        private void PopupBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the popup starts the same delayed close.
            _popupCloseTimer.Start();
        }

        /// <summary>
        /// 弹窗关闭定时器 Tick 事件
        /// </summary>
        private void PopupCloseTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself, so each start gives exactly one close.
            _popupCloseTimer.Stop();
            settingsPopup.IsOpen = false;
        }

        /// <summary>
        /// 按钮超时定时器 Tick 事件 - 服务器仍没有响应时触发
        /// </summary>
        private void ButtonTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // This is a one-shot timeout: it stops itself, re-enables the start button so the user
            // can retry, and shows a warning.
            _buttonTimeoutTimer.Stop();
            StartTimerButton.IsEnabled = true;
            Toast.Show(ToastType.Warning, "服务器响应超时，请重试");
        }




        #endregion

        /// <summary>
        /// 显示遮罩层（供其他窗口使用）
        /// </summary>
        public void ShowMaskLayer()
        {
            // Makes the mask visible over the main window.
            MaskLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隐藏遮罩层（供其他窗口使用）
        /// </summary>
        public void HideMaskLayer()
        {
            // Collapses the mask over the main window.
            MaskLayer.Visibility = Visibility.Collapsed;
        }
    }
}
