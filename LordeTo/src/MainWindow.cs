/*
 * Holds the game-library side of the main window. It builds the "add game" card, connects to the
 * TCP server with a fallback address and starts the background services, and pages the game cards
 * with the wheel or diamond buttons. It also routes the recharge and command buttons through a
 * login gate, and adds a clicked online game to the top of games.json. The page count always
 * includes one extra card for "add game", and SwitchToPage, UpdateGameCards and UpdatePageButtons
 * all read the shared currentPage field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using LordeTo.Models;
using System.Windows.Controls.Primitives;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Management;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Exception = System.Exception;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace LordeTo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the trailing "add game" card that the page count reserves a slot for. Clicking it
        /// jumps to tab index 1, and the hover handlers change its scale, shadow, background and
        /// text colour, which the leave handler restores.
        /// </summary>
        private Border CreateAddGameCard()
        {
            var card = new Border
            {
                Style = (Style)FindResource("GameCardStyle"),
                Background = new SolidColorBrush(Color.FromArgb(80, 45, 50, 60)),
                Cursor = Cursors.Hand
            };

            // 添加缩放动画的Transform
            card.RenderTransform = new ScaleTransform(1, 1);
            // The hover animation targets ScaleX and ScaleY on this transform, and the centered
            // origin makes the 1.05 scale grow evenly on all sides instead of from the top-left
            // corner.
            card.RenderTransformOrigin = new Point(0.5, 0.5);

            var grid = new Grid();

            var innerStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var plusText = new TextBlock
            {
                Text = "+",
                FontSize = 48,
                Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var addText = new TextBlock
            {
                Text = "添加游戏",
                FontSize = 20,
                Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            innerStack.Children.Add(plusText);
            innerStack.Children.Add(addText);

            grid.Children.Add(innerStack);
            card.Child = grid;

            // 添加点击事件
            card.MouseLeftButtonDown += (s, e) =>
            {
                // The tab switch is queued on the dispatcher, so it runs after the current
                // mouse-down handler has returned rather than inside it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If no element named MainTabControl exists, the click does nothing.
                    var tabControl = FindName("MainTabControl") as TabControl;
                    if (tabControl != null)
                    {
                        // Index 0 is the card view that ApiGame_PreviewMouseLeftButtonDown returns
                        // to, so index 1 is the next tab.
                        tabControl.SelectedIndex = 1;
                    }
                }));
            };

            // 添加鼠标悬停效果
            card.MouseEnter += (s, e) =>
            {
                // Only To is set, so the animation starts from the current scale. Leaving halfway
                // through a grow reverses smoothly from that point instead of jumping.
                var scaleAnimation = new DoubleAnimation
                {
                    To = 1.05,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

                // The shadow exists only while the pointer is over the card, because MouseLeave
                // sets Effect back to null.
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    BlurRadius = 20,
                    ShadowDepth = 10,
                    Opacity = 0.5
                };

                // Keeps the same alpha of 80 as the resting brush and only lightens the RGB from
                // 45,50,60 to 55,60,70.
                card.Background = new SolidColorBrush(Color.FromArgb(80, 55, 60, 70));

                // 文字变为金黄色
                plusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                addText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7));
            };

            card.MouseLeave += (s, e) =>
            {
                var scaleAnimation = new DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);

                card.Effect = null;
                // These values must match the ones used at construction. Changing the resting
                // colours means editing both places.
                card.Background = new SolidColorBrush(Color.FromArgb(80, 45, 50, 60));

                // 文字恢复为白色
                plusText.Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
                addText.Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
            };

            return card;
        }

        /// <summary>
        /// Tries the primary address first and the backup only if the primary start returns false.
        /// On success it starts the thread pool, downloads and serves the PAC file, registers the
        /// reconnection callback and schedules the auto-login check. If both fail, it shows an
        /// error and ends the process. The method contains no await, so it runs synchronously
        /// despite the async modifier.
        /// </summary>
        private async void StartTcpConnection(object sender, RoutedEventArgs e)
        {
            // 连接到TCP服务器
            int serverPort = SERVER_PORT;
            bool async = ASYNC_CONNECT;
            bool smartConfig = SMART_CONFIG;
            
            // 首先尝试主服务器
            bool result = DllApi.TcpClientStart(
                SERVER_ADDRESS, serverPort, async,
                _tcpClientHandler.OnReceiveCallback,
                _tcpClientHandler.OnCloseCallback,
                _tcpClientHandler.OnConnectCallback,
                smartConfig
            );

            // A false result from the first start is the only trigger for the backup address; the
            // same port, mode and callbacks are reused.
            if (!result)
            {
                // 如果主服务器连接失败，尝试备用服务器
                result = DllApi.TcpClientStart(
                    BACKUP_SERVER_ADDRESS, serverPort, async,
                    _tcpClientHandler.OnReceiveCallback,
                    _tcpClientHandler.OnCloseCallback,
                    _tcpClientHandler.OnConnectCallback,
                    smartConfig
                );
            }

            if (result)
            {
                StartThreadPool();
                
                DownloadPacFile();
                StartPacServer();

                // The delegate is kept in a field so it stays referenced while native code holds
                // its function pointer. A delegate that only lives in a local could be
                // garbage-collected, leaving the native side calling freed code.
                _heartbeatCallback = new DllApi.OnReconnectionDelegate(HeartbeatCallback);
                IntPtr funcPtr = Marshal.GetFunctionPointerForDelegate(_heartbeatCallback);
                // The native call takes the address as an int, so the pointer has to fit in 32
                // bits. IntPtr.ToInt32 throws OverflowException when it does not.
                int functionAddress = funcPtr.ToInt32();
                DllApi.Echs_TcpClient_ReConnection(30, functionAddress);

                // No Interval is set, so the timer uses its default of zero and ticks on the next
                // dispatcher pass. Stopping it inside the first tick makes CheckAutoLogin run
                // exactly once, after this method has returned.
                DispatcherTimer autoLoginTimer = new DispatcherTimer();
                autoLoginTimer.Tick += (s, args) =>
                {
                    autoLoginTimer.Stop();
                    CheckAutoLogin();
                };
                autoLoginTimer.Start();
            }
            else
            {
                // 两个服务器都连接失败
                CustomMessageBox.Show(
                    "连接服务器失败，程序将退出",
                    "连接错误",
                    CustomMessageBoxButton.OK,
                    CustomMessageBoxIcon.Error
                );
                // Kill ends the process at once, so no Closing or Closed handlers of this window
                // run.
                Process.GetCurrentProcess().Kill();
            }
        }


        /// <summary>
        /// Called from native code through the pointer registered in StartTcpConnection. The status
        /// argument is ignored, and a request carrying the phone number is sent only when a number
        /// is set.
        /// </summary>
        private void HeartbeatCallback(int status)
        {
            if (GlobalData.Instance.UserPhoneNumber != null)
            {
                // Encoding.ASCII replaces any non-ASCII character with '?', so the number is
                // expected to be plain digits.
                byte[] phoneBytes = System.Text.Encoding.ASCII.GetBytes(GlobalData.Instance.UserPhoneNumber);
                DllApi.SendRequest(9001, 8876, 1, 0, "", phoneBytes, -1);
            }
        }



        private void StartThreadPool()
        {
            DllApi.StartThreadPool(null, null, null, null);
        }

        /// <summary>
        /// Wheel paging uses the same page math as SwitchToPage. For example, if GAMES_PER_PAGE
        /// were 8, then 15 games give 16 cards and 2 pages, while 16 games give 17 cards and 3
        /// pages.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            int gameCount = _games?.Count ?? 0;
            int totalCards = gameCount + 1;  // 游戏数量加上"添加游戏卡片"
            int totalPages = (int)Math.Ceiling(totalCards / (double)GAMES_PER_PAGE);

            // 如果只有一页，禁用滚轮翻页
            if (totalPages <= 1)
            {
                // Marking the event handled even on a single page stops the ScrollViewer from
                // scrolling its content. Every path ends handled, so the wheel only ever changes
                // pages.
                e.Handled = true;
                return;
            }

            // A positive Delta means the wheel moved up, which goes to the previous page with the
            // slide-from-left animation. The bounds checks make scrolling past the first or last
            // page a no-op.
            if (e.Delta > 0) // 向上滚动
            {
                if (currentPage > 1)
                {
                    SwitchToPage(currentPage - 1, false);
                }
            }
            else // 向下滚动
            {
                if (currentPage < totalPages)
                {
                    SwitchToPage(currentPage + 1, true);
                }
            }
            e.Handled = true;
        }

        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the int page number set in UpdatePageButtons. It is turned back into
            // an int through ToString and TryParse, and a Tag that does not parse is ignored.
            if (sender is Button button && int.TryParse(button.Tag.ToString(), out int targetPage))
            {
                bool slideFromRight = targetPage > currentPage;
                SwitchToPage(targetPage, slideFromRight);
            }
        }



        /// <summary>
        /// Clicking the current page or an out-of-range page returns before anything animates.
        /// Otherwise the slide storyboard starts on the panel, and then the page's cards and the
        /// button highlight are rebuilt.
        /// </summary>
        private void SwitchToPage(int newPage, bool slideFromRight)
        {
            if (newPage == currentPage) return;

            // 计算总页数
            int gameCount = _games?.Count ?? 0;
            int totalCards = gameCount + 1;
            int totalPages = (int)Math.Ceiling(totalCards / (double)GAMES_PER_PAGE);
            // totalCards is at least 1, so this only clamps if the formula changes.
            if (totalPages == 0) totalPages = 1;

            if (newPage < 1 || newPage > totalPages) return;

            var wrapPanel = FindName("GameCardsPanel") as WrapPanel;
            if (wrapPanel == null) return;

            var animation = slideFromRight ? slideInFromRight : slideInFromLeft;
            animation.Begin(wrapPanel);

            // currentPage must be updated before the two refresh calls, because both read it to
            // choose which cards to show and which button to highlight.
            currentPage = newPage;
            UpdateGameCards();
            UpdatePageButtons();
        }

        /// <summary>
        /// Discards all page buttons and recreates one per page on every call, colouring the
        /// current page gold. This keeps the button count in step after games are added or removed.
        /// </summary>
        private void UpdatePageButtons()
        {
            var container = FindName("PageButtonContainer") as StackPanel;
            if (container == null) return;

            container.Children.Clear();

            // 计算总页数
            int gameCount = _games?.Count ?? 0;
            int totalCards = gameCount + 1;
            int totalPages = (int)Math.Ceiling(totalCards / (double)GAMES_PER_PAGE);
            if (totalPages == 0) totalPages = 1;

            // 创建所有页码按钮
            for (int i = 1; i <= totalPages; i++)
            {
                var pageButton = new Button
                {
                    Style = (Style)FindResource("DiamondPageButtonStyle"),
                    Tag = i
                };

                pageButton.Click += PageButton_Click;

                // 设置当前页的背景色
                if (i == currentPage)
                {
                    pageButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107")); // 金黄色
                }
                else
                {
                    pageButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740")); // 背景颜色
                }

                container.Children.Add(pageButton);
            }
        }

        /// <summary>
        /// With MinimizeToTray on, the close button only minimizes the window but sets _isClosing
        /// to true. That separates this case from the minimize button, which sets it to false.
        /// Without the tray option, _closeToTray is cleared before the real Close.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalData.Instance.MinimizeToTray)
            {
                _isClosing = true;
                WindowState = WindowState.Minimized;
            }
            else
            {
                _closeToTray = false;
                Close();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = false;
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// When not logged in, the login dialog is shown under the mask and the method returns
        /// whether or not login succeeded. The recharge window therefore opens only on a later
        /// click.
        /// </summary>
        private void RechargeButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查是否已登录
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 打开登录界面
                LoginWindow loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                MaskLayer.Visibility = Visibility.Visible;
                bool? loginResult = loginWindow.ShowDialog();

                if (loginResult != true)
                {
                    MaskLayer.Visibility = Visibility.Collapsed; // 取消登录则隐藏蒙版
                    return;
                }
                else
                    MaskLayer.Visibility = Visibility.Collapsed;
                return;
            }

            RechargeWindow rechargeWindow = new RechargeWindow(this, false);
            MaskLayer.Visibility = Visibility.Visible;

            // 保存订阅方法的引用
            EventHandler<TcpClientHandler.RechargePriceConfig> handler = null;
            // The handler removes itself on the first price update, so the window receives at most
            // one config from this subscription.
            handler = (s, config) => {
                TcpClientHandler.OnPriceConfigUpdated -= handler;
                rechargeWindow.OnPriceConfigUpdated(s, config);
            };

            // Subscribing has to happen before ShowDialog, because ShowDialog blocks until the
            // window closes.
            TcpClientHandler.OnPriceConfigUpdated += handler;

            // 在窗口关闭时取消订阅
            rechargeWindow.Closed += (s, args) => {
                // This also unsubscribes if no price update arrived. A static event keeps its
                // handlers alive, and removing an already-removed handler is harmless.
                TcpClientHandler.OnPriceConfigUpdated -= handler;
                MaskLayer.Visibility = Visibility.Collapsed; 
            };

            rechargeWindow.ShowDialog();
        }
        /// <summary>
        /// Uses the same login gate as the recharge button: a login attempt never opens the command
        /// window in the same click.
        /// </summary>
        private void CommandButton_Click(object sender, RoutedEventArgs e)
        {
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 打开登录界面
                LoginWindow loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                MaskLayer.Visibility = Visibility.Visible;
                bool? loginResult = loginWindow.ShowDialog();

                if (loginResult != true)
                {
                    MaskLayer.Visibility = Visibility.Collapsed; // 取消登录则隐藏蒙版
                    return;
                }
                else
                    MaskLayer.Visibility = Visibility.Collapsed;
                return;
            }
            else
            {
                CommandWindow commandWindow = new CommandWindow(this);
                MaskLayer.Visibility = Visibility.Visible;
                commandWindow.Closed += (s, args) => {
                    MaskLayer.Visibility = Visibility.Collapsed; // 确保在窗口关闭时隐藏蒙版
                };
                commandWindow.ShowDialog();
            }
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, and it throws
        /// InvalidOperationException otherwise, which is why ButtonState is checked first.
        /// </summary>
        private void NavigationBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // 启用窗口拖动
                DragMove();
            }
        }

        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is cleared only on an exact text match, so a user who typed that
            // same text would also see it cleared.
            if (sender is TextBox textBox && textBox.Text == "搜索游戏...")
            {
                textBox.Text = string.Empty;
            }
        }

        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = "搜索游戏...";
            }
        }


        /// <summary>
        /// Turns a clicked online game into an entry in games.json and moves that entry to the
        /// front. The servers and settings sections are read and written back unchanged. The image
        /// is downloaded only for a game that is not already listed. The card view is then reloaded
        /// and shown at page 1.
        /// </summary>
        private async void ApiGame_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ApiGame selectedGame)
            {
                try
                {
                    // Keeps the text after the last "images/" as the local file name. If the URL
                    // has no "images/", Split returns the whole string and the full URL is used.
                    string encodedFileName = selectedGame.image.Split(new[] { "images/" },
                        StringSplitOptions.None).Last();
                    Game newGame = new Game
                    {
                        name = selectedGame.title,
                        imageUrl = encodedFileName
                    };

                    string jsonContent = ConfigManager.ReadGamesJson();
                    dynamic jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonContent);
                    var gameList = new GameList();

                    if (jsonObject.servers != null)
                    {
                        gameList.servers = jsonObject.servers.ToObject<List<object>>();
                    }

                    gameList.settings = jsonObject.settings;

                    if (jsonObject.games != null)
                    {
                        gameList.games = jsonObject.games.ToObject<List<Game>>();
                    }
                    else
                    {
                        gameList.games = new List<Game>();
                    }

                    // Matches on name only. An existing entry is moved to the front rather than
                    // duplicated, and its image is not fetched again.
                    int existingGameIndex = gameList.games.FindIndex(g => g.name == selectedGame.title);
                    if (existingGameIndex != -1)
                    {
                        Game existingGame = gameList.games[existingGameIndex];
                        gameList.games.RemoveAt(existingGameIndex);
                        gameList.games.Insert(0, existingGame);
                    }
                    else
                    {
                        // Caps the list at 16. With 16 games, index 15 (the oldest) is dropped and
                        // the new game takes index 0, leaving 16.
                        if (gameList.games.Count >= 16)
                        {
                            gameList.games.RemoveAt(15);
                        }
                        gameList.games.Insert(0, newGame);

                        // The download finishes before the JSON is written. If it throws, the
                        // catch below shows the error and games.json keeps its previous contents.
                        await SaveGameImage(selectedGame, encodedFileName);
                    }

                    string updatedJson = Newtonsoft.Json.JsonConvert.SerializeObject(gameList,
                        Newtonsoft.Json.Formatting.Indented);
                    ConfigManager.WriteGamesJson(updatedJson);

                    LoadGames();
                    UpdatePageButtons();
                    // Index 0 is the card tab. UpdatePageButtons has already run, so if
                    // currentPage is already 1, SwitchToPage returns at once without redrawing.
                    MainTabControl.SelectedIndex = 0;
                    SwitchToPage(1, false);
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("更新游戏列表失败：" + ex.Message, "错误", MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }


        private void ApiGame_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }
        }

        /// <summary>
        /// Bypasses any system proxy and uses a new client that is disposed after each download.
        /// Download or save errors are rethrown to the caller, which reports them in a message box.
        /// </summary>
        private async Task SaveGameImage(ApiGame game, string fileName)
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    UseProxy = false,
                    Proxy = null
                };

                using (HttpClient client = new HttpClient(handler))
                {
                    byte[] imageData = await client.GetByteArrayAsync(game.image);
                    ConfigManager.SaveGameImage(fileName, imageData);


                }
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
