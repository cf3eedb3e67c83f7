/*
 * Receives packets from a native socket library, decodes each into a protocol code and optional
 * text, and routes it to a static handler that updates the shared GlobalData state and the open
 * WPF windows. The native layer calls OnConnect, OnClose and OnReceive on its own threads.
 * OnReceive hands the raw buffer back to the library's task queue, which later calls
 * TaskProcessFunction to parse the packet and switch on its protocol code. Handlers run on worker
 * threads, so they reach windows and controls through Application.Current.Dispatcher, mostly with
 * the blocking Invoke. Many also send follow-up requests through DllApi.SendRequest, and the route
 * handler starts acceleration in mode one or mode two.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Text;
using System.Windows.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace LordeTo
{
    /// <summary>
    /// Instances own the connection flag and the native callbacks. Packet handling is almost
    /// entirely static and shares state only through GlobalData, the static price config and the
    /// static events, so it works the same whichever instance received the data.
    /// </summary>
    public class TcpClientHandler
    {
        /// <summary>
        /// Supplied by the creator and used only by RaiseMessage, so OnMessage subscribers run on
        /// this dispatcher's thread, while the static handlers use Application.Current.Dispatcher
        /// instead.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Set true by OnConnect and false by OnClose. While it is false, OnReceive drops incoming
        /// data before anything is queued, so packets arriving after a close are never parsed.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Overwritten by every constructor call, so it always refers to the most recently created
        /// handler.
        /// </summary>
        private static TcpClientHandler _currentInstance;

        // 静态密码错误事件
        public static event Action<string> OnPasswordError;

        // 连接状态消息事件
        public event Action<string> OnMessage;

        /// <summary>
        /// Each callback delegate is created once in the constructor and kept here, so every read
        /// returns the same instance and it stays reachable for as long as this handler does.
        /// </summary>
        public DllApi.OnReceiveDelegate OnReceiveCallback { get; private set; }

        public DllApi.OnCloseDelegate OnCloseCallback { get; private set; }

        public DllApi.OnConnectDelegate OnConnectCallback { get; private set; }

        public bool IsConnected => _isConnected;

        // 价格配置类
        public class RechargePriceConfig
        {
            /// <summary>
            /// Filled from the server_id value of the price JSON rather than from the connection;
            /// stays 0 when that key is missing.
            /// </summary>
            public int ClientId { get; set; }
            /// <summary>
            /// Taken from the mode value of the price JSON through Convert.ToInt32; stays 0 when
            /// the key is absent.
            /// </summary>
            public int AllowedPaymentMethod { get; set; }
            public MonthlyCardConfig MonthlyCard { get; set; }
            public PointCardConfig PointCard { get; set; }
            public ExclusiveConfig Exclusive { get; set; }
            /// <summary>
            /// The whole deserialized price dictionary. It keeps keys the typed sections ignore,
            /// such as the -3 bonus members read by GetBonusDaysFromData and the Monthly and
            /// PointCards promo texts.
            /// </summary>
            public Dictionary<string, object> RawData { get; set; }
        }

        /// <summary>
        /// Prices come from keys 1 to 4 of the price JSON, each an object whose -1 member is the
        /// price and whose -2 member is the duration; missing or unparsable values leave 0.
        /// </summary>
        public class MonthlyCardConfig
        {
            public decimal Monthly { get; set; }
            public decimal Quarterly { get; set; }
            public decimal HalfYear { get; set; }
            public decimal Yearly { get; set; }
            public int MonthlyDays { get; set; }
            public int QuarterlyDays { get; set; }
            public int HalfYearDays { get; set; }
            public int YearlyDays { get; set; }
        }

        /// <summary>
        /// Same layout as the monthly card but read from keys 5 to 8; the Seconds fields hold the
        /// -2 member exactly as received, with no unit conversion here.
        /// </summary>
        public class PointCardConfig
        {
            public decimal Points100 { get; set; }
            public decimal Points300 { get; set; }
            public decimal Points500 { get; set; }
            public decimal Points1000 { get; set; }
            public int Points100Seconds { get; set; }
            public int Points300Seconds { get; set; }
            public int Points500Seconds { get; set; }
            public int Points1000Seconds { get; set; }
        }

        /// <summary>
        /// Read from keys 9 to 12 with the same -1 price and -2 duration members as the other
        /// tiers.
        /// </summary>
        public class ExclusiveConfig
        {
            public decimal Monthly { get; set; }
            public decimal Quarterly { get; set; }
            public decimal HalfYear { get; set; }
            public decimal Yearly { get; set; }
            public int MonthlyDays { get; set; }
            public int QuarterlyDays { get; set; }
            public int HalfYearDays { get; set; }
            public int YearlyDays { get; set; }
        }

        // 独享游戏数据类
        public class ExclusiveGameData
        {
            /// <summary>
            /// Property names match the JSON member names of the 300192 payload, so JsonConvert
            /// fills them directly without mapping attributes.
            /// </summary>
            public string game_name { get; set; }
            public string game_qu { get; set; }
        }

        // 静态当前价格配置
        private static RechargePriceConfig CurrentPriceConfig { get; set; }

        // 获取当前价格配置的方法
        public static RechargePriceConfig GetCurrentPriceConfig()
        {
            // Returns null until the first 8003 packet has been parsed; each later packet replaces
            // the whole object rather than merging into it.
            return CurrentPriceConfig;
        }

        // 静态价格更新事件
        public static event EventHandler<RechargePriceConfig> OnPriceConfigUpdated;

        // 静态二维码 URL 接收事件
        public static event EventHandler<string> QRCodeUrlReceived;

        // 静态独享游戏数据接收事件
        public static event EventHandler<List<ExclusiveGameData>> OnExclusiveGameDataReceived;

        /// <summary>
        /// Registers itself as the current instance and builds the three callback delegates. The
        /// connection starts out as disconnected, so no data is processed until OnConnect has run.
        /// </summary>
        public TcpClientHandler(Dispatcher dispatcher)
        {
            _currentInstance = this;
            _dispatcher = dispatcher;
            OnReceiveCallback = new DllApi.OnReceiveDelegate(OnReceive);
            OnCloseCallback = new DllApi.OnCloseDelegate(OnClose);
            OnConnectCallback = new DllApi.OnConnectDelegate(OnConnect);
            _isConnected = false;
        }

        /// <summary>
        /// Uses the blocking Invoke, so the native close or connect callback that calls this waits
        /// until every OnMessage subscriber has finished on the dispatcher thread.
        /// </summary>
        private void RaiseMessage(string message)
        {
            _dispatcher.Invoke(new Action(() =>
            {
                OnMessage?.Invoke(message);
            }));
        }

        /// <summary>
        /// Falls back to defaultValue for null, blank or non-numeric text. With default 300, "abc"
        /// gives 300, while " 42 " gives 42 because int.TryParse accepts surrounding whitespace.
        /// </summary>
        private static int ParseIntOrDefault(string value, int defaultValue, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            if (int.TryParse(value, out int parsedValue))
            {
                return parsedValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Puts a failed acceleration start back into the idle state: global flags, the accelerate
        /// button caption and progress bar, the progress timers and the acceleration timer, then
        /// shows an error box with userMessage. BeginInvoke lets it be called from a worker thread
        /// without blocking the caller, and any exception during the reset is swallowed.
        /// </summary>
        private static void HandleAccelerationStartFailure(MainWindow mainWindow, string userMessage, Exception ex = null)
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                    GlobalData.Instance.IsAccelerationActive = false;

                    if (mainWindow != null)
                    {
                        // The accelerate button and its templated progressBar are found by name;
                        // if either name changes in the XAML, that part of the reset is skipped
                        // without an error.
                        var accelerateButton = mainWindow.FindName("AccelerateButton") as System.Windows.Controls.Button;
                        if (accelerateButton != null)
                        {
                            accelerateButton.Content = "开始加速";

                            var progressBar = accelerateButton.Template.FindName("progressBar", accelerateButton) as System.Windows.Controls.Border;
                            if (progressBar != null)
                            {
                                // Clearing the animation first releases the animated Width;
                                // otherwise the running animation would take precedence over the
                                // local Width of 0 set next.
                                progressBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                                progressBar.Width = 0;
                            }
                        }

                        mainWindow.StopProgressTimer();
                        mainWindow.SetAnimationState(false);
                    }

                    // A start that fails after the progress bar has finished already has its
                    // elapsed-time timer running; it must stop too, or it keeps counting.
                    if (GlobalData.Instance.AccelerationTimer != null)
                    {
                        GlobalData.Instance.AccelerationTimer.Stop();
                        GlobalData.Instance.AccelerationTimer = null;
                    }

                    // Stopped in addition to GlobalData.AccelerationTimer above, because both must
                    // be idle after a failed start.
                    AccelerateTimer.Instance.Stop();
                    CustomMessageBox.Show(userMessage, "错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Handles protocol 4002. When the server sends text, its trimmed form replaces the default
        /// success message. On the UI thread it closes the recharge and settings windows and shows
        /// the toast. It then stops a running billing-mode-2 timer on both server and client, and
        /// requests a new payment QR code so the next recharge shows a fresh one.
        /// </summary>
        private static void HandleRechargeSuccess(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 获取充值成功消息
                string message = "充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }
                
                // 切换到UI线程关闭充值弹窗和设置弹窗
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 关闭充值弹窗
                    var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }
                    
                    // 关闭设置弹窗
                    var settingsWindow = System.Windows.Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                    if (settingsWindow != null)
                    {
                        settingsWindow.Close();
                    }
                    
                    // 显示消息
                    Toast.Show(ToastType.Success, message);
                    
                    // 如果是计费模式二且计时正在进行，发送停止计时请求
                    if (GlobalData.Instance.BillingMode == 2 && GlobalData.Instance.UserInfo != null && GlobalData.Instance.IsTimerRunning)
                    {
                        // The server is told to stop timing (protocol 5001 with parameter 2 and
                        // the account) before the local flag and display timer stop, so both sides
                        // agree the timer is off once new credit arrives.
                        string account = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(5001, 8876, 
                            2, 0, account, null, -1);
                        // 更新计时状态
                        GlobalData.Instance.IsTimerRunning = false;
                        // 停止计时器
                        TimeDisplayTimer.Instance.Stop();
                    }
                    
                    // 重新获取支付二维码
                    var mainWindowForQRCode = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindowForQRCode != null)
                    {
                        // 获取账号信息
                        if (GlobalData.Instance.UserInfo != null)
                        {
                            // The QR request text is the phone number and UserPs joined by @. A
                            // null phone number concatenates as an empty part, so the text then
                            // starts with @.
                            string qrCodeData = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;
                            DllApi.SendRequest(8888, 8876,
                                10, 0, qrCodeData, null, -1);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        // 处理月卡充值通知
        private static void HandleMonthlyRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            // Protocol 8889 follows the same steps as HandleRechargeSuccess, except that only the
            // recharge window is closed and the settings window stays open.
            try
            {
                // 获取月卡充值成功消息
                string message = "充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }
                
                // 切换到UI线程关闭月卡充值弹窗并显示提示
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 关闭充值弹窗
                    var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }
                    
                    // 显示消息
                    Toast.Show(ToastType.Success, message);
                    
                    // 如果是计费模式二且计时正在进行，发送停止计时请求
                    if (GlobalData.Instance.BillingMode == 2 && GlobalData.Instance.UserInfo != null && GlobalData.Instance.IsTimerRunning)
                    {
                        string account = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(5001, 8876, 
                            2, 0, account, null, -1);
                        // 更新计时状态
                        GlobalData.Instance.IsTimerRunning = false;
                        // 停止计时器
                        TimeDisplayTimer.Instance.Stop();
                    }
                    
                    var mainWindowForQRCode = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindowForQRCode != null)
                    {
                        // 获取账号信息
                        if (GlobalData.Instance.UserInfo != null)
                        {
                            string qrCodeData = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;
                            DllApi.SendRequest(8888, 8876,
                                10, 0, qrCodeData, null, -1);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        // 处理计时充值通知
        private static void HandleTimedRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            // Protocol 8890 closes the recharge window, shows the toast and requests a new QR
            // code. Unlike the monthly and exclusive notifications, it leaves a running
            // billing-mode-2 timer untouched.
            try
            {
                // 获取计时充值成功消息
                string message = "计时充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }
                
                // 切换到UI线程关闭计时充值弹窗并显示提示
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 关闭充值弹窗
                    var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }
                    
                    // 显示消息
                    Toast.Show(ToastType.Success, message);
                    
                    var mainWindowForQRCode = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindowForQRCode != null)
                    {
                        // 获取账号信息
                        if (GlobalData.Instance.UserInfo != null)
                        {
                            string qrCodeData = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;
                            DllApi.SendRequest(8888, 8876,
                                10, 0, qrCodeData, null, -1);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        // 处理独享计时充值通知
        private static void HandleExclusiveRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            // Protocol 88891 repeats the monthly-card flow: close the recharge window, show the
            // toast, stop a running billing-mode-2 timer on server and client, then request a new
            // QR code.
            try
            {
                // 获取独享计时充值成功消息
                string message = "独享充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }
                
                // 切换到UI线程关闭独享计时充值弹窗并显示提示
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 关闭充值弹窗
                    var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }
                    
                    // 显示消息
                    Toast.Show(ToastType.Success, message);
                    
                    // 如果是计费模式二且计时正在进行，发送停止计时请求
                    if (GlobalData.Instance.BillingMode == 2 && GlobalData.Instance.UserInfo != null && GlobalData.Instance.IsTimerRunning)
                    {
                        string account = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(5001, 8876, 
                            2, 0, account, null, -1);
                        // 更新计时状态
                        GlobalData.Instance.IsTimerRunning = false;
                        // 停止计时器
                        TimeDisplayTimer.Instance.Stop();
                    }
                    
                    var mainWindowForQRCode = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindowForQRCode != null)
                    {
                        // 获取账号信息
                        if (GlobalData.Instance.UserInfo != null)
                        {
                            string qrCodeData = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;
                            DllApi.SendRequest(8888, 8876,
                                10, 0, qrCodeData, null, -1);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the native library's receive thread and does no parsing itself. The buffer
        /// pointer and length go to DllApi.SubmitTask together with TaskProcessFunction, which the
        /// library calls later with a task pointer describing the same data. Data is dropped while
        /// disconnected, or when the pointer is null or the length is not positive.
        /// </summary>
        private void OnReceive(IntPtr pSender, int dwConnID, IntPtr pData, int iLength)
        {
            try
            {
                // 检查连接状态
                if (!_isConnected)
                {
                    return;
                }
                
                // 数据有效性检查
                if (pData == IntPtr.Zero || iLength <= 0)
                {
                    return;
                }
                
                // 提交任务到DLL库，提交失败时静默处理
                DllApi.SubmitTask(TaskProcessFunction, pSender, dwConnID, pData, iLength, 0, IntPtr.Zero, IntPtr.Zero, 0);
            }
            catch (Exception)
            {
                // 静默处理异常，避免日志中的错误信息
            }
        }

        /// <summary>
        /// The flag is cleared before the message is raised, so OnReceive starts dropping data even
        /// while the message subscribers are still running.
        /// </summary>
        private void OnClose(IntPtr pClient, int dwConnID, int enOperation, int iErrorCode)
        {
            try
            {
                _isConnected = false;
                RaiseMessage($"连接已断开 - 错误码：{iErrorCode}");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The flag is set before the message is raised, so data arriving while OnMessage
        /// subscribers run is already accepted and queued.
        /// </summary>
        private void OnConnect(IntPtr pClient, int dwConnID)
        {
            try
            {
                _isConnected = true;
                RaiseMessage($"连接成功！ 连接ID：{dwConnID}");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Worker entry point for a queued receive. It reads the task structure, copies the payload
        /// into a managed array, parses the packet and dispatches on packet.Protocol. The managed
        /// copy is passed to handlers as rawData, and only HandleRechargePrice reads it. Unknown
        /// codes end silently, and so does any exception, including one rethrown from a handler's
        /// Dispatcher.Invoke.
        /// </summary>
        public static void TaskProcessFunction(IntPtr pTask)
        {
            try
            {
                // 获取任务结构体
                SocketTask task = SocketTask.GetTaskFromPtr(pTask);
                
                // 数据有效性检查
                if (task.DataBuffer == IntPtr.Zero || task.DataLength <= 0)
                {
                    return;
                }
                
                // 从原始数据缓冲区复制数据
                byte[] data = new byte[task.DataLength];
                Marshal.Copy(task.DataBuffer, data, 0, task.DataLength);
                
                // 解析协议包
                var packet = TcpPacket.ParseFromBuffer(task.DataBuffer, task.DataLength, 8876);
                
                // 根据协议类型处理
                switch (packet.Protocol)
                {
                    case 2001: // 登录请求
                        HandleLoginRequest(task.ClientId, packet, data);
                        break;
                    case 2002: // 注册请求 - 验证码错误
                        HandleRegisterCodeError();
                        break;
                    case 20023: // 注册请求 - 帐号已经被注册
                        HandleRegisterAccountExists();
                        break;
                    case 2014: // 忘记密码协议 - 密码修改成功
                        HandlePasswordResetSuccess();
                        break;

                    case 30019: // 独享节点列表协议
                        HandleExclusiveNode(task.ClientId, packet, data);
                        break;

                    case 5001: // 开始计时
                        HandleTimerStart();
                        break;
                    case 5002: // 暂停计时
                        HandleTimerPause();
                        break;
                    case 5004: // 停止计时
                        HandleTimerStop(task.ClientId, packet, data);
                        break;
                    case 20011: // 账号或密码错误
                        HandlePasswordError(task.ClientId, packet, data);
                        break;
                    case 9999: // 异地登录
                        Handle9999(task.ClientId, packet, data);
                        break;
                    case 3001: // 游戏区列表
                        HandleGameServers(task.ClientId, packet, data);
                        break;

                    case 3002: // 游戏节点列表
                        HandleGameNodes(task.ClientId, packet, data);
                        break;

                    case 30031: // 游戏详细节点信息
                        HandleGameInfo(task.ClientId, packet, data);
                        break;
                    case 30032: // 游戏详细节点信息
                        HandleGameRoute(task.ClientId, packet, data);
                        break;
                    case 30038: // 免费游戏列表
                        Handle30038(task.ClientId, packet, data);
                        break;
                    case 30051: // 加速启动失败通知
                        HandleAccelerationFailure(task.ClientId, packet, data);
                        break;
                    case 3005: // 节点地址
                        HandleNodeUrl(task.ClientId, packet, data);
                        break;
                    case 8003: // 长连接发送文本(价格配置)
                        HandleRechargePrice(task.ClientId, packet, data);
                        break;
                    case 8888: // 支付二维码URL
                        HandlePaymentQRCode(task.ClientId, packet, data);
                        break;
                    case 300192: // 独享游戏数据
                        HandleExclusiveGameData(task.ClientId, packet, data);
                        break;
                    case 3006: // 强制停止加速
                        HandleForceStopAcceleration(task.ClientId, packet, data);
                        break;
                    case 4002: // 充值成功
                        HandleRechargeSuccess(task.ClientId, packet, data);
                        break;
                    case 40010: // 口令兑换提示信息
                        Handle40010(task.ClientId, packet, data);
                        break;
                    case 40011: // 口令兑换成功
                        Handle40011(task.ClientId, packet, data);
                        break;
                    case 40012: // 计时协议
                        Handle40012(task.ClientId, packet, data);
                        break;
                    case 40013: // 没有找到该口令
                        Handle40013(task.ClientId, packet, data);
                        break;
                    case 8889: // 月卡成功通知
                        HandleMonthlyRechargeNotification(task.ClientId, packet, data);
                        break;
                    case 8890: // 计时成功通知
                        HandleTimedRechargeNotification(task.ClientId, packet, data);
                        break;
                    case 88891: // 独享计时成功通知
                        HandleExclusiveRechargeNotification(task.ClientId, packet, data);
                        break;
                    case 90011: // 获取口令状态协议
                        Handle90011(task.ClientId, packet, data);
                        break;
                    // Any code without a case is dropped, with no reply and no state change.
                    default:
                        // 静默处理未知协议，避免频繁日志
                        break;
                }
            }
            catch (Exception)
            {
                // 静默处理异常，避免日志中的错误信息
            }
        }
        
        /// <summary>
        /// Handles a login reply whose text is user-info JSON. It picks the billing mode from the
        /// expiry time and builds the starting timer display. It stores the user, then resumes or
        /// ends timing based on the offline gap. Finally it signals the login window and sends two
        /// 3001 requests. Empty text, or JSON that UserInfo.FromJson cannot turn into an object,
        /// changes nothing.
        /// </summary>
        private static void HandleLoginRequest(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    var userInfo = UserInfo.FromJson(packet.AdditionalText);
                    
                    if (userInfo != null)
                    {
                        // 存储用户信息到全局变量
                        // 首先判断计费模式
                        long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        
                        // 设置全局剩余天数变量 - 根据ExpiryTimeString计算
                        if (long.TryParse(userInfo.ExpiryTimeString, out long expiryTimestamp) && expiryTimestamp > currentTimestamp)
                        {
                            GlobalData.Instance.BillingMode = 1; // 计天模式
                            // 计算剩余天数（向上取整）
                            double totalSeconds = expiryTimestamp - currentTimestamp;
                            // Remaining days round up. With 90000 seconds left, 90000 / 86400 is
                            // about 1.04, so RemainingDays becomes 2, and even one second left
                            // counts as one day.
                            int days = (int)Math.Ceiling(totalSeconds / (60 * 60 * 24));
                            GlobalData.Instance.RemainingDays = days;
                        }
                        else
                        {
                            GlobalData.Instance.BillingMode = 2; // 计费模式
                            GlobalData.Instance.RemainingDays = 0; // 计费模式下剩余天数为0
                            
                            // 初始化计时器显示
                            if (int.TryParse(userInfo.DkTime, out int dkSeconds))
                            {
                                // Splits the stored seconds into a four-digit hour field and
                                // two-digit minute and second fields, so 3725 seconds gives 0001,
                                // 02 and 05. The offline adjustment below may overwrite this
                                // display.
                                int hours = dkSeconds / 3600;
                                int minutes = (dkSeconds % 3600) / 60;
                                int seconds = dkSeconds % 60;
                                GlobalData.Instance.TimeDisplay = new TimeDisplay
                                {
                                    Hours = hours.ToString("D4"),
                                    Minutes = minutes.ToString("D2"),
                                    Seconds = seconds.ToString("D2")
                                };
                            }
                            else
                            {
                                GlobalData.Instance.TimeDisplay = new TimeDisplay
                                {
                                    Hours = "0000",
                                    Minutes = "00",
                                    Seconds = "00"
                                };
                            }
                        }
                        
                        // UserInfo is stored before the timing logic, so the stop request below
                        // can read the phone number from GlobalData.
                        GlobalData.Instance.UserInfo = userInfo;

                        // 计费模式计时逻辑
                        if (!string.IsNullOrEmpty(userInfo.DjTime) && userInfo.DjTime != "0")
                        {
                            // 计算离线时长
                            if (long.TryParse(userInfo.DjTime, out long lastOnlineTimestamp))
                            {
                                // DjTime is read as the Unix second of the last reported timing. A
                                // value that does not parse, like a DkTime that does not parse,
                                // leaves IsTimerRunning false.
                                long currentTimestampForCalc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                // With DkTime 7200 and DjTime 1800 seconds ago, 5400 seconds
                                // remain. A positive remainder forces billing mode 2, even when
                                // the expiry check chose mode 1, and restarts local timing. Zero
                                // or less sends the stop request instead and zeroes the display.
                                long offlineSeconds = currentTimestampForCalc - lastOnlineTimestamp;
                                
                                // 计算实际计时 = 获取到的计时时长 - 离线时长
                                if (int.TryParse(userInfo.DkTime, out int dkTimeSeconds))
                                {
                                    // 计费模式二特有逻辑：离线会自动继续计算计时
                                    int actualTimeSeconds = dkTimeSeconds - (int)offlineSeconds;
                                    
                                    // 只有当实际计时大于0时才继续计算
                                    if (actualTimeSeconds > 0)
                                    {
                                        // 确保是计时计费模式
                                        GlobalData.Instance.BillingMode = 2;
                                        
                                        // 转换为时:分:秒格式
                                        int hours = actualTimeSeconds / 3600;
                                        // Continuing the example, 5400 seconds become 1 hour, 30
                                        // minutes and 0 seconds, written as 0001, 30 and 00. Hours
                                        // beyond four digits print wider rather than being cut.
                                        int minutes = (actualTimeSeconds % 3600) / 60;
                                        int seconds = actualTimeSeconds % 60;
                                        
                                        
                                        // 更新计时器显示
                                        if (GlobalData.Instance.TimeDisplay == null)
                                        {
                                            // The display may already exist from the mode 2 setup
                                            // above. It is created only if still null, and its
                                            // fields are then overwritten in place.
                                            GlobalData.Instance.TimeDisplay = new TimeDisplay();
                                        }
                                        
                                        GlobalData.Instance.TimeDisplay.Hours = hours.ToString("D4");
                                        GlobalData.Instance.TimeDisplay.Minutes = minutes.ToString("D2");
                                        GlobalData.Instance.TimeDisplay.Seconds = seconds.ToString("D2");
                                        
                                        // 开始计时
                                        GlobalData.Instance.IsTimerRunning = true;
                                        TimeDisplayTimer.Instance.Start();
                                        
                                        // 更新计时按钮状态
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // The main window may not exist yet at login. When it
                                            // or its StartTimerButton is missing, the restyle is
                                            // skipped, but timing keeps running.
                                            var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                                            if (mainWindow != null)
                                            {
                                                var timerButton = mainWindow.FindName("StartTimerButton") as System.Windows.Controls.Button;
                                                if (timerButton != null)
                                                {
                                                    timerButton.Content = "停止计时";
                                                    // The red background and white text mark the button
                                                    // as the stop action. HandleTimerPause and
                                                    // HandleForceStopAcceleration restore the yellow
                                                    // start styling.
                                                    timerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8595E"));
                                                    timerButton.Foreground = Brushes.White;
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // 发送停止计时协议 - 按预期应该发送上一次的账号
                                        DllApi.SendRequest(5001, 8876, 
                                            2, 0, GlobalData.Instance.UserInfo?.PhoneNumber ?? "", null, -1);
                                        
                                        // 同步客户端时间显示为0
                                        if (GlobalData.Instance.TimeDisplay == null)
                                        {
                                            GlobalData.Instance.TimeDisplay = new TimeDisplay();
                                        }
                                        // No time is left: the server has just been asked to stop
                                        // timing, and the local display is set to zero instead of
                                        // counting.
                                        GlobalData.Instance.TimeDisplay.Hours = "0000";
                                        GlobalData.Instance.TimeDisplay.Minutes = "00";
                                        GlobalData.Instance.TimeDisplay.Seconds = "00";
                                        GlobalData.Instance.IsTimerRunning = false;
                                    }
                                }
                                else
                                {
                                    GlobalData.Instance.IsTimerRunning = false;
                                }
                            }
                            else
                            {
                                GlobalData.Instance.IsTimerRunning = false;
                            }
                        }
                        else
                        {
                            GlobalData.Instance.IsTimerRunning = false;
                        }
                        
                        // Login success is signalled only after all global state is set, so code
                        // reacting to it already sees the billing mode, remaining days and timer
                        // state.
                        LoginWindow.TriggerLoginSuccess(userInfo.PhoneNumber);
                        
                        // 先发送获取游戏区列表请求，使用byname=9参数获取收藏游戏区
                        DllApi.SendRequest(3001, 8876, 
                            9, 0, userInfo.PhoneNumber, null, -1);
                        
                        // 获取节点更新状态
                        DllApi.SendRequest(3001, 8876, 
                            38, 0, "", null, -1);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Raises the static OnPasswordError event directly on the worker thread that processed the
        /// packet, so subscribers must marshal to the UI thread themselves.
        /// </summary>
        private static void HandlePasswordError(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 通知订阅者账号或密码错误
                OnPasswordError?.Invoke("账号或密码错误");
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The warning box is shown first, and ForceLogout runs only after Show returns. Both run
        /// inside one blocking Invoke, so the worker thread waits for the whole sequence.
        /// </summary>
        private static void Handle9999(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 切换到UI线程显示异地登录消息
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // 显示异地登录消息
                    CustomMessageBox.Show("帐号在异地登录", "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    
                    // 退出到登录界面
                    var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        mainWindow.ForceLogout();
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Deserializes the game-area list and passes it to the open AccelerateWindow. A JSON null
        /// arrives there as a null list, and when no AccelerateWindow is open the data is
        /// discarded.
        /// </summary>
        private static void HandleGameServers(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }
                
                // 解析JSON数据
                var gameServers = JsonConvert.DeserializeObject<List<Models.GameServer>>(packet.AdditionalText);
                
                // 切换到UI线程更新界面
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // 更新游戏区列表
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        AccelerateWindow.CurrentInstance.UpdateGameServers(gameServers);
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Builds the node list shown in AccelerateWindow. It starts from the regular nodes in the
        /// packet and adds stored exclusive nodes that match the current game and area, have not
        /// expired and have a non-blank jd_luo. All nodes are pinged in parallel, sorted and shown
        /// with the first entry selected. As async void, it frees the worker thread at the first
        /// await, and any exception shows the empty list.
        /// </summary>
        private static async void HandleGameNodes(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 检查AdditionalText是否为空
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    // 显示"暂无节点"界面
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (AccelerateWindow.CurrentInstance != null)
                        {
                            AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<Models.GameNode>());
                        }
                    });
                    return;
                }
                
                // 解析JSON数据
                var nodes = JsonConvert.DeserializeObject<List<Models.GameNode>>(packet.AdditionalText) ?? new List<Models.GameNode>();
                
                // 获取当前游戏和游戏区信息
                string currentGame = null;
                // Game title and area name are read through a blocking Invoke, because the
                // window's controls may only be touched on the UI thread. With no window open,
                // both stay null.
                string currentServer = null;
                
                // 切换到UI线程获取当前游戏和游戏区信息
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        currentGame = AccelerateWindow.CurrentInstance.GameTitle.Text;
                        currentServer = AccelerateWindow.CurrentInstance.CurrentServerName;
                    }
                });
                
                // 获取全局独享节点列表
                var exclusiveNodes = GlobalData.Instance.ExclusiveNodes;
                
                // 检查独享节点的游戏名和区是否匹配
                var exclusiveGameNodes = new List<Models.GameNode>();
                if (exclusiveNodes != null && exclusiveNodes.Count > 0)
                {
                    foreach (var exclusiveNode in exclusiveNodes)
                    {
                        // 检查独享节点是否到期
                        bool isExpired = false;
                        // An end time that is missing or not a number counts as not expired. A
                        // parsable jd_time is compared as Unix seconds with the current UTC time,
                        // and an equal time counts as expired.
                        if (!string.IsNullOrEmpty(exclusiveNode.jd_time))
                        {
                            if (long.TryParse(exclusiveNode.jd_time, out long endTimestamp))
                            {
                                var endTime = DateTimeOffset.FromUnixTimeSeconds(endTimestamp);
                                isExpired = endTime <= DateTimeOffset.UtcNow;
                            }
                        }

                        // 只有没到期且游戏名和区匹配的节点才显示
                        // jd_luo字段必须不是null且不是空字符串才显示
                        if (!isExpired && currentGame == exclusiveNode.game_name && currentServer == exclusiveNode.game_qu && !string.IsNullOrEmpty(exclusiveNode.jd_luo) && !string.IsNullOrWhiteSpace(exclusiveNode.jd_luo) && exclusiveNode.jd_luo.Trim() != "")
                        {
                            // 创建一个临时的GameNode对象用于显示
                            var exclusiveGameNode = new Models.GameNode
                            {
                                jd_name = exclusiveNode.jd_name,
                                jd_ip = exclusiveNode.jd_ip,
                                Delay = -1, // -1表示还未检测延迟
                                IsExclusive = true // 标记为独享节点
                            };
                            // Only name, IP and the exclusive marker are copied into the display
                            // node. Delay starts at -1 and is replaced by the ping result.
                            exclusiveGameNodes.Add(exclusiveGameNode);
                        }
                    }
                    
                    // 检查是否所有经存储的独享节点都已经过期，如果是则清空全局独享制定节点
                    if (exclusiveGameNodes.Count == 0 && exclusiveNodes.All(n => 
                    {
                        if (string.IsNullOrEmpty(n.jd_time)) return false;
                        if (long.TryParse(n.jd_time, out long endTimestamp))
                        {
                            var endTime = DateTimeOffset.FromUnixTimeSeconds(endTimestamp);
                            return endTime <= DateTimeOffset.UtcNow;
                        }
                        return false;
                    }))
                    {
                        // Stored exclusive nodes are cleared only when none was shown and every
                        // stored node has a parsable end time that has passed. A single node with
                        // a missing or unreadable jd_time keeps the whole list. Clearing also
                        // turns exclusive mode off.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            GlobalData.Instance.ExclusiveNode = null;
                            GlobalData.Instance.ExclusiveNodes = new List<Models.ExclusiveNode>();
                            GlobalData.Instance.IsExclusiveMode = false;
                        });
                    }
                }
                
                // With no regular nodes and no matching exclusive nodes, the empty-list state is
                // shown without any pinging.
                if (nodes.Count == 0 && exclusiveGameNodes.Count == 0)
                {
                    // 显示"暂无节点"界面
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (AccelerateWindow.CurrentInstance != null)
                        {
                            AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<Models.GameNode>());
                        }
                    });
                    return;
                }
                
                // 使用Ping检测每个节点的延迟
                var pingTasks = new List<Task>();
                
                // 检测独享节点的延迟
                foreach (var exclusiveGameNode in exclusiveGameNodes)
                {
                    // Each ping runs on the thread pool with a 1000 ms timeout. A non-success
                    // status or any exception records -1, so one unreachable host never faults the
                    // batch and Task.WhenAll always completes.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            using (var ping = new Ping())
                            {
                                var reply = await ping.SendPingAsync(exclusiveGameNode.jd_ip, 1000);
                                exclusiveGameNode.Delay = reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
                            }
                        }
                        catch (Exception)
                        {
                            exclusiveGameNode.Delay = -1;
                        }
                    });
                    pingTasks.Add(task);
                }
                
                // 检测普通节点的延迟
                foreach (var node in nodes)
                {
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            using (var ping = new Ping())
                            {
                                var reply = await ping.SendPingAsync(node.jd_ip, 1000);
                                node.Delay = reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
                            }
                        }
                        catch (Exception)
                        {
                            node.Delay = -1;
                        }
                    });
                    pingTasks.Add(task);
                }
                
                // Waits until every node has a Delay value: either a round-trip time in
                // milliseconds or -1.
                await Task.WhenAll(pingTasks);
                
                // 合并独享节点和普通节点，按延迟排序
                var allNodes = new List<Models.GameNode>();
                // Sort example: exclusive 80 ms, regular 30 ms, regular -1 and regular 50 ms end
                // up as exclusive 80, regular 30, regular 50, regular -1. Exclusive nodes come
                // first, then reachable nodes ordered by delay, with failed pings last within each
                // group.
                allNodes.AddRange(exclusiveGameNodes);
                allNodes.AddRange(nodes);
                
                // 按延迟排序，独享节点优先显示
                var sortedNodes = allNodes
                    .OrderBy(n => !n.IsExclusive)
                    .ThenBy(n => n.Delay < 0)
                    .ThenBy(n => n.Delay)
                    .ToList();
                
                // 切换到UI线程更新界面
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // 更新节点列表
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        // Selecting index 0 picks the first exclusive node when one is shown, and
                        // otherwise the lowest-delay reachable regular node.
                        AccelerateWindow.CurrentInstance.UpdateGameNodes(sortedNodes);
                        
                        // 监听节点收到后，在节点列表中满足延迟最低的节点前面显示选中状态
                        if (sortedNodes.Count > 0)
                        {
                            // 延迟最低的节点是第一个节点（列表已经按延迟排序）
                            AccelerateWindow.CurrentInstance.NodeListView.SelectedIndex = 0;
                        }
                    }
                });
            }
            catch (Exception)
            {
                // 处理异常时也显示"暂无节点"界面
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // An exception anywhere above, including during the final UI update, ends with
                    // the empty-list state.
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<Models.GameNode>());
                    }
                });
            }
        }
        
        /// <summary>
        /// Stores a non-empty exclusive node list from protocol 30019 and turns exclusive mode on.
        /// An empty list, a JSON null or empty text leaves the stored nodes and the mode as they
        /// were. Filtering by game, area and expiry happens later, when HandleGameNodes builds the
        /// list.
        /// </summary>
        private static void HandleExclusiveNode(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }
                
                // 解析JSON数据
                var exclusiveNodes = JsonConvert.DeserializeObject<List<Models.ExclusiveNode>>(packet.AdditionalText);
                
                if (exclusiveNodes != null && exclusiveNodes.Count > 0)
                {
                    // 存储所有独享节点到全局变量
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 将独享节点列表存储到全局变量中
                        GlobalData.Instance.ExclusiveNodes = exclusiveNodes;
                        
                        // 保持向后兼容性，也存储第一个节点
                        Models.ExclusiveNode node = exclusiveNodes[0];
                        // ExclusiveNode holds the first entry of the list, alongside the full
                        // ExclusiveNodes list.
                        GlobalData.Instance.ExclusiveNode = node;
                        
                        // 设置独享模式为true
                        GlobalData.Instance.IsExclusiveMode = true;
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads game_bj, game_path and game_zx from a JSON object. GamePath is written on the
        /// worker thread before the UI step. On the UI thread, a non-empty game_bj is shown in the
        /// tips banner, and the parsed links replace the main window's link list.
        /// </summary>
        private static void HandleGameInfo(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (packet.AdditionalText != null)
                {
                    // On a dynamic Json.NET object, a missing member reads as null, so each ?.
                    // chain yields an empty string for an absent key.
                    var jsonObject = JsonConvert.DeserializeObject<dynamic>(packet.AdditionalText);
                    string gameBj = jsonObject?.game_bj?.ToString() ?? "";
                    GlobalData.Instance.GamePath = jsonObject?.game_path?.ToString() ?? "";
                    
                    // 切换到UI线程更新界面
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The tips banner and the link list live only on MainWindow. Without it,
                        // the parsed game_bj and links are discarded, although GamePath was
                        // already stored.
                        var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindow != null)
                        {
                            var tipsText = mainWindow.FindName("TipsText") as TextBlock;
                            var tipsBackground = mainWindow.FindName("TipsBackground") as Rectangle;
                            var tipsBanner = mainWindow.FindName("TipsBanner") as Grid;
                            
                            if (tipsText != null && tipsBackground != null && tipsBanner != null)
                            {
                                // An empty game_bj leaves the banner in whatever state it had,
                                // since this method only ever shows it.
                                if (!string.IsNullOrEmpty(gameBj))
                                {
                                    tipsText.Text = gameBj.Trim();
                                    tipsText.Visibility = Visibility.Visible;
                                    tipsBackground.Visibility = Visibility.Visible;
                                    tipsBanner.Visibility = Visibility.Visible;
                                }
                            }
                            
                            // game_zx reaches ParseGameLinks through dynamic dispatch, either as a
                            // JSON token or as null, and falls back to the built-in links when it
                            // is absent or unusable.
                            var linksList = ParseGameLinks(jsonObject?.game_zx);
                            mainWindow.UpdateGameLinks(linksList);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the game_zx value into link items; a JSON string value is parsed again. Only an
        /// array yields links. Each object needs a non-blank title or name. url falls back to
        /// target, type to "url", tool to tool_id, icon_id to 0 and require_paid or requirePaid to
        /// false. Non-object elements and untitled entries are skipped. Null input, a non-array, an
        /// empty result or any error returns the default links.
        /// </summary>
        private static List<GameLinkItem> ParseGameLinks(object linksValue)
        {
            var result = new List<GameLinkItem>();
            
            if (linksValue == null)
            {
                return GetDefaultGameLinks();
            }

            try
            {
                // 转换为 JToken（如果还不是）
                Newtonsoft.Json.Linq.JToken token = linksValue as Newtonsoft.Json.Linq.JToken;
                if (token == null)
                {
                    // A value that is not already a JSON token is parsed from its ToString text,
                    // so a plain .NET string holding JSON also works.
                    token = JToken.Parse(linksValue.ToString());
                }

                // 如果是字符串，尝试解析为 JSON
                if (token.Type == JTokenType.String)
                {
                    // A JSON value that is itself a quoted string containing an array is unwrapped
                    // here and parsed a second time.
                    string jsonStr = token.ToString();
                    token = JToken.Parse(jsonStr);
                }

                // 如果是数组，遍历解析
                if (token.Type == JTokenType.Array)
                {
                    var items = token.Children<JObject>();
                    foreach (var item in items)
                    {
                        // For example, {"name":"Repair","target":"a.exe"} becomes Title Repair,
                        // Url a.exe, Type url, IconId 0 and RequirePaid false.
                        string title = item["title"]?.ToString() ?? item["name"]?.ToString();
                        string url = item["url"]?.ToString() ?? item["target"]?.ToString();
                        string type = item["type"]?.ToString() ?? "url";
                        string tool = item["tool"]?.ToString() ?? item["tool_id"]?.ToString();
                        // Value<int?> throws for text that is not a number. The catch below then
                        // returns the default links, discarding the entries already parsed.
                        int iconId = item["icon_id"]?.Value<int?>() ?? 0;
                        bool requirePaid = item["require_paid"]?.Value<bool?>() ?? item["requirePaid"]?.Value<bool?>() ?? false;

                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            result.Add(new GameLinkItem
                            {
                                Title = title.Trim(),
                                Url = (url ?? string.Empty).Trim(),
                                Type = type.Trim(),
                                Tool = tool?.Trim(),
                                IconId = iconId,
                                RequirePaid = requirePaid
                            });
                        }
                    }

                    if (result.Count == 0)
                    {
                        return GetDefaultGameLinks();
                    }

                    return result;
                }
            }
            catch
            {
            }

            return GetDefaultGameLinks();
        }

        /// <summary>
        /// Fallback list of two download links with icon ids 8 and 2. A new list is built on each
        /// call, so changes made by one caller never reach the next.
        /// </summary>
        private static List<GameLinkItem> GetDefaultGameLinks()
        {
            return new List<GameLinkItem>
            {
                new GameLinkItem { Title = "C++修复工具", RequirePaid = false, IconId = 8, Type = "url", Url = "http://files.example/C++/VC_redist.x64.exe" },
                new GameLinkItem { Title = "DX12组件安装", RequirePaid = false, IconId = 2, Type = "url", Url = "http://files.example/DX12/dxwebsetup.exe" }
            };
        }

        /// <summary>
        /// Handles protocol 30032, the route details for the chosen node. On the UI thread it
        /// copies every route field into GlobalData and updates the status line, tips banner and
        /// links. It then waits five seconds and starts acceleration in mode one or mode two
        /// according to GameMoshi; any other value starts nothing. Because the lambda is async,
        /// Invoke returns at the first await and frees the worker thread.
        /// </summary>
        private static void HandleGameRoute(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (packet.AdditionalText != null)
                {
                    var jsonObject = JsonConvert.DeserializeObject<dynamic>(packet.AdditionalText);
                    
                    // 切换到UI线程更新界面
                    System.Windows.Application.Current.Dispatcher.Invoke(async () =>
                    {
                        // Missing route members become empty strings, except game_pac and
                        // game_tcp, which default to "0".
                        GlobalData.Instance.GameLuyou = jsonObject?.game_luyou?.ToString() ?? "";
                        GlobalData.Instance.GameExe = jsonObject?.game_exe?.ToString() ?? "";
                        GlobalData.Instance.GameExe2 = jsonObject?.game_exe2?.ToString() ?? "";
                        GlobalData.Instance.GameUrl = jsonObject?.game_url?.ToString() ?? "";
                        GlobalData.Instance.GamePath = jsonObject?.game_path?.ToString() ?? "";
                        GlobalData.Instance.GameDns = jsonObject?.game_dns?.ToString() ?? "";
                        GlobalData.Instance.HtmlProcess = jsonObject?.html_process?.ToString() ?? "";
                        GlobalData.Instance.HtmlDomain = jsonObject?.html_domain?.ToString() ?? "";
                        // game_moshi可能是整数或字符串，先转换为字符串再赋值
                        string gameMoshi = jsonObject?.game_moshi?.ToString() ?? "";
                        
                        // A missing or empty game_moshi falls back to the current GameMo value
                        // written as text.
                        if (!string.IsNullOrEmpty(gameMoshi))
                        {
                            GlobalData.Instance.GameMoshi = gameMoshi;
                        }
                        else
                        {
                            GlobalData.Instance.GameMoshi = GlobalData.Instance.GameMo.ToString();
                        }
                        
                        GlobalData.Instance.GamePac = jsonObject?.game_pac?.ToString() ?? "0";
                        GlobalData.Instance.GameTcp = jsonObject?.game_tcp?.ToString() ?? "0";
                        GlobalData.Instance.GameUpun = jsonObject?.game_upun?.ToString() ?? "";
                        
                        // 获取游戏状态提示并显示在TipsText控件上
                        var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        // Without a main window, the route fields are still stored, but the status
                        // text, banner, links and the acceleration start are all skipped, since
                        // they sit inside this block.
                        if (mainWindow != null)
                        {
                            // 更新状态栏显示当前游戏和服务器以及模式
                            var serverInfoText = mainWindow.FindName("ServerInfoText") as TextBlock;
                            if (serverInfoText != null)
                            {
                                string modeText = "";
                                // With CurrentServerName Area1, CurrentNodeName Node3 and
                                // GameMoshi "2", the status reads Area1 - Node3 followed by the
                                // mode two label. Other mode values add no label.
                                if (GlobalData.Instance.GameMoshi == "1")
                                {
                                    modeText = " - 模式一";
                                }
                                else if (GlobalData.Instance.GameMoshi == "2")
                                {
                                    modeText = " - 模式二";
                                }
                                serverInfoText.Text = $"{GlobalData.Instance.CurrentServerName} - {GlobalData.Instance.CurrentNodeName}{modeText}";
                            }
                            
                            var tipsText = mainWindow.FindName("TipsText") as TextBlock;
                            var tipsBackground = mainWindow.FindName("TipsBackground") as Rectangle;
                            var tipsBanner = mainWindow.FindName("TipsBanner") as Grid;
                            
                            if (tipsText != null && tipsBackground != null && tipsBanner != null)
                            {
                                string gameBj = jsonObject?.game_bj?.ToString() ?? "";
                                if (!string.IsNullOrEmpty(gameBj))
                                {
                                    tipsText.Text = gameBj.Trim();
                                    tipsText.Visibility = Visibility.Visible;
                                    tipsBackground.Visibility = Visibility.Visible;
                                    tipsBanner.Visibility = Visibility.Visible;
                                }
                            }
                            
                            var linksList = ParseGameLinks(jsonObject?.game_zx);
                            mainWindow.UpdateGameLinks(linksList);
                            
                            // 等待5秒后再启动加速
                            await Task.Delay(5000);
                            
                            // This check runs after the five-second delay, so GameMoshi is read
                            // again at that moment, and a change made during the wait decides the
                            // mode.
                            if (GlobalData.Instance.GameMoshi == "1")
                            {
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // GameUpun is split on commas into two limits, with 300 as
                                        // the default. "500,200" gives 500 and 200, "500" gives
                                        // 500 and 300, and an empty value gives 300 and 300,
                                        // because Split returns one empty element.
                                        var gameUpun = (GlobalData.Instance.GameUpun ?? string.Empty).Split(',');
                                        int limit1 = gameUpun.Length > 0 ? ParseIntOrDefault(gameUpun[0], 300, "GameUpun.limit1") : 300;
                                        int limit2 = gameUpun.Length > 1 ? ParseIntOrDefault(gameUpun[1], 300, "GameUpun.limit2") : 300;
                                        int gameTcp = ParseIntOrDefault(GlobalData.Instance.GameTcp, 0, "GameTcp");
                                        
                                        // Driver setup runs on a thread-pool thread. A return
                                        // value of 0 counts as success and anything else takes the
                                        // failure path. The previous ModeOneAccelerationSuccess
                                        // value is passed in, and it is set to 1 after a
                                        // successful start.
                                        int driverResult = AccelerateCore.InitializeDriver(limit1, limit2, gameTcp, GlobalData.Instance.ModeOneAccelerationSuccess);
                                        
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            if (driverResult == 0)
                                            {
                                                try
                                                {
                                                    GlobalData.Instance.IsAccelerationActive = true;
                                                    GlobalData.Instance.ModeOneAccelerationSuccess = 1;
                                                    
                                                    // The screenshot translate hotkey is enabled only
                                                    // when the user has remaining days or a running
                                                    // timer.
                                                    if (GlobalData.Instance.RemainingDays > 0 || GlobalData.Instance.IsTimerRunning)
                                                    {
                                                        mainWindow.EnableScreenshotTranslateHotkey();
                                                    }
                                                    
                                                    // DNS and HTML proxy setup run on another
                                                    // thread-pool thread with their errors swallowed, so
                                                    // a failure there never calls
                                                    // HandleAccelerationStartFailure. Only errors from
                                                    // the process proxy call below, which runs on the UI
                                                    // thread, take that path.
                                                    Task.Run(() =>
                                                    {
                                                        try
                                                        {
                                                            // DNS代理
                                                            if (GlobalData.Instance.GameDns == "1" && GlobalData.Instance.DnsProxy)
                                                            {
                                                                // The DNS proxy is set only when the route enables
                                                                // it with game_dns "1" and the DnsProxy setting is
                                                                // on.
                                                                AccelerateCore.SetDnsProxy(GlobalData.Instance.JdUrl);
                                                            }

                                                            // 启动HTML代理
                                                            if (GlobalData.Instance.HtmlDomain != "")
                                                            {
                                                                // A non-empty html_domain selects the per-domain
                                                                // proxy for html_process. Otherwise the general HTML
                                                                // proxy starts with the startup timestamp, the
                                                                // GamePacTxt value and both limits.
                                                                AccelerateCore.AddHtmlDomainProxy(GlobalData.Instance.JdUrl, GlobalData.Instance.HtmlProcess, GlobalData.Instance.HtmlDomain);
                                                            }
                                                            else
                                                            {
                                                                AccelerateCore.HtmlProxy(GlobalData.Instance.JdUrl, GlobalData.Instance.StartupTimestamp, GlobalData.Instance.GamePacTxt, limit1, limit2);
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    });
                                                    
                                                    // 进程代理
                                                    AccelerateCore.AddProcessProxy1(GlobalData.Instance.GameExe, GlobalData.Instance.GameExe2, GlobalData.Instance.JdUrl);
                                                }
                                                catch (Exception ex)
                                                {
                                                    HandleAccelerationStartFailure(mainWindow, "加速启动模式一失败，请更换模式二重试", ex);
                                                }
                                            }
                                            else
                                            {
                                                HandleAccelerationStartFailure(mainWindow, "加速启动模式一失败，请更换模式二重试");
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        // Exceptions from parsing the limits or from driver setup
                                        // land here on the thread-pool thread, and
                                        // HandleAccelerationStartFailure posts its UI work to the
                                        // dispatcher.
                                        HandleAccelerationStartFailure(mainWindow, "加速启动模式一失败，请更换模式二重试", ex);
                                    }
                                });
                            }
                            else if (GlobalData.Instance.GameMoshi == "2")
                            {
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        var gameUpun = (GlobalData.Instance.GameUpun ?? string.Empty).Split(',');
                                        int limit1 = gameUpun.Length > 0 ? ParseIntOrDefault(gameUpun[0], 300, "GameUpun.limit1") : 300;
                                        int limit2 = gameUpun.Length > 1 ? ParseIntOrDefault(gameUpun[1], 300, "GameUpun.limit2") : 300;

                                        // Mode two starts its proxy with only the first limit; a
                                        // false result takes the failure path with the mode two
                                        // message.
                                        bool proxyResult = AccelerateCore.StartProxy2(GlobalData.Instance.JdUrl, limit1);
                                        
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            if (proxyResult)
                                            {
                                                try
                                                {
                                                    // Unlike mode one, this path leaves
                                                    // ModeOneAccelerationSuccess untouched.
                                                    GlobalData.Instance.IsAccelerationActive = true;

                                                    if (GlobalData.Instance.RemainingDays > 0 || GlobalData.Instance.IsTimerRunning)
                                                    {
                                                        mainWindow.EnableScreenshotTranslateHotkey();
                                                    }
                                                    
                                                    Task.Run(() =>
                                                    {
                                                        try
                                                        {
                                                            // A game_pac of "1" skips the HTML proxy. Route
                                                            // processing for GameLuyou runs in either case,
                                                            // after it.
                                                            if (GlobalData.Instance.GamePac != "1")
                                                            {
                                                                AccelerateCore.HtmlProxy(GlobalData.Instance.JdUrl, GlobalData.Instance.StartupTimestamp, GlobalData.Instance.GamePacTxt, limit1, limit2);
                                                            }
                                                            
                                                            NetworkAdapter.ProcessRoutes(GlobalData.Instance.GameLuyou);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    });
                                                }
                                                catch (Exception ex)
                                                {
                                                    HandleAccelerationStartFailure(mainWindow, "加速启动模式二失败，请更换模式一重试", ex);
                                                }
                                            }
                                            else
                                            {
                                                HandleAccelerationStartFailure(mainWindow, "加速启动模式二失败，请更换模式一重试");
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        HandleAccelerationStartFailure(mainWindow, "加速启动模式二失败，请更换模式一重试", ex);
                                    }
                                });
                            }
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Handles protocol 3005. On the UI thread it stores the node URL and IP, starts the
        /// acceleration timer and sends a 3001 request with parameter 32 naming the game and area.
        /// With CurrentGameName GameA and CurrentServerName Area1, that text is GameA(Area1).
        /// </summary>
        private static void HandleNodeUrl(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }
                
                // 解析JSON数据
                dynamic jsonObject = JsonConvert.DeserializeObject<dynamic>(packet.AdditionalText);
                
                // Nothing is stored or started unless the reply contains jd_url, so the
                // acceleration timer starts only once the node address is known.
                if (jsonObject?.jd_url != null)
                {
                    string jdUrl = jsonObject.jd_url.ToString();
                    string jdIp = jsonObject.jd_ip.ToString();
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        GlobalData.Instance.JdUrl = jdUrl;
                        GlobalData.Instance.JdIp = jdIp;
                        
                        // 启动加速计时器
                        AccelerateTimer.Instance.Start();
                        
                        // 发送3001协议，参数1为当前游戏名+游戏区，参数2为32
                        DllApi.SendRequest(3001, 8876, 
                            32, 0, GlobalData.Instance.CurrentGameName + "(" + GlobalData.Instance.CurrentServerName + ")", null, -1);
                    });
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Builds RechargePriceConfig from the 8003 price JSON and stores it as the current config.
        /// On the UI thread it then updates the promo texts in an open RechargeWindow and raises
        /// OnPriceConfigUpdated with the new config. Keys 1 to 12 fill the three tiers, and mode
        /// and server_id fill the header fields. Any failure ends silently and keeps the previous
        /// config.
        /// </summary>
        private static void HandleRechargePrice(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 协议8003的格式：前4字节是客户端ID，后面是JSON数据
                string jsonText = packet.AdditionalText;
                if (string.IsNullOrEmpty(jsonText))
                {
                    // 如果TCP包中没有AdditionalText，从原始数据手动提取JSON
                    int jsonStartOffset = 4; // 跳过4字节的客户端ID
                    // Used when the packet carries no text: the first 4 bytes of rawData are
                    // skipped and the rest is decoded as UTF-8, with NUL characters trimmed from
                    // both ends. A 104-byte buffer therefore yields at most 100 bytes of JSON.
                    int jsonLength = rawData.Length - jsonStartOffset;
                    
                    if (jsonLength > 0)
                    {
                        byte[] jsonBytes = new byte[jsonLength];
                        Array.Copy(rawData, jsonStartOffset, jsonBytes, 0, jsonLength);
                        jsonText = Encoding.UTF8.GetString(jsonBytes).Trim('\0');
                    }
                }
                
                if (string.IsNullOrEmpty(jsonText))
                {
                    // Throwing jumps to the catch below, so an empty payload leaves
                    // CurrentPriceConfig and the UI unchanged and raises no event.
                    throw new Exception("无法获取有效的价格数据");
                }
                
                
                // 解析JSON数据
                var priceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonText);
                
                // 创建价格配置对象
                var config = new RechargePriceConfig
                {
                    RawData = priceData
                };
                
                // 解析基本参数
                if (priceData.TryGetValue("mode", out var modeValue))
                {
                    // Convert.ToInt32 accepts the long or numeric string that Json.NET stores for
                    // mode. A value it cannot convert throws and aborts the whole update.
                    config.AllowedPaymentMethod = Convert.ToInt32(modeValue);
                }
                
                if (priceData.TryGetValue("server_id", out var serverIdValue))
                {
                    config.ClientId = Convert.ToInt32(serverIdValue);
                }
                
                // 解析月卡价格配置
                config.MonthlyCard = new MonthlyCardConfig
                {
                    Monthly = GetPriceFromData(priceData, "1"),
                    Quarterly = GetPriceFromData(priceData, "2"),
                    HalfYear = GetPriceFromData(priceData, "3"),
                    Yearly = GetPriceFromData(priceData, "4"),
                    // 提取月卡时长配置（-2表示时长）
                    MonthlyDays = GetDurationFromData(priceData, "1"),
                    QuarterlyDays = GetDurationFromData(priceData, "2"),
                    HalfYearDays = GetDurationFromData(priceData, "3"),
                    YearlyDays = GetDurationFromData(priceData, "4")
                };
                
                // 解析点卡价格配置
                config.PointCard = new PointCardConfig
                {
                    Points100 = GetPriceFromData(priceData, "5"),
                    Points300 = GetPriceFromData(priceData, "6"),
                    Points500 = GetPriceFromData(priceData, "7"),
                    Points1000 = GetPriceFromData(priceData, "8"),
                    // 提取点卡时长配置（-2表示时长）
                    Points100Seconds = GetDurationFromData(priceData, "5"),
                    Points300Seconds = GetDurationFromData(priceData, "6"),
                    Points500Seconds = GetDurationFromData(priceData, "7"),
                    Points1000Seconds = GetDurationFromData(priceData, "8")
                };
                
                // 解析独享配置
                config.Exclusive = new ExclusiveConfig
                {
                    Monthly = GetPriceFromData(priceData, "9"),
                    Quarterly = GetPriceFromData(priceData, "10"),
                    HalfYear = GetPriceFromData(priceData, "11"),
                    Yearly = GetPriceFromData(priceData, "12"),
                    // 提取独享模式时长配置（-2表示时长）
                    MonthlyDays = GetDurationFromData(priceData, "9"),
                    QuarterlyDays = GetDurationFromData(priceData, "10"),
                    HalfYearDays = GetDurationFromData(priceData, "11"),
                    YearlyDays = GetDurationFromData(priceData, "12")
                };
                
                // 更新当前价格配置
                CurrentPriceConfig = config;
                
                // 在UI线程上更新界面
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 更新促销文字 - 查找现有的RechargeWindow并更新
                    if (priceData.TryGetValue("Monthly", out var monthlyValue) && priceData.TryGetValue("PointCards", out var pointCardsValue))
                    {
                        // 查找已打开的RechargeWindow
                        var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                        // Promo texts change only when both the Monthly and PointCards keys exist
                        // and a RechargeWindow is open. The config event below is raised in every
                        // case.
                        if (rechargeWindow != null)
                        {
                            // 获取Monthly字段文本控件
                            var monthlyPromoText = rechargeWindow.FindName("MonthlyPromoText") as TextBlock;
                            if (monthlyPromoText != null)
                            {
                                // 更新Monthly字段文本
                                string monthlyText = monthlyValue.ToString();
                                // Besides the named control, every TextBlock that matches the
                                // promo styling gets the same text. The match requires the named
                                // control's visibility, a white foreground, height 80, a Grid
                                // parent, a left margin of 18, 22 or 26 and a top margin from 12
                                // to 20. Changing those traits in the XAML stops a label from
                                // matching.
                                monthlyPromoText.Text = monthlyText;
                                
                                // 使用视觉树查找所有相关的TextBlock
                                var promoTextControls = RechargeWindow.FindVisualChildren<TextBlock>(rechargeWindow)
                                    .Where(tb => tb.Visibility == monthlyPromoText.Visibility 
                                               && tb.Foreground is SolidColorBrush 
                                               && ((SolidColorBrush)tb.Foreground).Color == Colors.White
                                               && tb.Height == 80
                                               && tb.Parent is Grid
                                               && (tb.Margin.Left == 18 || tb.Margin.Left == 22 || tb.Margin.Left == 26)
                                               && tb.Margin.Top >= 12 && tb.Margin.Top <= 20);
                                
                                // 设置所有找到的控件文本
                                foreach (var textControl in promoTextControls)
                                {
                                    textControl.Text = monthlyText;
                                }
                            }
                            
                            // 获取PointCards字段文本控件
                            var pointCardsPromoText = rechargeWindow.FindName("PointCardsPromoText") as TextBlock;
                            if (pointCardsPromoText != null)
                            {
                                // 更新PointCards字段文本
                                string pointCardsText = pointCardsValue.ToString();
                                // Point-card labels are matched the same way but with left margins
                                // 16, 20 or 24, which keeps them apart from the monthly labels.
                                pointCardsPromoText.Text = pointCardsText;
                                
                                // 使用视觉树查找所有相关的TextBlock
                                var promoTextControls = RechargeWindow.FindVisualChildren<TextBlock>(rechargeWindow)
                                    .Where(tb => tb.Visibility == pointCardsPromoText.Visibility 
                                               && tb.Foreground is SolidColorBrush 
                                               && ((SolidColorBrush)tb.Foreground).Color == Colors.White
                                               && tb.Height == 80
                                               && tb.Parent is Grid
                                               && (tb.Margin.Left == 16 || tb.Margin.Left == 20 || tb.Margin.Left == 24)
                                               && tb.Margin.Top >= 12 && tb.Margin.Top <= 20);
                                
                                // 设置所有找到的控件文本
                                foreach (var textControl in promoTextControls)
                                {
                                    textControl.Text = pointCardsText;
                                }
                            }
                        }
                    }
                    
                    // 触发价格配置更新事件
                    OnPriceConfigUpdated?.Invoke(null, config);
                }));
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// The tier value must be a JSON object, which is how Json.NET stores nested objects in a
        /// Dictionary&lt;string, object&gt;, and its -1 member is parsed as decimal.
        /// {"1":{"-1":"29.9"}} gives 29.9 for key 1. A missing key, a non-object value or
        /// unparsable text gives 0.
        /// </summary>
        private static decimal GetPriceFromData(Dictionary<string, object> data, string key)
        {
            try
            {
                if (data.TryGetValue(key, out var value))
                {
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        if (obj["-1"] != null)
                        {
                            string priceStr = obj["-1"].ToString();
                            if (decimal.TryParse(priceStr, out decimal price))
                            {
                                return price;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0m;
        }
        
        /// <summary>
        /// Same lookup as GetPriceFromData, but the -2 member is parsed as int.
        /// {"-1":"29.9","-2":"30"} gives 30, while a missing member or non-integer text such as
        /// "30.5" gives 0.
        /// </summary>
        private static int GetDurationFromData(Dictionary<string, object> data, string key)
        {
            try
            {
                if (data.TryGetValue(key, out var value))
                {
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        if (obj["-2"] != null)
                        {
                            string durationStr = obj["-2"].ToString();
                            if (int.TryParse(durationStr, out int duration))
                            {
                                return duration;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
        
        /// <summary>
        /// 获取配置项的赠送天数（-3字段）
        /// </summary>
        /// <param name="data">JSON数据字典</param>
        /// <param name="key">配置项键名</param>
        /// <returns>赠送天数文本（如果存在）</returns>
        public static string GetBonusDaysFromData(Dictionary<string, object> data, string key)
        {
            // Unlike the private price and duration readers, this one is public and returns the -3
            // value as plain text without parsing it, for reading straight from
            // RechargePriceConfig.RawData.
            try
            {
                if (data.TryGetValue(key, out var value))
                {
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        if (obj["-3"] != null)
                        {
                            return obj["-3"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Trims the 8888 reply, and when anything remains, raises QRCodeUrlReceived with a null
        /// sender on the UI thread. BeginInvoke means the worker thread does not wait for the
        /// subscribers.
        /// </summary>
        private static void HandlePaymentQRCode(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 获取二维码URL
                string qrCodeUrl = packet.AdditionalText?.Trim() ?? string.Empty;
                
                if (string.IsNullOrEmpty(qrCodeUrl))
                {
                    return;
                }
                
                // 在UI线程上触发事件
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    QRCodeUrlReceived?.Invoke(null, qrCodeUrl);
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles protocol 300192. The list reaches the game grid, GlobalData and
        /// OnExclusiveGameDataReceived only while a RechargeWindow is open; otherwise the data is
        /// dropped entirely. The grid shows only game names, while GlobalData keeps the game_qu
        /// values as well.
        /// </summary>
        private static void HandleExclusiveGameData(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }
                
                var gameData = JsonConvert.DeserializeObject<List<ExclusiveGameData>>(packet.AdditionalText);
                
                if (gameData != null && gameData.Count > 0)
                {
                    // 在UI线程上更新界面
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 查找已打开的RechargeWindow
                        var rechargeWindow = System.Windows.Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                        if (rechargeWindow != null)
                        {
                            // 更新游戏名称列表
                            var gameNames = new System.Collections.ObjectModel.ObservableCollection<GameNameItem>();
                            foreach (var game in gameData)
                            {
                                gameNames.Add(new GameNameItem
                                {
                                    GameName = game.game_name,
                                    IsSelected = false
                                });
                            }
                            
                            // 更新游戏名称表格
                            if (rechargeWindow.GameNameGrid != null)
                            {
                                // originalGameList gets the same collection, so later filtering
                                // starts from this fresh list. The save to GlobalData and the
                                // event below still run when GameNameGrid is null.
                                rechargeWindow.GameNameGrid.ItemsSource = gameNames;
                                // 同时更新原始数据备份，用于后续过滤
                                rechargeWindow.originalGameList = gameNames;
                            }
                            
                            // 保存游戏数据到GlobalData
                            GlobalData.Instance.ExclusiveGameData = gameData;
                            
                            // 触发独享游戏数据接收事件
                            OnExclusiveGameDataReceived?.Invoke(null, gameData);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The three login-window handlers have no try block. An exception inside the Invoke is
        /// rethrown to TaskProcessFunction, whose catch ends processing of that packet.
        /// </summary>
        private static void HandleRegisterCodeError()
        {
            // 验证码错误 - 在响应页面显示"验证码错误"
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var loginWindow = System.Windows.Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    // 查找注册界面的响应文本控件
                    var responseMessage = loginWindow.FindName("RegisterErrorMessage") as TextBlock;
                    if (responseMessage != null)
                    {
                        responseMessage.Text = "验证码错误";
                    }
                }
            });
        }

        private static void HandleRegisterAccountExists()
        {
            // 帐号已经被注册 - 在响应页面显示"帐号已经被注册"
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var loginWindow = System.Windows.Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    // 查找注册界面的响应文本控件
                    var responseMessage = loginWindow.FindName("RegisterErrorMessage") as TextBlock;
                    if (responseMessage != null)
                    {
                        responseMessage.Text = "帐号已经被注册";
                    }
                }
            });
        }

        /// <summary>
        /// The success text is written into the reset page, but the switch to the login tab and the
        /// success toast happen only when LoginTabControl is found.
        /// </summary>
        private static void HandlePasswordResetSuccess()
        {
            // 密码修改成功 - 在响应页面显示"密码修改成功,请登录"
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var loginWindow = System.Windows.Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    // 查找忘记密码界面的响应文本控件
                    var responseMessage = loginWindow.FindName("ResetErrorMessage") as TextBlock;
                    if (responseMessage != null)
                    {
                        responseMessage.Text = "密码修改成功,请登录";
                    }
                    
                    // 跳转到登录界面 - 查找LoginTabControl并设置为第一个选项卡（登录界面）
                    var loginTabControl = loginWindow.FindName("LoginTabControl") as TabControl;
                    if (loginTabControl != null)
                    {
                        loginTabControl.SelectedIndex = 0; // 设置为登录界面
                        Toast.Show(ToastType.Success, "密码修改成功,请登录");
                    }
                }
            });
        }
        

        
        /// <summary>
        /// Applies the server's confirmation that timing started. The pending button timeout timer
        /// is stopped through reflection on the private _buttonTimeoutTimer field; if that field is
        /// renamed, GetField returns null and the timer keeps running without any error. The button
        /// turns into the stop action and is re-enabled after three seconds. Timing starts only
        /// when StartTimerButton is found.
        /// </summary>
        private static void HandleTimerStart()
        {
            // 更新UI界面，显示计时器为正在计时状态
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    // 停止超时计时器（通过反射获取MainWindow的私有字段）
                    var mainWindowType = mainWindow.GetType();
                    var timerField = mainWindowType.GetField("_buttonTimeoutTimer", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var timer = timerField?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                    timer?.Stop();
                    
                    // 更新计时按钮状态
                    var timerButton = mainWindow.FindName("StartTimerButton") as System.Windows.Controls.Button;
                    if (timerButton != null)
                    {
                        // 延迟3秒后恢复按钮可用
                        Task.Delay(3000).ContinueWith(_ => {
                            // The continuation runs on a thread-pool thread, so enabling the
                            // button goes back through the dispatcher.
                            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                timerButton.IsEnabled = true;
                            });
                        });
                        
                        // 按钮切换为停止计时
                        timerButton.Content = "停止计时";
                        timerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8595E"));
                        timerButton.Foreground = Brushes.White;
                        
                        // 启动计时显示
                        GlobalData.Instance.IsTimerRunning = true;
                        TimeDisplayTimer.Instance.Start();
                        
                        // 显示计时开始提示
                        Toast.Show(ToastType.Success, "计时开始");
                    }
                }
            });
        }
        
        /// <summary>
        /// Applies the server's confirmation that timing paused. It handles the timeout timer and
        /// the button like HandleTimerStart, but restores the yellow start style and stops the
        /// local timer. If acceleration is active, it starts
        /// AccelerationStopHandler.StopAcceleration on the thread pool without waiting for it.
        /// </summary>
        private static void HandleTimerPause()
        {
            // 切换到UI线程执行计时器UI更新
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    // 停止超时计时器（通过反射获取MainWindow的私有字段）
                    var mainWindowType = mainWindow.GetType();
                    var timerField = mainWindowType.GetField("_buttonTimeoutTimer", 
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var timer = timerField?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                    timer?.Stop();
                    
                    // 更新计时按钮状态
                    var timerButton = mainWindow.FindName("StartTimerButton") as System.Windows.Controls.Button;
                    if (timerButton != null)
                    {
                        // 延迟3秒后恢复按钮可用
                        Task.Delay(3000).ContinueWith(_ => {
                            System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                timerButton.IsEnabled = true;
                            });
                        });
                        
                        timerButton.Content = "开始计时";
                        timerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                        timerButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23"));
                        
                        // 停止计时显示
                        GlobalData.Instance.IsTimerRunning = false;
                        TimeDisplayTimer.Instance.Stop();
                        
                        // 显示计时停止提示
                        Toast.Show(ToastType.Info, "计时已停止");
                        
                        // 加速中则同时停止加速
                        if (GlobalData.Instance.IsAccelerationActive)
                        {
                            Task.Run(async () => await AccelerationStopHandler.StopAcceleration());
                        }
                    }
                }
            });
        }
        
        /// <summary>
        /// Handles protocol 5004 by stopping the button timeout timer and showing the stopped
        /// toast. It changes neither IsTimerRunning nor the button.
        /// </summary>
        private static void HandleTimerStop(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 切换到UI线程执行计时器UI更新
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        // 停止超时计时器（通过反射获取MainWindow的私有字段）
                        var mainWindowType = mainWindow.GetType();
                        var timerField = mainWindowType.GetField("_buttonTimeoutTimer", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        var timer = timerField?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                        timer?.Stop();
                    }
                    
                    // 显示计时停止提示
                    Toast.Show(ToastType.Info, "计时已停止");
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Resets the main window after the server forces acceleration to stop. That covers the
        /// progress timers, state, acceleration timers, animation, button caption, progress bar and
        /// glow colour, the labels, each game card's buttons and the timer button. It then stops
        /// acceleration and shows an error toast. All steps run on the UI thread, and the short
        /// delays let queued UI work run between steps.
        /// </summary>
        private static async void HandleForceStopAcceleration(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        mainWindow.StopProgressTimer();
                        
                        // 停止后台进度计时器
                        var progressBackgroundTimerField = mainWindow.GetType().GetField("_progressBackgroundTimer", 
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        // _progressBackgroundTimer is reached through reflection like
                        // _buttonTimeoutTimer. It is disposed and the field set to null so it
                        // cannot fire again; a renamed field skips this step without an error.
                        System.Threading.Timer progressBackgroundTimer = progressBackgroundTimerField?.GetValue(mainWindow) as System.Threading.Timer;
                        if (progressBackgroundTimer != null)
                        {
                            progressBackgroundTimer.Dispose();
                            progressBackgroundTimerField.SetValue(mainWindow, null);
                        }
                        
                        // Invoke with Send priority, called from code already on the UI thread,
                        // runs the lambda at once, so the state is NotStarted before the 100 ms
                        // pause.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                        }, System.Windows.Threading.DispatcherPriority.Send);
                        
                        await Task.Delay(100);
                        
                        if (GlobalData.Instance.AccelerationTimer != null)
                        {
                            GlobalData.Instance.AccelerationTimer.Stop();
                            GlobalData.Instance.AccelerationTimer = null;
                        }
                        
                        mainWindow.SetAnimationState(false);
                        AccelerateTimer.Instance.Stop();
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var accelerateButton = mainWindow.FindName("AccelerateButton") as System.Windows.Controls.Button;
                            if (accelerateButton != null)
                            {
                                accelerateButton.BeginAnimation(System.Windows.Controls.ContentControl.ContentProperty, null);
                                
                                accelerateButton.Content = "开始加速";
                                
                                var progressBar = accelerateButton.Template.FindName("progressBar", accelerateButton) as System.Windows.Controls.Border;
                                if (progressBar != null)
                                {
                                    progressBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                                    progressBar.Width = 0;
                                }
                                
                                var background = accelerateButton.Template.FindName("background", accelerateButton) as System.Windows.Controls.Border;
                                if (background != null)
                                {
                                    var dropShadowEffect = background.Effect as System.Windows.Media.Effects.DropShadowEffect;
                                    if (dropShadowEffect != null)
                                    {
                                        dropShadowEffect.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD54F");
                                    }
                                }
                            }
                        }, System.Windows.Threading.DispatcherPriority.Send);
                        
                        // After this 50 ms pause, the caption is checked again and set back if
                        // anything that ran during the pause changed it.
                        await Task.Delay(50);
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var accelerateButton = mainWindow.FindName("AccelerateButton") as System.Windows.Controls.Button;
                            if (accelerateButton != null && accelerateButton.Content.ToString() != "开始加速")
                            {
                                accelerateButton.Content = "开始加速";
                            }
                        }, System.Windows.Threading.DispatcherPriority.Send);
                        
                        var delayLabel = mainWindow.FindName("DelayLabel") as System.Windows.Controls.TextBlock;
                        if (delayLabel != null)
                        {
                            delayLabel.Text = "0ms";
                        }
                        
                        var trafficLabel = mainWindow.FindName("TrafficLabel") as System.Windows.Controls.TextBlock;
                        if (trafficLabel != null)
                        {
                            trafficLabel.Text = "0KB";
                        }
                        
                        var gameCardsPanel = mainWindow.FindName("GameCardsPanel") as System.Windows.Controls.WrapPanel;
                        if (gameCardsPanel != null)
                        {
                            // Each game card is expected as a Border holding a Grid whose Border
                            // overlay holds a StackPanel. Every Button at that depth gets the idle
                            // caption and yellow style, and cards of any other shape are skipped.
                            foreach (var child in gameCardsPanel.Children)
                            {
                                if (child is System.Windows.Controls.Border card)
                                {
                                    if (card.Child is System.Windows.Controls.Grid grid)
                                    {
                                        foreach (var element in grid.Children)
                                        {
                                            if (element is System.Windows.Controls.Border hoverOverlay)
                                            {
                                                if (hoverOverlay.Child is System.Windows.Controls.StackPanel content)
                                                {
                                                    foreach (var item in content.Children)
                                                    {
                                                        if (item is System.Windows.Controls.Button btn)
                                                        {
                                                            btn.Content = "立即加速";
                                                            btn.Background = new System.Windows.Media.SolidColorBrush(
                                                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107")
                                                            );
                                                            btn.Foreground = new System.Windows.Media.SolidColorBrush(
                                                                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF313740")
                                                            );
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        
                        var timerButton = mainWindow.FindName("StartTimerButton") as System.Windows.Controls.Button;
                        if (timerButton != null)
                        {
                            timerButton.Content = "开始计时";
                            timerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                            timerButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23"));
                            timerButton.IsEnabled = true;
                        }
                        
                        // The returned task is not awaited, so the error toast appears right away
                        // while stopping continues.
                        AccelerationStopHandler.StopAcceleration();
                        
                        Toast.Show(ToastType.Error, "加速失败，请重试");
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        
        /// <summary>
        /// Protocol 40010 shows a fixed hint in the open CommandWindow; with no command window
        /// open, nothing happens.
        /// </summary>
        private static void Handle40010(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var commandWindow = System.Windows.Application.Current.Windows.OfType<CommandWindow>().FirstOrDefault();
                    if (commandWindow != null)
                    {
                        commandWindow.SetHint("您已经兑换过其它口令了噢");
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Handles a successful code redemption. The server text, or a default message, goes to the
        /// command window hint. Then, as after a recharge, a running billing-mode-2 timer is
        /// stopped on server and client, and a new payment QR code is requested.
        /// </summary>
        private static void Handle40011(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                string message = "兑换成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }
                
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var commandWindow = System.Windows.Application.Current.Windows.OfType<CommandWindow>().FirstOrDefault();
                    if (commandWindow != null)
                    {
                        commandWindow.SetHint(message);
                    }
                    
                    if (GlobalData.Instance.BillingMode == 2 && GlobalData.Instance.UserInfo != null && GlobalData.Instance.IsTimerRunning)
                    {
                        string account = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(5001, 8876, 
                            2, 0, account, null, -1);
                        GlobalData.Instance.IsTimerRunning = false;
                        TimeDisplayTimer.Instance.Stop();
                    }
                    
                    var mainWindowForQRCode = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindowForQRCode != null)
                    {
                        if (GlobalData.Instance.UserInfo != null)
                        {
                            string qrCodeData = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;
                            DllApi.SendRequest(8888, 8876,
                                10, 0, qrCodeData, null, -1);
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
        private static void Handle40012(int clientId, TcpPacket packet, byte[] rawData)
        {
        }
        
        /// <summary>
        /// Protocol 40013 shows the fixed not-found hint in the open CommandWindow, if there is
        /// one.
        /// </summary>
        private static void Handle40013(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var commandWindow = System.Windows.Application.Current.Windows.OfType<CommandWindow>().FirstOrDefault();
                    if (commandWindow != null)
                    {
                        commandWindow.SetHint("没有找到该口令");
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        private static void Handle90011(int clientId, TcpPacket packet, byte[] rawData)
        {
        }

        /// <summary>
        /// Collects the game_name of each entry in the 30038 list and replaces
        /// GlobalData.FreeGameList with them. Entries without game_name are skipped. An empty list,
        /// or JSON that does not fit, leaves the old list in place. Each entry is read as
        /// Dictionary&lt;string, string&gt;, so values must be strings or other primitives.
        /// </summary>
        private static void Handle30038(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    var dataList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(packet.AdditionalText);
                    if (dataList != null && dataList.Count > 0)
                    {
                        List<string> freeGameNames = new List<string>();
                        foreach (var data in dataList)
                        {
                            if (data.ContainsKey("game_name"))
                            {
                                freeGameNames.Add(data["game_name"]);
                            }
                        }
                        
                        GlobalData.Instance.FreeGameList = freeGameNames;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles protocol 30051, a failed acceleration start. On the UI thread it stops the
        /// progress timer, sets the state to NotStarted, starts
        /// AccelerationStopHandler.StopAcceleration and shows the node-invalid toast straight away.
        /// The rest of the reset runs about 100 ms later: timers, animation, button, progress bar,
        /// glow colour and labels.
        /// </summary>
        private static void HandleAccelerationFailure(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var mainWindow = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        mainWindow.StopProgressTimer();
                        
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                        }, System.Windows.Threading.DispatcherPriority.Send);
                        
                        // The continuation is scheduled with FromCurrentSynchronizationContext
                        // while this code runs inside the UI dispatcher, so it comes back on the
                        // UI thread and the inner Invoke runs directly.
                        System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (GlobalData.Instance.AccelerationTimer != null)
                                {
                                    GlobalData.Instance.AccelerationTimer.Stop();
                                    GlobalData.Instance.AccelerationTimer = null;
                                }
                                
                                AccelerateTimer.Instance.Stop();
                                
                                mainWindow.SetAnimationState(false);
                                
                                var accelerateButton = mainWindow.FindName("AccelerateButton") as System.Windows.Controls.Button;
                                if (accelerateButton != null)
                                {
                                    accelerateButton.BeginAnimation(System.Windows.Controls.ContentControl.ContentProperty, null);
                                    
                                    accelerateButton.Content = "开始加速";
                                    
                                    var progressBar = accelerateButton.Template.FindName("progressBar", accelerateButton) as System.Windows.Controls.Border;
                                    if (progressBar != null)
                                    {
                                        progressBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                                        progressBar.Width = 0;
                                    }
                                    
                                    var background = accelerateButton.Template.FindName("background", accelerateButton) as System.Windows.Controls.Border;
                                    if (background != null)
                                    {
                                        var dropShadowEffect = background.Effect as System.Windows.Media.Effects.DropShadowEffect;
                                        if (dropShadowEffect != null)
                                        {
                                            dropShadowEffect.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFD54F");
                                        }
                                    }
                                }
                                
                                var delayLabel = mainWindow.FindName("DelayLabel") as System.Windows.Controls.TextBlock;
                                if (delayLabel != null)
                                {
                                    delayLabel.Text = "0ms";
                                }
                                
                                var trafficLabel = mainWindow.FindName("TrafficLabel") as System.Windows.Controls.TextBlock;
                                if (trafficLabel != null)
                                {
                                    trafficLabel.Text = "0KB";
                                }
                            });
                        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
                        
                        // StopAcceleration is not awaited, so stopping starts and the toast
                        // appears before the delayed UI reset above runs.
                        AccelerationStopHandler.StopAcceleration();
                        
                        Toast.Show(ToastType.Error, "节点已经失效,请重新选择节点");
                    }
                });
            }
            catch (Exception)
            {
            }
        }
    }
}
