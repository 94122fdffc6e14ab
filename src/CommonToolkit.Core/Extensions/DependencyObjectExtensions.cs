using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CommonToolkit.Core.Extensions
{
    /// <summary>
    /// Searches the WPF visual tree.
    /// </summary>
    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// Gets the nearest descendant of the given type, searching the visual tree level by level.
        /// </summary>
        public static T GetFirstDescendantOfType<T>(this DependencyObject start)
            where T : DependencyObject
        {
            // Breadth-first, so a match at a shallower level wins; within a level, the first child
            // in order wins.
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                // The start object itself is never tested, only its descendants.
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T result)
                    {
                        return result;
                    }

                    queue.Enqueue(child);
                }
            }

            // Null when no descendant has the type.
            return null;
        }
    }
}
