using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LordeTo.Sidecar
{
    /// <summary>
    /// 截图翻译助手（screenshot.exe，与 LordeTo.exe 同目录）的驱动：通过命名管道
    /// LordeTo.ScreenshotTranslate 每行发送一个 JSON 命令。助手是单实例，空闲60秒后自行退出，
    /// 所以截图前管道不在时先启动它。
    /// </summary>
    public sealed class ScreenshotSidecar
    {
        private const string PipeName = "LordeTo.ScreenshotTranslate";
        private const string ExeName = "screenshot.exe";
        // 管道已在时的连接等待，以及刚启动助手后的等待
        private const int RunningConnectTimeout = 500;
        private const int StartConnectTimeout = 10000;

        public static ScreenshotSidecar Instance { get; } = new ScreenshotSidecar();

        private ScreenshotSidecar()
        {
        }

        /// <summary>
        /// 开始一次截图翻译；助手未运行时先启动它
        /// </summary>
        public async Task ShootAsync(string phone)
        {
            string line = JsonConvert.SerializeObject(new { cmd = "shoot", phone = phone ?? string.Empty });
            if (await TrySendAsync(line, RunningConnectTimeout))
            {
                return;
            }

            Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName))
            {
                UseShellExecute = false
            });
            if (!await TrySendAsync(line, StartConnectTimeout))
            {
                throw new TimeoutException("截图翻译助手没有响应");
            }
        }

        /// <summary>
        /// 助手在运行时让它退出
        /// </summary>
        public Task ShutdownAsync()
        {
            return TrySendAsync(JsonConvert.SerializeObject(new { cmd = "quit" }), RunningConnectTimeout);
        }

        // 连接不上（管道不在）返回 false
        private static async Task<bool> TrySendAsync(string line, int connectTimeout)
        {
            using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous))
            {
                try
                {
                    await client.ConnectAsync(connectTimeout);
                }
                catch (TimeoutException)
                {
                    return false;
                }

                byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
                await client.WriteAsync(bytes, 0, bytes.Length);
                await client.FlushAsync();
                return true;
            }
        }
    }
}
