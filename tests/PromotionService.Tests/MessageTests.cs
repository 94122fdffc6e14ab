/*
 * Tests the rate, update and system message modules end to end. Each test serves messages through
 * Host.Reset, chooses the buttons to press through Host.MessageBox.ButtonsToPress, starts the
 * Distributor, and waits for what the modules leave behind. That means the boxes shown, the events
 * raised, the backend calls, and the per-message state files under Messages/Rate or
 * Messages/System. A later application start is Host.NewModules followed by another
 * InitializeAsync, so state files and caches carry over while module instances do not. The modules
 * work asynchronously, so the tests poll with WaitUntilAsync and use short fixed delays before
 * asserting that something did not happen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.DependencyInjection.Factory;
using Newtonsoft.Json.Linq;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.EventArgs;
using Xunit;

namespace PromotionService.Tests
{
    public class MessageTests
    {
        private static readonly string[] RateService = { "RateMessage" };

        [Fact]
        public async Task RateMessageIsShownAndItsRateRegistersTheVote()
        {
            // The message version 7 set here is what the cache registration must report later.
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(7, new[] { Data.Message(1, "Rate us", buttons: new[] { "Rate", "Later", "Cancel" }) }) });
            // The box presses Rate as soon as the message is shown.
            Host.MessageBox.ButtonsToPress.Add("Rate");
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // Pressing Rate marks message 1 as cancelled in its state file, which shows the whole
            // button path has finished.
            await Host.WaitUntilAsync(() => IsCancelled("Messages/Rate/1.mst"), "the cancelled state");

            var shown = Assert.Single(Host.MessageBox.Shown);
            Assert.Equal(("Rate us", "Rate us content"), (shown.Title, shown.Content));
            Assert.Equal(new[] { "Rate", "Later", "Cancel" }, shown.Buttons);
            Assert.Single(Host.CallsTo("promote/v1/RegisterUserVote/"));
            // The cache registration sends the served version 7 in the X-Message-Version header.
            Assert.Equal("7", Assert.Single(Host.CallsTo("promote/v1/RegisterUserCache/")).Headers["X-Message-Version"]);
            Assert.Equal(PromotionEventType.Rate, Assert.IsType<RateMessageEventArgs>(Assert.Single(Host.Events)).EventType);

            // On the second start the cache is registered again, bringing the count to two. The
            // 300 ms pause gives the module time to show a box, yet the cancelled message must
            // stay hidden.
            Host.NewModules();
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.CallsTo("promote/v1/RegisterUserCache/").Count == 2, "the second start");
            await Task.Delay(300);
            Assert.Single(Host.MessageBox.Shown);
        }

        [Fact]
        public async Task LaterShowsTheMessageAgainAfterItsDelayAndCancelNever()
        {
            // The delay type is AfterLaunchCount with argument "2", so after Later the message
            // waits two launches.
            var later = Data.Message(1, "Later one", delayType: "AfterLaunchCount", delayArgument: "2", buttons: "Later");
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { later, Data.Message(2, "Cancel one", buttons: "Cancel") }) });
            // Each message has one button, so the box presses Later on the first and Cancel on the
            // second.
            Host.MessageBox.ButtonsToPress.UnionWith(new[] { "Later", "Cancel" });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // Later sets IsNeedShowLater on message 1, and Cancel marks message 2 as cancelled.
            await Host.WaitUntilAsync(() => StateOf("Messages/Rate/1.mst").Contains("\"IsNeedShowLater\":true") && IsCancelled("Messages/Rate/2.mst"), "the states");
            Assert.Contains(PromotionEventType.Later, Host.EventTypes());

            Host.NewModules();
            Host.MessageBox.Shown.Clear();
            // Second start: the launch count reaches 1, which is below the delay of 2, so nothing
            // is shown.
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => StateOf("Messages/Rate/1.mst").Contains("\"LaunchedCount\":1"), "the first delayed launch");
            await Task.Delay(300);
            Assert.Empty(Host.MessageBox.Shown);

            Host.NewModules();
            // With nothing left to press, the third start's box is recorded but Later is not
            // pressed again. The state then shows IsNeedShowLater false once the delay of 2
            // launches is met.
            Host.MessageBox.ButtonsToPress.Clear();
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 1 && StateOf("Messages/Rate/1.mst").Contains("\"IsNeedShowLater\":false"), "the delayed message");
            Assert.Equal("Later one", Host.MessageBox.Shown[0].Title);
        }

        [Fact]
        public async Task OldRatedSettingKeepsTheRateModuleFromStarting()
        {
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Rate us") }) });
            // An old isRated setting is enough to keep the rate module from starting. Host.Reset
            // removes this key again.
            Host.Storage.WriteToSettings("isRated", true);
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Task.Delay(300);

            // No GetRateMessages call shows the module never started, not just that it showed
            // nothing.
            Assert.Empty(Host.CallsTo("promote/v1/GetRateMessages/"));
            Assert.Empty(Host.MessageBox.Shown);
        }

        [Fact]
        public async Task DeletedMessagesLeaveTheCache()
        {
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "First"), Data.Message(2, "Second") }) });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 2, "both messages");
            // The first start wrote both messages into RateMessageCache.
            Assert.Contains("First", Host.ReadLocalFile("RateMessageCache"));

            // Version 2 keeps message 2 active and lists message 1 as deleted through the params
            // argument of Data.Messages.
            Host.Backend.Data = JObject.FromObject(new { services = RateService, rateMessages = Data.Messages(2, new[] { Data.Message(2, "Second") }, Data.Message(1, "First")) });
            Host.NewModules();
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 3, "the remaining message");

            Assert.Equal("Second", Host.MessageBox.Shown[2].Title);
            // The deleted message leaves both the cache and its state file.
            Assert.DoesNotContain("First", Host.ReadLocalFile("RateMessageCache"));
            Assert.Null(Host.ReadLocalFile("Messages/Rate/1.mst"));
        }

        [Fact]
        public async Task AfterLaunchCountMessageIsShownEveryNthStart()
        {
            // Here AfterLaunchCount is the show type, with argument "2".
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Every second start", "AfterLaunchCount", "2") }) });
            // Each pair is (LaunchedCount after the start, total boxes shown). Start 1 gives (1,
            // 0). Start 2 reaches 2, shows the box and resets to (0, 1). Starts 3 and 4 repeat
            // this, giving (1, 1) and (0, 2).
            var expected = new[] { (1, 0), (0, 1), (1, 1), (0, 2) };
            foreach (var (launchedCount, shownCount) in expected)
            {
                Host.NewModules();
                await Distributor.Instance.InitializeAsync(Host.Configuration());
                await Host.WaitUntilAsync(() => StateOf("Messages/Rate/1.mst").Contains($"\"LaunchedCount\":{launchedCount}") && Host.MessageBox.Shown.Count == shownCount, "start " + shownCount);
                // The pause and the second assert catch an extra box that arrives after the wait
                // condition first held.
                await Task.Delay(100);
                Assert.Equal(shownCount, Host.MessageBox.Shown.Count);
            }
        }

        [Fact]
        public async Task OnConcretePageMessageIsShownWhenItsRegionNavigatesThere()
        {
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Settings tip", "OnConcretePage", "SettingsPage") }) });
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            // The state file appears once the module has taken up the message, before any
            // navigation.
            await Host.WaitUntilAsync(() => Host.ReadLocalFile("Messages/Rate/1.mst") != null, "the message to start");

            // Navigating to another page must not show the message.
            Host.RegionManager.RequestNavigate("Shell", "MainPage");
            await Task.Delay(100);
            Assert.Empty(Host.MessageBox.Shown);
            await Host.WaitUntilAsync(
                () =>
                {
                    // The navigation is requested again on every poll until a box appears, instead
                    // of relying on a single navigation.
                    Host.RegionManager.RequestNavigate("Shell", "SettingsPage");
                    return Host.MessageBox.Shown.Count > 0;
                },
                "the message on its page");
            Assert.Equal("Settings tip", Host.MessageBox.Shown[0].Title);
        }

        [Fact]
        public async Task WithDelayMessageIsShownAfterItsDelay()
        {
            // The show type is WithDelay with argument "1".
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Delayed", "WithDelay", "1") }) });
            var watch = Stopwatch.StartNew();
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.ReadLocalFile("Messages/Rate/1.mst") != null, "the message to start");
            // Right after the module starts, the delay has not yet passed.
            Assert.Empty(Host.MessageBox.Shown);

            await Host.WaitUntilAsync(() => Host.MessageBox.Shown.Count == 1, "the delayed message");
            // The 900 ms floor checks that the box waited roughly one second after the start.
            Assert.True(watch.ElapsedMilliseconds >= 900, "shown after " + watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public async Task UpdateMessageOkRaisesTheUpdateEvent()
        {
            // The update module is the only service served, and its message has a single Ok
            // button.
            Host.Reset(new { services = new[] { "UpdateMessage" }, updateMessages = Data.Messages(1, new[] { Data.Message(1, "New version", buttons: "Ok") }) });
            Host.MessageBox.ButtonsToPress.Add("Ok");
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => Host.Events.Count > 0, "the update event");

            Assert.Equal("New version", Assert.Single(Host.MessageBox.Shown).Title);
            // Pressing Ok raises exactly one event, of the update message type.
            Assert.Equal(PromotionEventType.Ok, Assert.IsType<UpdateMessageEventArgs>(Assert.Single(Host.Events)).EventType);
        }

        [Fact]
        public async Task SystemMessagesAreShownUntilCancelled()
        {
            // Each of the two system messages has only a Cancel button, which the box presses.
            var messages = new[] { Data.Message(1, "Maintenance", buttons: "Cancel"), Data.Message(2, "Outage", buttons: "Cancel") };
            Host.Reset(new { services = new[] { "SystemMessage" }, systemMessages = Data.Messages(1, messages) });
            Host.MessageBox.ButtonsToPress.Add("Cancel");
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => IsCancelled("Messages/System/1.mst") && IsCancelled("Messages/System/2.mst"), "both cancelled states");
            // The titles are sorted, because the order in which the two boxes appear is not
            // checked.
            Assert.Equal(new[] { "Maintenance", "Outage" }, Host.MessageBox.Shown.Select(shown => shown.Title).OrderBy(title => title));
            Assert.All(Host.Events, e => Assert.Equal(PromotionEventType.Cancel, Assert.IsType<SystemMessageEventArgs>(e).EventType));

            // Every message is cancelled: nothing shows, and the module finishes.
            Host.NewModules();
            // The handler is attached to the module instance bound by the NewModules call above,
            // which is the instance the next start uses.
            var finished = false;
            CommonFactory.GetInstance<ISystemMessageModule>().Finished += (sender, e) => finished = true;
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => finished, "the module to finish");
            // With both messages cancelled, the count stays at the two boxes from the first start.
            Assert.Equal(2, Host.MessageBox.Shown.Count);
        }

        [Fact]
        public async Task SystemMessageOkRaisesOkAndFinishesTheModule()
        {
            Host.Reset(new { services = new[] { "SystemMessage" }, systemMessages = Data.Messages(1, new[] { Data.Message(1, "Maintenance", buttons: "Ok") }) });
            Host.MessageBox.ButtonsToPress.Add("Ok");
            var finished = false;
            // Host.Reset has already bound the modules, so this handler sits on the instance the
            // start will use.
            CommonFactory.GetInstance<ISystemMessageModule>().Finished += (sender, e) => finished = true;
            await Distributor.Instance.InitializeAsync(Host.Configuration());
            await Host.WaitUntilAsync(() => finished, "the module to finish");

            Assert.Equal(PromotionEventType.Ok, Assert.IsType<SystemMessageEventArgs>(Assert.Single(Host.Events)).EventType);
        }

        [Fact]
        public void ExamplePressesPastedAnswersInTheirOrder()
        {
            Host.Reset(new { services = RateService, rateMessages = Data.Messages(1, new[] { Data.Message(1, "Rate us", buttons: new[] { "Rate", "Later", "Cancel" }) }) });
            // Runs the Example program under mono with key, secret and tests as its arguments. Its
            // input and output are redirected so the test can answer its prompts.
            var start = new ProcessStartInfo("mono", "Example.exe key secret tests") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // A fresh XDG_DATA_HOME gives the example empty local data, and the folder is deleted
            // at the end.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var example = Process.Start(start))
            {
                string line;
                // Reads until "  [3] Cancel", the last option of the menu, which means the message
                // is shown and waiting for an answer.
                while ((line = example.StandardOutput.ReadLine()) != null && line != "  [3] Cancel")
                {
                }

                // Both lines arrive before the dispatcher presses the first: Later, then nothing is waiting.
                example.StandardInput.Write("2\n1\n");
                example.StandardInput.Flush();
                // Skips output until the first line that reports an action.
                while ((line = example.StandardOutput.ReadLine()) != null && !line.StartsWith("Action:"))
                {
                }

                // The example keeps running after the action, so it is killed once the line has
                // been read.
                example.Kill();
                // Option 2 is Later. Only this first answer produces an action line.
                Assert.Equal("Action: Later (RateMessageEventArgs)", line);
            }

            Directory.Delete(start.EnvironmentVariables["XDG_DATA_HOME"], true);
        }

        private static string StateOf(string path)
        {
            // A missing state file reads as empty, so Contains checks simply fail until the file
            // exists.
            return Host.ReadLocalFile(path) ?? string.Empty;
        }

        private static bool IsCancelled(string path)
        {
            // A message counts as cancelled once its state file holds "IsCancelled":true.
            return StateOf(path).Contains("\"IsCancelled\":true");
        }
    }
}
