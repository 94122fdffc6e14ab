/*
 * Runs teasers through Distributor initialization against the host's backend and checks their
 * results. Each test resets the host with a services list and teaser data, starts the distributor,
 * then waits for teaser events or state files before checking the files under Teasers/, the
 * backend calls and the "TeaserCache" entry. Receipts placed in Store.Receipts count as bought
 * products, which the blocked and purchase-action tests rely on. One test calls the static
 * TeaserService directly to check the queue of teasers waiting to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Storage;
using CommonToolkit.Core.Store;
using Newtonsoft.Json.Linq;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Providers;
using Xunit;

namespace PromotionService.Tests
{
    /// <summary>
    /// The teasers' paths up to the WPF window that shows them: the window itself can't open here.
    /// </summary>
    public class TeaserTests
    {
        /// <summary>
        /// Passed as the host's services list. Inside this class the name means this field, so the
        /// static class of the same name is written as PromotionService.TeaserService.
        /// </summary>
        private static readonly string[] TeaserService = { "Teaser" };

        public TeaserTests()
        {
            // xUnit builds a new instance for each test, so this binding is made again before
            // every test.
            CommonFactory.Bind<IStoreProvider, Store>();
        }

        [Fact]
        public async Task CachedTeaserKeepsItsTemplateAndIsShownOfflineFromTheCache()
        {
            Host.Reset(new { services = TeaserService, teasers = Data.Teasers(5, Data.Teaser(1)) });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // TeaserHidden only comes after the teaser has begun to show, so the files and calls
            // checked below are written by then.
            await Host.WaitUntilAsync(() => Host.EventTypes().Contains(PromotionEventType.TeaserHidden), "the teaser");

            // The ".tml" file keeps the teaser's template and the ".tst" file keeps its state.
            Assert.Equal(Data.Xaml, Host.ReadLocalFile("Teasers/1.tml"));
            Assert.NotNull(Host.ReadLocalFile("Teasers/1.tst"));
            Assert.Equal("5", Assert.Single(Host.CallsTo("promote/v1/RegisterUserTeaserCache/")).Headers["X-Teaser-Version"]);

            // The second start gets fresh modules, no recorded events and a stopped backend, so
            // the teaser can only come from the local cache.
            Host.NewModules();
            Host.Events.Clear();
            Host.Backend.Stop();
            try
            {
                await Distributor.Instance.InitializeAsync(Host.Configuration());
                await Host.WaitUntilAsync(() => Host.EventTypes().Contains(PromotionEventType.TeaserHidden), "the cached teaser");
            }
            finally
            {
                // In finally, so the backend runs again for the tests that follow even when the
                // wait times out.
                Host.Backend.Start();
            }

            var cached = Assert.Single(await CacheProvider.Instance.ReadFromCacheAsync<List<Teaser>>("TeaserCache"));
            // The template read back for the cached teaser is the same XAML, so going offline lost
            // none of it.
            Assert.Equal(Data.Xaml, await TeaserTemplateProvider.GetTeaserTemplateAsync(cached));
        }

        [Fact]
        public async Task TeaserBlockedByBoughtProductsIsCancelledForGood()
        {
            // The blocker lists "gold" and "pro"; owning "pro" alone is enough to block the
            // teaser.
            var blocker = new { Type = "AnyIdentifier", Argument = "gold, pro" };
            Host.Reset(new { services = TeaserService, teasers = Data.Teasers(1, Data.Teaser(1, blocker: blocker)) });
            Store.Receipts["pro"] = "receipt";
            var finished = false;
            // Subscribed before initialization, since Finished can fire while initialization is
            // still running.
            CommonFactory.GetInstance<ITeaserModule>().Finished += (sender, e) => finished = true;
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // The state file may not exist yet, and Contains on null would throw, hence the
            // fallback to an empty string.
            await Host.WaitUntilAsync(() => finished && (Host.ReadLocalFile("Teasers/1.tst") ?? string.Empty).Contains("\"IsCancelled\":true"), "the cancelled state");

            // Once the receipt is gone nothing blocks the teaser any more, so if it stays hidden
            // on the second start, that is only because the cancelled state was kept.
            Store.Receipts.Clear();
            Host.NewModules();
            finished = false;
            // Subscribed again on the instance that GetInstance returns after NewModules.
            CommonFactory.GetInstance<ITeaserModule>().Finished += (sender, e) => finished = true;
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => finished, "the second start to finish");
            Assert.DoesNotContain(PromotionEventType.TeaserShow, Host.EventTypes());
        }

        [Fact]
        public async Task TeaserThatFailsToShowLetsTheTeasersQueuedBehindItShow()
        {
            Host.Reset();
            // The JSON round trip turns the anonymous test data into the TeaserResponse that
            // ShowTeaserAsync takes.
            var teaser = JObject.FromObject(Data.Teaser(1)).ToObject<TeaserResponse>();
            Task queued = null;

            // A teaser window is modal: while it opens, the UI thread queues the next teaser.
            EventHandler queueNext = (sender, e) => queued = queued ?? PromotionService.TeaserService.ShowTeaserAsync(teaser, null, null, null);
            PromotionService.TeaserService.TeaserOpening += queueNext;
            try
            {
                // The teaser window can't open here: each teaser fails to show.
                await Record.ExceptionAsync(() => PromotionService.TeaserService.ShowTeaserAsync(teaser, null, null, null));
                // Task.WhenAny returns the queued task only if it ends within 5 seconds; if the
                // delay wins instead, the queued teaser is still stuck behind the failed one.
                Assert.Same(queued, await Task.WhenAny(queued, Task.Delay(5000)));
                // The queued teaser got its turn and failed in the same way as the first one.
                Assert.NotNull(queued.Exception);
            }
            finally
            {
                // TeaserOpening is a static event, so a handler left on it would keep queuing
                // teasers in later tests.
                PromotionService.TeaserService.TeaserOpening -= queueNext;
            }
        }

        [Fact]
        public async Task TeaserActionSettingsOfTheOldFormBecomeTheDefaultAction()
        {
            // The old form drops "ActionSettings" and gives a single "TeaserActionSettings" object
            // holding Action and Argument.
            var teaser = JObject.FromObject(Data.Teaser(3));
            var settings = (JObject)teaser["Teaser"];
            settings.Remove("ActionSettings");
            settings["TeaserActionSettings"] = JObject.FromObject(new { Action = "Link", Argument = "http://example.com/offer" });
            Host.Reset(new { services = TeaserService, teasers = Data.Teasers(1, teaser) });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.EventTypes().Contains(PromotionEventType.TeaserHidden), "the teaser");

            // The cached teaser keeps the old-form action under the default action key.
            var action = Assert.Single(await CacheProvider.Instance.ReadFromCacheAsync<List<Teaser>>("TeaserCache")).Actions[Teaser.DefaultActionKey];
            Assert.Equal((TeaserActionType.Link, "http://example.com/offer"), (action.Type, action.Argument));
        }

        [Fact]
        public async Task AfterEventTeaserWaitsForItsEvent()
        {
            var levelUp = Data.Teaser(1, "AfterEvent", "Purchased,LevelUp");
            var offer = Data.Teaser(2, "AfterEvent", "Offer", action: "FinancialTransaction", actionArgument: "pro");
            Host.Reset(new { services = TeaserService, teasers = Data.Teasers(1, levelUp, offer) });
            Store.Receipts["pro"] = "receipt";
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // Both state files are present only after both teasers have started; the delay that
            // follows gives their startup time to finish.
            await Host.WaitUntilAsync(() => Host.ReadLocalFile("Teasers/1.tst") != null && Host.ReadLocalFile("Teasers/2.tst") != null, "the teasers to start");
            await Task.Delay(300);

            // "Achievement" matches neither teaser, so nothing happens.
            await Distributor.Instance.TryInvokeTeaserByEvent("Achievement");
            // "Offer" matches teaser 2, but because "pro" is already bought, the teaser is
            // cancelled rather than shown, so no event is raised.
            await Distributor.Instance.TryInvokeTeaserByEvent("Offer");
            Assert.Contains("\"IsCancelled\":true", Host.ReadLocalFile("Teasers/2.tst"));
            Assert.Empty(Host.Events);

            // The teaser window can't open here: the call fails after the teaser has begun to show.
            await Record.ExceptionAsync(() => Distributor.Instance.TryInvokeTeaserByEvent("levelup"));
            // Exactly one show followed by one hide shows that only teaser 1 reacted.
            Assert.Equal("TeaserShow,TeaserHidden", string.Join(",", Host.EventTypes()));
        }
    }
}
