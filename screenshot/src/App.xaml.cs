/*
 * Runs a single-instance background process that listens on a named pipe for JSON line commands.
 * On "shoot" it opens a full-screen overlay over a capture of all monitors and sends the selected
 * region for image translation. Pipe commands arrive on a worker thread and are handed to the UI
 * dispatcher. An atomic busy flag allows only one overlay at a time and is cleared when that
 * overlay closes. Translation posts the PNG to a primary server and, if that fails, to the Baidu
 * picture-translation API, then shows the returned image in the overlay. A dispatcher timer shuts
 * the process down after 60 seconds with no capture in progress and no overlay open.
 */
using GI.Screenshot;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;

namespace screenshot
{
    public partial class App : Application
    {
        /// <summary>
        /// The URL-escaped phone value from the shoot command is appended directly after this query
        /// string.
        /// </summary>
        private const string PrimaryTranslateBaseUrl = "http://translate-server.example:5999/translate?phone=";
        private const string BaiduPictureTranslateUrl = "https://fanyi-api.baidu.com/api/trans/sdk/picture";
        /// <summary>
        /// App id, cuid, mac and secret key are all hashed into the request signature in
        /// TranslateByBaiduAsync; the secret key is used only in that hash, while the other three
        /// are also sent as form fields.
        /// </summary>
        private const string BaiduAppId = "YOUR_BAIDU_APP_ID";
        private const string BaiduSecretKey = "YOUR_BAIDU_SECRET_KEY";
        private const string BaiduCuid = "ScreenshotTranslator";
        private const string BaiduMac = "00:00:00:00:00:00";
        /// <summary>
        /// Clients must connect to this pipe name and write one JSON object per line.
        /// </summary>
        private const string PipeName = "LordeTo.ScreenshotTranslate";
        /// <summary>
        /// The Global\ prefix places the mutex in the machine-wide kernel namespace, so the
        /// single-instance check spans all user sessions rather than one session.
        /// </summary>
        private const string MutexName = "Global\\LordeTo.ScreenshotTranslate.Singleton";

        /// <summary>
        /// The countdown restarts on startup and whenever an overlay closes or fails to open; when
        /// it expires with nothing active, the process shuts down.
        /// </summary>
        private static readonly TimeSpan IdleExitDelay = TimeSpan.FromSeconds(60);

        private Mutex _singletonMutex;
        private CancellationTokenSource _serverCts;
        private Task _serverTask;
        /// <summary>
        /// 0 when idle and 1 while a capture or overlay is active; it is an int so Interlocked can
        /// switch it atomically from the pipe thread.
        /// </summary>
        private int _busy;
        private OverlayWindow _currentWindow;

        private DispatcherTimer _idleExitTimer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            bool createdNew;
            // Requests initial ownership; createdNew is false when another process already created
            // the mutex, and this instance then shuts down before starting the pipe server or the
            // timer.
            _singletonMutex = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                Shutdown();
                return;
            }

            _serverCts = new CancellationTokenSource();
            // The pipe loop runs on a thread-pool thread, so waiting for clients never stalls the
            // UI dispatcher.
            _serverTask = Task.Run(() => RunPipeServerAsync(_serverCts.Token));

            InitializeIdleExitTimer();
            StartIdleExitTimer();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { _idleExitTimer?.Stop(); } catch { }
            try { _serverCts?.Cancel(); } catch { }
            // ReleaseMutex throws when the calling thread does not own the mutex, as in an
            // instance that shut down at startup; each step has its own try so one failure does
            // not skip the rest.
            try { _singletonMutex?.ReleaseMutex(); } catch { }
            try { _singletonMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }

        private void InitializeIdleExitTimer()
        {
            _idleExitTimer = new DispatcherTimer();
            _idleExitTimer.Interval = IdleExitDelay;
            _idleExitTimer.Tick += IdleExitTimer_Tick;
        }

        private void IdleExitTimer_Tick(object sender, EventArgs e)
        {
            // Stopping on every tick makes the timer fire once; only StartIdleExitTimer arms it
            // again.
            _idleExitTimer.Stop();

            // CompareExchange with equal values is an atomic read of _busy; a claimed busy flag
            // and an open overlay both keep the process alive.
            if (Interlocked.CompareExchange(ref _busy, 0, 0) == 0 && _currentWindow == null)
            {
                Shutdown();
            }
        }

