/*
 * Code-behind for the main WPF window, which serves as its own binding source and sets up the
 * app's background services when constructed. The constructor fetches slide storyboards, loads
 * game lists, starts the ad carousel and tray icon, creates two stopped timers, then builds the
 * TCP handler and pipe listener before hooking Loaded and Closed. Loaded records a startup
 * timestamp, reads the DNS proxy flag from the games JSON and starts the TCP connection. Closed
 * undoes the GlobalData subscription, disposes the hotkey manager and shuts down the screenshot
 * sidecar. Login state comes from the shared GlobalData.Instance singleton, whose changes drive
 * the recharge button label.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Newtonsoft.Json;
using LordeTo.Models;

namespace LordeTo
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Created in InitializeMainWindow with this window's Dispatcher, so it exists before
        /// Loaded runs StartTcpConnection.
        /// </summary>
        private TcpClientHandler _tcpClientHandler; // TCP客户端处理器
        private List<Game> _games;
        private const int GAMES_PER_PAGE = 4; // 每页显示的游戏数量
        private List<GameLinkItem> _currentGameLinks = new List<GameLinkItem>();
        private int _currentApiPage = 1;       // 当前API游戏页码
        private bool _isLoadingMore = false;    // 是否正在加载更多游戏
        private List<ApiGame> _apiGames = new List<ApiGame>();        // API获取的游戏列表
        private List<ApiGame> _displayedApiGames = new List<ApiGame>(); // 当前显示的API游戏列表
        private int currentPage = 1;
        private DllApi.OnReconnectionDelegate _heartbeatCallback;     // 心跳回调  
        private const int API_GAMES_PER_PAGE = 20; // 每页显示的API游戏数量
        private const string SERVER_ADDRESS = "admin.accel-service.example";  // 服务器地址
        private const string BACKUP_SERVER_ADDRESS = "admin2.accel-service.example";  // 服务器地址
        private const int SERVER_PORT = 8848;      // 服务器端口
        private const bool ASYNC_CONNECT = false;   // 异步连接
        private const bool SMART_CONFIG = true;     // 智能配置
        private readonly Storyboard slideInFromRight;
        private readonly Storyboard slideInFromLeft;
        /// <summary>
        /// Both image flags raise PropertyChanged only when the value really changes, so re-setting
        /// the same value leaves bindings untouched.
        /// </summary>
        public bool IsImage1Visible { get => _isImage1Visible; set { if (_isImage1Visible != value) { _isImage1Visible = value; OnPropertyChanged(nameof(IsImage1Visible)); } } }
        public bool IsImage2Visible { get => _isImage2Visible; set { if (_isImage2Visible != value) { _isImage2Visible = value; OnPropertyChanged(nameof(IsImage2Visible)); } } }
        private bool _isImage1Visible = true;
        private bool _isImage2Visible = false;
        private DispatcherTimer _imageTimer;
        private int _currentAdIndex = 0;
        private string _searchText;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private bool _closeToTray = true;
        private bool _isClosing = false;
        private bool _isAnimationEnabled = true;
        private string _currentCategory = "1";
        private List<ApiGame> _filteredApiGames = new List<ApiGame>();
        private System.Threading.Timer _progressBackgroundTimer;
        private DateTime _progressStartTime;
        private DispatcherTimer _adTimer;
        private StackPanel _indicatorPanel;
        private List<AdItem> _adItems;
        private NotifyIcon _notifyIcon;
        private PipeListener _pipeListener;
        private PacServer _pacServer;
        private ScreenshotTranslateHotkeyManager _screenshotTranslateHotkeyManager;
        private DispatcherTimer _buttonTimeoutTimer;
        private DispatcherTimer _popupCloseTimer;


        /// <summary>
        /// Same change-only notification as the image flags; assigning an equal string raises
        /// nothing.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        /// <summary>
        /// Computed with no backing field, so bindings learn of a new value only because
        /// GlobalData_PropertyChanged re-raises this name when IsLoggedIn changes.
        /// </summary>
        public string RechargeButtonText => GlobalData.Instance.IsLoggedIn ? "充值" : "登录";

        /// <summary>
        /// The null-conditional invoke makes raising with no subscribers a no-op.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public MainWindow()
        {
            InitializeComponent();
            // 设置DataContext以支持数据绑定
            this.DataContext = this;
            
            // 订阅GlobalData属性变化事件
            GlobalData.Instance.PropertyChanged += GlobalData_PropertyChanged;

            // 注册UI缩放管理器
            LordeTo.UIScaleManager.Instance.RegisterWindow(this);

            // 初始化动画资源
            slideInFromRight = (Storyboard)FindResource("SlideInFromRight");
            // FindResource throws if either storyboard key is missing, which would abort the
            // constructor before any loading starts.
            slideInFromLeft = (Storyboard)FindResource("SlideInFromLeft");
            LoadGames();
            LoadApiGames(); // 加载API游戏
            // 初始化广告轮播
            InitializeAdCarousel();
            // 初始化托盘
            InitializeNotifyIcon();

            // 初始化按钮超时定时器
            _buttonTimeoutTimer = new DispatcherTimer();
            // A DispatcherTimer does not tick until Start is called, so this five-second timer and
            // the popup timer below stay idle here.
            _buttonTimeoutTimer.Interval = TimeSpan.FromSeconds(5);
            _buttonTimeoutTimer.Tick += ButtonTimeoutTimer_Tick;
            
            // 初始化Popup关闭检查定时器
            _popupCloseTimer = new DispatcherTimer();
            _popupCloseTimer.Interval = TimeSpan.FromMilliseconds(100);
            _popupCloseTimer.Tick += PopupCloseTimer_Tick;

            // Runs after the timers exist and before Loaded, so the TCP handler, image timer and
            // Closing handler are ready when the window shows.
            InitializeMainWindow();
            InitializePipeListener();
            this.Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Only IsLoggedIn is forwarded; other GlobalData changes are ignored.
        /// </summary>
        private void GlobalData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(GlobalData.IsLoggedIn))
            {
                OnPropertyChanged(nameof(RechargeButtonText));
            }
        }

        /// <summary>
        /// Unsubscribes first so the singleton no longer holds this closed window. Errors from the
        /// sidecar shutdown are swallowed because an exception escaping an async void handler would
        /// be rethrown on the dispatcher.
        /// </summary>
        private async void MainWindow_Closed(object sender,EventArgs e)
        {
            GlobalData.Instance.PropertyChanged -= GlobalData_PropertyChanged;
            DisableScreenshotTranslateHotkey();
            try
            {
                await Sidecar.ScreenshotSidecar.Instance.ShutdownAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates and initializes the manager only once; later calls reuse it and just reload its
        /// settings.
        /// </summary>
        public void EnableScreenshotTranslateHotkey()
        {
            if (_screenshotTranslateHotkeyManager == null)
            {
                _screenshotTranslateHotkeyManager = new ScreenshotTranslateHotkeyManager(this);
                _screenshotTranslateHotkeyManager.Initialize();
            }
            else
            {
                _screenshotTranslateHotkeyManager.ReloadSettings();
            }
        }

        /// <summary>
        /// Disposing and then nulling lets a later Enable build a fresh manager, and the ?. makes
        /// calling this while already disabled harmless.
        /// </summary>
        public void DisableScreenshotTranslateHotkey()
        {
            _screenshotTranslateHotkeyManager?.Dispose();
            _screenshotTranslateHotkeyManager = null;
        }

        public void ReloadScreenshotTranslateHotkey()
        {
            EnableScreenshotTranslateHotkey();
        }

        /// <summary>
        /// The timestamp is stored as a decimal string of whole seconds since 1970-01-01 UTC.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 设置启动时间戳
            GlobalData.Instance.StartupTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            LoadDnsProxySetting();
            UpdatePageButtons();

            // The handler is called directly, so null stands in for sender and event args.
            StartTcpConnection(null, null);
        }

        /// <summary>
        /// DnsProxy ends up true unless the JSON holds a settings.dnsProxy value that converts to
        /// false: a missing key, a null or malformed file, or any read error all fall back to true.
        /// </summary>
        private void LoadDnsProxySetting()
        {
            try
            {
                // 获取games.json路径并读取文件
                string jsonContent = ConfigManager.ReadGamesJson();

                dynamic config = JsonConvert.DeserializeObject(jsonContent);
                if (config.settings != null && config.settings.dnsProxy != null)
                {
                    // A value that cannot convert to bool throws here and lands in the catch,
                    // which sets the default.
                    GlobalData.Instance.DnsProxy = (bool)config.settings.dnsProxy;
                }
                else
                {
                    GlobalData.Instance.DnsProxy = true; // 默认值
                }
            }
            catch (Exception)
            {
                GlobalData.Instance.DnsProxy = true; // 出错时使用默认值
            }
        }

        /// <summary>
        /// Returns at once when already logged in, and sends only when both saved fields are
        /// non-empty, joined as phone@password; any failure is silently dropped.
        /// </summary>
        private async void CheckAutoLogin()
        {
            try {
                if (GlobalData.Instance.IsLoggedIn) return;
                var credentials = AutoLoginManager.LoadCredentials();
                string phoneNumber = credentials.phoneNumber;
                string password = credentials.password;
                if (!string.IsNullOrEmpty(phoneNumber) && !string.IsNullOrEmpty(password))
                {
                    // 格式化登录信息
                    string loginInfo = $"{phoneNumber}@{password}";

                    // 调用SendRequest方法
                    DllApi.SendRequest(
                        2001,    // 业务ID
                        8876,    // 命令
                        1,       // 当前包编号
                        0,       // 总包编号
                        loginInfo,  // 上行数据
                        null,       // 二进制数据
                        -1,         // 流水号
                        null,       // 剩余时长
                        null,       // 剩余流量
                        null,       // 过期时间
                        null        // 强制注销时间
                    );
                }
            } catch(Exception) { }
        }

        /// <summary>
        /// On a timeout or any other failure, GamePacTxt becomes an empty string, so readers never
        /// see a stale value from this call.
        /// </summary>
        private async void DownloadPacFile()
        {
            try
            {
                // 网络请求必须绕过 Windows 系统代理，否则可能形成循环
                var handler = new HttpClientHandler
                {
                    UseProxy = false,
                    Proxy = null
                };
                // Disposing the client with its default settings also disposes the handler created
                // above.
                using (var client = new HttpClient(handler))
                {
                    // Caps the whole request at five seconds; longer waits throw
                    // TaskCanceledException, which is caught below.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var pacContent = await client.GetStringAsync("https://api.accel-service.example/game_pac/pac.txt");
                    GlobalData.Instance.GamePacTxt = pacContent;
                }
            }
            catch (Exception)
            {
                GlobalData.Instance.GamePacTxt = "";
            }
        }

        /// <summary>
        /// Fire-and-forget: start errors are swallowed, so the rest of the window keeps working
        /// without the server.
        /// </summary>
        private async void StartPacServer()
        {
            try
            {
                _pacServer = new PacServer(23980);
                await _pacServer.StartAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows Image1 and hides Image2 with animation off, and creates the two-second image timer
        /// without starting it. The element null checks guard against named parts missing from the
        /// XAML.
        /// </summary>
        private void InitializeMainWindow()
        {
            // 初始化图片轮播定时器
            _imageTimer = new DispatcherTimer();
            _imageTimer.Interval = TimeSpan.FromSeconds(2);
            _imageTimer.Tick += ImageTimer_Tick;

            // 确保初始化时禁用动画
            _isAnimationEnabled = false;
            if (Image1 != null) Image1.Opacity = 1;
            if (Image2 != null) Image2.Opacity = 0;
            if (GlowPoint != null)
            {
                GlowPoint.Visibility = Visibility.Collapsed;
            }

            // 初始化TCP客户端
            _tcpClientHandler = new TcpClientHandler(this.Dispatcher);
            _tcpClientHandler.OnMessage += message =>
            {
            };
 
            // 添加窗口关闭事件进行托盘处理
            this.Closing += MainWindow_Closing;

            // 后续由调用方触发StartTcpConnection
        }

        /// <summary>
        /// Any failure to create or start the listener is swallowed, and the window runs without
        /// it.
        /// </summary>
        private void InitializePipeListener()
        {
            try
            {
                _pipeListener = new PipeListener("MyGameListen", this.Dispatcher);
                
                _pipeListener.OnCommandReceived += (command) =>
                {
                };
    
                _pipeListener.OnError += (errorMessage) =>
                {
                };

                _pipeListener.OnStatusChanged += (statusMessage) =>
                {
                };

                // 启动监听
                _pipeListener.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Public so outside code can clear the closing flag, for example after a close was
        /// cancelled.
        /// </summary>
        public void ResetClosingState()
        {
            // 重置窗口关闭状态
            _isClosing = false;
        }

        /// <summary>
        /// base.OnClosed raises the Closed event, so MainWindow_Closed still runs through this
        /// override.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
        }
    }
}
