using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Newtonsoft.Json.Linq;

namespace LordeTo
{
    /// <summary>
    /// 截图翻译的全局快捷键。设置读自 games.json 的 servers[0].screenshot_translate
    /// {enabled, hotkey}（格式与工具箱写入的相同，如 "Ctrl+Alt+Z"）；启用时注册快捷键，
    /// 按下时让截图助手开始截图。
    /// </summary>
    public class ScreenshotTranslateHotkeyManager : IDisposable
    {
        public const string DefaultHotkey = "Ctrl+Alt+Z";

        private const int HotkeyId = 0x5354;
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly Window _owner;
        private HwndSource _source;
        private bool _registered;

        public ScreenshotTranslateHotkeyManager(Window owner)
        {
            _owner = owner;
        }

        public void Initialize()
        {
            _source = HwndSource.FromHwnd(new WindowInteropHelper(_owner).EnsureHandle());
            _source.AddHook(WndProc);
            ReloadSettings();
        }

        /// <summary>
        /// 重新读取设置并重新注册快捷键
        /// </summary>
        public void ReloadSettings()
        {
            Unregister();
            if (_source == null)
            {
                return;
            }

            bool enabled = Setting.Read(ConfigManager.ReadGamesJsonObject(), out ModifierKeys modifiers, out Key key);
            if (!enabled)
            {
                return;
            }

            uint fsModifiers = MOD_NOREPEAT;
            if ((modifiers & ModifierKeys.Control) != 0) fsModifiers |= MOD_CONTROL;
            if ((modifiers & ModifierKeys.Alt) != 0) fsModifiers |= MOD_ALT;
            if ((modifiers & ModifierKeys.Shift) != 0) fsModifiers |= MOD_SHIFT;
            if ((modifiers & ModifierKeys.Windows) != 0) fsModifiers |= MOD_WIN;
            _registered = RegisterHotKey(_source.Handle, HotkeyId, fsModifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
        }

        public void Dispose()
        {
            Unregister();
            _source?.RemoveHook(WndProc);
            _source = null;
        }

        private void Unregister()
        {
            if (_registered)
            {
                UnregisterHotKey(_source.Handle, HotkeyId);
                _registered = false;
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                handled = true;
                _ = Sidecar.ScreenshotSidecar.Instance.ShootAsync(GlobalData.Instance.UserPhoneNumber);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// 快捷键设置的读取（只用到 WindowsBase 的 Key 与 ModifierKeys）
        /// </summary>
        internal static class Setting
        {
            /// <summary>
            /// 读取截图翻译设置：先读 servers[0].screenshot_translate，再读根节点的旧位置。
            /// 快捷键缺失或无法识别时使用默认的 Ctrl+Alt+Z。返回是否启用。
            /// </summary>
            internal static bool Read(JObject root, out ModifierKeys modifiers, out Key key)
            {
                var translate = root?["servers"]?.First?["screenshot_translate"] as JObject ?? root?["screenshot_translate"] as JObject;
                bool enabled = translate?["enabled"]?.Type == JTokenType.Boolean && (bool)translate["enabled"];
                if (!TryParse(translate?["hotkey"]?.ToString(), out modifiers, out key))
                {
                    TryParse(DefaultHotkey, out modifiers, out key);
                }
                return enabled;
            }

            /// <summary>
            /// 解析 "Ctrl+Alt+Shift+Win+键名"：任意个修饰键，最后是一个 Key 枚举名
            /// </summary>
            internal static bool TryParse(string text, out ModifierKeys modifiers, out Key key)
            {
                modifiers = ModifierKeys.None;
                key = Key.None;
                string[] parts = (text ?? string.Empty).Split('+');
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    switch (parts[i].Trim())
                    {
                        case "Ctrl": modifiers |= ModifierKeys.Control; break;
                        case "Alt": modifiers |= ModifierKeys.Alt; break;
                        case "Shift": modifiers |= ModifierKeys.Shift; break;
                        case "Win": modifiers |= ModifierKeys.Windows; break;
                        default: return false;
                    }
                }
                string keyName = parts[parts.Length - 1].Trim();
                return !int.TryParse(keyName, out _)
                    && Enum.TryParse(keyName, out key)
                    && key != Key.None;
            }
        }
    }
}
