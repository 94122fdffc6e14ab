/*
 * Checks the UWP parts of the promotion service: push registration and its background tasks,
 * purchase reports from the store module, rate and update pages in the store, vote handling and
 * the headers of UWP requests. The constructor binds the UWP classes before each test, and these
 * bindings stay for the process. Most tests reset the host, run Distributor initialization or a
 * background start, wait for backend calls or settings files, and then check the stored files and
 * settings. StartInBackgroundAsync clears the distributor's initialization so that it can run
 * again, as a background task start does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Storage;
using CommonToolkit.Core.Store;
using Newtonsoft.Json.Linq;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.EventArgs;
using PromotionService.Modules;
using PromotionService.Providers;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.Networking.PushNotifications;
using Windows.Storage;
using Windows.System;
using Windows.System.UserProfile;
using Xunit;

namespace PromotionService.Tests
{
    /// <summary>
    /// The parts that Distributor binds under PlatformType.UWP. Its static constructor read the platform once, so
    /// the tests bind the same classes as that branch does.
    /// </summary>
    public class UwpTests
    {
        /// <summary>
        /// No services, and a listen-info answer whose HubName "promotions" the tests find again in
        /// the "PushCache" file.
        /// </summary>
        private static readonly object PushData = new { services = new string[0], listenInfo = new { HubName = "promotions" } };

        public UwpTests()
        {
            CommonFactory.Bind<IPromotionBackgroundTaskProvider, BackgroundTaskProvider>();
            CommonFactory.Bind<IPushModule, PushModule>();
            CommonFactory.Bind<IStoreModule, StoreModule>();
            CommonFactory.Bind<IVoteProvider, VoteProvider>();
            CommonFactory.Bind<IUpdateProvider, UpdateProvider>();
            CommonFactory.Bind<IStoreProvider, Store>();
        }

        [Fact]
        public async Task PushModuleSendsAChangedChannelAndKeepsItsSettings()
        {
            Host.Reset(PushData);

            // As a background task's start does, the configuration comes from its file.
            await Host.Storage.WriteToFileAsync("PromotionService.Configuration", Host.Configuration());
            // The background start reads the configuration file written on the line before.
            await this.StartInBackgroundAsync();
            var push = new PushModule();
            var events = new List<IPromotionEventArgs>();
            push.OnActionOccurred += (sender, e) => events.Add(e);
            await push.StartAsync();

            var channel = (await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync()).Uri;
            // The channel URL is sent in the X-WNS-ChannelUrl header of the single GetListenInfo
            // call.
            Assert.Equal(channel, Assert.Single(Host.CallsTo("push/v1/GetListenInfo/")).Headers["X-WNS-ChannelUrl"]);
            Assert.Equal(channel, await Host.Storage.ReadFromFileAsync<string>("ChannelCache"));
            Assert.Equal("promotions", (await Host.Storage.ReadFromFileAsync<PushResponse>("PushCache")).HubName);
            var settings = await Host.Storage.ReadFromFileAsync<PushSettings>("PromotionService.PushSettings");
            Assert.False(settings.IsDisabled);
            // LastChannelUpdate holds UTC ticks, set within the last minute by this start.
            Assert.True(new DateTime(settings.LastChannelUpdate, DateTimeKind.Utc) > DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(PromotionEventType.PushChanged, Assert.IsType<PushEventArgs>(Assert.Single(events)).EventType);

            // The channel hasn't changed, so a second start makes no new call and raises no event.
            await push.StartAsync();
            Assert.Single(Host.CallsTo("push/v1/GetListenInfo/"));
            Assert.Single(events);

            // Unregistering marks the push settings as disabled and removes the cached listen
            // info.
            await push.UnregisterAsync();
            Assert.True((await Host.Storage.ReadFromFileAsync<PushSettings>("PromotionService.PushSettings")).IsDisabled);
            Assert.Null(await Host.Storage.ReadFromFileAsync<PushResponse>("PushCache"));

            // Registered again with the same channel, push is connected again.
            await push.StartAsync();
            // A second GetListenInfo call is made although the channel is the same, because push
            // had been disabled.
            Assert.Equal(2, Host.CallsTo("push/v1/GetListenInfo/").Count);
            Assert.Equal("promotions", (await Host.Storage.ReadFromFileAsync<PushResponse>("PushCache")).HubName);
        }

        [Fact]
        public async Task InitializationRegistersPushAndItsBackgroundTaskOnlyWithThePushService()
        {
            Host.Reset(PushData);
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.All);
            // With Services.All, one GetListenInfo call is made and two "PushUpdateBackgroundTask"
            // registrations are created.
            await Host.WaitUntilAsync(() => Host.CallsTo("push/v1/GetListenInfo/").Count == 1 && PushTasks().Count == 2, "push and its tasks");
            var triggers = PushTasks().Select(task => task.Trigger).ToList();
            Assert.Contains(triggers, trigger => (trigger as SystemTrigger)?.TriggerType == SystemTriggerType.InternetAvailable);
            // MaintenanceTrigger counts FreshnessTime in minutes, so 1440 is once a day.
            Assert.Contains(triggers, trigger => (trigger as MaintenanceTrigger)?.FreshnessTime == 1440);

            Host.NewModules();
            // Started again without the push service, the push tasks are removed and the push
            // settings file is set to disabled.
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);
            Assert.Empty(PushTasks());
            await Host.WaitUntilAsync(() => Host.ReadLocalFile("PromotionService.PushSettings")?.Contains("\"is_disabled\":true") == true, "push disabled");
        }

        [Fact]
        public async Task BackgroundInitializationStartsPushOnlyWhenItsPeriodHasPassed()
        {
            Host.Reset(PushData);
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.All);
            await Host.WaitUntilAsync(() => Host.CallsTo("push/v1/GetListenInfo/").Count == 1, "push");
            // Waits until the push time has been saved, so the background start below sees a
            // recent push.
            await Host.WaitUntilAsync(() => Host.ReadLocalFile("PromotionService.PushSettings")?.Contains("\"last_channel_update\":0") == false, "the push time");
            // Clearing the cached channel means that a push start would see a changed channel and
            // call again, so a single call below shows that push did not start.
            await Host.Storage.WriteToFileAsync<string>("ChannelCache", null);

            await this.StartInBackgroundAsync();
            Assert.Single(Host.CallsTo("push/v1/GetListenInfo/"));

            await Host.Storage.WriteToFileAsync("PromotionService.PushSettings", new PushSettings { LastChannelUpdate = DateTime.UtcNow.AddDays(-8).Ticks });
            await this.StartInBackgroundAsync();
            Assert.Equal(200, Host.CallsTo("push/v1/GetListenInfo/").Last().StatusCode);

            // Without the configuration file, and with the push time refreshed by the previous
            // start, the count stays at 2.
            await CommonFactory.GetInstance<IFileSystemProvider>().DeleteFileAsync("PromotionService.Configuration");
            await Host.Storage.WriteToFileAsync<string>("ChannelCache", null);
            await this.StartInBackgroundAsync();
            Assert.Equal(2, Host.CallsTo("push/v1/GetListenInfo/").Count);
        }

        [Fact]
        public async Task StoreModuleReportsTheReceiptsOfActiveProductsAndOfPurchases()
        {
            Host.Reset();
            Store.Receipts["pro"] = "receipt-pro";
            Store.Receipts["gold"] = "receipt-gold";
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);
            await Host.WaitUntilAsync(() => Host.Storage.ReadFromSettings<long>("PromotionService.LastPurchaseUpdate") > 0, "the report");
            var report = Assert.Single(Host.CallsTo("v1/RegisterUserInAppPurchases/"));
            // The report body is a JSON array of receipts; they are sorted because their order is
            // not fixed.
            Assert.Equal(new[] { "receipt-gold", "receipt-pro" }, JArray.Parse(report.Body).Select(receipt => (string)receipt).OrderBy(receipt => receipt));

            Host.NewModules();
            // StoreModule is bound again after NewModules before the second initialization.
            CommonFactory.Bind<IStoreModule, StoreModule>();
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);
            ((Store)CommonFactory.GetInstance<IStoreProvider>()).RaisePurchaseSuccessful("silver", "receipt-silver");
            await Host.WaitUntilAsync(() => Host.CallsTo("v1/RegisterUserInAppPurchases/").Count == 2, "the purchase report");
            Assert.Equal("[\"receipt-silver\"]", Host.CallsTo("v1/RegisterUserInAppPurchases/")[1].Body);

            // Receipts that can't be fetched fail the report, to be sent again at the next start.
            Host.Storage.WriteToSettings("PromotionService.LastPurchaseUpdate", 0L);
            foreach (var product in new[] { "a", "b", "c", "d", "e" })
            {
                Store.Receipts[product] = null;
            }

            // Started directly rather than through Distributor, so the test can watch this task
            // end faulted within 5 seconds.
            var start = new StoreModule().StartAsync();
            Assert.Same(start, await Task.WhenAny(start, Task.Delay(5000)));
            Assert.NotNull(start.Exception);
            Assert.Equal(0L, Host.Storage.ReadFromSettings<long>("PromotionService.LastPurchaseUpdate"));
        }

        [Fact]
        public async Task RateAndUpdateOpenTheStorePagesOfThePackage()
        {
            Host.Reset(new
            {
                services = new[] { "RateMessage", "UpdateMessage" },
                rateMessages = Data.Messages(1, new[] { Data.Message(1, "Rate us", buttons: "Rate") }),
                updateMessages = Data.Messages(2, new[] { Data.Message(2, "Update", buttons: "Ok") })
            });
            // The message box presses "Rate" and "Ok", which are the buttons of the two messages.
            Host.MessageBox.ButtonsToPress.UnionWith(new[] { "Rate", "Ok" });
            // LaunchedUris is static and would otherwise still hold URIs launched in earlier
            // tests.
            Launcher.LaunchedUris.Clear();
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);
            // After the vote, the rate message's state file is marked cancelled.
            await Host.WaitUntilAsync(() => Launcher.LaunchedUris.Count == 2 && (Host.ReadLocalFile("Messages/Rate/1.mst") ?? string.Empty).Contains("\"IsCancelled\":true"), "both store pages");
            Assert.Single(Host.CallsTo("promote/v1/RegisterUserVote/"));

            var pages = Launcher.LaunchedUris.Select(uri => uri.OriginalString).OrderBy(uri => uri);
            // The update message opens the product page (PDP) and the rate message opens the
            // review page, both for the package family name "PromotionService.Tests".
            Assert.Equal(new[] { "ms-windows-store:PDP?PFN=PromotionService.Tests", "ms-windows-store:REVIEW?PFN=PromotionService.Tests" }, pages);
        }

        [Fact]
        public async Task DeclinedVoteNeitherRegistersNorCancelsTheRateMessage()
        {
            // The vote provider returns false, as if the user had declined to rate.
            CommonFactory.Bind<IVoteProvider, DeclinedVote>();
            Host.Reset(new { services = new[] { "RateMessage" }, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Rate us", buttons: "Rate") }) });
            Host.MessageBox.ButtonsToPress.Add("Rate");
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);
            await Host.WaitUntilAsync(() => Host.EventTypes().Contains(PromotionEventType.Rate), "the rate event");
            // Gives any vote registration or state write that follows the rate event time to
            // happen.
            await Task.Delay(300);

            Assert.Empty(Host.CallsTo("promote/v1/RegisterUserVote/"));
            // The rate message isn't cancelled, so it can be shown again.
            Assert.DoesNotContain("\"IsCancelled\":true", Host.ReadLocalFile("Messages/Rate/1.mst"));
        }

        [Fact]
        public async Task UwpRequestsCarryThePackageAdvertisingIdAndCulture()
        {
            Host.Reset();
            // Sets the platform to UWP so that the request carries the UWP headers checked below.
            ApplicationInfo.Platform = PlatformType.UWP;
            await Distributor.Instance.InitializeAsync(Host.Configuration(), Services.Promotions);

            var register = Assert.Single(Host.CallsTo("v1/RegisterUser/"));
            Assert.Equal(200, register.StatusCode);
            Assert.Equal(Package.Current.Id.FamilyName, register.Headers["X-Package-Family-Name"]);
            Assert.Equal(AdvertisingManager.AdvertisingId, register.Headers["X-AdvertisingId"]);
            Assert.Equal(GlobalizationPreferences.Languages[0], register.Headers["X-Culture"]);
            Assert.Equal("desktop", register.Headers["X-Platform"]);
            // The X-User-Id header is the DeviceId from UserInformationProvider.
            Assert.Equal(register.Headers["X-User-Id"], (await new UserInformationProvider().GetUserInformationAsync()).DeviceId.ToString());
        }

        private static List<BackgroundTaskRegistration> PushTasks()
        {
            // Only the push task registrations, picked out by name from all of the app's
            // background tasks.
            return BackgroundTaskRegistration.AllTasks.Values.Where(task => task.Name == "PushUpdateBackgroundTask").ToList();
        }

        private async Task StartInBackgroundAsync()
        {
            // Clearing the previous initialization lets the same Distributor instance run its
            // background initialization again.
            Distributor.Instance.ClearInitialize();
            await Distributor.Instance.InitializeBackgroundAsync();
        }

        /// <summary>
        /// Declines every vote without asking the user.
        /// </summary>
        private class DeclinedVote : IVoteProvider
        {
            public Task<bool> TryVoteAsync()
            {
                return Task.FromResult(false);
            }
        }
    }

    /// <summary>
    /// Runs before any test binds a store: bindings stay for the process.
    /// </summary>
    [Collection("Before any store is bound")]
    public class StorelessTests
    {
        [Fact]
        public async Task StoreModuleWithoutAStoreReportsNothing()
        {
            Host.Reset();
            Assert.False(CommonFactory.IsBindingExist(typeof(IStoreProvider)));
            // With no store bound, the module's start makes no backend call and doesn't write the
            // purchase update time.
            await new StoreModule().StartAsync();

            Assert.Empty(Host.Backend.Calls);
            Assert.Null(ApplicationData.Current.LocalSettings.Values["PromotionService.LastPurchaseUpdate"]);
        }
    }
}
