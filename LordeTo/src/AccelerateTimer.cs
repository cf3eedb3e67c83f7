/*
 * Drives the accelerator's status readouts on the main window with three DispatcherTimers that
 * Start and Stop switch on and off together. Every second, the proxy's traffic count plus a
 * cumulative count is formatted and shown in TrafficLabel. Every ten seconds, the node host in
 * GlobalData.JdIp is resolved and pinged on a worker thread, and the round trip is shown in
 * DelayLabel. Every minute, game, server, node, mode and the traffic label's current text are
 * packed into one string and passed to DllApi.SendRequest. The minute report reads the label that
 * the one-second tick writes, so GlobalData and the main window's labels are the state the
 * handlers share.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace LordeTo
{
    /// <summary>
    /// 加速相关定时器管理类
    /// </summary>
    public class AccelerateTimer
    {
        private DispatcherTimer _pingTimer;      // Ping延迟定时器（10秒）
        private DispatcherTimer _proxyTimer;     // 代理信息定时器（1秒）
        private DispatcherTimer _minuteTimer;    // 分钟定时器（60秒）
        /// <summary>
        /// Single shared instance, created on first read of Instance; the timers belong to it and
        /// are not started until Start is called.
        /// </summary>
        private static AccelerateTimer _instance;
        private bool _isRunning;

        public static AccelerateTimer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AccelerateTimer();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Each DispatcherTimer built with the default constructor binds to the dispatcher of the
        /// thread running this constructor, and its Tick handlers run on that thread, so Instance
        /// should first be read on the UI thread.
        /// </summary>
        private AccelerateTimer()
        {
            // Ping延迟定时器
            _pingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _pingTimer.Tick += PingTimer_Tick;

            // 代理信息定时器
            _proxyTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _proxyTimer.Tick += ProxyTimer_Tick;

            // 分钟定时器
            _minuteTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(60)
            };
            _minuteTimer.Tick += MinuteTimer_Tick;

            _isRunning = false;
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            // Thresholds are binary powers of 1024: 1536 gives "1.50KB", 5242880 gives "5.00MB".
            // Values below 1024, including negatives, print as whole bytes.
            if (bytes < 1024)
                return $"{bytes}B";
            else if (bytes < 1024 * 1024)
                return $"{(double)bytes / 1024:F2}KB";
            else if (bytes < 1024 * 1024 * 1024)
                return $"{(double)bytes / (1024 * 1024):F2}MB";
            else
                return $"{(double)bytes / (1024 * 1024 * 1024):F2}GB";
        }

        /// <summary>
        /// 获取流量信息
        /// </summary>
        private void ProxyTimer_Tick(object sender, EventArgs e)
        {
            // Any failure in the query or the UI update is swallowed, so the label keeps its
            // previous text and the timer keeps ticking.
            try
            {
                // With no mode set, nothing is queried and the label keeps whatever it last
                // showed.
                if (!string.IsNullOrEmpty(GlobalData.Instance.GameMoshi))
                {
                    string formattedSize;
                    if (GlobalData.Instance.GamePac != "1")
                    {
                        // The shown figure is the proxy's current count plus the accumulated
                        // total, e.g. 1048576 + 524288 bytes gives "1.50MB".
                        long apiTrafficBytes = AccelerateCore.ProxyGetInfo(GlobalData.Instance.GameMoshi);
                        long cumulativeTrafficBytes = AccelerateCore.GetTotalTrafficBytes();  // 获取累积流量
                        long totalTrafficBytes = apiTrafficBytes + cumulativeTrafficBytes;
                        formattedSize = FormatFileSize(totalTrafficBytes);
                    }
                    else
                    {
                        long apiTrafficBytes = AccelerateCore.ProxyGetInfo(GlobalData.Instance.GameMoshi);
                        long cumulativeTrafficBytes = AccelerateCore.GetTotalTrafficBytes();  // 获取累积流量
                        long totalTrafficBytes = apiTrafficBytes + cumulativeTrafficBytes;
                        formattedSize = FormatFileSize(totalTrafficBytes);
                    }

                    // Invoke blocks until the update is done; when the tick is already on the UI
                    // dispatcher, the delegate runs inline.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only the first open MainWindow is updated; with none open, or without
                        // the label, the update is a no-op.
                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindow?.TrafficLabel != null)
                        {
                            mainWindow.TrafficLabel.Text = formattedSize;
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ping延迟定时器
        /// </summary>
        private void PingTimer_Tick(object sender, EventArgs e)
        {
            // The lookup and ping block for a second or more, so they run off the UI thread;
            // ExecutePing posts its results back through the dispatcher.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    ExecutePing();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// 分钟定时器 - 发送心跳通知
        /// </summary>
        private void MinuteTimer_Tick(object sender, EventArgs e)
        {
            // Exceptions anywhere in building or sending the report are swallowed, so a failed
            // send is simply skipped until the next minute.
            try
            {
                // 获取手机号
                byte[] phoneBytes = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber)
                    ? Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber)
                    : null;

                // 获取当前流量显示
                string trafficText = "0B";
                // The synchronous Invoke guarantees trafficText holds the label's text before the
                // string is built; with no main window it stays "0B".
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow?.TrafficLabel != null)
                    {
                        trafficText = mainWindow.TrafficLabel.Text;
                    }
                });

                // With game "G", server "S", node "N", mode "M" and traffic "1.50MB", this yields
                // "G(S)_N,Mode=M&1.50MB"; null values interpolate as empty text.
                string dataString = $"{GlobalData.Instance.CurrentGameName}" +
                    $"({GlobalData.Instance.CurrentServerName})" +
                    $"_{GlobalData.Instance.CurrentNodeName}" +
                    $",Mode={GlobalData.Instance.GameMoshi}" +
                    $"&{trafficText}";

                // The return value of SendRequest is not used.
                DllApi.SendRequest(
                    9001,
                    8876,
                    2,
                    0,
                    dataString,
                    phoneBytes,
                    -1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 执行Ping测试并更新延迟显示
        /// </summary>
        public void ExecutePing()
        {
            // Label outcomes: "0ms" when JdIp is empty, "<round trip>ms" on a successful reply,
            // and "-1ms" for no resolved address, a non-success reply, a lookup failure or any
            // other exception.
            try
            {

                if (!string.IsNullOrEmpty(GlobalData.Instance.JdIp))
                {
                    try
                    {
                        // Resolve domain name to IP address
                        IPAddress[] addresses = Dns.GetHostAddresses(GlobalData.Instance.JdIp);
                        if (addresses.Length > 0)
                        {
                            using (var ping = new Ping())
                            {
                                // Only the first resolved address is pinged, with a 1000 ms
                                // timeout, so a tick can hold the worker thread for the DNS lookup
                                // plus up to a second.
                                var reply = ping.Send(addresses[0], 1000);
                                // A timeout is reported as a non-success status rather than an
                                // exception, so it lands in the "-1ms" branch below.
                                if (reply.Status == IPStatus.Success)
                                {
                                    // The reply is captured by the closure; Invoke blocks the
                                    // worker until the UI thread has applied the text.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                                        if (mainWindow?.DelayLabel != null)
                                        {
                                            mainWindow.DelayLabel.Text = $"{reply.RoundtripTime}ms";
                                        }
                                    });
                                }
                                else
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                                        if (mainWindow?.DelayLabel != null)
                                        {
                                            mainWindow.DelayLabel.Text = "-1ms";
                                        }
                                    });
                                }
                            }
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                                if (mainWindow?.DelayLabel != null)
                                {
                                    mainWindow.DelayLabel.Text = "-1ms";
                                }
                            });
                        }
                    }
                    catch (SocketException)
                    {
                        // IP地址格式不正确或无效
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                            if (mainWindow?.DelayLabel != null)
                            {
                                mainWindow.DelayLabel.Text = "-1ms";
                            }
                        });
                    }
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindow?.DelayLabel != null)
                        {
                            mainWindow.DelayLabel.Text = "0ms";
                        }
                    });
                }
            }
            catch (Exception)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow?.DelayLabel != null)
                    {
                        mainWindow.DelayLabel.Text = "-1ms";
                    }
                });
            }
        }

        /// <summary>
        /// DispatcherTimers first fire one interval after starting, so after Start the traffic
        /// label is refreshed after 1 s and the delay label after 10 s.
        /// </summary>
        public void Start()
        {
            if (!_isRunning)
            {
                _pingTimer.Start();
                _proxyTimer.Start();
                _minuteTimer.Start();
                _isRunning = true;
            }
        }

        /// <summary>
        /// Stopping leaves both labels showing their last values.
        /// </summary>
        public void Stop()
        {
            if (_isRunning)
            {
                _pingTimer.Stop();
                _proxyTimer.Stop();
                _minuteTimer.Stop();
                _isRunning = false;
            }
        }

        public bool IsRunning => _isRunning;
    }
}