        private void StartIdleExitTimer()
        {
            // A DispatcherTimer belongs to the UI thread, so start and stop are marshalled through
            // the dispatcher, which lets the pipe thread call these methods too.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_idleExitTimer == null)
                {
                    return;
                }

                // Stopping before starting resets the countdown to a full 60 seconds instead of
                // continuing the running interval.
                _idleExitTimer.Stop();
                _idleExitTimer.Start();
            }));
        }

        private void StopIdleExitTimer()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _idleExitTimer?.Stop();
            }));
        }

        private async Task RunPipeServerAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One server instance, inbound only: clients are served one at a time, and a
                    // fresh instance is created for the next client once the previous one
                    // disconnects and is disposed.
                    using (var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                        await HandleConnectionAsync(server, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Other errors are retried after a 200 ms pause; ContinueWith absorbs the
                    // delay's cancellation exception, so shutdown is detected by the loop
                    // condition instead.
                    await Task.Delay(200, ct).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
                }
            }
        }

        private async Task HandleConnectionAsync(NamedPipeServerStream server, CancellationToken ct)
        {
            // leaveOpen stops the reader from disposing the pipe, whose lifetime belongs to the
            // outer using in RunPipeServerAsync.
            using (var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true))
            {
                string line;
                // ReadLineAsync returns null when the client closes its end, which ends this
                // connection and sends the loop back to waiting for a new client.
                while (!ct.IsCancellationRequested && (line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    HandleCommand(line);
                }
            }
        }

        /// <summary>
        /// Runs on the pipe thread. For example, {"cmd":"shoot","phone":"123"} starts a capture
        /// tagged "123", and {"cmd":"quit"} shuts down; malformed JSON, a missing cmd key and
        /// unknown commands are silently ignored.
        /// </summary>
        private void HandleCommand(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            Dictionary<string, object> payload;
            try
            {
                var serializer = new JavaScriptSerializer();
                payload = serializer.Deserialize<Dictionary<string, object>>(line);
            }
            catch (Exception)
            {
                return;
            }

            if (payload == null || !payload.ContainsKey("cmd"))
            {
                return;
            }

            string cmd = Convert.ToString(payload["cmd"]);
            switch (cmd)
            {
                case "shoot":
                    {
                        // A missing phone key yields an empty string, which adds nothing to the
                        // primary server URL.
                        string phone = payload.ContainsKey("phone") ? Convert.ToString(payload["phone"]) : string.Empty;
                        BeginShoot(phone);
                        break;
                    }
                case "quit":
                    {
                        // Quit shuts down even while an overlay is open or a translation is
                        // running.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _idleExitTimer?.Stop();
                            Shutdown();
                        }));
                        break;
                    }
            }
        }

        private void BeginShoot(string phone)
        {
            // Atomically claims the busy flag; a shoot that arrives while one is already active is
            // dropped, not queued.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            {
                return;
            }

            // Pauses the idle countdown for the life of the overlay; Window_Closed or the failure
            // path below restarts it.
            StopIdleExitTimer();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // The capture is taken before the overlay is created and shown, so the overlay
                    // cannot appear in it.
                    var screenshot = Screenshot.CaptureAllScreens();
                    var window = new OverlayWindow(screenshot);
                    // Tag carries the phone value to Window_SelectionCompleted, which reads it
                    // back from the sending window.
                    window.Tag = phone;
                    _currentWindow = window;
                    window.SelectionCompleted += Window_SelectionCompleted;
                    window.Closed += Window_Closed;
                    window.Show();
                }
                catch (Exception )
                {
                    // If capture or window creation throws, no Closed event will ever clear the
                    // flag, so it is released here and the idle countdown resumes.
                    Interlocked.Exchange(ref _busy, 0);
                    StartIdleExitTimer();
                }
            }));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            var window = sender as OverlayWindow;
            if (window != null)
            {
                // Unsubscribing drops the app's references held through the window's events.
                window.SelectionCompleted -= Window_SelectionCompleted;
                window.Closed -= Window_Closed;
            }

            // The field is cleared only when it still refers to this window.
            if (_currentWindow == window)
            {
                _currentWindow = null;
            }

            // Releasing the flag here is what lets the next shoot command open a new overlay.
            Interlocked.Exchange(ref _busy, 0);
            StartIdleExitTimer();
        }

        /// <summary>
        /// Raised on the UI thread by the overlay's mouse-up handler, so after the await the method
        /// continues on that thread and may update the window; a failure of both translation routes
        /// is shown as an error message in the overlay.
        /// </summary>
        private async void Window_SelectionCompleted(object sender, SelectionCompletedEventArgs e)
        {
            var window = (OverlayWindow)sender;
            try
            {
                string phone = Convert.ToString(window.Tag);
                var result = await TranslateWithFallbackAsync(e.Screenshot, phone);
                window.ShowImage(result);
            }
            catch (Exception ex)
            {
                window.ShowError("翻译失败：" + ex.Message);
            }
        }

        private static async Task<BitmapImage> TranslateWithFallbackAsync(BitmapSource screenshot, string phone)
        {
            byte[] requestBytes = EncodePng(screenshot);
            try
            {
                // Any failure of the primary route, including timeout, a non-success status or an
                // undecodable body, falls through to Baidu; a Baidu failure propagates to the
                // caller.
                return await TranslateByPrimaryAsync(requestBytes, phone);
            }
            catch
            {
                return await TranslateByBaiduAsync(requestBytes);
            }
        }

        private static async Task<BitmapImage> TranslateByPrimaryAsync(byte[] pngBytes, string phone)
        {
            using (var client = new HttpClient())
            using (var content = new ByteArrayContent(pngBytes))
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The body is the raw PNG, and the response body must itself be image bytes, which
                // are decoded directly.
                var response = await client.PostAsync(PrimaryTranslateBaseUrl + Uri.EscapeDataString(phone), content);
                response.EnsureSuccessStatusCode();
                return DecodeImage(await response.Content.ReadAsByteArrayAsync());
            }
        }

        private static async Task<BitmapImage> TranslateByBaiduAsync(byte[] pngBytes)
        {
            // The sign is the lowercase hex MD5 of appid, the image's own MD5, salt, cuid, mac and
            // secret key, concatenated in that order; changing the order or any value changes the
            // signature.
            string imageMd5 = CalculateMd5(pngBytes);
            // The salt is the current Unix time in milliseconds, so each request gets a different
            // signature.
            string salt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            string sign = CalculateMd5(BaiduAppId + imageMd5 + salt + BaiduCuid + BaiduMac + BaiduSecretKey);
            using (var client = new HttpClient())
            using (var form = new MultipartFormDataContent())
            {
                client.Timeout = TimeSpan.FromSeconds(60);
                AddString(form, "from", "auto");
                AddString(form, "to", "zh");
                AddString(form, "appid", BaiduAppId);
                AddString(form, "salt", salt);
                AddString(form, "cuid", BaiduCuid);
                AddString(form, "mac", BaiduMac);
                AddString(form, "version", "3");
                AddString(form, "paste", "1");
                AddString(form, "sign", sign);

                var imageContent = new ByteArrayContent(pngBytes);
                imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse("image/png");
                form.Add(imageContent, "image", "screenshot.png");

                var response = await client.PostAsync(BaiduPictureTranslateUrl, form);
                // The body is read before the status check so a failed request's exception message
                // includes the server's text.
                string json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("Baidu image translate HTTP " + (int)response.StatusCode + ": " + json);
                }

                var serializer = new JavaScriptSerializer();
                var payload = serializer.Deserialize<Dictionary<string, object>>(json);
                if (payload == null)
                {
                    throw new Exception("Baidu image translate returned empty response.");
                }

                // error_code is compared as a string, so both numeric 0 and "0" count as success,
                // and a response without the key also counts as success.
                if (payload.ContainsKey("error_code") && Convert.ToString(payload["error_code"]) != "0")
                {
                    string errMsg = payload.ContainsKey("error_msg") ? Convert.ToString(payload["error_msg"]) : "unknown error";
                    throw new Exception("Baidu image translate error " + payload["error_code"] + ": " + errMsg);
                }

                string pasteImg = GetPasteImage(payload);
                if (string.IsNullOrWhiteSpace(pasteImg))
                {
                    throw new Exception("Baidu image translate did not return pasteImg.");
                }

                return DecodeImage(DecodeBase64Image(pasteImg));
            }
        }

        private static void AddString(MultipartFormDataContent form, string name, string value)
        {
            form.Add(new StringContent(value, Encoding.UTF8), name);
        }

        /// <summary>
        /// Looks for the result at the top level first, then inside a nested data object, accepting
        /// three spellings of the key; returns an empty string when none is found.
        /// </summary>
        private static string GetPasteImage(Dictionary<string, object> response)
        {
            string pasteImg = GetString(response, "pasteImg", "paste_img", "pasteImage");
            if (!string.IsNullOrWhiteSpace(pasteImg))
            {
                return pasteImg;
            }

            var data = response.ContainsKey("data") ? response["data"] as Dictionary<string, object> : null;
            if (data != null)
            {
                return GetString(data, "pasteImg", "paste_img", "pasteImage");
            }

            return string.Empty;
        }

        /// <summary>
        /// Keys are tried in order and the first one present with a non-null value wins; a key
        /// present with null falls through to the next.
        /// </summary>
        private static string GetString(Dictionary<string, object> item, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (item.ContainsKey(key) && item[key] != null)
                {
                    return Convert.ToString(item[key]);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Strips any data-URI prefix up to the first comma, so "data:image/png;base64,AAAA"
        /// becomes "AAAA"; text without a comma is decoded unchanged, and invalid base64 throws
        /// FormatException.
        /// </summary>
        private static byte[] DecodeBase64Image(string image)
        {
            string value = image;
            int comma = value.IndexOf(',');
            if (comma >= 0)
            {
                value = value.Substring(comma + 1);
            }
            return Convert.FromBase64String(value);
        }

        private static string CalculateMd5(string input)
        {
            return CalculateMd5(Encoding.UTF8.GetBytes(input));
        }

        /// <summary>
        /// Returns the 16-byte hash as 32 lowercase hex characters, two per byte via the x2 format.
        /// </summary>
        private static string CalculateMd5(byte[] input)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(input);
                var sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static byte[] EncodePng(BitmapSource image)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        private static BitmapImage DecodeImage(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the stream can be
                // disposed when the method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                // Freezing makes the bitmap immutable and accessible from any thread.
                image.Freeze();
                return image;
            }
        }
    }
}
