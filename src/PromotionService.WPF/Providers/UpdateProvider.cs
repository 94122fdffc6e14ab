/*
 * Opens the Store product page for the current package family so the user can update; the launch
 * result is discarded.
 */
using System;
using System.Threading.Tasks;
using PromotionService.Interfaces;
using Windows.ApplicationModel;
using Windows.System;

namespace PromotionService.Providers
{
    internal class UpdateProvider : IUpdateProvider
    {
        public async Task UpdateAsync()
        {
            await Launcher.LaunchUriAsync(new Uri("ms-windows-store:PDP?PFN=" + Package.Current.Id.FamilyName));
        }
    }
}
