/*
 * Hosts a small tool panel: a live TOTP generator, a screenshot-translate settings form stored in
 * the games JSON config, and placeholder entries. The list selection drives everything. Choosing
 * entry 0 shows the OTP inputs and starts a one-second thread-pool timer that marshals
 * GenerateTotp onto the UI thread, and any other entry stops it. GenerateTotp validates the
 * inputs, decodes the Base32 secret and passes the key to CalculateTotp, which builds the code
 * from an HMAC of the time step. Closing runs a guarded close animation, disposes the timer and
 * hides the owner's mask layer when the owner is MainWindow.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LordeTo
{
    public partial class ToolboxWindow : Window
    {
        /// <summary>
        /// Set once the close animation has started, so repeated close requests do nothing.
        /// </summary>
        private bool _isClosing;
        private readonly string? _initialTool;
        /// <summary>
        /// A thread-pool timer that is null while the OTP tool is not selected. StopTotpTimer swaps
        /// it out atomically.
        /// </summary>
        private Timer? _totpTimer;
        /// <summary>
        /// Restores the copy button's label two seconds after the most recent copy.
        /// </summary>
        private readonly DispatcherTimer _copyButtonResetTimer;

        public ToolboxWindow(Window? owner = null, string? initialTool = null)
        {
            InitializeComponent();
            Owner = owner;
            _initialTool = initialTool;
            _copyButtonResetTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _copyButtonResetTimer.Tick += (_, _) =>
            {
                _copyButtonResetTimer.Stop();
                CopyButton.Content = "复制";
            };
            UIScaleManager.Instance.RegisterWindow(this);
            Loaded += ToolboxWindow_Loaded;
            Closed += ToolboxWindow_Closed;
        }

        private void ToolboxWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadScreenshotTranslateSettings();
            // When this changes the selection, SelectionChanged shows the matching panel and, for
            // entry 0, starts the OTP timer. A missing or unrecognised tool name opens entry 0.
            ToolsListBox.SelectedIndex = GetToolIndex(_initialTool);
            if (ToolsListBox.SelectedIndex == 0)
            {
                SecretTextBox.Focus();
            }
        }

        private void ToolboxWindow_Closed(object? sender, EventArgs e)
        {
            // Stops the timer so no further ticks try to update this closed window.
            StopTotpTimer();
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void CopyOtpButton_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(OutputTextBox.Text))
            {
                Clipboard.SetText(OutputTextBox.Text.Trim());
                CopyButton.Content = "已复制";
                // Stopping and then starting restarts the countdown, so rapid copies keep the
                // changed label until two seconds after the last one.
                _copyButtonResetTimer.Stop();
                _copyButtonResetTimer.Start();
            }
        }

        private void SaveScreenshotTranslateButton_Click(object sender, RoutedEventArgs e)
        {
            SaveScreenshotTranslateSettings();
        }

        private void LoadScreenshotTranslateSettings()
        {
            try
            {
                var root = ConfigManager.ReadGamesJsonObject();
                var server = GetFirstServer(root);
                // The first server's node takes precedence, and a root-level node is read only as
                // a fallback. Missing values give an unchecked box and the default hotkey, and any
                // read or parse failure gives the same.
                var translate = server["screenshot_translate"] as JObject ?? root["screenshot_translate"] as JObject;
                var enabledToken = translate?["enabled"];
                TranslationEnabledCheckBox.IsChecked = enabledToken is not null && enabledToken.ToObject<bool>();
                TranslationHotkeyTextBox.Text = translate?["hotkey"]?.ToString() ?? "Ctrl+Alt+Z";
            }
            catch (Exception)
            {
                TranslationEnabledCheckBox.IsChecked = false;
                TranslationHotkeyTextBox.Text = "Ctrl+Alt+Z";
            }
        }

        private void SaveScreenshotTranslateSettings()
        {
            try
            {
                var root = ConfigManager.ReadGamesJsonObject();
                var server = GetFirstServer(root);
                // Replaces any existing node on the first server. A blank hotkey box is saved as
                // the default hotkey.
                server["screenshot_translate"] = new JObject
                {
                    ["enabled"] = TranslationEnabledCheckBox.IsChecked == true,
                    ["hotkey"] = string.IsNullOrWhiteSpace(TranslationHotkeyTextBox.Text)
                        ? "Ctrl+Alt+Z"
                        : TranslationHotkeyTextBox.Text.Trim()
                };

                // 该字段属于全局单素材配置，归一到第一个服务器，避免保留历史重复节点。
                root.Remove("screenshot_translate");
                ConfigManager.WriteGamesJsonObject(root);
                // The window closes only after a successful write. On failure a toast is shown and
                // the window stays open.
                CloseWithAnimation();
            }
            catch (Exception)
            {
                Toast.Show(ToastType.Error, "保存截图翻译设置失败");
            }
        }

        /// <summary>
        /// Ensures the config has a servers array whose first element is an object, creating or
        /// replacing entries as needed, and returns that element. Changes are made to the passed
        /// object, so they reach disk only if the caller writes it out.
        /// </summary>
        private static JObject GetFirstServer(JObject jsonObject)
        {
            var servers = jsonObject["servers"] as JArray;
            if (servers is null)
            {
                servers = new JArray();
                jsonObject["servers"] = servers;
            }
            // Example: if servers is [5], element 0 is not an object, so it is replaced by a new
            // object with game_mo 1 and empty game_nodes. An empty array gets the same object
            // appended instead.
            if (servers.Count == 0 || servers[0] is not JObject firstServer)
            {
                firstServer = new JObject { ["game_mo"] = 1, ["game_nodes"] = new JObject() };
                if (servers.Count == 0)
                {
                    servers.Add(firstServer);
                }
                else
                {
                    servers[0] = firstServer;
                }
            }

            return firstServer;
        }

        private void TranslationHotkeyTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // On focus loss below, the prompt text is treated as no hotkey chosen.
            TranslationHotkeyTextBox.Text = "请按下快捷键";
        }

        private void TranslationHotkeyTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TranslationHotkeyTextBox.Text) ||
                TranslationHotkeyTextBox.Text == "请按下快捷键")
            {
                TranslationHotkeyTextBox.Text = "Ctrl+Alt+Z";
            }
        }

        private void TranslationHotkeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marked handled up front so keystrokes never reach the text box as typed characters.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed on its own is ignored, so the box keeps its text until a
            // non-modifier key arrives.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            {
                return;
            }

            var parts = new List<string>();
            var modifiers = Keyboard.Modifiers;
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                parts.Add("Ctrl");
            }
            if ((modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                parts.Add("Alt");
            }
            if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                parts.Add("Shift");
            }
            if ((modifiers & ModifierKeys.Windows) == ModifierKeys.Windows)
            {
                parts.Add("Win");
            }

            // Modifiers are always written in the order Ctrl, Alt, Shift, Win. For example,
            // holding Alt and Ctrl and pressing Z gives Ctrl+Alt+Z.
            parts.Add(key.ToString());
            TranslationHotkeyTextBox.Text = string.Join("+", parts);
            TranslationHotkeyTextBox.CaretIndex = TranslationHotkeyTextBox.Text.Length;
        }

        private void ToolsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = ToolsListBox.SelectedItem as ListBoxItem;
            var title = selected?.Content?.ToString() ?? "工具";
            ToolTitleText.Text = title;
            OutputTextBox.Text = string.Empty;
            ParameterPanel.Visibility = Visibility.Collapsed;
            ScreenshotTranslatePanel.Visibility = Visibility.Collapsed;
            FooterHintText.Visibility = Visibility.Collapsed;

            // Entry 0 is the only tool that uses the timer, and it also generates a code directly
            // on the UI thread.
            if (ToolsListBox.SelectedIndex == 0)
            {
                ToolDescriptionText.Text = "输入 Base32 密钥生成当前 OTP 验证码，可选位数、周期和算法。";
                ParameterPanel.Visibility = Visibility.Visible;
                FooterHintText.Visibility = Visibility.Visible;
                StartTotpTimer();
                GenerateTotp(false);
                return;
            }

            StopTotpTimer();
            if (ToolsListBox.SelectedIndex == 1)
            {
                ToolDescriptionText.Text = "预留给根目录或 tools 目录内程序的启动入口。";
            }
            else if (ToolsListBox.SelectedIndex == 2)
            {
                ToolDescriptionText.Text = "预留给 DLL 参数工具，后续可按配置动态生成输入项。";
            }
            else if (ToolsListBox.SelectedIndex == 3)
            {
                ToolDescriptionText.Text = "截取屏幕区域后识别文字并翻译。";
                ScreenshotTranslatePanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Covers index 4 and above, and also -1 when nothing is selected.
                ToolDescriptionText.Text = "预留给 DLL 参数工具，后续可按配置动态生成输入项。";
            }
        }

        private void StartTotpTimer()
        {
            // A second call while a timer exists does nothing, so only one timer runs.
            if (_totpTimer is not null) return;

            _totpTimer = new Timer(_ =>
            {
                try
                {
                    // The callback runs on a pool thread, so the update is queued to the window's
                    // dispatcher. The two caught exception types are ignored so that they do not
                    // escape the pool thread.
                    Dispatcher.BeginInvoke(new Action(() => GenerateTotp(false)));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }, null, 0, 1000);
        }

        private void StopTotpTimer()
        {
            // Exchange takes the timer and clears the field in one step, so concurrent calls
            // dispose it at most once.
            var timer = Interlocked.Exchange(ref _totpTimer, null);
            timer?.Dispose();
        }

        private void GenerateTotp(bool copyCode)
        {
            // Ticks queued before the tool changed can still arrive, so the work is skipped unless
            // entry 0 is selected.
            if (ToolsListBox.SelectedIndex != 0) return;
            var secret = SecretTextBox.Text;
            // An empty secret also clears the error text, while the digit and period checks below
            // keep any earlier error message.
            if (string.IsNullOrWhiteSpace(secret))
            {
                OutputTextBox.Text = string.Empty;
                OtpRemainingText.Text = string.Empty;
                SecretErrorText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Collapsed;
                return;
            }

            // Digits must be 4 to 10 and the period must be positive. Otherwise the output is
            // cleared without an error message.
            if (!int.TryParse(DigitsTextBox.Text, out var digits) || digits < 4 || digits > 10)
            {
                OutputTextBox.Text = string.Empty;
                OtpRemainingText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Collapsed;
                return;
            }

            if (!int.TryParse(PeriodTextBox.Text, out var period) || period <= 0)
            {
                OutputTextBox.Text = string.Empty;
                OtpRemainingText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                var key = DecodeBase32(secret);
                var algorithm = (AlgorithmComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "SHA1";
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Example: a period of 30 and a now of 1000 give counter 33 and remainSeconds 30 -
                // 10 = 20.
                var counter = now / period;
                var otp = CalculateTotp(key, counter, digits, algorithm);
                var remainSeconds = period - (int)(now % period);

                OutputTextBox.Text = otp;
                OtpRemainingText.Text = $"{remainSeconds} 秒后刷新";
                SecretErrorText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Visible;
                if (copyCode)
                {
                    Clipboard.SetText(otp);
                }
            }
            catch (FormatException ex)
            {
                // FormatException messages, such as those DecodeBase32 raises, are shown as they
                // are. Other failures get a generic message.
                SecretErrorText.Text = ex.Message;
                OutputTextBox.Text = string.Empty;
                OtpRemainingText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Collapsed;
            }
            catch (Exception)
            {
                SecretErrorText.Text = "生成失败,请检查密钥";
                OutputTextBox.Text = string.Empty;
                OtpRemainingText.Text = string.Empty;
                SecretValidIcon.Visibility = Visibility.Collapsed;
            }
        }

        private void SecretTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            GenerateTotp(false);
        }

        /// <summary>
        /// Derives the code from an HMAC of the time-step counter, in the usual TOTP way.
        /// </summary>
        private static string CalculateTotp(byte[] key, long counter, int digits, string algorithm)
        {
            var counterBytes = BitConverter.GetBytes(counter);
            // The counter is hashed as 8 big-endian bytes, so it is reversed on little-endian
            // machines.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(counterBytes);
            }

            byte[] hash;
            using (var hmac = CreateHmac(key, algorithm))
            {
                hash = hmac.ComputeHash(counterBytes);
            }

            // The low four bits of the last byte give an offset from 0 to 15. The four bytes from
            // there are read, up to index 18 at most, which fits even the 20-byte SHA-1 hash.
            // Masking the top byte with 0x7f keeps the value non-negative.
            var offset = hash[hash.Length - 1] & 0x0f;
            var binary =
                ((hash[offset] & 0x7f) << 24) |
                ((hash[offset + 1] & 0xff) << 16) |
                ((hash[offset + 2] & 0xff) << 8) |
                (hash[offset + 3] & 0xff);
            // With 6 digits the modulo is 1,000,000, and a value of 1234 is formatted with the
            // all-zeros pattern as 001234. With 10 digits the modulo exceeds any 31-bit value, so
            // the whole number is returned.
            var modulo = (long)Math.Pow(10, digits);
            var code = binary % modulo;
            return code.ToString(new string('0', digits));
        }

        /// <summary>
        /// Matches the name case-insensitively after trimming. Anything other than SHA256 or
        /// SHA512, including null, falls back to HMACSHA1.
        /// </summary>
        private static HMAC CreateHmac(byte[] key, string algorithm)
        {
            return (algorithm ?? "SHA1").Trim().ToUpperInvariant() switch
            {
                "SHA256" => new HMACSHA256(key),
                "SHA512" => new HMACSHA512(key),
                _ => new HMACSHA1(key)
            };
        }

        private static byte[] DecodeBase32(string input)
        {
            // Whitespace and padding are dropped and letters are upper-cased, so lowercase and
            // grouped secrets decode the same.
            var clean = new string(input
                .Where(c => !char.IsWhiteSpace(c) && c != '=')
                .Select(char.ToUpperInvariant)
                .ToArray());
            if (clean.Length == 0)
            {
                throw new FormatException("密钥不能为空。");
            }

            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var buffer = 0;
            var bitsLeft = 0;
            var bytes = new List<byte>();
            foreach (var ch in clean)
            {
                var value = alphabet.IndexOf(ch);
                if (value < 0) throw new FormatException("非有效的密钥格式。");
                // Each character adds 5 bits, and whenever 8 or more are buffered the top 8 are
                // emitted. Trailing bits fewer than 8 are dropped, so 16 characters (80 bits) give
                // 10 bytes.
                buffer = (buffer << 5) | value;
                bitsLeft += 5;
                if (bitsLeft >= 8)
                {
                    bytes.Add((byte)((buffer >> (bitsLeft - 8)) & 0xff));
                    bitsLeft -= 8;
                }
            }

            return bytes.ToArray();
        }

        private static int GetToolIndex(string? tool)
        {
            if (string.IsNullOrWhiteSpace(tool)) return 0;
            // Unknown names fall back to 0, the OTP tool.
            return tool.Trim().ToLowerInvariant() switch
            {
                "otp" or "totp" or "token" => 0,
                "local" or "local_exe" or "exe" => 1,
                "dll" or "dll_tool" => 2,
                "screenshot" or "screenshot_translate" or "screen_translate" or "translate_screenshot" or "ocr_translate" => 3,
                _ => 0
            };
        }

        private void CloseWithAnimation()
        {
            if (_isClosing) return;

            _isClosing = true;
            var storyboard = (Storyboard)FindResource("WindowCloseAnimation");
            // The _isClosing flag ensures that this handler is added and the animation is started
            // only once.
            storyboard.Completed += (_, _) => Close();
            storyboard.Begin(this);
        }
    }
}
