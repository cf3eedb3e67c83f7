/*
 * Serves a proxy auto-config script over HTTP on localhost. The script is the text in
 * GlobalData.Instance.GamePacTxt, or a script that returns DIRECT for everything when that text is
 * empty. A GET is answered only when its pac query value equals the startup timestamp captured at
 * construction; other GETs get 403 and other methods get 405. StartAsync opens the listener and
 * runs an accept loop on a background task that hands each request to its own task. Stop cancels
 * the token and stops the listener; Dispose does that once and releases everything.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LordeTo
{
    /// <summary>
    /// PAC代理服务器
    /// </summary>
    public class PacServer : IDisposable
    {
        #region 私有字段

        private HttpListener _listener;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _serverTask;
        private readonly int _port;
        /// <summary>
        /// Captured once in the constructor; every request's pac value is compared against this
        /// value.
        /// </summary>
        private readonly string _fixedTimestamp;
        private bool _isDisposed = false;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化PAC服务器
        /// </summary>
        /// <param name="port">监听端口，默认23980</param>
        public PacServer(int port = 23980)
        {
            _port = port;
            _cancellationTokenSource = new CancellationTokenSource();
            // 使用程序启动时生成的时间戳
            _fixedTimestamp = GlobalData.Instance.StartupTimestamp;
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 启动PAC服务器
        /// </summary>
        public Task StartAsync()
        {
            try
            {
                _listener = new HttpListener();
                // Both host forms are registered because HttpListener matches on the request's
                // host, so a client using either form is accepted.
                _listener.Prefixes.Add($"http://localhost:{_port}/");
                _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
                
                // Throws if the prefixes cannot be registered, for example when the port is taken,
                // and the error propagates to the caller.
                _listener.Start();
                
                // The loop runs on a thread-pool task. The returned task is already complete and
                // does not track the loop.
                _serverTask = Task.Run(() => ListenForRequestsAsync(_cancellationTokenSource.Token));
                
                return Task.CompletedTask;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 异步监听请求
        /// </summary>
        private async Task ListenForRequestsAsync(CancellationToken cancellationToken)
        {
            // Ends once the token is cancelled or the listener stops; Stop does both.
            while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
            {
                try
                {
                    // Stopping the listener makes this wait fail, and the catches below turn that
                    // into a loop exit. Each context is then handled on its own task, so slow
                    // requests do not block accepting.
                    var context = await _listener.GetContextAsync();
                    
                    // 在后台处理请求，不阻塞主循环
                    _ = Task.Run(() => ProcessRequestAsync(context), cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    // 服务器已关闭
                    break;
                }
                catch (HttpListenerException ex)
                {
                    // Other listener error codes, and any other exception, are swallowed and the
                    // loop waits for the next request.
                    if (ex.ErrorCode == 995) // ERROR_OPERATION_ABORTED
                    {
                        break; // 正常关闭
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 处理PAC请求
        /// </summary>
        private async Task ProcessRequestAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            try
            {
                // 设置CORS头，允许跨域访问
                response.Headers.Add("Access-Control-Allow-Origin", "*");
                // The CORS headers are added before branching, so they appear on every response,
                // error responses included.
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

                // 处理OPTIONS预检请求
                if (request.HttpMethod == "OPTIONS")
                {
                    // Preflight requests get an empty 200 without the timestamp check.
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                if (request.HttpMethod == "GET")
                {
                    // 解析查询参数
                    var queryString = request.Url.Query;
                    bool isValidRequest = false;

                    if (!string.IsNullOrEmpty(queryString))
                    {
                        // HttpUtility decodes the query string before the pac value is read.
                        var queryParams = System.Web.HttpUtility.ParseQueryString(queryString);
                        string timestampParam = queryParams["pac"];
                        
                        // Exact, case-sensitive comparison. A missing or empty pac value leaves
                        // isValidRequest false and leads to 403.
                        if (!string.IsNullOrEmpty(timestampParam))
                        {
                            // 验证时间戳是否与程序启动时生成的时间戳匹配
                            if (timestampParam == _fixedTimestamp)
                            {
                                isValidRequest = true;
                            }
                        }
                    }

                    if (isValidRequest)
                    {
                        // 获取PAC内容
                        var pacContent = GlobalData.Instance.GamePacTxt ?? "";
                        
                        // Fallback script that sends every request direct, so clients never
                        // receive an empty body.
                        if (string.IsNullOrEmpty(pacContent))
                        {
                            // 如果没有PAC内容，返回默认的DIRECT配置
                            pacContent = "function FindProxyForURL(url, host) {\r\n    return \"DIRECT\";\r\n}";
                        }
                        
                        var buffer = Encoding.UTF8.GetBytes(pacContent);
                        
                        // The standard PAC MIME type, with an exact byte length taken from the
                        // UTF-8 encoding.
                        response.ContentType = "application/x-ns-proxy-autoconfig";
                        response.ContentLength64 = buffer.Length;
                        response.StatusCode = 200;
                        
                        // Disposing the output stream ends the body. The finally block closes the
                        // response again and ignores any error from that.
                        using (var output = response.OutputStream)
                        {
                            await output.WriteAsync(buffer, 0, buffer.Length);
                        }
                    }
                    else
                    {
                        // Same 403 for a missing query, a missing pac value or a wrong one.
                        response.StatusCode = 403;
                        var errorBuffer = Encoding.UTF8.GetBytes("Forbidden: Invalid timestamp");
                        response.ContentLength64 = errorBuffer.Length;
                        using (var output = response.OutputStream)
                        {
                            await output.WriteAsync(errorBuffer, 0, errorBuffer.Length);
                        }
                    }
                }
                else
                {
                    // Every method except GET and OPTIONS gets 405, POST included.
                    response.StatusCode = 405;
                    var errorBuffer = Encoding.UTF8.GetBytes("Method Not Allowed");
                    response.ContentLength64 = errorBuffer.Length;
                    using (var output = response.OutputStream)
                    {
                        await output.WriteAsync(errorBuffer, 0, errorBuffer.Length);
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    // Setting the status fails if headers were already sent, so this inner try
                    // swallows that second failure.
                    response.StatusCode = 500;
                    var errorBuffer = Encoding.UTF8.GetBytes("Internal Server Error");
                    response.ContentLength64 = errorBuffer.Length;
                    using (var output = response.OutputStream)
                    {
                        await output.WriteAsync(errorBuffer, 0, errorBuffer.Length);
                    }
                }
                catch 
                {
                }
            }
            finally
            {
                try
                {
                    // Runs after every branch, including OPTIONS, which has already closed the
                    // response; errors here are ignored.
                    response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 停止PAC服务器
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cancel first so the loop condition fails, then stop the listener so the pending
                // accept wait ends.
                _cancellationTokenSource?.Cancel();
                _listener?.Stop();
                
                if (_serverTask != null && !_serverTask.IsCompleted)
                {
                    // Waits up to five seconds. A timeout is not reported, and Stop returns
                    // anyway.
                    _serverTask.Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region IDisposable 实现

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_isDisposed)
            {
                Stop();
                _listener?.Close();
                _cancellationTokenSource?.Dispose();
                _serverTask?.Dispose();
                _isDisposed = true;
            }
        }

        #endregion
    }
}
