/*
 * Runs a dialog where the user picks a server region for one game, then a node, then starts
 * acceleration in the main window. The constructor sends a request for the game's server list.
 * UpdateGameServers turns the result into buttons, and clicking one settles the mode radios and
 * GlobalData.Instance.GameMo, then OnServerSelected switches to the node tab and sends a second
 * request. UpdateGameNodes merges matching local exclusive nodes into the node list and builds the
 * rows, and StartAccelerateButton_Click saves the choice to the games JSON, fills in the main
 * window's success page, closes this window and re-triggers the main window's accelerate button.
 * currentServerName, currentGameMoshi and the GlobalData singleton are the state these steps
 * share, and the node tab is refused while no server name is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using LordeTo.Models;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordeTo.Converters;

namespace LordeTo
{
    /// <summary>
    /// AccelerateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AccelerateWindow : Window
    {
        // 保存当前窗口实例的静态属性
        public static AccelerateWindow CurrentInstance { get; private set; }

        // 最后选择的按钮引用
        private Button lastSelectedButton = null;

        /// <summary>
        /// Empty means no server has been chosen yet; the tab guard in
        /// MainTabControl_SelectionChanged and the start button both refuse to continue in that
        /// case. It is set by the constructor from a matching exclusive node, or by a server button
        /// click.
        /// </summary>
        private string currentServerName = "";
        /// <summary>
        /// Holds the Tag string of the last clicked server button. Empty or "0" means the mode is
        /// the user's choice, and only then does ModeRadioButton_Checked write the chosen mode back
        /// to the games JSON.
        /// </summary>
        private string currentGameMoshi = "0";
        /// <summary>
        /// Relative image path, resolved by LoadGameImage only when acceleration starts, to set the
        /// main window's success page picture.
        /// </summary>
        private string gameImageUrl = ""; // 游戏图片URL

        // 当前区服名
        public string CurrentServerName => currentServerName;

        /// <summary>
        /// The server-list request sent at the end returns nothing here; the first tab is filled
        /// only when UpdateGameServers is called on this window.
        /// </summary>
        public AccelerateWindow(string gameTitle, string imageUrl)
        {
            // Must run first, because every named control used below (GameTitle, the radio
            // buttons, GameStatus) is created by it.
            InitializeComponent();
            
            // 保存当前实例
            CurrentInstance = this;
            
            // 注册窗口到UI缩放管理器
            UIScaleManager.Instance.RegisterWindow(this);

            // 设置游戏标题
            GameTitle.Text = gameTitle;
            gameImageUrl = imageUrl; // 保存图片URL

            // 检查并恢复遮罩层状态
            Closed += AccelerateWindow_Closed;

            // 重置游戏模式为0
            currentGameMoshi = "0";

            // 设置加速模式默认选择和事件处理
            Mode1RadioButton.Checked += ModeRadioButton_Checked;
            // Both radios share one handler, and it tells them apart by sender. Because it is
            // attached after InitializeComponent, any Checked event raised while the XAML was
            // loading does not reach it.
            Mode2RadioButton.Checked += ModeRadioButton_Checked;

            // 检查是否存在独享节点配置
            var exclusiveNode = GlobalData.Instance.ExclusiveNode;
            // Pre-selects the server only when the exclusive node belongs to this exact game title
            // and names a server. For example, an exclusive node for this game with game_qu "S1"
            // sets currentServerName to "S1", so the node tab can open before any server button is
            // clicked.
            if (exclusiveNode != null && exclusiveNode.game_name == gameTitle && !string.IsNullOrEmpty(exclusiveNode.game_qu))
            {
                currentServerName = exclusiveNode.game_qu;
                GameStatus.Text = exclusiveNode.game_qu ?? "";
            }

            // 发送游戏区服数据请求
            DllApi.SendRequest(3001, 8876, 1, 0, gameTitle, null, -1);
        }

        /// <summary>
        /// Runs on every close. Owner may be null or a window that is not a MainWindow, in which
        /// case the ?. skips the mask call.
        /// </summary>
        private void AccelerateWindow_Closed(object sender, EventArgs e)
        {
            // 恢复主窗口的遮罩层状态
            var mainWindow = Owner as MainWindow;
            mainWindow?.HideMaskLayer();

            // 清理静态引用
            CurrentInstance = null;
        }
        
        /// <summary>
        /// Resolves the relative path through ConfigManager and returns null when the file is
        /// missing or any step throws, so callers only need a null check.
        /// </summary>
        private BitmapImage LoadGameImage(string relativeImagePath)
        {
            try
            {
                // 使用ConfigManager获取图片的完整路径
                string fullPath = ConfigManager.GetImagePath(relativeImagePath);
                
                // 检查文件是否存在
                if (File.Exists(fullPath))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // OnLoad decodes the whole file during EndInit and does not keep the file open
                    // afterwards. Freeze then makes the image read-only, so it can be used from
                    // any thread.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = new Uri(fullPath, UriKind.Absolute);
                    System.Net.WebRequest.DefaultWebProxy = null;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze(); // 冻结对象以提高性能和线程安全性
                    return bitmapImage;
                }
            }
            catch (Exception)
            {
            }
            
            // Reached when the file does not exist or loading threw.
            return null;
        }

        /// <summary>
        /// Rebuilds the first tab from scratch on every call: one fixed-size button per server
        /// inside a scrolling WrapPanel.
        /// </summary>
        public void UpdateGameServers(List<GameServer> servers)
        {
            // Clearing first makes repeated calls replace the previous buttons rather than add to
            // them.
            ContentArea.Children.Clear();

            // A null or empty list shows a centred placeholder message instead of buttons and
            // stops there.
            if (servers == null || servers.Count == 0)
            {
                var textBlock = new TextBlock
                {
                    Text = "暂无区服数据",
                    Foreground = Brushes.White,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ContentArea.Children.Add(textBlock);
                return;
            }

            var wrapPanel = new WrapPanel
            {
                Margin = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            foreach (var server in servers)
            {
                // The button's Tag carries the server's game_moshi string; the click handler reads
                // it back to decide which modes are allowed.
                var button = new Button
                {
                    Style = (Style)FindResource("AccelerateButtonStyle"),
                    Margin = new Thickness(5),
                    Width = 180,
                    Height = 45,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Tag = server.game_moshi
                };

                var stackPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 创建国旗图片
                var flagImage = new Image
                {
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 根据区服名获取国旗图片
                var converter = new ServerFlagConverter();
                // The flag converter is called directly instead of through a binding, with no
                // parameter or culture. A null or unknown server name gives whatever the converter
                // returns, and the 'as' cast turns any non-ImageSource result into no image.
                flagImage.Source = converter.Convert(server.game_qu, typeof(ImageSource), null, null) as ImageSource;

                // 创建区服文本
                var textBlock = new TextBlock
                {
                    Text = server.game_qu,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };

                stackPanel.Children.Add(flagImage);
                stackPanel.Children.Add(textBlock);
                button.Content = stackPanel;

                // Each lambda captures its own button and server from the loop iteration, so a
                // click always refers to the server on that button.
                button.Click += (s, e) =>
                {
                    // 恢复上一个按钮的默认状态
                    if (lastSelectedButton != null)
                    {
                        // Only the previously selected button is reset to the default dark
                        // background, so at most one button shows the highlight at a time.
                        lastSelectedButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1E2228"));
                    }

                    // 更改当前选择的背景色
                    button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF635F2B"));

                    // 更新最后选择的按钮引用
                    lastSelectedButton = button;

                    // 更新当前区服名
                    currentServerName = server.game_qu;

                    GameStatus.Text = server.game_qu ?? "";

                    // 设置游戏模式单选按钮状态
                    var moshi = button.Tag as string;
                    // This is stored before any radio is checked below. Checking a radio raises
                    // ModeRadioButton_Checked synchronously, and that handler reads
                    // currentGameMoshi to decide whether to save the mode.
                    currentGameMoshi = moshi;

                    // "1" fixes the server to mode one and disables the other radio. "2" mirrors
                    // this for mode two. GameMo is set explicitly as well, because checking a
                    // radio that is already checked raises no Checked event.
                    if (moshi == "1")
                    {
                        Mode1RadioButton.IsChecked = true;
                        Mode1RadioButton.IsEnabled = true;
                        Mode2RadioButton.IsEnabled = false;
                        GlobalData.Instance.GameMo = 1;
                    }
                    else if (moshi == "2")
                    {
                        Mode2RadioButton.IsChecked = true;
                        Mode2RadioButton.IsEnabled = true;
                        Mode1RadioButton.IsEnabled = false;
                        GlobalData.Instance.GameMo = 2;
                    }
                    else
                    {
                        // Any other value, such as "0" or null, leaves both modes open and takes
                        // the default from servers[0].game_mo in the games JSON.
                        Mode1RadioButton.IsEnabled = true;
                        Mode2RadioButton.IsEnabled = true;

                        // 使用JSON方式查找配置
                        try
                        {
                            string gameConfig = ConfigManager.ReadGamesJson();
                            dynamic gamesData = JsonConvert.DeserializeObject(gameConfig);

                            if (gamesData.servers != null && gamesData.servers.Count > 0)
                            {
                                // If game_mo is absent or not a number, this cast throws and the
                                // catch below falls back to mode one. Any value other than 1
                                // selects mode two.
                                int gameMo = (int)gamesData.servers[0].game_mo;
                                if (gameMo == 1)
                                {
                                    Mode1RadioButton.IsChecked = true;
                                }
                                else
                                {
                                    Mode2RadioButton.IsChecked = true;
                                }
                                // Set directly as well, because checking an already checked radio
                                // raises no Checked event to update GameMo.
                                GlobalData.Instance.GameMo = gameMo;
                            }
                        }
                        catch (Exception)
                        {
                            // 如果解析失败，使用默认值
                            Mode1RadioButton.IsChecked = true;
                            GlobalData.Instance.GameMo = 1;
                        }
                    }

                    // Called last, so that the mode and currentServerName are already settled when
                    // the node tab opens.
                    OnServerSelected(server);
                };

                wrapPanel.Children.Add(button);
            }

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = wrapPanel
            };

            ContentArea.Children.Add(scrollViewer);
        }

        /// <summary>
        /// Relies on currentServerName already being set; otherwise switching to tab 1 here would
        /// be reversed by the guard in MainTabControl_SelectionChanged.
        /// </summary>
        private void OnServerSelected(GameServer server)
        {
            // 切换到节点图层
            MainTabControl.SelectedIndex = 1;

            // 清空之前的节点列表
            NodeListView.Items.Clear();

            // 显示加载提示
            LoadingGrid.Visibility = Visibility.Visible;
            // The loading panel stays up until UpdateGameNodes hides it. The request payload joins
            // title and server with '#', for example "Title#S1".
            NodeListView.Visibility = Visibility.Collapsed;

            // 发送加速请求
            DllApi.SendRequest(3001, 8876, 2, 0, $"{GameTitle.Text}#{server.game_qu}", null, -1);
        }

        /// <summary>
        /// DragMove is only called while the left button is down, since it throws if called without
        /// the primary button pressed.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Hides the mask at once, then plays a 150 ms shrink-and-fade before really closing.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 恢复主窗口的遮罩层状态
            var mainWindow = Owner as MainWindow;
            mainWindow?.HideMaskLayer();

            // 创建缩放动画
            var scaleOutX = new DoubleAnimation
            {
                From = 1,
                To = 0.8,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
            };

            // X and Y get separate animation objects with identical settings, one for each scale
            // property.
            var scaleOutY = new DoubleAnimation
            {
                From = 1,
                To = 0.8,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new BackEase { EasingMode = EasingMode.EaseIn, Amplitude = 0.3 }
            };

            // 创建透明度动画
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150)
            };

            // The window only closes once the fade finishes; AccelerateWindow_Closed then runs and
            // hides the mask a second time.
            fadeOut.Completed += (s, _) => Close();

            // 应用动画到窗口
            this.BeginAnimation(OpacityProperty, fadeOut);

            // 获取窗口的ScaleTransform并应用动画
            var scaleTransform = (ScaleTransform)((TransformGroup)this.RenderTransform).Children[0];
            // Requires the window's RenderTransform to be a TransformGroup whose first child is a
            // ScaleTransform; any other setup makes the cast above throw.
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOutX);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOutY);
        }

        /// <summary>
        /// Validates the node and server choice, stores them globally and in the games JSON,
        /// updates the main window, closes, and then restarts acceleration from the main window.
        /// </summary>
        private void StartAccelerateButton_Click(object sender, RoutedEventArgs e)
        {
            // Items are the ListViewItems built in UpdateGameNodes, each carrying its GameNode in
            // Tag, so anything else counts as no selection.
            var selectedItem = NodeListView.SelectedItem as ListViewItem;
            if (!(selectedItem?.Tag is GameNode node))
            {
                MessageBox.Show("请选择节点", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Checked after the node, so a node picked while no server name is set still gets the
            // server warning.
            if (string.IsNullOrEmpty(currentServerName))
            {
                MessageBox.Show("请选择区服", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // 在GlobalData类中设置游戏名、区服名和节点名
                GlobalData.Instance.CurrentGameName = GameTitle.Text;
                // These globals outlive the window; UpdateGameNodes reads CurrentNodeName next
                // time to place the "上次选择" badge.
                GlobalData.Instance.CurrentServerName = currentServerName;
                GlobalData.Instance.CurrentNodeName = node.jd_name;

                // 保存当前选择的游戏区服和节点到 youxi.json
                string gameConfig = ConfigManager.ReadGamesJson();
                // The result is a dynamic JObject, so the servers and game_nodes accesses below
                // resolve at run time, and a missing property reads as null.
                dynamic gamesData = JsonConvert.DeserializeObject(gameConfig);

                // 确保servers数组存在且至少有一个配置
                if (gamesData.servers == null)
                {
                    // Guarantees that servers[0] exists before it is indexed below, whether the
                    // array is missing or empty.
                    gamesData.servers = new JArray();
                    gamesData.servers.Add(new JObject());
                }
                else if (gamesData.servers.Count == 0)
                {
                    gamesData.servers.Add(new JObject());
                }

                // game_nodes is an object keyed by game title, with one entry per game.
                if (gamesData.servers[0].game_nodes == null)
                {
                    gamesData.servers[0].game_nodes = new JObject();
                }

                // 更新 game_nodes；该游戏已有的其他设置（游戏路径、启动选项）保留
                JObject nodeInfo = gamesData.servers[0].game_nodes[GameTitle.Text] as JObject ?? new JObject();
                // Only these two keys are overwritten. For example, {"path":"p"} becomes
                // {"path":"p","server_name":"S1","node_name":"N1"}.
                nodeInfo["server_name"] = currentServerName;
                nodeInfo["node_name"] = node.jd_name;

                gamesData.servers[0].game_nodes[GameTitle.Text] = nodeInfo;

                // The whole document is rewritten indented; only servers[0].game_nodes for this
                // title has changed.
                string jsonContent = JsonConvert.SerializeObject(gamesData, Formatting.Indented);
                ConfigManager.WriteGamesJson(jsonContent);

                // 切换到加速页面并更新信息
                var mainWindow = Application.Current.MainWindow as MainWindow;
                // The main window is looked up through Application.Current rather than Owner;
                // without one, the save still happens but no page is updated and no restart is
                // scheduled.
                if (mainWindow != null)
                {
                    // Tab index 2 is the main window's success page.
                    mainWindow.MainTabControl.SelectedIndex = 2;
                    mainWindow.SuccessPageTitle.Text = GameTitle.Text;
                    
                    // 设置加速页面的图片
                    if (!string.IsNullOrEmpty(gameImageUrl))
                    {
                        try
                        {
                            // LoadGameImage already returns null on failure, so a bad path leaves
                            // the previous image in place.
                            var gameImage = LoadGameImage(gameImageUrl);
                            if (gameImage != null)
                            {
                                mainWindow.SuccessPageImage.Source = gameImage;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Any GameMo other than 1 is shown as mode two. The resulting text reads like
                    // "S1 - N1 - 模式一".
                    var modeText = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                    mainWindow.ServerInfoText.Text = $"{currentServerName} - {node.jd_name} - {modeText}";
                    mainWindow.ServerInfoText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                }

                // Setting DialogResult is only allowed on a window opened with ShowDialog.
                DialogResult = true;
                // The restart below is queued on the main window's dispatcher at Background
                // priority, so it runs after this window has closed. It is an async lambda passed
                // as an Action, so exceptions inside it do not reach the catch below.
                Close();

                // 选择节点后触发重新加速
                if (mainWindow != null)
                {
                    // 使用Dispatcher异步执行以避免UI线程问题
                    mainWindow.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // 等待界面更新完成
                        await System.Threading.Tasks.Task.Delay(300);
                        
                        // 如果当前有加速正在进行，先停止
                        if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
                        {
                            // A running acceleration is fully stopped before the flag is cleared
                            // and the button is pressed again.
                            await AccelerationStopHandler.StopAcceleration();
                        }

                        // 确保加速状态被重置
                        GlobalData.Instance.IsAccelerationActive = false;

                        // 稍等一段时间，确保所有操作完成
                        await System.Threading.Tasks.Task.Delay(200);

                        // 直接触发主窗口的开始加速按钮点击事件
                        if (mainWindow.AccelerateButton != null)
                        {
                            // 检查按钮状态，确保可以被点击
                            var buttonContent = mainWindow.AccelerateButton.Content?.ToString() ?? "";
                            // The button's Content is compared as text, so the click is raised
                            // only when its content reads exactly "开始加速".
                            if (buttonContent == "开始加速")
                            {
                                // Raising ClickEvent runs the button's Click handlers just as a
                                // real press would.
                                mainWindow.AccelerateButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or writing the JSON or updating the main window before
                // Close lands here. The window then stays open with the error shown.
                CustomMessageBox.Show($"保存节点选择失败：\n{ex.Message}",
                    "错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Guards the node tab, switches which content panel is visible, and slides the tab
        /// indicator.
        /// </summary>
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only acts when the sender is the TabControl.
            if (sender is TabControl tabControl)
            {
                // 如果切换到节点图层但没有选择区服，阻止切换
                if (tabControl.SelectedIndex == 1 && string.IsNullOrEmpty(currentServerName))
                {
                    // Setting the index back to 0 re-enters this handler, and that second pass
                    // sets the visibility for tab 0.
                    Toast.Show(ToastType.Warning, "请选择区服");
                    tabControl.SelectedIndex = 0;
                    return;
                }

                // 处理内容区域可见性
                if (tabControl.SelectedIndex == 0)
                {
                    // 切换到第一个tab时，显示 ContentArea，隐藏其他
                    ContentArea.Visibility = Visibility.Visible;
                    // Tab 0 shows only the server area.
                    LoadingGrid.Visibility = Visibility.Collapsed;
                    NodeListView.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // 切换到其他tab时，隐藏 ContentArea
                    ContentArea.Visibility = Visibility.Collapsed;

                    // 只有当当前可见的不是Loading时才恢复原来的显示
                    if (LoadingGrid.Visibility != Visibility.Visible)
                    {
                        // Reached only when no load is showing. Existing rows are shown; with no
                        // rows yet the loading panel is shown instead.
                        if (NodeListView.Items.Count > 0)
                        {
                            // 如果已经加载了节点数据，显示节点列表
                            LoadingGrid.Visibility = Visibility.Collapsed;
                            NodeListView.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            // 如果还没加载节点数据，显示Loading
                            LoadingGrid.Visibility = Visibility.Visible;
                            NodeListView.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // 更新滑动条位置
                var template = tabControl.Template;
                // SelectionBorder is looked up by name inside the TabControl's template; without
                // it, or without a TranslateTransform on it, no slide happens.
                var selectionBorder = template.FindName("SelectionBorder", tabControl) as FrameworkElement;

                if (selectionBorder?.RenderTransform is TranslateTransform transform)
                {
                    // Each tab is 110 units wide, so tab 1 slides the border to 110 and tab 0 back
                    // to 0.
                    double targetX = tabControl.SelectedIndex * 110;

                    var animation = new DoubleAnimation
                    {
                        To = targetX,
                        Duration = TimeSpan.FromSeconds(0.2),
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };

                    // The animation has no From, so it starts from the current position and a
                    // switch made mid-slide continues smoothly.
                    transform.BeginAnimation(TranslateTransform.XProperty, animation);
                }
            }
        }

        /// <summary>
        /// Builds the node rows, which may be called with null, and hides the loading panel on
        /// every path, including errors.
        /// </summary>
        public void UpdateGameNodes(List<GameNode> nodes)
        {
            try
            {
                // 清空现有节点
                NodeListView.Items.Clear();

                // Null is treated as an empty list. Exclusive nodes are appended to the caller's
                // own list object.
                if (nodes == null)
                {
                    nodes = new List<GameNode>();
                }

                // 添加本地独享节点
                var exclusiveNodes = GlobalData.Instance.ExclusiveNodes;
                // Only exclusive nodes for this game title and the current server are considered.
                if (exclusiveNodes != null && exclusiveNodes.Count > 0)
                {
                    foreach (var exclusiveNode in exclusiveNodes)
                    {
                        // 检查游戏名称和区服是否匹配
                        if (exclusiveNode.game_name == GameTitle.Text && 
                            exclusiveNode.game_qu == currentServerName)
                        {
                            // 检查jd_luo是否存在且有效
                            if (string.IsNullOrEmpty(exclusiveNode.jd_luo) || 
                                string.IsNullOrWhiteSpace(exclusiveNode.jd_luo) || 
                                exclusiveNode.jd_luo.Trim() == "")
                            {
                                // Empty or whitespace-only jd_luo values cause the node to be
                                // skipped.
                                continue; // 跳过无效的jd_luo
                            }
                            
                            // 检查时间是否过期
                            if (!string.IsNullOrEmpty(exclusiveNode.jd_time) && 
                                long.TryParse(exclusiveNode.jd_time, out long timestamp))
                            {
                                // jd_time is read as Unix seconds. Missing or non-numeric values
                                // mean no expiry, while out-of-range values throw and skip the
                                // node. For example, "0" is 1970, so the node is skipped as
                                // expired.
                                try
                                {
                                    var nodeTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).DateTime;
                                    var currentTime = DateTime.Now;
                                    if (currentTime > nodeTime)
                                    {
                                        continue;  // 跳过过期节点
                                    }
                                }
                                catch (Exception)
                                {
                                    continue;  // 跳过无效的时间格式
                                }
                            }

                            // 检查节点是否已经在原始节点列表中
                            bool nodeExists = nodes.Any(n =>
                                n.jd_name == exclusiveNode.jd_name &&
                                n.jd_ip == exclusiveNode.jd_ip);

                            // Nodes are matched on both name and IP, so a server node with the
                            // same name but a different IP still gets the exclusive copy added.
                            if (!nodeExists)
                            {
                                // The delay is set to -1 so the row shows "超时" until a real value
                                // exists.
                                nodes.Add(new GameNode
                                {
                                    jd_name = exclusiveNode.jd_name,
                                    jd_ip = exclusiveNode.jd_ip,
                                    Delay = -1, // 独享节点默认显示超时
                                    IsExclusive = true  // 标记为独享节点
                                });
                            }
                        }
                    }
                }

                // An empty result shows the empty list rather than leaving the loading panel up.
                if (nodes.Count == 0)
                {
                    // 如果没有任何节点，显示空界面
                    LoadingGrid.Visibility = Visibility.Collapsed;
                    NodeListView.Visibility = Visibility.Visible;
                    return;
                }

                foreach (var node in nodes)
                {
                    // 创建一个DockPanel作为行容器
                    var rowPanel = new DockPanel
                    {
                        Height = 45,
                        LastChildFill = true // 设置LastChildFill为true
                    };

                    // 先定义延时文本(使用Dock.Right使其停靠右侧)
                    var delayLabel = new TextBlock
                    {
                        Text = "0%",
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999")),
                        Margin = new Thickness(0, 0, 20, 0),
                        MinWidth = 120,
                        TextAlignment = TextAlignment.Center,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // DockPanel places docked children in the order they are added. delayLabel
                    // goes to the far right, delayText sits to its left, and the last-added
                    // stackPanel fills the remaining space.
                    DockPanel.SetDock(delayLabel, Dock.Right);

                    // 对标签和延时值都进行右侧布局
                    string delayValue;
                    Brush delayColor;

                    // A negative delay shows "超时" in red; otherwise the number is shown in green,
                    // so 35 becomes "35ms".
                    if (node.Delay < 0)
                    {
                        delayValue = "超时";
                        delayColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF0000"));
                    }
                    else
                    {
                        delayValue = $"{node.Delay}ms";
                        delayColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    }

                    var delayText = new TextBlock
                    {
                        Text = delayValue,
                        Foreground = delayColor,
                        Margin = new Thickness(-240, 0, 0, 0),
                        MinWidth = 120,
                        TextAlignment = TextAlignment.Center,
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    DockPanel.SetDock(delayText, Dock.Right);

                    // 在节点名称后面添加标签
                    var stackPanel = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(20, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    var nodeNameText = new TextBlock
                    {
                        Text = node.jd_name,
                        FontSize = 14
                    };

                    // 绑定前景色与ListViewItem保持一致（包括选中状态）
                    nodeNameText.SetBinding(TextBlock.ForegroundProperty,
                        new Binding("Foreground")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor,
                                typeof(ListViewItem), 1)
                        });

                    stackPanel.Children.Add(nodeNameText);

                    // 如果是独享节点，添加徽章
                    if (node.jd_name.Contains("独享"))
                    {
                        // This badge depends only on the node name containing "独享", not on the
                        // IsExclusive flag.
                        var exclusiveBadge = new Border
                        {
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107")),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(8, 0, 0, 0)
                        };
                        exclusiveBadge.Child = new TextBlock
                        {
                            Text = "独享",
                            Foreground = Brushes.White,
                            FontSize = 12
                        };
                        stackPanel.Children.Add(exclusiveBadge);
                    }

                    // 如果是上次选择的节点，添加标签
                    if (!string.IsNullOrEmpty(GlobalData.Instance.CurrentNodeName) &&
                        node.jd_name == GlobalData.Instance.CurrentNodeName)
                    {
                        // Matched on node name only, against the name saved by the last start.
                        var lastSelectedBadge = new Border
                        {
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2196F3")),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(8, 0, 0, 0)
                        };
                        lastSelectedBadge.Child = new TextBlock
                        {
                            Text = "上次选择",
                            Foreground = Brushes.White,
                            FontSize = 12
                        };
                        stackPanel.Children.Add(lastSelectedBadge);
                    }

                    // 如果是最低延时节点，添加标签
                    var lowestDelayNode = nodes.Where(n => n.Delay >= 0).OrderBy(n => n.Delay).FirstOrDefault();
                    // Recomputed for every row. Only non-negative delays count, and when several
                    // nodes share the lowest value, only the first in list order gets the badge;
                    // delays 40, 25, 25 mark the second node.
                    if (lowestDelayNode != null && node.Delay == lowestDelayNode.Delay && node.Delay >= 0)
                    {
                        // 确保只有一个节点显示最低标签（如果存在相同延时的节点）
                        bool isFirstLowestDelay = node == nodes.Where(n => n.Delay == lowestDelayNode.Delay).First();
                        if (isFirstLowestDelay)
                        {
                            var lowestDelayBadge = new Border
                            {
                                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50")), // 绿色
                                CornerRadius = new CornerRadius(4),
                                Padding = new Thickness(8, 2, 8, 2),
                                Margin = new Thickness(8, 0, 0, 0)
                            };
                            lowestDelayBadge.Child = new TextBlock
                            {
                                Text = "最低",
                                Foreground = Brushes.White,
                                FontSize = 12
                            };
                            stackPanel.Children.Add(lowestDelayBadge);
                        }
                    }

                    // 添加到DockPanel (依次添加左侧元素)
                    rowPanel.Children.Add(delayLabel);
                    rowPanel.Children.Add(delayText);
                    rowPanel.Children.Add(stackPanel);

                    // Tag holds the GameNode that StartAccelerateButton_Click and
                    // NodeListViewItem_Selected read back.
                    var item = new ListViewItem
                    {
                        Content = rowPanel,
                        Tag = node
                    };

                    // Selection is handled per item, because the rows are added as ListViewItems
                    // directly rather than through ItemsSource.
                    item.Selected += NodeListViewItem_Selected;
                    NodeListView.Items.Add(item);
                }

                // 恢复显示列表，隐藏加载动画
                LoadingGrid.Visibility = Visibility.Collapsed;
                // Hidden only after all rows exist, so the list appears complete.
                NodeListView.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // 发生错误时显示空界面
                LoadingGrid.Visibility = Visibility.Collapsed;
                // Any exception while building rows shows whatever rows were already added,
                // instead of the loading panel.
                NodeListView.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reflects the picked node in the status text and enables the start button; the start
        /// handler itself still checks the selection.
        /// </summary>
        private void NodeListViewItem_Selected(object sender, RoutedEventArgs e)
        {
            if (sender is ListViewItem item && item.Tag is GameNode node)
            {
                // The status text reads like "S1-N1".
                GameStatus.Text = currentServerName + "-" + node.jd_name;

                // 显示开始加速按钮
                StartAccelerateButton.IsEnabled = true;
            }
        }

        // 辅助方法：在可视化树中查找指定类型的元素
        private ScrollViewer GetScrollViewer(DependencyObject element)
        {
            // Depth-first search that returns the element itself if it is a ScrollViewer,
            // otherwise the first one found among its descendants, or null.
            if (element is ScrollViewer)
                return element as ScrollViewer;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                var result = GetScrollViewer(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        // 模式选择处理方法
        private void ModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Any sender other than Mode1RadioButton counts as mode two.
            int mode = sender == Mode1RadioButton ? 1 : 2;
            GlobalData.Instance.GameMo = mode;

            // 如果是新添加的游戏（游戏模式为0或为空）
            if (string.IsNullOrEmpty(currentGameMoshi) || currentGameMoshi == "0")
            {
                // 更新配置文件并保存模式选择
                try
                {
                    // Runs only for servers whose mode is open ("0" or empty). The stored
                    // servers[0].game_mo is the same value the server click handler reads as the
                    // default next time.
                    string gameConfig = ConfigManager.ReadGamesJson();
                    dynamic gamesData = JsonConvert.DeserializeObject(gameConfig);

                    // 确保servers数组存在且至少有一个服务器配置
                    if (gamesData.servers == null)
                    {
                        gamesData.servers = new JArray();
                        gamesData.servers.Add(new JObject());
                    }
                    else if (gamesData.servers.Count == 0)
                    {
                        gamesData.servers.Add(new JObject());
                    }

                    // 更新游戏模式
                    gamesData.servers[0].game_mo = mode;

                    // 写回配置文件
                    string jsonContent = JsonConvert.SerializeObject(gamesData, Newtonsoft.Json.Formatting.Indented);
                    // A failed read or write is ignored; GameMo has already been updated in memory
                    // above.
                    ConfigManager.WriteGamesJson(jsonContent);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
