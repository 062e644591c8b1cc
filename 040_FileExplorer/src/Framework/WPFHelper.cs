using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FileExplorer.Framework
{
    static class WPFHelper
    {
        /// <summary>
        /// All descendants of type T in the visual tree below depObj, depth first.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null)
                yield break;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                if (child is T)
                    yield return (T)child;

                foreach (T childOfChild in FindVisualChildren<T>(child))
                    yield return childOfChild;
            }
        }
    }
}
