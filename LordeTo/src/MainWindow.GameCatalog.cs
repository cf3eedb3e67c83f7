/*
 * Drives the game catalog page and the acceleration controls of the main window. The catalog is
 * downloaded once as JSON into _apiGames. It is narrowed into _filteredApiGames by a category tag
 * or a search query, and shown page by page through _displayedApiGames as the user scrolls. Every
 * filter path resets _currentApiPage to 1, clears the shown list and then calls LoadMoreApiGames,
 * so that order must be kept. The rest handles the login-gated timer button, teardown when the
 * window closes, and launching or configuring the game named by SuccessPageTitle. It also runs a
 * seven-second progress display whose animation and background timer both check AccelerationState
 * before switching the accelerate button to a running clock.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.Threading;
using LordeTo;
using LordeTo.Models;

namespace LordeTo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Appends the next page of _filteredApiGames to the shown list. _currentApiPage holds the
        /// 1-based number of the page still to be loaded, not the last page shown.
        /// </summary>
        private void LoadMoreApiGames()
        {
            // The flag keeps a nested call made while the list is being replaced from loading the
            // same page twice. A null _apiGames means the catalog has not been loaded yet.
            if (_isLoadingMore || _apiGames == null) return;
            _isLoadingMore = true;

            // If API_GAMES_PER_PAGE were 20, page 3 gives skip = (3 - 1) * 20 = 40, so games 40 to
            // 59 of the filtered list are taken.
            int skip = (_currentApiPage - 1) * API_GAMES_PER_PAGE;
            var nextGames = _filteredApiGames.Skip(skip).Take(API_GAMES_PER_PAGE).ToList();
            // Once skip passes the end of the filtered list, Take yields nothing and the page
            // number stops advancing, so scrolling to the bottom then adds nothing.
            if (nextGames.Any())
            {
                _displayedApiGames.AddRange(nextGames);
                // 强制刷新 ItemsSource
                ApiGamesList.ItemsSource = null;
                // Setting the same collection back after null makes the list control rebuild its
                // items from it, which is how the appended games become visible.
                ApiGamesList.ItemsSource = _displayedApiGames;
                // The page number advances only after a page was actually added.
                _currentApiPage++;
            }
            
            // Cleared on both paths, including when no games were left to add.
            _isLoadingMore = false;
        }
        
        /// <summary>
        /// Downloads the whole catalog synchronously on the calling thread, keeps only games whose
        /// cd equals _currentCategory, and shows the first page. Any failure leaves both lists
        /// empty rather than null, so later filtering and paging work on an empty set.
        /// </summary>
        private void LoadApiGames()
        {
            
            try
            {
                // With the proxy turned off, the request goes out directly whatever the system
                // proxy settings are. The handler and the client are both disposed when the block
                // ends.
                using (var httpClientHandler = new HttpClientHandler
                {
                    UseProxy = false, // 禁用系统代理
                    Proxy = null
                })
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    // Result blocks until the response arrives. A network or HTTP failure surfaces
                    // here as an exception and is handled by the catch below.
                    string json = httpClient.GetStringAsync("http://api.gamecatalog.example/all_game/data1.js").Result;
                    // A JSON literal null gives null here. The Where on the next line then throws,
                    // and the catch resets both lists.
                    _apiGames = JsonConvert.DeserializeObject<List<ApiGame>>(json);
                    
                    // 初始化过滤后的游戏列表（按当前分类，初始为热门游戏，cd=1）
                    _filteredApiGames = _apiGames.Where(g => g.cd == _currentCategory).ToList();
                    
                    // Shows the first page, assuming _currentApiPage is still 1 at this point.
                    LoadMoreApiGames();
                }
            }
            catch (Exception)
            {
                // 不显示 MessageBox，避免阻塞标题栏显示
                _apiGames = new List<ApiGame>();
                // _displayedApiGames is left as it is here; only the source lists are emptied.
                _filteredApiGames = new List<ApiGame>();
            }
        }

        /// <summary>
        /// Replaces the built-in wheel scrolling with a fixed step of 70 units per event, upward
        /// for a positive Delta and downward otherwise, whatever the size of Delta.
        /// </summary>
        private void ApiGameScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 通过 PreviewMouseWheel 事件强制接管滚轮控制权
            // 显式声明滚动的方向为垂直方向
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null)
            {
                if (e.Delta > 0)
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 70);
                }
                else
                {
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 70);
                }
            }
            // Marking the event handled stops the ScrollViewer's own wheel scrolling, so the
            // offset changes only by the fixed step. This is set even when the sender is not a
            // ScrollViewer.
            e.Handled = true;
        }

        /// <summary>
        /// Loads another page when the bottom of the viewport is within 50 units of the end of the
        /// content.
        /// </summary>
        private void ApiGameScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null) return;
            
            // 只有当滚动位置接近底部时才加载更多游戏
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 50)
            {
                // For example, with extent 2000, viewport 600 and offset 1360, 1960 >= 1950 and a
                // page is loaded. When the content is shorter than the viewport the test is always
                // true, so each extent change triggers another page until the list fills the view
                // or runs out.
                LoadMoreApiGames();
            }
        }

        // 游戏分类按钮点击事件处理方法
        private void GameCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's Tag carries the category code ("1", "2" or "3"). It must be
            // non-null, or the ToString call below throws.
            var button = sender as Button;
            if (button == null) return;
            
            // 重置所有按钮样式
            HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            // All three buttons go back to the default style first, so exactly the clicked one
            // ends up highlighted.
            HotGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            AllGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            FreeGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            // 设置当前选中按钮样式
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
            // Only the clicked sender is highlighted. The button styles are not derived from
            // _currentCategory here, unlike in UpdateCategoryButtonStyles.
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23"));
            
            // 更新当前分类（"1"、"2"或"3"）
            _currentCategory = button.Tag.ToString();
            
            // 清除搜索关键词，避免干扰分类筛选
            SearchText = string.Empty;
            
            // 重置页码并滚动到顶部
            _currentApiPage = 1;
            // The search text is cleared before filtering, so FilterGamesByCategory takes its
            // category branch instead of the search branch.
            _displayedApiGames.Clear();
            
            // 滚动到顶部
            if (ApiGamesScrollViewer != null)
            {
                // Returns the list to the top so that the first page of the new category is the
                // one in view.
                ApiGamesScrollViewer.ScrollToVerticalOffset(0);
            }
            
            // 根据分类过滤游戏
            FilterGamesByCategory();
        }

        // 根据分类过滤游戏方法
        private void FilterGamesByCategory()
        {
            // Builds _filteredApiGames and shows its first page. A non-blank SearchText takes
            // priority and searches the whole catalog, ignoring _currentCategory.
            if (_apiGames == null) return;

            // 如果有搜索关键词，优先按照搜索关键词进行过滤
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Both the query and the fields are lowercased with the current culture, which
                // makes the match case-insensitive. For example, "Ab" matches a d of "xaby".
                var searchQuery = SearchText.ToLower();
                // A game matches when its d or its cate contains the query as a substring. Null
                // fields are skipped rather than causing an exception.
                _filteredApiGames = _apiGames.Where(g => 
                    (g.d != null && g.d.ToLower().Contains(searchQuery)) ||
                    (g.cate != null && g.cate.ToLower().Contains(searchQuery))
                ).ToList();
            }
            else
            {
                // 只按分类过滤（"1"=热门游戏，"2"=全部游戏，"3"=免费游戏）
                _filteredApiGames = _apiGames.Where(g => g.cd == _currentCategory).ToList();
            }
            
            // Paging restarts at page 1 with an empty shown list, so LoadMoreApiGames takes the
            // first slice of the new filter.
            _currentApiPage = 1;
            _displayedApiGames.Clear();
            LoadMoreApiGames();
        }

        // SearchButton_Click事件处理程序方法
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the tab at index 1 and forces category "2" with matching button styles
            // before searching. A blank query therefore shows category "2".
            MainTabControl.SelectedIndex = 1;
            _currentCategory = "2"; // 设置为"全部游戏"分类
            UpdateCategoryButtonStyles(); // 更新按钮样式
            PerformSearch();
        }

        // GameSearchBox_KeyDown事件处理程序方法
        private void GameSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the search box runs the same sequence as the search button.
            if (e.Key == Key.Return)
            {
                MainTabControl.SelectedIndex = 1;
                _currentCategory = "2"; // 设置为"全部游戏"分类
                UpdateCategoryButtonStyles(); // 更新按钮样式
                PerformSearch();
            }
        }

        // 更新按钮样式方法
        private void UpdateCategoryButtonStyles()
        {
            // 重置所有按钮样式
            HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            HotGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            AllGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            FreeGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            
            // 根据当前分类设置对应按钮的样式
            switch (_currentCategory)
            {
                // The highlighted button gets a white foreground here.
                case "1":
                    HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    HotGamesButton.Foreground = Brushes.White;
                    break;
                case "2":
                    AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    AllGamesButton.Foreground = Brushes.White;
                    break;
                case "3":
                    FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    FreeGamesButton.Foreground = Brushes.White;
                    break;
            }
        }

        // PerformSearch方法
        private void PerformSearch()
        {
            // 如果关键词为空，恢复显示当前分类下的所有游戏
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                // A blank query falls back to the category filter, which does its own null check
                // on _apiGames.
                FilterGamesByCategory();
                return;
            }
            
            if (_apiGames == null) return;

            // Uses the same case-insensitive match on d and cate as the search branch of
            // FilterGamesByCategory.
            var searchQuery = SearchText.ToLower();
            _filteredApiGames = _apiGames.Where(g => 
                (g.d != null && g.d.ToLower().Contains(searchQuery)) ||
                (g.cate != null && g.cate.ToLower().Contains(searchQuery))
            ).ToList();
            
            // Resets paging so the first page of results replaces whatever was shown.
            _currentApiPage = 1;
            _displayedApiGames.Clear();
            LoadMoreApiGames();
        }


        // 计时按键点击逻辑
        private void StartTimerButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查是否已登录
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 未登录，打开登录窗口
                var loginWindow = new LoginWindow();
                // When the user is not logged in, the click only opens the login dialog. Whatever
                // the outcome, the method returns, so that click never starts or stops the timer.
                loginWindow.Owner = this;
                
                MaskLayer.Visibility = Visibility.Visible;
                // The mask stays visible while the modal dialog blocks, and it is collapsed on
                // both outcomes.
                var result = loginWindow.ShowDialog();
                // After a successful login the button's text and colours are set from
                // IsTimerRunning, so the text matches the timer state that the check further down
                // reads.
                if (result == true)
                {
                    // 登录成功后，更新按钮状态
                    if (GlobalData.Instance.IsTimerRunning)
                    {
                        StartTimerButton.Content = "停止计时";
                        StartTimerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8595E"));
                        StartTimerButton.Foreground = Brushes.White;
                    }
                    else
                    {
                        StartTimerButton.Content = "开始计时";
                        StartTimerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                        StartTimerButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23"));
                    }
                    
                    
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                else
                {
                   
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }
            
            // The button's current text serves as the state. The start text means the timer is
            // stopped, and any other text goes to the stop branch.
            if (StartTimerButton.Content.ToString() == "开始计时")
            {
                // 启动计时
                // 检查剩余秒数
                if (GlobalData.Instance.UserInfo != null && !string.IsNullOrEmpty(GlobalData.Instance.UserInfo.DkTime))
                {
                    // Only a DkTime that parses to zero or less blocks the start. A null UserInfo,
                    // or an empty or unparsable DkTime, lets the start go ahead.
                    if (int.TryParse(GlobalData.Instance.UserInfo.DkTime, out int remainingSeconds))
                    {
                        if (remainingSeconds <= 0)
                        {
                            // 显示提示消息
                            Toast.Show(ToastType.Warning, "剩余时长为0，请充值");
                            return;
                        }
                    }
                    
                }
                
                // The request below passes 1 as its third argument here and 2 in the stop branch.
                // The phone number falls back to an empty string when UserInfo is null.
                GlobalData.Instance.IsTimerRunning = true; // 乐观认为发送成功

                // 发送开始计时通知
                DllApi.SendRequest(5001, 8876, 1, 0, GlobalData.Instance.UserInfo?.PhoneNumber ?? "", null, -1, null, null, null, null);
                // 禁用按钮防止在处理期间再次点击
                StartTimerButton.IsEnabled = false;
                // The button stays disabled after this click. _buttonTimeoutTimer is started so
                // that its handler can act later.
                _buttonTimeoutTimer.Start();
            }
            else
            {
                // 检查是否正在加速
                if (GlobalData.Instance.IsAccelerationActive)
                {
                    // Stopping while acceleration is active needs confirmation, and any answer
                    // other than Yes leaves the timer running.
                    var result = CustomMessageBox.Show(
                        "当前正在加速游戏，确定要停止计时吗？",
                        "停止计时",
                        CustomMessageBoxButton.YesNo,
                        CustomMessageBoxIcon.Question);
                    
                    if (result != CustomMessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                // 停止计时
                GlobalData.Instance.IsTimerRunning = false; // 乐观认为发送成功
                // 发送停止计时通知
                DllApi.SendRequest(5001, 8876, 2, 0, GlobalData.Instance.UserInfo?.PhoneNumber ?? "", null, -1, null, null, null, null);

                // 禁用按钮防止在处理期间再次点击
                StartTimerButton.IsEnabled = false;
                _buttonTimeoutTimer.Start();
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // With _closeToTray set, the close is cancelled and the window is only hidden, so none
            // of the teardown below runs.
            if (_closeToTray)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // 检查是否有正在加速的游戏，如果有则先停止
                bool isAccelerating = GlobalData.Instance.AccelerationState == AccelerationState.Running || 
                                      GlobalData.Instance.IsAccelerationActive;
                
                // The check counts acceleration as active if AccelerationState is Running or
                // IsAccelerationActive is set.
                if (isAccelerating)
                {
                    try
                    {
                        // 异步执行停止加速操作，不阻塞UI线程
                        Task.Run(async () =>
                        {
                            // The stop runs on the thread pool and is not awaited, so closing goes
                            // on without waiting for it to finish. The surrounding catch only
                            // covers starting the task.
                            await AccelerationStopHandler.StopAcceleration();
                        });
                    }
                    catch (Exception)
                    {
                        // 忽略停止加速时的异常，确保窗口能正常关闭
                    }
                }
                
                if (_notifyIcon != null)
                {
                    // The icon is hidden before it is disposed so that it leaves the notification
                    // area.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                
                // 清理资源
                if (_pipeListener != null)
                {
                    try
                    {
                        // Cleanup failures are swallowed so that the remaining steps still run.
                        // The field is nulled in finally whether or not Dispose threw.
                        _pipeListener.Dispose();
                    }
                    catch (Exception)
                    {
                        // 忽略资源清理时的异常
                    }
                    finally
                    {
                        _pipeListener = null;
                    }
                }
                
                // 清理 PAC 服务
                if (_pacServer != null)
                {
                    try
                    {
                        // Handled the same way as the pipe listener: errors are ignored and the
                        // field is always nulled.
                        _pacServer.Dispose();
                    }
                    catch (Exception)
                    {
                        // 忽略资源清理时的异常
                    }
                    finally
                    {
                        _pacServer = null;
                    }
                }
                
                // 清理图片定时器
                if (_imageTimer != null)
                {
                    // The image timer is only stopped. It is not disposed or nulled.
                    _imageTimer.Stop();
                }
                
                // 清理进度条后台定时器
                if (_progressBackgroundTimer != null)
                {
                    // Disposing here stops further 50 ms progress callbacks from running while the
                    // window shuts down.
                    _progressBackgroundTimer.Dispose();
                    _progressBackgroundTimer = null;
                }
                
                // 关闭C++线程池
                try
                {
                    // This call can hold the UI thread for up to the given wait while the window
                    // closes.
                    DllApi.CloseThreadPool(3000); // 等待最多3秒
                }
                catch (Exception)
                {
                    // 忽略线程池关闭时的异常，继续执行其他清理操作
                }
            }
        }

        

        

        
        // 在游戏卡片点击事件中调用
        private void OpenAccelerateWindow(Game game)
        {
            // Opens the modal acceleration window for the game, centred over this window. The mask
            // is shown first, and ShowDialog blocks until the window closes.
            var accelerateWindow = new AccelerateWindow(game.name, game.imageUrl);
            // 设置当前主窗口为所有者
            accelerateWindow.Owner = this;

            MaskLayer.Visibility = Visibility.Visible;
            
            // 设置为当前窗口的所有者
            accelerateWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            accelerateWindow.ShowDialog();
        }

        /// <summary>
        /// Uses the same login gate as the timer button. A logged-in user gets the acceleration
        /// window for the game whose name is shown in SuccessPageTitle.
        /// </summary>
        private void ServerInfoText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查登录状态
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 未登录，打开登录窗口
                var loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                
                MaskLayer.Visibility = Visibility.Visible;
                var result = loginWindow.ShowDialog();
                if (result == true)
                {
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }
               
            string gameName = SuccessPageTitle.Text;
            if (string.IsNullOrEmpty(gameName)) return;
            try
            {
                // The name must match a games entry exactly. With no match nothing happens. A read
                // or parse error, including a null list, is reported in an error box.
                string json = ConfigManager.ReadGamesJson();
                var gameList = JsonConvert.DeserializeObject<GameList>(json);
                var game = gameList.games.FirstOrDefault(g => g.name == gameName);
                if (game != null)
                {
                    OpenAccelerateWindow(game);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"读取游戏配置失败：\n{ex.Message}",
                    "错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Launches the game whose name is shown in SuccessPageTitle, using the game_path stored in
        /// its node of the games JSON.
        /// </summary>
        private void LaunchGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 检查 SuccessPageTitle 是否已初始化
                string gameName = SuccessPageTitle?.Text ?? "";
                if (string.IsNullOrEmpty(gameName))
                {
                    CustomMessageBox.Show("无法获取当前游戏名称", "启动失败",
                        CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                // 检查是否选择了游戏
                if (gameName == "请选择游戏")
                {
                    CustomMessageBox.Show("请先选择一个游戏", "启动失败",
                        CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                // EnsureGameNode supplies this game's node, and game_path is read from it. A
                // missing key gives an empty path.
                JObject data = ConfigManager.ReadGamesJsonObject();
                JObject node = ConfigManager.EnsureGameNode(data, gameName);
                string gamePath = node["game_path"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(gamePath))
                {
                    // 路径为空，弹出游戏设置窗口让用户设置
                    ConfigManager.WriteGamesJsonObject(data);
                    var settingsWindow = new GamePathSettingsWindow(gameName);
                    settingsWindow.Owner = this;
                    MaskLayer.Visibility = Visibility.Visible;
                    settingsWindow.ShowDialog();
                    MaskLayer.Visibility = Visibility.Collapsed;

                   

                    return;
                }

                // 检查游戏文件是否存在
                if (!GameLaunchCommandHelper.IsProtocolLink(gamePath) && !System.IO.File.Exists(gamePath))
                {
                    CustomMessageBox.Show($"游戏文件不存在：\n{gamePath}\n\n请检查游戏路径设置",
                        "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                    return;
                }
                // 启动游戏
                ProcessStartInfo startInfo = GameLaunchCommandHelper.CreateStartInfo(gamePath, node);
                // GameLaunchCommandHelper builds the start info from the path and the game node.
                // Any failure here or earlier is shown in the error box below.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"启动游戏时出错：\n{ex.Message}",
                    "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        // 游戏设置按钮点击事件
        private void GamePathSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the same title as the launch button. A blank title or the placeholder means no
            // game is selected, and the settings window is not opened.
            string gameName = SuccessPageTitle?.Text ?? "";

            if (string.IsNullOrEmpty(gameName) || gameName == "请选择游戏")
            {
                System.Windows.MessageBox.Show("请先选择一个游戏进行加速", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var settingsWindow = new GamePathSettingsWindow(gameName);
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;
            settingsWindow.ShowDialog();
            MaskLayer.Visibility = Visibility.Collapsed;

        }



        /// <summary>
        /// Starts two progress sources that stay in step. One is a WPF animation that widens the
        /// template's progressBar over 7 seconds; the other is a 50 ms background timer that writes
        /// the percentage text. Only the animation's completion moves the state to Running, so if
        /// progressBar is not found, only the percentage text runs.
        /// </summary>
        private void InitializeProgressTimer()
        {

            // FindName on the template returns null when the template holds no element with that
            // name, and then no animation is created.
            Border progressBar = AccelerateButton?.Template.FindName("progressBar", AccelerateButton) as Border;

            if (progressBar != null)
            {
                // 创建动画，从0%增长到100%，约需要7秒
                DoubleAnimation progressAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = AccelerateButton.ActualWidth,  // 按钮的实际宽度
                    Duration = TimeSpan.FromSeconds(7)  // 7秒
                };

                // 当进度条动画完成时，启动计时器
                progressAnimation.Completed += (s, e) => 
                {
                    // 清理进度条后台定时器
                    _progressBackgroundTimer?.Dispose();
                    // The animation now owns the last step, so the background timer is disposed
                    // first, whatever the state turns out to be.
                    _progressBackgroundTimer = null;
                    
                    // 检查状态是否仍然是 Accelerating
                    if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                    {
                        // 状态已改变，停止当前加速过程
                        return;
                    }
                    
                    // 确保UI显示100%
                    if (AccelerateButton != null)
                    {
                        // Forces the final text, because the background timer's last queued update
                        // may not yet show 100%.
                        AccelerateButton.Content = "100%";
                    }
                    
                    // 延迟200ms让用户看到100%
                    var delayTimer = new System.Windows.Threading.DispatcherTimer();
                    // The delay timer works as a one-shot: its first Tick stops it before doing
                    // anything else.
                    delayTimer.Interval = TimeSpan.FromMilliseconds(200);
                    delayTimer.Tick += (sender, args) =>
                    {
                        delayTimer.Stop();
                        
                        // 再次检查状态，防止在延迟期间被停止
                        if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                        {
                            return;
                        }
                        
                        // 切换到切换加速页面
                        GlobalData.Instance.AccelerationState = AccelerationState.Running;
                        AccelerateButton.Content = "00:00:00";

                        SetAnimationState(true);

                        // 执行ping测试
                        System.Threading.Tasks.Task.Run(() => AccelerateTimer.Instance.ExecutePing());

                        // 启动独立的加速计时器
                        System.Windows.Threading.DispatcherTimer accelerationTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                        accelerationTimer.Interval = TimeSpan.FromMilliseconds(1000);
                        // Elapsed time is recomputed from the wall clock on each tick, so late or
                        // missed ticks do not add up to drift. The hh format shows the hours part
                        // of the TimeSpan, so whole days are not shown.
                        DateTime startTime = DateTime.Now;
                        accelerationTimer.Tick += (sender2, args2) =>
                        {
                            // 计算已过去的时间
                            TimeSpan elapsed = DateTime.Now - startTime;
                            
                            // 更新按钮文字显示（只在值变化时更新）
                            string elapsedString = elapsed.ToString(@"hh\:mm\:ss");
                            // The 1000 ms ticks produce a new string on nearly every tick. The
                            // check still skips a rewrite when two ticks fall within the same
                            // second.
                            if (AccelerateButton.Content?.ToString() != elapsedString)
                            {
                                AccelerateButton.Content = elapsedString;
                                
                                // 遍历 GameCardsPanel 中的所有卡片，更新卡片按钮上的计时文字
                                var gameCardsPanel = this.FindName("GameCardsPanel") as WrapPanel;
                                if (gameCardsPanel != null)
                                {
                                    foreach (var child in gameCardsPanel.Children)
                                    {
                                        var border = child as Border;
                                        if (border != null)
                                        {
                                            var grid = border.Child as Grid;
                                            if (grid != null)
                                            {
                                                foreach (var gridChild in grid.Children)
                                                {
                                                    var innerBorder = gridChild as Border;
                                                    if (innerBorder != null)
                                                    {
                                                        var stackPanel = innerBorder.Child as StackPanel;
                                                        if (stackPanel != null)
                                                        {
                                                            foreach (var stackChild in stackPanel.Children)
                                                            {
                                                                var button = stackChild as Button;
                                                                // Every button found on every card is given the
                                                                // elapsed time, except one that currently reads
                                                                // "停止加速".
                                                                if (button != null && button.Content?.ToString() != "停止加速")
                                                                {
                                                                    button.Content = elapsedString;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        };
                        accelerationTimer.Start();
                        
                        // 保存计时器引用以便后续停止
                        GlobalData.Instance.AccelerationTimer = accelerationTimer;
                    };
                    delayTimer.Start();
                };

                // 开始动画
                progressBar.BeginAnimation(Border.WidthProperty, progressAnimation);
            }

            // 启动背景定时器作为动画的副作用源，确保不受UI阻塞影响
            _progressStartTime = DateTime.Now;
            // _progressStartTime is set just before this because the first callback fires with no
            // delay. The callbacks run on the thread pool every 50 ms.
            _progressBackgroundTimer = new System.Threading.Timer(
                ProgressBackgroundTimer_Tick, 
                null, 
                 0,  // 启动延迟 
                50   // 每50毫秒执行一次 
            );
        }

        // 进度条后台定时器回调方法 - 作为动画的副作用源
        private void ProgressBackgroundTimer_Tick(object state)
        {
            // Runs on a thread-pool thread. It computes the percentage there and hands the text
            // update to the UI dispatcher.
            try
            {
                // 检查状态是否仍然是 Accelerating
                if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                {
                    // 状态已改变，退出
                    return;
                }

                // 计算进度百分比
                TimeSpan elapsed = DateTime.Now - _progressStartTime;
                // Must match the 7-second animation duration so that the text and the bar reach
                // 100% together.
                TimeSpan totalDuration = TimeSpan.FromSeconds(7);
                // For example, 3500 ms gives 50, and 4890 ms gives 69.857, which the int cast
                // truncates to 69. At 7300 ms the ratio is 104.3, which Min caps at 100.
                int progressPercentage =(int)Math.Min((elapsed.TotalMilliseconds / totalDuration.TotalMilliseconds) * 100, 100);
                
                // 在UI线程更新百分比显示
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 再次检查状态，防止异步调用期间状态被改变
                    if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                    {
                        return;
                    }
                    
                    if (AccelerateButton != null)
                    {
                        string currentContent = AccelerateButton.Content?.ToString();
                        string newContent = $"{progressPercentage}%";
                        
                        // 只在数字变化时更新，避免干扰动画
                        if (currentContent != newContent)
                        {
                            AccelerateButton.Content = newContent;
                        }
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
                
                // 如果达到100%，停止定时器 - 这将确保即使动画被阻塞，进度条也会达到100%
                if (progressPercentage >= 100)
                {
                    // Once the elapsed time reaches the full duration, the timer disposes itself
                    // from its own callback, and the text stays at the last percentage written.
                    _progressBackgroundTimer?.Dispose();
                    _progressBackgroundTimer = null;
                }
            }
            catch (Exception)
            {
                // 忽略定时器异常
            }
        }

    }
}
