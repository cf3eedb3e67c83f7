/*
 * Keeps a user-chosen UI scale factor and a minimize-to-tray flag in a JSON settings file, and
 * applies the scale to every window registered with it. Construction ensures the settings folder
 * exists and copies an older Data\UIScale.json from the application directory when no current file
 * exists, then loads the file, falling back to defaults. A registered window gets a ScaleTransform
 * as the LayoutTransform of its first Border or Grid, or of the window itself when none is found.
 * It is then resized from a base size times the scale, capped at 95% of the primary screen, and
 * re-centred. SetGlobalScale saves the value, reapplies it to all registered windows and raises
 * ScaleChanged; windows drop out when they close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;

namespace LordeTo
{
    /// <summary>
    /// 全局UI缩放管理器 - 统一管理所有窗口的大小调整
    /// </summary>
    public class UIScaleManager
    {
        private static UIScaleManager _instance;
        /// <summary>
        /// Lazily created shared instance; the constructor is public, so separate instances with
        /// their own window sets can also be made.
        /// </summary>
        public static UIScaleManager Instance => _instance ?? (_instance = new UIScaleManager());

        // 配置文件路径 (AppData方案)
        private readonly string _configPath;
        /// <summary>
        /// Assigned by LoadConfig in the constructor and never null afterwards; every getter and
        /// setter reads or writes it.
        /// </summary>
        private UIScaleConfig _config;

        // 系统API常量
        private const int LOGPIXELSX = 88;  // 水平方向每英寸像素数
        /// <summary>
        /// GetDeviceCaps indices for horizontal and vertical logical pixels per inch.
        /// </summary>
        private const int LOGPIXELSY = 90;  // 垂直方向每英寸像素数

        // 系统API声明
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        // 事件定义
        public event EventHandler<double> ScaleChanged;

        // 已注册的窗口列表
        private readonly HashSet<Window> _registeredWindows = new HashSet<Window>();

        // 已注册窗口在首次缩放前的原始尺寸
        private readonly Dictionary<Window, Size> _baseSizes = new Dictionary<Window, Size>();

        /// <summary>
        /// Folder creation is not wrapped in a try, so a failure there makes construction, and
        /// therefore Instance, throw.
        /// </summary>
        public UIScaleManager()
        {
            // 初始化配置路径
            string configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LordeTo"
            );
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
            // Settings are stored in LocalApplicationData\LordeTo\UIScale.json.
            _configPath = Path.Combine(configDir, "UIScale.json");
            
            // 尝试从旧路径迁移
            MigrateOldConfig();
            
            // Runs after migration, so a copied old file is the one loaded.
            LoadConfig();
        }

        /// <summary>
        /// 注册窗口以进行缩放管理
        /// </summary>
        public void RegisterWindow(Window window)
        {
            // Null windows and repeat registrations are ignored.
            if (window != null && !_registeredWindows.Contains(window))
            {
                _registeredWindows.Add(window);
                // Recorded before any scaling, so reapplying a scale to an unlisted window type
                // starts from its unscaled size rather than an already scaled one.
                _baseSizes[window] = new Size(window.Width, window.Height);

                // 监听窗口关闭事件
                window.Closed += (s, e) => UnregisterWindow(window);

                // 应用当前缩放比例到新窗口
                ApplyScaleToWindow(window, GetCurrentScale());
            }
        }

        /// <summary>
        /// 取消窗口注册
        /// </summary>
        public void UnregisterWindow(Window window)
        {
            if (window != null)
            {
                _registeredWindows.Remove(window);
                _baseSizes.Remove(window);
            }
        }

        /// <summary>
        /// 设置全局UI缩放比例 (0.85-1.3)
        /// </summary>
        public void SetGlobalScale(double scale)
        {
            // 直接使用传入的缩放比例
            _config.ManualScale = scale;
            // The value is not range-checked; whatever is passed is stored and applied.
            SaveConfig();

            // 应用到所有已注册的窗口
            foreach (var window in _registeredWindows)
            {
                try
                {
                    // A failure on one window is swallowed so the remaining windows still get the
                    // new scale.
                    ApplyScaleToWindow(window, scale);
                }
                catch (Exception)
                {
                }
            }

            // 触发缩放变更事件
            ScaleChanged?.Invoke(this, scale);
        }

        /// <summary>
        /// 对单个窗口应用缩放
        /// </summary>
        public void ApplyScaleToWindow(Window window, double scale)
        {
            // Also usable for windows that were never registered; an unlisted type then takes its
            // base size from its current Width and Height.
            if (window == null) return;

            try
            {
                // 不直接缩放Window，而是缩放内容区域
                // 通过查找Window下的根容器元素进行缩放
                FrameworkElement rootElement = FindWindowRootElement(window);

                if (rootElement != null)
                {
                    // 重置已有变换
                    rootElement.LayoutTransform = null;
                    rootElement.RenderTransform = null;

                    // 应用缩放变换到根容器
                    ScaleTransform scaleTransform = new ScaleTransform(scale, scale);
                    // As a LayoutTransform, the scale is included in measuring and arranging, so
                    // surrounding layout makes room for the scaled content.
                    rootElement.LayoutTransform = scaleTransform;

                    // 调整窗口大小和位置以适应缩放后的内容
                    AdjustWindowSizeAndPosition(window, scale);
                }
                else
                {
                    // 如果未找到合适的根容器，回退到窗口级缩放
                    ApplyWindowLevelScaling(window, scale);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 查找窗口的根容器元素
        /// </summary>
        private FrameworkElement FindWindowRootElement(Window window)
        {
            try
            {
                // 尝试获取窗口内容元素
                var content = window.Content as FrameworkElement;
                if (content != null)
                {
                    // 如果内容本身就是Border或Grid，直接返回
                    if (content is System.Windows.Controls.Border || content is System.Windows.Controls.Grid)
                    {
                        // A root that is the window content itself is used when it is a Border or
                        // Grid; otherwise a depth-first search finds the first Border or Grid.
                        return content;
                    }

                    // 查找子元素中的容器
                    return FindChildContainer(content);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 递归查找合适的容器元素
        /// </summary>
        private FrameworkElement FindChildContainer(DependencyObject parent)
        {
            try
            {
                // Visits visual children in order and descends into each before moving to its next
                // sibling, returning the first Border or Grid found at any depth.
                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is System.Windows.Controls.Border ||
                        child is System.Windows.Controls.Grid)
                    {
                        return child as FrameworkElement;
                    }

                    // 递归查找
                    var result = FindChildContainer(child);
                    if (result != null)
                    {
                        return result;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 应用窗口级缩放作为备选方案
        /// </summary>
        private void ApplyWindowLevelScaling(Window window, double scale)
        {
            try
            {
                // 对窗口本身应用缩放变换
                ScaleTransform scaleTransform = new ScaleTransform(scale, scale);
                window.LayoutTransform = scaleTransform;

                // 调整窗口大小和位置
                AdjustWindowSizeAndPosition(window, scale);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 调整窗口大小和位置以适应缩放
        /// </summary>
        private void AdjustWindowSizeAndPosition(Window window, double scale)
        {
            try
            {
                // 获取屏幕尺寸
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;

                // 计算合理的窗口基础尺寸（每个窗口的典型大小）
                double baseWidth = GetWindowBaseWidth(window);
                double baseHeight = GetWindowBaseHeight(window);

                // 计算缩放后的窗口尺寸
                double scaledWidth = baseWidth * scale;
                double scaledHeight = baseHeight * scale;

                // 确保窗口不会超出屏幕（留5%边距）
                double maxWidth = screenWidth * 0.95;
                double maxHeight = screenHeight * 0.95;

                if (scaledWidth > maxWidth || scaledHeight > maxHeight)
                {
                    // The same ratio is applied to both sides to keep the aspect: on a 1366 × 768
                    // screen the limits are about 1298 × 730, so 1560 × 975 shrinks by about 0.748
                    // to roughly 1167 × 730.
                    double ratio = Math.Min(maxWidth / scaledWidth, maxHeight / scaledHeight);
                    scaledWidth *= ratio;
                    scaledHeight *= ratio;
                }

                // 调整窗口大小
                window.Width = scaledWidth;
                window.Height = scaledHeight;

                // 居中窗口
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    CenterWindow(window);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取窗口的基础宽度（典型尺寸）
        /// </summary>
        private double GetWindowBaseWidth(Window window)
        {
            // 根据窗口类型返回典型的基础尺寸
            string windowTypeName = window.GetType().Name;

            // Matches the runtime type's short name exactly, so a derived class with another name
            // falls to the default branch.
            switch (windowTypeName)
            {
                case "MainWindow":
                    return 1200; // 主窗口基础宽度
                case "SettingsWindow":
                    return 1000; // 设置窗口
                case "LoginWindow":
                    return 800;  // 登录窗口
                case "RechargeWindow":
                    return 1100; // 充值窗口
                case "MyExclusiveWindow":
                    return 1100; // 我的专属窗口
                case "AccelerateWindow":
                    return 900;  // 加速窗口
                case "GamePathSettingsWindow":
                    return 820;  // 游戏路径设置窗口
                case "CustomMessageBox":
                    return 400;  // 自定义消息框
                default:
                    // Unknown window types use the Width they had when registered, so reapplying
                    // the scale does not multiply an already scaled width again.
                    double width = _baseSizes.TryGetValue(window, out Size baseSize) ? baseSize.Width : window.Width;
                    // A window whose Width was never set has NaN here; NaN > 0 is false, so it
                    // gets 800.
                    return width > 0 ? width : 800; // 如果没有设置Width则使用默认800
            }
        }

        /// <summary>
        /// 获取窗口的基础高度（典型尺寸）
        /// </summary>
        private double GetWindowBaseHeight(Window window)
        {
            // 根据窗口类型返回典型的基础尺寸
            string windowTypeName = window.GetType().Name;

            switch (windowTypeName)
            {
                case "MainWindow":
                    return 750; // 主窗口基础高度
                case "SettingsWindow":
                    return 600; // 设置窗口
                case "LoginWindow":
                    return 590;  // 登录窗口
                case "RechargeWindow":
                    return 650; // 充值窗口
                case "MyExclusiveWindow":
                    return 650; // 我的专属窗口
                case "AccelerateWindow":
                    return 600;  // 加速窗口
                case "GamePathSettingsWindow":
                    return 500;  // 游戏路径设置窗口
                case "CustomMessageBox":
                    return 250;  // 自定义消息框
                default:
                    double height = _baseSizes.TryGetValue(window, out Size baseSize) ? baseSize.Height : window.Height;
                    return height > 0 ? height : 600; // 如果没有设置Height则使用默认600
            }
        }

        /// <summary>
        /// 将窗口居中显示
        /// </summary>
        private void CenterWindow(Window window)
        {
            try
            {
                // 确保窗口布局已完成
                window.UpdateLayout();

                // 如果有父窗口，则相对父窗口居中
                if (window.Owner != null)
                {
                    double ownerLeft = window.Owner.Left;
                    double ownerTop = window.Owner.Top;
                    double ownerWidth = window.Owner.ActualWidth;
                    double ownerHeight = window.Owner.ActualHeight;

                    // E.g. an owner at Left 100 and 1200 wide with an 800-wide window gives Left =
                    // 100 + 200 = 300.
                    double left = ownerLeft + (ownerWidth - window.ActualWidth) / 2;
                    double top = ownerTop + (ownerHeight - window.ActualHeight) / 2;

                    // 确保窗口不会超出屏幕边界
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;

                    // Clamps the window onto the primary screen; a window wider than the screen is
                    // placed at 0.
                    left = Math.Max(0, Math.Min(left, screenWidth - window.ActualWidth));
                    top = Math.Max(0, Math.Min(top, screenHeight - window.ActualHeight));

                    window.Left = left;
                    window.Top = top;
                }
                else
                {
                    // 相对屏幕居中
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;

                    // A window larger than the screen is pinned to the top-left corner instead of
                    // getting a negative position.
                    double left = Math.Max(0, (screenWidth - window.ActualWidth) / 2);
                    double top = Math.Max(0, (screenHeight - window.ActualHeight) / 2);

                    window.Left = left;
                    window.Top = top;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 获取系统DPI信息
        /// </summary>
        public Point GetSystemDPI()
        {
            try
            {
                // Uses the screen device context, which is released right after the two reads.
                IntPtr hdc = GetDC(IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    int dpiX = GetDeviceCaps(hdc, LOGPIXELSX);
                    int dpiY = GetDeviceCaps(hdc, LOGPIXELSY);
                    ReleaseDC(IntPtr.Zero, hdc);
                    return new Point(dpiX, dpiY);
                }
            }
            catch (Exception)
            {
            }
            // Returned when no device context is available or a call throws.
            return new Point(96, 96); // 默认DPI
        }

        /// <summary>
        /// 获取当前缩放比例
        /// </summary>
        public double GetCurrentScale()
        {
            return _config.ManualScale;
        }

        /// <summary>
        /// 获取最小化到托盘设置
        /// </summary>
        public bool GetMinimizeToTray()
        {
            return _config.MinimizeToTray;
        }

        /// <summary>
        /// 设置最小化到托盘
        /// </summary>
        public void SetMinimizeToTray(bool value)
        {
            _config.MinimizeToTray = value;
            SaveConfig();
        }

        /// <summary>
        /// 获取当前缩放比例描述
        /// </summary>
        public string GetScaleDescription()
        {
            double scale = GetCurrentScale();
            // Exact comparison against the stored value: 0.85 and 1.3 get their own labels, and
            // any other value, e.g. 1.1, is described as 100%.
            if (scale == 0.85) return "小 (85%)";
            if (scale == 1.3) return "大 (130%)";
            return "中 (100%)"; // 1.0
        }

        /// <summary>
        /// 迁移旧配置文件
        /// </summary>
        private void MigrateOldConfig()
        {
            try
            {
                // 旧路径为应用目录下的Data文件夹
                string oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "UIScale.json");
                // Copies only when no current file exists; the old file is left in place and copy
                // errors are swallowed.
                if (!File.Exists(_configPath) && File.Exists(oldPath))
                {
                    File.Copy(oldPath, _configPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // A file containing only "null" yields defaults; properties missing from the
                    // JSON keep their initializer defaults, since Json.NET sets only those
                    // present.
                    _config = JsonConvert.DeserializeObject<UIScaleConfig>(json) ?? new UIScaleConfig();
                }
                else
                {
                    _config = new UIScaleConfig();
                }
            }
            catch (Exception)
            {
                // An unreadable or malformed file falls back to defaults; the file is left as it
                // is until the next save overwrites it.
                _config = new UIScaleConfig();
            }
        }

        private void SaveConfig()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                // Rewrites the whole file; a failed write is swallowed, and the in-memory value
                // still applies for the rest of the session.
                File.WriteAllText(_configPath, json);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// UI缩放配置
    /// </summary>
    public class UIScaleConfig
    {
        /// <summary>
        /// 手动缩放比例 (0.85 - 1.3)
        /// </summary>
        public double ManualScale { get; set; } = 1.0;

        /// <summary>
        /// 最小化到托盘设置
        /// </summary>
        public bool MinimizeToTray { get; set; } = true;

        /// <summary>
        /// 配置版本号
        /// </summary>
        public string Version { get; set; } = string.Empty;
    }
}
