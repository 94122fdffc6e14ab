using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Modules
{
    class SystemMessageModule : BaseMessageModule, ISystemMessageModule
    {
        public SystemMessageModule()
        {
            ApiAddress = "v1/GetSystemMessages/";
            CacheKey = "SystemMessageCache";
            MessageType = MessageType.System;
        }
    }
}
