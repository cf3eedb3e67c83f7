/*
 * Handles the main window's accelerate button and its game link area. A button click either asks
 * for login, refuses when a non-free game has no time left, opens the acceleration window when no
 * server or node is chosen, or starts acceleration. Starting resets the button's progress bar,
 * restarts the progress timer, moves the current game to the front of the games JSON and sends a
 * request carrying the phone number bytes. When the button text is not "开始加速" and the state is
 * Running, it stops the timers, resets the labels and card buttons, and calls
 * AccelerationStopHandler. UpdateGameLinks keeps the whole link list in _currentGameLinks and lays
 * out at most eight items over two rows, the eighth being a "more" item that opens a drawer built
 * from the full list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LordeTo;
using LordeTo.Models;
using Microsoft.Win32;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Shapes;

namespace LordeTo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Picks one branch by login state, time left, the button text and
        /// GlobalData.AccelerationState; the exact text "开始加速" marks the idle button, so any other
        /// text (a percentage or a stop label) leads to the stop branch.
        /// </summary>
        private async void StartAccelerateButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查登录状态
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 显示登录窗口
                LoginWindow loginWindow = new LoginWindow();
                // Setting Owner ties the dialog to this window, so it stays above it while
                // ShowDialog blocks input here until it closes.
                loginWindow.Owner = this;
                // 显示遮罩层
                MaskLayer.Visibility = Visibility.Visible;
                // The handler returns once the dialog closes, whatever its result, so the user
                // must click again after logging in.
                loginWindow.ShowDialog();
                return;
            }

            // Free games are matched by the exact page title text; a null list means no game
            // counts as free.
            bool isFreeGame = GlobalData.Instance.FreeGameList != null && GlobalData.Instance.FreeGameList.Contains(SuccessPageTitle.Text);

            // 检查是否有剩余时间（免费游戏除外）
            if (!isFreeGame && !GlobalData.Instance.IsTimerRunning && GlobalData.Instance.RemainingDays <= 0)
            {
                // Reached only when the game is not free, no timer is running and RemainingDays is
                // zero or below; the request carries the text "Title(Server)" before the warning
                // appears.
                DllApi.SendRequest(3001, 8876, 31, 0, SuccessPageTitle.Text + "(" + GlobalData.Instance.CurrentServerName + ")");
                Toast.Show(ToastType.Warning, "请先开始计时");
                return;
            }

            // 如果按钮显示"开始加速"，则开始加速
            if (AccelerateButton.Content.ToString() == "开始加速")
            {
                // 未选择区服或节点时，打开加速窗口
                if (string.IsNullOrWhiteSpace(GlobalData.Instance.CurrentServerName) ||
                    string.IsNullOrWhiteSpace(GlobalData.Instance.CurrentNodeName))
                {
                    // Acceleration cannot start without a server and node, so the game's entry is
                    // looked up in Data/games.json under the application directory and handed to
                    // the acceleration window instead.
                    try
                    {
                        string jsonPath = System.IO.Path.Combine(
                            System.AppDomain.CurrentDomain.BaseDirectory, "Data", "games.json");
                        string jsonContent = System.IO.File.ReadAllText(jsonPath);
                        GameList gameList = JsonConvert.DeserializeObject<GameList>(jsonContent);
                        // Matched by exact name; with no match, or when reading or parsing fails,
                        // a bare Game with the title and an empty image URL is built so the window
                        // still opens.
                        LordeTo.Models.Game game = gameList.games.FirstOrDefault(g => g.name == SuccessPageTitle.Text);
                        if (game != null)
                        {
                            OpenAccelerateWindow(game);
                        }
                        else
                        {
                            OpenAccelerateWindow(new LordeTo.Models.Game { name = SuccessPageTitle.Text, imageUrl = string.Empty });
                        }
                    }
                    catch (Exception)
                    {
                        // An unreadable games file is treated like an unlisted game.
                        OpenAccelerateWindow(new LordeTo.Models.Game { name = SuccessPageTitle.Text, imageUrl = string.Empty });
                    }
                    // Returning here means no progress and no request start until both a server
                    // and a node exist.
                    return;
                }

                // Reset on every start from the button.
                _progressStartTime = DateTime.Now;

                // The button text changes to a percentage and the state to Accelerating; while in
                // that state a second click lands in the stop branch and is refused with a
                // warning.
                AccelerateButton.Content = "0%";
                GlobalData.Instance.AccelerationState = AccelerationState.Accelerating;
                // The progress bar is a named Border inside the button's template, so it is found
                // through Template.FindName and may be null.
                var progressBar = AccelerateButton.Template.FindName("progressBar", AccelerateButton) as System.Windows.Controls.Border;
                if (progressBar != null)
                {
                    // Passing null removes any running width animation, because an active
                    // animation would otherwise keep overriding the local Width set to 0 next.
                    progressBar.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null); // 移除动画
                    progressBar.Width = 0; // 重置宽度
                }
                // 停止之前的计时器
                if (_progressBackgroundTimer != null)
                {
                    // Disposing the old timer before InitializeProgressTimer keeps two progress
                    // timers from running at once after a repeated start.
                    _progressBackgroundTimer.Dispose();
                    _progressBackgroundTimer = null;
                }
                InitializeProgressTimer();

                string phoneNumber = GlobalData.Instance.UserPhoneNumber;
                // With no phone number, neither the reorder nor the start request happens,
                // although the button still shows progress.
                if (!string.IsNullOrEmpty(phoneNumber))
                {
                    try
                    {
                        // 使用动态对象保存原始JSON结构并直接修改
                        string jsonContent = ConfigManager.ReadGamesJson();
                        // Parsed as dynamic (a JObject) so servers and settings are carried across
                        // without a typed model; only games is bound to the Game class.
                        var jsonObject = JsonConvert.DeserializeObject<dynamic>(jsonContent);
                        var gameList = new GameList();

                        // 加载服务器结构 - 安全复制
                        if (jsonObject.servers != null)
                        {
                            // ToObject builds a new list from the servers array.
                            gameList.servers = jsonObject.servers.ToObject<List<dynamic>>();
                        }

                        gameList.settings = jsonObject.settings;

                        // 处理游戏数据结构 - 安全复制
                        if (jsonObject.games != null)
                        {
                            gameList.games = jsonObject.games.ToObject<List<LordeTo.Models.Game>>();
                            // Example: games [A, B, C] with title C give index 2, so C is removed
                            // and reinserted at 0, giving [C, A, B]; when the title is absent
                            // nothing is written or reloaded.
                            int currentGameIndex = gameList.games.FindIndex(g => g.name == SuccessPageTitle.Text);
                            if (currentGameIndex != -1)
                            {
                                // 提取并前置目标游戏
                                LordeTo.Models.Game currentGame = gameList.games[currentGameIndex];
                                gameList.games.RemoveAt(currentGameIndex);
                                gameList.games.Insert(0, currentGame);

                                // 序列化并写入数据
                                string updatedJson = JsonConvert.SerializeObject(gameList, Formatting.Indented);
                                // The reordered list replaces the games file, and then LoadGames
                                // and SwitchToPage(1, false) are called to refresh the view.
                                ConfigManager.WriteGamesJson(updatedJson);

                                // 刷新界面
                                LoadGames();
                                SwitchToPage(1, false);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Encoding.ASCII turns any non-ASCII character into '?'.
                    byte[] phoneBytes = Encoding.ASCII.GetBytes(phoneNumber);

                    // Example: node N1, game G and server S give "N1@G(S)".
                    string message = GlobalData.Instance.CurrentNodeName + "@" + GlobalData.Instance.CurrentGameName + "(" + GlobalData.Instance.CurrentServerName + ")";
                      // A node whose name contains "独享" sends only the node name under another
                      // request code; any other node sends the composed message, and both pass the
                      // phone bytes.
                      if(GlobalData.Instance.CurrentNodeName.Contains("独享"))
                        DllApi.SendRequest(3001, 8876, 8, 0, GlobalData.Instance.CurrentNodeName, phoneBytes);
                    else
                        DllApi.SendRequest(3001, 8876, 5, 0, message, phoneBytes);
                }
            }
            else
            {
                // 检查当前加速状态
                if (GlobalData.Instance.AccelerationState == AccelerationState.Accelerating)
                {
                    // 正在加速中，阻止用户停止加速
                    Toast.Show(ToastType.Warning, "正在加速中，请稍后");
                    // Returning leaves the button text and progress untouched until the state
                    // moves on from Accelerating.
                    return;
                }

                // 如果按钮显示"停止加速"，则设置AccelerationState为NotStarted
                if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
                {
                    // 停止加速状态监控定时器
                    if (GlobalData.Instance.AccelerationTimer != null)
                    {
                        // Stopped and then cleared, so this null check skips it on a later stop.
                        GlobalData.Instance.AccelerationTimer.Stop();
                        GlobalData.Instance.AccelerationTimer = null;
                    }

                    // AccelerateTimer is a separate singleton from GlobalData.AccelerationTimer,
                    // and both are stopped.
                    AccelerateTimer.Instance.Stop();

                    // Restoring "开始加速" lets the next click take the start branch.
                    AccelerateButton.Content = "开始加速";
                    GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                    GlobalData.Instance.IsAccelerationActive = false;

                    // 停止加速动画
                    SetAnimationState(false);

                    // 重置延迟显示 - 将DelayLabel Text属性赋值为0ms
                    var delayLabel = this.FindName("DelayLabel") as System.Windows.Controls.TextBlock;
                    if (delayLabel != null)
                    {
                        delayLabel.Text = "0ms";
                    }
                    // 重置实时速度显示
                    var trafficLabel = this.FindName("TrafficLabel") as System.Windows.Controls.TextBlock;
                    if (trafficLabel != null)
                    {
                        trafficLabel.Text = "0KB";
                    }

                    // 恢复底部游戏卡片按钮状态 - 将所有"正在加速"按钮重置为"立即加速"
                    var gameCardsPanel = this.FindName("GameCardsPanel") as System.Windows.Controls.WrapPanel;
                    // Walks Border, Grid, Border, StackPanel, Button in each game card and
                    // relabels every button found at that depth, not only the one that was
                    // accelerating.
                    if (gameCardsPanel != null)
                    {
                        foreach (var child in gameCardsPanel.Children)
                        {
                            if (child is System.Windows.Controls.Border card)
                            {
                                if (card.Child is Grid grid)
                                {
                                    // 检查网格中的所有子元素
                                    foreach (var element in grid.Children)
                                    {
                                        if (element is Border hoverOverlay)
                                        {
                                            if (hoverOverlay.Child is System.Windows.Controls.StackPanel content)
                                            {
                                                // 检查内容面板中的所有子元素
                                                foreach (var item in content.Children)
                                                {
                                                    if (item is System.Windows.Controls.Button btn)
                                                    {
                                                        btn.Content = "立即加速";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The same template lookup and animation removal as on start, so the bar is
                    // empty after stopping.
                    var progressBar = AccelerateButton.Template.FindName("progressBar", AccelerateButton) as System.Windows.Controls.Border;
                    if (progressBar != null)
                    {
                        progressBar.BeginAnimation(System.Windows.FrameworkElement.WidthProperty, null); // 移除动画
                        progressBar.Width = 0; // 重置宽度
                    }

                    // Called last, after the UI has been reset.
                    AccelerationStopHandler.StopAcceleration();
                }
            }
        }

        /// <summary>
        /// Wraps each (title, url) pair as a link item of type "url" and passes the list to the
        /// other overload.
        /// </summary>
        public void UpdateGameLinks(List<(string, string)> links)
        {
            UpdateGameLinks(links.Select(link => new GameLinkItem
            {
                Title = link.Item1,
                Url = link.Item2,
                Type = "url"
            }).ToList());
        }

        /// <summary>
        /// Null becomes an empty list, which just clears the panels; _currentGameLinks keeps the
        /// full list for the drawer, while at most eight items are placed in the rows.
        /// </summary>
        public void UpdateGameLinks(List<GameLinkItem> links)
        {
            _currentGameLinks = links ?? new List<GameLinkItem>();
            // 清空现有链接
            GameLinksPanel1.Children.Clear();
            GameLinksPanel2.Children.Clear();
            GameLinksMorePanel.Children.Clear();
            // Closes any drawer left open, since its items came from the previous list.
            HideGameLinksMorePanel(false);
            GameLinksPanel1.Visibility = System.Windows.Visibility.Visible;
            GameLinksPanel2.Visibility = System.Windows.Visibility.Visible;

            var totalLinkCount = _currentGameLinks.Count;
            var visibleLinks = _currentGameLinks.Take(8).ToList();
            // With more than eight links the eighth slot becomes a "more" item showing the total,
            // so 11 links show seven links plus "更多(11)"; exactly eight links show all eight.
            if (totalLinkCount > 8 && visibleLinks.Count == 8)
            {
                visibleLinks[7] = new GameLinkItem
                {
                    Title = $"更多({totalLinkCount})",
                    Type = "more",
                    IconId = 25
                };
            }

            // Rounds up so the first row gets the extra item: 7 items give 4 and 3, 8 give 4 and
            // 4, and 1 gives 1 and 0.
            var firstRowCount = (visibleLinks.Count + 1) / 2; // 上下两行均匀分布

            for (int i = 0; i < visibleLinks.Count; i++)
            {
                // The first item of each row gets no top margin and later items get 9.
                bool isFirstInRow = i == 0 || i == firstRowCount;
                var link = visibleLinks[i];

                var linkElement = CreateGameLinkElement(link, new Thickness(0, isFirstInRow ? 0 : 9, 0, 0));

                // 添加到对应的面板
                if (i < firstRowCount)
                {
                    GameLinksPanel1.Children.Add(linkElement); // 第一行
                }
                else
                {
                    GameLinksPanel2.Children.Add(linkElement); // 第二行
                }
            }
        }

        /// <summary>
        /// Builds one clickable link row: an icon or a bullet placeholder followed by the title,
        /// with hover colours and a click action.
        /// </summary>
        private StackPanel CreateGameLinkElement(GameLinkItem link, Thickness margin)
        {
            // 创建水平堆叠面板
            var stackPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = margin,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                MinHeight = 22
            };

            FrameworkElement iconElement;
            // The normal and highlighted icons are fetched once here; a null normal icon falls
            // back to a grey bullet TextBlock.
            var iconImage = LordeTo.Converters.ToolIconConverter.GetIcon(link.IconId, false);
            var highlightedIconImage = LordeTo.Converters.ToolIconConverter.GetIcon(link.IconId, true);
            if (iconImage != null)
            {
                iconElement = new System.Windows.Controls.Image
                {
                    Source = iconImage,
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(0, 0, 18, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            else
            {
                iconElement = new TextBlock
                {
                    Text = "•",
                    FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666")),
                    Width = 20,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 18, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            var textBlock = new TextBlock
            {
                Text = link.Title,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666")),
                VerticalAlignment = VerticalAlignment.Center
            };

            // Hover colours the text and placeholder yellow, or swaps in the highlighted icon when
            // one exists; MouseLeave undoes each change.
            stackPanel.MouseEnter += (s, e) =>
            {
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
                if (iconElement is TextBlock placeholder)
                {
                    placeholder.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
                }
                else if (iconElement is System.Windows.Controls.Image image && highlightedIconImage != null)
                {
                    image.Source = highlightedIconImage;
                }
            };

            stackPanel.MouseLeave += (s, e) =>
            {
                textBlock.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                if (iconElement is TextBlock placeholder)
                {
                    placeholder.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                }
                else if (iconElement is System.Windows.Controls.Image image)
                {
                    image.Source = iconImage;
                }
            };

            stackPanel.MouseLeftButtonDown += (s, e) =>
            {
                // A "more" item is matched case-insensitively, with a null type treated as empty;
                // it only toggles the drawer and is marked handled, so it needs no login.
                if ((link.Type ?? string.Empty).Equals("more", System.StringComparison.OrdinalIgnoreCase))
                {
                    e.Handled = true;
                    ToggleGameLinksMorePanel();
                    return;
                }
                if (!GlobalData.Instance.IsLoggedIn)
                {
                    // 显示登录窗口
                    LoginWindow loginWindow = new LoginWindow();
                    loginWindow.Owner = this;
                    // 显示遮罩层
                    MaskLayer.Visibility = Visibility.Visible;

                    // The mask is hidden whether or not the dialog returns true, and the link does
                    // not run, so a second click is needed after login.
                    var result = loginWindow.ShowDialog();
                    if (result == true)
                    {
                        // 隐藏遮罩层
                        MaskLayer.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // 如果用户关闭了登录窗口，隐藏遮罩层
                        MaskLayer.Visibility = Visibility.Collapsed;
                    }
                    return;
                }
                else
                {
                    // The drawer is closed before the link runs, whether the click came from the
                    // drawer or from the main rows.
                    HideGameLinksMorePanel(true);
                    ExecuteGameLink(link);
                }
            };

            // 将文本添加到堆叠面板
            stackPanel.Children.Add(iconElement);
            stackPanel.Children.Add(textBlock);

            return stackPanel;
        }

        /// <summary>
        /// The host's visibility serves as the open or closed state.
        /// </summary>
        private void ToggleGameLinksMorePanel()
        {
            if (GameLinksMorePanelHost.Visibility == Visibility.Visible)
            {
                HideGameLinksMorePanel(true);
                return;
            }
            ShowGameLinksMorePanel();
        }

        private void ShowGameLinksMorePanel()
        {
            // Rebuilt from the full stored list on each opening, so it holds the links past the
            // eighth and never the "more" item.
            GameLinksMorePanel.Children.Clear();
            for (int i = 0; i < _currentGameLinks.Count; i++)
            {
                var moreLinkElement = CreateGameLinkElement(_currentGameLinks[i], new Thickness(0, 0, 12, 10));
                // A fixed width of 228 lines the items up in the drawer.
                moreLinkElement.Width = 228;
                GameLinksMorePanel.Children.Add(moreLinkElement);
            }
            GameLinksMorePanelHost.Visibility = Visibility.Visible;
            GameLinksMoreDrawerOverlay.Visibility = Visibility.Visible;
            // Clearing the animation before setting Y to 260 restarts the slide from below even
            // when an earlier slide is midway; the panel then rises to 0 over 180 ms with an
            // ease-out curve.
            GameLinksMorePanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            GameLinksMorePanelTransform.Y = 260;
            GameLinksMorePanelTransform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation
            {
                From = 260,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

    }
};
