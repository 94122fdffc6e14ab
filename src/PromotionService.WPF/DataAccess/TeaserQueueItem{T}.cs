/*
 * A variant whose tap callback receives a T. The base gets a null tap action, so code that reads
 * TapAction through TeaserQueueItem sees null.
 */
using System;
using PromotionService.Models;

namespace PromotionService.DataAccess
{
    internal class TeaserQueueItem<T> : TeaserQueueItem where T : class
    {
        public TeaserQueueItem(TeaserResponse teaserResponse, Action<T> tapAction, Action closeAction, Action rateAction) 
            : base(teaserResponse, null, closeAction, rateAction)
        {
            this.TapAction = tapAction;
        }
        public Action<T> TapAction { get; set; }

    }
}
