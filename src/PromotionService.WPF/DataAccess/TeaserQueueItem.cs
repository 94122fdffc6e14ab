/*
 * Holds one teaser waiting to be shown, together with its tap, close and rate callbacks and a
 * per-item completion source whose task a consumer can await until something sets its result.
 */
using System;
using System.Threading.Tasks;
using PromotionService.Models;

namespace PromotionService.DataAccess
{
    internal class TeaserQueueItem
    {
        public TeaserQueueItem(TeaserResponse teaserResponse, Action tapAction, Action closeAction, Action rateAction)
        {
            this.Teaser = teaserResponse;
            this.TapAction = tapAction;
            this.CloseAction = closeAction;
            this.RateAction = rateAction;
            this.DisplayingTask = new TaskCompletionSource<bool>();
        }

        public TeaserResponse Teaser { get; set; }

        public Action TapAction { get; set; }

        public Action CloseAction { get; set; }

        public Action RateAction { get; set; }

        public TaskCompletionSource<bool> DisplayingTask { get; private set; }
    }
}
