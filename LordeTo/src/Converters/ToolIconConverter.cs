/*
 * Maps a numeric tool icon ID to a packed image resource, in a normal or a highlighted form.
 * IconFiles holds the file names for each ID. GetIconPath turns an ID into a pack URI string,
 * GetIcon loads that URI as a BitmapImage, and Convert lets XAML bindings reach GetIcon with any
 * value whose text is an integer. Each lookup step returns null on failure rather than throwing,
 * and the binding path always asks for the normal icon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LordeTo.Converters
{
    /// <summary>
    /// 将游戏工具的图标 ID 转换为工具图标
    /// </summary>
    public class ToolIconConverter : IValueConverter
    {
        /// <summary>
        /// Both file names in a ToolIconPair are appended to this prefix, so they are relative to
        /// the Images/toolicos folder of the LordeTo assembly.
        /// </summary>
        private const string BaseIconPath = "pack://application:,,,/LordeTo;component/Images/toolicos/";

        /// <summary>
        /// IDs run from 1 to 31; the file names are used verbatim, spaces and brackets included, so
        /// each must match a resource name exactly.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, ToolIconPair> IconFiles = new Dictionary<int, ToolIconPair>
        {
            { 1, new ToolIconPair { Normal = "C++.png", Highlight = "C++(1).png" } },
            { 2, new ToolIconPair { Normal = "dx.png", Highlight = "dx(1).png" } },
            { 3, new ToolIconPair { Normal = "steam.png", Highlight = "steam (1).png" } },
            { 4, new ToolIconPair { Normal = "安全增加_shield-add.png", Highlight = "安全增加_shield-add (1).png" } },
            { 5, new ToolIconPair { Normal = "安装_install.png", Highlight = "安装_install (1).png" } },
            { 6, new ToolIconPair { Normal = "电脑_computer.png", Highlight = "电脑_computer (1).png" } },
            { 7, new ToolIconPair { Normal = "翻译_translation.png", Highlight = "翻译_translation (1).png" } },
            { 8, new ToolIconPair { Normal = "工具_tool.png", Highlight = "工具_tool (1).png" } },
            { 9, new ToolIconPair { Normal = "工具箱_toolkit.png", Highlight = "工具箱_toolkit (1).png" } },
            { 10, new ToolIconPair { Normal = "货币流通_currency.png", Highlight = "货币流通_currency (1).png" } },
            { 11, new ToolIconPair { Normal = "记事本_notepad.png", Highlight = "记事本_notepad (1).png" } },
            { 12, new ToolIconPair { Normal = "键盘_keyboard-one.png", Highlight = "键盘_keyboard-one (1).png" } },
            { 13, new ToolIconPair { Normal = "礼物_gift.png", Highlight = "礼物_gift (1).png" } },
            { 14, new ToolIconPair { Normal = "路由器_router.png", Highlight = "路由器_router (1).png" } },
            { 15, new ToolIconPair { Normal = "枪靶_target-two.png", Highlight = "枪靶_target-two (1).png" } },
            { 16, new ToolIconPair { Normal = "清除_clear.png", Highlight = "清除_clear (1).png" } },
            { 17, new ToolIconPair { Normal = "鼠标_mouse.png", Highlight = "鼠标_mouse (1).png" } },
            { 18, new ToolIconPair { Normal = "图片添加_add-picture.png", Highlight = "图片添加_add-picture (1).png" } },
            { 19, new ToolIconPair { Normal = "文字_text.png", Highlight = "文字_text (1).png" } },
            { 20, new ToolIconPair { Normal = "下载2_download-two.png", Highlight = "下载2_download-two (1).png" } },
            { 21, new ToolIconPair { Normal = "显卡.png", Highlight = "显卡 (2).png" } },
            { 22, new ToolIconPair { Normal = "芯片_cpu.png", Highlight = "芯片_cpu (1).png" } },
            { 23, new ToolIconPair { Normal = "音量增大_volume-up.png", Highlight = "音量增大_volume-up (1).png" } },
            { 24, new ToolIconPair { Normal = "中文_chinese .png", Highlight = "中文_chinese (1).png" } },
            { 25, new ToolIconPair { Normal = "更多2_more-two.png", Highlight = "更多2_more-two (1).png" } },
            { 26, new ToolIconPair { Normal = "全部_all-application.png", Highlight = "全部_all-application (1).png" } },
            { 27, new ToolIconPair { Normal = "标签_tag-one.png", Highlight = "标签_tag-one (1).png" } },
            { 28, new ToolIconPair { Normal = "翻译_translate.png", Highlight = "翻译_translate (1).png" } },
            { 29, new ToolIconPair { Normal = "闪电_lightning.png", Highlight = "闪电_lightning (1).png" } },
            { 30, new ToolIconPair { Normal = "截屏_screenshot-two.png", Highlight = "截屏_screenshot-two (1).png" } },
            { 31, new ToolIconPair { Normal = "温度计_thermometer.png", Highlight = "温度计_thermometer (1).png" } }
        };

        /// <summary>
        /// Normal is used for every found ID; Highlight is optional and used only when highlighting
        /// is requested and it is non-empty.
        /// </summary>
        public class ToolIconPair
        {
            public string Normal { get; set; }
            public string Highlight { get; set; }
        }

        /// <summary>
        /// Returns null for an unknown ID. A highlighted request falls back to Normal when
        /// Highlight is null or empty; for example GetIconPath(3, true) gives the prefix plus
        /// "steam (1).png", and GetIconPath(3) gives the prefix plus "steam.png".
        /// </summary>
        public static string GetIconPath(int iconId, bool highlighted = false)
        {
            if (!IconFiles.TryGetValue(iconId, out var icons))
            {
                return null;
            }

            var relative = (highlighted && !string.IsNullOrEmpty(icons.Highlight))
                ? icons.Highlight
                : icons.Normal;

            return BaseIconPath + relative;
        }

        public static BitmapImage GetIcon(int iconId, bool highlighted = false)
        {
            // An unknown ID arrives here as null and is passed straight through; any exception
            // from building the Uri or the BitmapImage is also turned into null.
            var uriString = GetIconPath(iconId, highlighted);
            if (string.IsNullOrEmpty(uriString))
            {
                return null;
            }

            try
            {
                return new BitmapImage(new Uri(uriString, UriKind.Absolute));
            }
            catch
            {
                return null;
            }
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Parsing value.ToString() accepts both an int 7 and the string "7"; text such as
            // "7.0" fails the parse and gives null, as does a null value. Only the normal icon is
            // returned here.
            if (value != null && int.TryParse(value.ToString(), out var iconId))
            {
                return GetIcon(iconId);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
