/*
 * Sets up the base message flow with the system-message endpoint, cache key and MessageType, and
 * adds no actions of its own.
 */
using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Modules
{
    class SystemMessageModule : BaseMessageModule, ISystemMessageModule
    {
        public SystemMessageModule()
        {
            ApiAddress = Constants.LinkGetSystemService;
            CacheKey = Constants.SystemMessageCacheKey;
            MessageType = MessageType.System;
        }
    }
}
