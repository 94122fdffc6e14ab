namespace PromotionService
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using CommonToolkit.Core.Extensions;
    using Controls;
    using DataAccess;
    using Models;

    /// <summary>
    ///     Shows teasers one at a time, in the order they were asked for.
    /// </summary>
    internal static class TeaserService
    {
        private static readonly Queue<TeaserQueueItem<string>> Teasers = new Queue<TeaserQueueItem<string>>();

        /// <summary>
        ///     Event that fires before a teaser is shown.
        /// </summary>
        public static event EventHandler TeaserOpening;

        /// <summary>
        ///     Event that fires after a teaser has been closed.
        /// </summary>
        public static event EventHandler TeaserClosing;

        /// <summary>
        ///     Queues the teaser and completes when it has been shown and closed.
        /// </summary>
        public static async Task ShowTeaserAsync(TeaserResponse teaser, Action<string> tapAction, Action closeAction, Action rateAction)
        {
            var item = new TeaserQueueItem<string>(teaser, tapAction, closeAction, rateAction);
            bool isFirst;
            // The enqueue and the count check share one lock, so exactly one caller sees the queue
            // go from empty to one item and starts the display loop.
            lock (Teasers)
            {
                Teasers.Enqueue(item);
                isFirst = Teasers.Count == 1;
            }

            if (isFirst)
            {
                // Not awaited: the starting caller waits on its own item below, like every other
                // caller.
                ShowQueuedTeasersAsync().FireAndForget();
            }

            await item.DisplayingTask.Task.ConfigureAwait(false);
        }

        private static async Task ShowQueuedTeasersAsync()
        {
            TeaserQueueItem<string> item;
            lock (Teasers)
            {
                // The item stays queued while it is shown and is dequeued only after it closes. A
                // count of 1 above therefore means no loop is running.
                item = Teasers.Peek();
            }

            while (item != null)
            {
                TeaserOpening.SafeInvoke(null);
                try
                {
                    await ShowInTeaserControlAsync(item);
                }
                catch (Exception exception)
                {
                    // The exception is set before the finally block, so the TrySetResult there has
                    // no effect and that caller's await throws.
                    item.DisplayingTask.TrySetException(exception);
                }
                finally
                {
                    // TeaserClosing fires even when showing failed, so each TeaserOpening is
                    // paired with a closing.
                    TeaserClosing.SafeInvoke(null);
                    item.DisplayingTask.TrySetResult(true);
                    // The dequeue and the peek share one lock with the enqueue. A teaser queued
                    // meanwhile is either picked up here or, if the queue has emptied, starts a
                    // new loop.
                    lock (Teasers)
                    {
                        Teasers.Dequeue();
                        item = Teasers.Count > 0 ? Teasers.Peek() : null;
                    }
                }
            }
        }

        /// <summary>
        ///     Shows the teaser in a <see cref="TeaserControl" /> window: title and body from the teaser, template from its XAML.
        /// </summary>
        private static Task ShowInTeaserControlAsync(TeaserQueueItem<string> item)
        {
            var control = new TeaserControl { Title = item.Teaser.Teaser.Title, Body = item.Teaser.Teaser.Content };

            return control.ShowAsync(item.Teaser.Xaml, item.TapAction, item.CloseAction, item.RateAction);
        }
    }
}
