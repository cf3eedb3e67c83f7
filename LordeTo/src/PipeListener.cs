/*
 * Receives one-line text commands from other processes over a named pipe and applies them to the
 * WPF main window. Start launches ListenAsync on a background task. That loop serves one client at
 * a time, reads a single line and marshals HandleCommand onto the UI dispatcher. SHOW, HIDE,
 * MINIMIZE and EXIT are acted on; anything else is only reported. Status and errors go out through
 * the OnStatusChanged and OnError events. Stop cancels the loop, waits up to five seconds and
 * releases the token source and task, and Dispose calls Stop once.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace LordeTo
{
    /// <summary>
    /// 管道监听器类
    /// 用于监听程序间通信的命名管道，实现单例应用的远程控制功能
    /// </summary>
    public class PipeListener : IDisposable
    {
        #region 私有字段

        private readonly string _pipeName;
        private readonly Dispatcher _uiDispatcher;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _listenerTask;
        /// <summary>
        /// The loop checks this on every pass, and Start and Stop use it to ignore repeated calls.
        /// </summary>
        private bool _isRunning;
        private bool _disposed = false;

        #endregion

        #region Windows API 声明

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Win32 ShowWindow commands: restore a minimized window, or show it at its current size
        /// and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        #endregion

        #region 事件

        /// <summary>
        /// 收到管道命令时触发
        /// </summary>
        public event Action<string> OnCommandReceived;

        /// <summary>
        /// 发生错误时触发
        /// </summary>
        public event Action<string> OnError;

        /// <summary>
        /// 状态变化时触发
        /// </summary>
        public event Action<string> OnStatusChanged;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化管道监听器
        /// </summary>
        /// <param name="pipeName">管道名称</param>
        /// <param name="uiDispatcher">UI线程调度器</param>
        public PipeListener(string pipeName, Dispatcher uiDispatcher)
        {
            // Both arguments are required; null throws at once.
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
            
            LogStatus($"管道监听器已创建，管道名称: {_pipeName}");
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 启动管道监听
        /// </summary>
        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PipeListener));

            // A second Start while running is reported and ignored.
            if (_isRunning)
            {
                LogStatus("管道监听器已在运行中");
                return;
            }

            try
            {
                // Set before the task starts, because ListenAsync exits immediately if it reads
                // false.
                _isRunning = true;
                _cancellationTokenSource = new CancellationTokenSource();
                // Each Start creates a new token source; CleanupResources disposes it on Stop.
                _listenerTask = Task.Run(() => ListenAsync(_cancellationTokenSource.Token));
                
                LogStatus("管道监听器已启动");
            }
            catch (Exception ex)
            {
                _isRunning = false;
                LogError($"启动管道监听器失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 停止管道监听
        /// </summary>
        public void Stop()
        {
            // Also covers a loop that ended on its own after an access error, since _isRunning
            // stays true in that case.
            if (!_isRunning)
            {
                LogStatus("管道监听器未运行");
                return;
            }

            try
            {
                // Cleared before cancelling, so the loop condition fails even between waits.
                _isRunning = false;
                _cancellationTokenSource?.Cancel();
                
                LogStatus("正在停止管道监听器...");
                
                // 等待监听任务完成，最多等待5秒
                if (_listenerTask != null && !_listenerTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    LogError("管道监听器停止超时");
                }
                else
                {
                    LogStatus("管道监听器已成功停止");
                }
            }
            catch (AggregateException aggEx)
            {
                LogError($"停止管道监听器时发生聚合异常: {aggEx.Flatten().Message}");
            }
            catch (Exception ex)
            {
                LogError($"停止管道监听器时发生异常: {ex.Message}");
            }
            finally
            {
                // Runs after a timeout or error too, and nulls the fields so a later Start builds
                // fresh objects.
                CleanupResources();
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        private void CleanupResources()
        {
            try
            {
                // Disposal errors are logged, not thrown, so Stop never fails at this step.
                _cancellationTokenSource?.Dispose();
                _listenerTask?.Dispose();
                _cancellationTokenSource = null;
                _listenerTask = null;
            }
            catch (Exception ex)
            {
                LogError($"清理资源时发生异常: {ex.Message}");
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 异步监听管道连接
        /// </summary>
        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            LogStatus("开始监听管道连接");
            
            // Each pass serves exactly one client, then loops to create a new server.
            while (!cancellationToken.IsCancellationRequested && _isRunning)
            {
                NamedPipeServerStream server = null;

                // The server is inbound-only with one allowed instance, created per connection and
                // disposed in finally.
                try
                {
                    // 创建管道服务器
                    server = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.In,
                        1, // 最大实例数
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    LogStatus($"等待管道连接: {_pipeName}");

                    // 等待客户端连接
                    await server.WaitForConnectionAsync(cancellationToken);

                    // Cancellation normally surfaces as OperationCanceledException from the wait.
                    // This check covers a connection that completes just as the token fires.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    LogStatus("管道客户端已连接");

                    // 读取命令
                    using (var reader = new StreamReader(server))
                    {
                        // Only the first line is read and anything after it is ignored. A client
                        // that disconnects without sending anything gives null, which is logged as
                        // empty.
                        var command = await reader.ReadLineAsync();
                        
                        if (!string.IsNullOrWhiteSpace(command))
                        {
                            LogStatus($"收到管道命令: {command}");
                            
                            // 在UI线程中处理命令
                            await _uiDispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // Runs on the UI thread because WPF window objects have thread
                                    // affinity. The loop awaits completion before disconnecting
                                    // the client.
                                    HandleCommand(command);
                                }
                                catch (Exception ex)
                                {
                                    LogError($"处理管道命令 '{command}' 时发生错误: {ex.Message}");
                                }
                            }));
                        }
                        else
                        {
                            LogStatus("收到空的管道命令");
                        }
                    }

                    // 断开连接
                    if (server.IsConnected)
                    {
                        // Disposing the reader also disposes the stream, so this block may not
                        // run. The finally still releases the server either way.
                        server.Disconnect();
                        LogStatus("管道连接已断开");
                    }
                }
                catch (OperationCanceledException)
                {
                    LogStatus("管道监听器被取消");
                    // Raised by the connect wait when Stop cancels; this ends the loop normally.
                    break;
                }
                catch (IOException ioEx)
                {
                    // Errors such as a broken pipe are logged and retried after two seconds. A
                    // cancellation during this delay escapes the catch and ends the task.
                    LogError($"管道IO错误: {ioEx.Message}");
                    // 短暂等待后继续监听
                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(2000, cancellationToken);
                }
                catch (UnauthorizedAccessException accessEx)
                {
                    LogError($"管道访问权限错误: {accessEx.Message}");
                    // Ends the loop without clearing _isRunning, so Start will not restart it
                    // until Stop is called.
                    break;
                }
                catch (Exception ex)
                {
                    // Logs the full exception text and retries after three seconds.
                    LogError($"管道监听器发生未知错误: {ex}");
                    // 短暂等待后继续监听
                    if (!cancellationToken.IsCancellationRequested)
                        await Task.Delay(3000, cancellationToken);
                }
                finally
                {
                    try
                    {
                        // Errors from Dispose are only logged, so the loop continues.
                        server?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogError($"释放管道服务器资源时发生错误: {ex.Message}");
                    }
                }
            }
            
            LogStatus("管道监听循环已退出");
        }

        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        private void HandleCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return;

            try
            {
                // 触发命令接收事件
                OnCommandReceived?.Invoke(command);

                // Subscribers see every non-blank command first, known or not. Matching then trims
                // and upper-cases, so ' show ' counts as SHOW.
                switch (command.ToUpper().Trim())
                {
                    case "SHOW":
                        ShowMainWindow();
                        break;
                        
                    case "HIDE":
                        HideMainWindow();
                        break;
                        
                    case "MINIMIZE":
                        MinimizeMainWindow();
                        break;
                        
                    case "EXIT":
                        ExitApplication();
                        break;
                        
                    default:
                        LogStatus($"未识别的管道命令: {command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError($"处理管道命令 '{command}' 时发生错误: {ex}");
            }
        }

        /// <summary>
        /// 显示主窗口
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                // Application.Current is null outside a running WPF app, and then only an error is
                // logged.
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // 重置窗口关闭状态
                    if (mainWindow is MainWindow mainWin)
                    {
                        mainWin.ResetClosingState();
                    }
                    
                    // 获取窗口句柄
                    var windowHandle = new WindowInteropHelper(mainWindow).Handle;
                    
                    // 使用Windows API强制激活窗口
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        // The handle is zero if the window has never been shown. In that case the
                        // Win32 calls are skipped and only the WPF calls take effect.
                        if (windowHandle != IntPtr.Zero)
                        {
                            ShowWindow(windowHandle, SW_RESTORE);
                        }
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    
                    if (!mainWindow.IsVisible)
                    {
                        mainWindow.Show();
                        if (windowHandle != IntPtr.Zero)
                        {
                            ShowWindow(windowHandle, SW_SHOW);
                        }
                    }
                    
                    // 强制置顶策略
                    mainWindow.Topmost = true;
                    // Topmost stays on until the idle-priority callback below clears it.
                    mainWindow.Activate();
                    mainWindow.Focus();
                    
                    // 使用Windows API确保窗口在最前面
                    if (windowHandle != IntPtr.Zero)
                    {
                        // The return values are ignored; Windows can decline a foreground change,
                        // and the WPF calls above still apply.
                        BringWindowToTop(windowHandle);
                        SetForegroundWindow(windowHandle);
                    }
                    
                    // 延迟取消置顶，给用户足够时间看到窗口
                    mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Queued at ApplicationIdle, so it runs only after the dispatcher has
                            // finished pending higher-priority work.
                            mainWindow.Topmost = false;
                        }
                        catch (Exception ex)
                        {
                            LogError($"取消窗口置顶时发生错误: {ex.Message}");
                        }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    
                    LogStatus("主窗口已显示并置顶");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"显示主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 隐藏主窗口
        /// </summary>
        private void HideMainWindow()
        {
            try
            {
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // Hide keeps the window alive; a later SHOW makes it visible again.
                    mainWindow.Hide();
                    LogStatus("主窗口已隐藏");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"隐藏主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 最小化主窗口
        /// </summary>
        private void MinimizeMainWindow()
        {
            try
            {
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // Only changes the window state; visibility and focus are left alone.
                    mainWindow.WindowState = WindowState.Minimized;
                    LogStatus("主窗口已最小化");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"最小化主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        private void ExitApplication()
        {
            try
            {
                LogStatus("通过管道命令退出应用程序");
                // Reached on the UI thread through HandleCommand.
                Application.Current?.Shutdown();
            }
            catch (Exception ex)
            {
                LogError($"退出应用程序时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录状态信息
        /// </summary>
        private void LogStatus(string message)
        {
            // Handlers run on whichever thread logs, often the background listener thread, so UI
            // subscribers must marshal their own work.
            OnStatusChanged?.Invoke(message);
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        private void LogError(string message)
        {
            OnError?.Invoke(message);
        }

        #endregion

        #region Dispose 模式

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer is suppressed because Dispose(true) has already stopped the listener.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的内部实现
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose stops the listener. The finalizer passes false, so it does
            // nothing.
            if (!_disposed && disposing)
            {
                LogStatus("正在释放管道监听器资源");
                Stop();
                _disposed = true;
            }
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~PipeListener()
        {
            Dispose(false);
        }

        #endregion
    }
}
