using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace LordeTo
{
    /// <summary>
    /// 加速状态
    /// </summary>
    public enum AccelerationState
    {
        NotStarted,
        // 7秒进度条阶段
        Accelerating,
        // 进度完成后，计时运行中
        Running
    }

    /// <summary>
    /// 计时模式的剩余时长（时:分:秒），每秒被原地修改，界面通过绑定显示
    /// </summary>
    public class TimeDisplay : INotifyPropertyChanged
    {
        private string _hours = "0000";
        private string _minutes = "00";
        private string _seconds = "00";

        public string Hours
        {
            get => _hours;
            set { _hours = value; OnPropertyChanged(); }
        }

        public string Minutes
        {
            get => _minutes;
            set { _minutes = value; OnPropertyChanged(); }
        }

        public string Seconds
        {
            get => _seconds;
            set { _seconds = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// 全局数据（单例）。许多属性在原生工作线程上赋值，PropertyChanged 可能不在UI线程上触发。
    /// </summary>
    public class GlobalData : INotifyPropertyChanged
    {
        public static GlobalData Instance { get; } = new GlobalData();

        private GlobalData()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 登录与计费
        private bool _isLoggedIn;
        public bool IsLoggedIn { get => _isLoggedIn; set => Set(ref _isLoggedIn, value); }

        private string _userPhoneNumber;
        public string UserPhoneNumber { get => _userPhoneNumber; set => Set(ref _userPhoneNumber, value); }

        private UserInfo _userInfo;
        public UserInfo UserInfo { get => _userInfo; set => Set(ref _userInfo, value); }

        // 1 = 计天模式，2 = 计时模式
        private int _billingMode;
        public int BillingMode { get => _billingMode; set => Set(ref _billingMode, value); }

        private int _remainingDays;
        public int RemainingDays { get => _remainingDays; set => Set(ref _remainingDays, value); }

        private TimeDisplay _timeDisplay = new TimeDisplay();
        public TimeDisplay TimeDisplay { get => _timeDisplay; set => Set(ref _timeDisplay, value); }

        private bool _isTimerRunning;
        public bool IsTimerRunning { get => _isTimerRunning; set => Set(ref _isTimerRunning, value); }

        private List<string> _freeGameList;
        public List<string> FreeGameList { get => _freeGameList; set => Set(ref _freeGameList, value); }

        // 独享节点
        private Models.ExclusiveNode _exclusiveNode;
        public Models.ExclusiveNode ExclusiveNode { get => _exclusiveNode; set => Set(ref _exclusiveNode, value); }

        private List<Models.ExclusiveNode> _exclusiveNodes;
        public List<Models.ExclusiveNode> ExclusiveNodes { get => _exclusiveNodes; set => Set(ref _exclusiveNodes, value); }

        // 可购买独享的游戏（300192）
        private List<TcpClientHandler.ExclusiveGameData> _exclusiveGameData;
        public List<TcpClientHandler.ExclusiveGameData> ExclusiveGameData { get => _exclusiveGameData; set => Set(ref _exclusiveGameData, value); }

        private bool _isExclusiveMode;
        public bool IsExclusiveMode { get => _isExclusiveMode; set => Set(ref _isExclusiveMode, value); }

        // 当前选择
        private string _currentGameName;
        public string CurrentGameName { get => _currentGameName; set => Set(ref _currentGameName, value); }

        private string _currentServerName;
        public string CurrentServerName { get => _currentServerName; set => Set(ref _currentServerName, value); }

        private string _currentNodeName;
        public string CurrentNodeName { get => _currentNodeName; set => Set(ref _currentNodeName, value); }

        // 1 或 2，来自 games.json 的 servers[0].game_mo
        private int _gameMo = 1;
        public int GameMo { get => _gameMo; set => Set(ref _gameMo, value); }

        // 加速状态
        private AccelerationState _accelerationState = AccelerationState.NotStarted;
        public AccelerationState AccelerationState { get => _accelerationState; set => Set(ref _accelerationState, value); }

        private bool _isAccelerationActive;
        public bool IsAccelerationActive { get => _isAccelerationActive; set => Set(ref _isAccelerationActive, value); }

        private DispatcherTimer _accelerationTimer;
        public DispatcherTimer AccelerationTimer { get => _accelerationTimer; set => Set(ref _accelerationTimer, value); }

        private int _modeOneAccelerationSuccess;
        public int ModeOneAccelerationSuccess { get => _modeOneAccelerationSuccess; set => Set(ref _modeOneAccelerationSuccess, value); }

        // 节点地址（3005）
        private string _jdIp;
        public string JdIp { get => _jdIp; set => Set(ref _jdIp, value); }

        private string _jdUrl;
        public string JdUrl { get => _jdUrl; set => Set(ref _jdUrl, value); }

        // 游戏信息与线路配置（30031、30032）
        private string _gamePath;
        public string GamePath { get => _gamePath; set => Set(ref _gamePath, value); }

        private string _gameMoshi;
        public string GameMoshi { get => _gameMoshi; set => Set(ref _gameMoshi, value); }

        private string _gameDns;
        public string GameDns { get => _gameDns; set => Set(ref _gameDns, value); }

        private string _gameExe;
        public string GameExe { get => _gameExe; set => Set(ref _gameExe, value); }

        private string _gameExe2;
        public string GameExe2 { get => _gameExe2; set => Set(ref _gameExe2, value); }

        private string _gameLuyou;
        public string GameLuyou { get => _gameLuyou; set => Set(ref _gameLuyou, value); }

        private string _gameUrl;
        public string GameUrl { get => _gameUrl; set => Set(ref _gameUrl, value); }

        private string _gamePac;
        public string GamePac { get => _gamePac; set => Set(ref _gamePac, value); }

        private string _gamePacTxt;
        public string GamePacTxt { get => _gamePacTxt; set => Set(ref _gamePacTxt, value); }

        private string _gameTcp;
        public string GameTcp { get => _gameTcp; set => Set(ref _gameTcp, value); }

        private string _gameUpun;
        public string GameUpun { get => _gameUpun; set => Set(ref _gameUpun, value); }

        private string _htmlDomain;
        public string HtmlDomain { get => _htmlDomain; set => Set(ref _htmlDomain, value); }

        private string _htmlProcess;
        public string HtmlProcess { get => _htmlProcess; set => Set(ref _htmlProcess, value); }

        // 程序启动时的Unix秒，作为PAC地址的令牌
        private string _startupTimestamp;
        public string StartupTimestamp { get => _startupTimestamp; set => Set(ref _startupTimestamp, value); }

        private bool _dnsProxy = true;
        public bool DnsProxy { get => _dnsProxy; set => Set(ref _dnsProxy, value); }

        // 保存在 UIScaleManager 的配置中
        public bool MinimizeToTray
        {
            get => UIScaleManager.Instance.GetMinimizeToTray();
            set
            {
                UIScaleManager.Instance.SetMinimizeToTray(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimizeToTray)));
            }
        }
    }
}
