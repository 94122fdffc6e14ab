using System;
using System.Threading.Tasks;
using PromotionService.Models;

namespace PromotionService.DataAccess
{
    internal class TeaserQueueItem
    {
        public TeaserQueueItem(TeaserResponse teaserResponse, System.Action tapAction, System.Action closeAction, System.Action rateAction)
        {
            this.Teaser = teaserResponse;
            this.TapAction = tapAction;
            this.CloseAction = closeAction;
            this.RateAction = rateAction;
            this.DisplayingTask = new TaskCompletionSource<bool>();
        }

        public TeaserResponse Teaser { get; set; }

        public System.Action TapAction { get; set; }

        public System.Action CloseAction { get; set; }

        public System.Action RateAction { get; set; }

        public TaskCompletionSource<bool> DisplayingTask { get; private set; }
    }
}
