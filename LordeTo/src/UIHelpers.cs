using System.Collections.Generic;
using System.Windows;

namespace LordeTo
{
    public static class UIHelpers
    {
        /// <summary>
        /// 在可视树中查找所有指定类型的子元素
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            return RechargeWindow.FindVisualChildren<T>(parent);
        }
    }
}
