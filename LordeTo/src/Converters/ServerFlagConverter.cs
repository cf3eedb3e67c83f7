using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace LordeTo.Converters
{
    // 转换器，根据节点名称返回对应的国旗图片路径
    public class ServerFlagConverter : IValueConverter
    {

        /// <summary>
        /// Keys are flag file names and values are substrings searched for in the node name.
        /// Matching uses Contains, and the keyword found earliest in the name wins; of two found at
        /// the same place the longer wins. A short keyword such as "新" also matches names
        /// containing "新西兰", and "国服" matches "美国服", so neither position nor length alone
        /// decides.
        /// </summary>
        private readonly Dictionary<string, string[]> _regionKeywords = new Dictionary<string, string[]>
        {

            { "hk.png", new[] { "香港", "港", "香港服" } },


            { "cn.png", new[] { "中国", "国服", "台湾", "台", "台湾服" } },


            { "us.png", new[] { "美国", "美", "美服", "北美" } },


            { "jp.png", new[] { "日本", "日", "日服" } },


            { "kr.png", new[] { "韩国", "韩", "韩服" } },


            { "asi.png", new[] { "东南亚服", "东南亚" } },


            { "all.png", new[] { "全区服", "所有服", "全服", "全球" } },

            { "asia.png", new[] { "亚服", "亚洲" } },

            { "eu.png", new[] { "欧洲", "欧服", "欧区" } },

            { "sg.png", new[] { "新加坡", "新", "狮城", "新服" } },

            { "au.png", new[] { "澳大利亚", "澳", "澳服", "澳洲" } },

            { "tr.png", new[] { "土耳其", "土服" } },

            { "ar.png", new[] { "阿根廷", "阿根廷服" } },

            { "ru.png", new[] { "俄罗斯", "俄", "俄服" } },

            { "ua.png", new[] { "乌克兰", "乌克兰服" } },

            { "br.png", new[] { "巴西", "巴西服" } },

            { "in.png", new[] { "印度", "印度服" } },

            { "ph.png", new[] { "菲律宾", "菲", "菲服" } },


            { "id.png", new[] { "印度尼西亚", "印尼", "印尼服" } },

            { "kz.png", new[] { "哈萨克斯坦", "哈萨克" } },


            { "th.png", new[] { "泰国", "泰", "泰服" } },

            { "vn.png", new[] { "越南", "越", "越南服" } },

            { "nz.png", new[] { "新西兰", "新西", "新西服", "新西兰服" } },

            { "ae.png", new[] { "阿联酋", "阿联酋服" } },
            { "il.png", new[] { "以色列", "以色列服" } },
            { "sa.png", new[] { "沙特阿拉伯", "沙特", "沙特服" } }


        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            var serverName = value as string;
            if (serverName != null)
            {
                // Pack URI into this assembly's resources; no.png is the fallback flag.
                const string basePath = "pack://application:,,,/LordeTo;component/Images/flags/";
                string defaultFlagPath = basePath + "no.png";


                // Rank = position * 100 - length, so an earlier match ranks first and a longer one
                // breaks a tie.
                foreach (var region in _regionKeywords.OrderBy(r => r.Value.Where(serverName.Contains).Select(k => serverName.IndexOf(k, StringComparison.Ordinal) * 100 - k.Length).DefaultIfEmpty(int.MaxValue).Min()))
                {
                    if (region.Value.Any(keyword => serverName.Contains(keyword)))
                    {
                        // If the matched flag fails to load, fall back to no.png, and to null if
                        // that also fails.
                        try
                        {
                            return new BitmapImage(new Uri(basePath + region.Key));
                        }
                        catch (Exception)
                        {

                            try
                            {
                                return new BitmapImage(new Uri(defaultFlagPath));
                            }
                            catch
                            {

                                return null;
                            }
                        }
                    }
                }


                // No keyword matched the node name.
                try
                {
                    return new BitmapImage(new Uri(defaultFlagPath));
                }
                catch (Exception)
                {

                    return null;
                }
            }
            // A value that is not a string, including null, gives no image.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
