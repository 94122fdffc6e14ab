/*
 * Opens the Store review page for the current package family and returns whether the launcher
 * reported the URI as launched.
 */
using System;
using System.Threading.Tasks;
using PromotionService.Interfaces;
using Windows.ApplicationModel;
using Windows.System;

namespace PromotionService.Providers
{
    internal class VoteProvider : IVoteProvider
    {
        public async Task<bool> TryVoteAsync()
        {
            return await Launcher.LaunchUriAsync(new Uri("ms-windows-store:REVIEW?PFN=" + Package.Current.Id.FamilyName));
        }
    }
}
