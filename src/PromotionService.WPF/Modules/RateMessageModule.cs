/*
 * Sets up the base message flow for rating messages and supplies the Rate button's task, which
 * optionally votes through an IVoteProvider and then registers the vote with the server.
 * StartAsync finishes at once, without fetching messages, when the stored isRated setting is true.
 */
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Storage;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Interfaces;
using PromotionService.Models;

namespace PromotionService.Modules
{
    class RateMessageModule : BaseMessageModule, IRateMessageModule
    {
        /// <summary>
        /// Settings key read as a bool in StartAsync.
        /// </summary>
        private const string IsRatedByOldRateProvider = "isRated";

        public RateMessageModule()
        {
            ApiAddress = Constants.LinkGetRateService;
            CacheKey = Constants.RateMessageCacheKey;
            RateTask = VoteAsync;
            MessageType = MessageType.Rate;
        }

        public override async Task StartAsync()
        {
            //if user is already rated by 'old' rate module, there is don't launch module
            if (CommonFactory.GetInstance<IStorageProvider>().ReadFromSettings<bool>(IsRatedByOldRateProvider))
            {
                Finish();
            }
            else
            {
                await base.StartAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// With no IVoteProvider bound, the vote counts as successful and only the server
        /// registration decides the result. A failed provider vote skips registration.
        /// </summary>
        private async Task<bool> VoteAsync()
        {
            bool isSuccess = true;
            if (CommonFactory.IsBindingExist(typeof(IVoteProvider)))
            {
                isSuccess = await CommonFactory.GetInstance<IVoteProvider>().TryVoteAsync().ConfigureAwait(false);
            }
            if (isSuccess)
            {
                isSuccess = await RegisterVoteAsync().ConfigureAwait(false);
            }
            return isSuccess;
        }

        public async Task<bool> RegisterVoteAsync()
        {
            var request = new PromotionRequest<object>();
            //try to ochestrate server with status about 'thanked'
            return (await request.ExecuteWithLinkCheckerAsync(Constants.LinkRegisterVote).ConfigureAwait(false)).IsSuccess;
        }
    }
}
