using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommonToolkit.Controls.MessageBox;
using CommonToolkit.Core;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Storage;
using Newtonsoft.Json.Linq;
using Prism.Ioc;
using Prism.Regions;
using PromotionServer;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Modules;
using Windows.Storage;
using Xunit;
using Xunit.Runner.InProc.SystemConsole;
using Xunit.Sdk;
using Xunit.v3;

// The SDK reads the host application's Guid as its package family name.
[assembly: Guid("5d0c3a1e-7b7e-4c55-9d0f-2f4f7f3e9a11")]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer(typeof(PromotionService.Tests.CollectionOrderer))]

namespace PromotionService.Tests
{
    /// <summary>
    /// Does the host application's part: binds its services into CommonFactory, runs a UI thread, starts the
    /// backend stand-in behind https_proxy, and resets the state between tests.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// This must equal the assembly Guid above. DistributorTests compares the
        /// X-Package-Family-Name header with this constant.
        /// </summary>
        public const string PackageFamilyName = "5d0c3a1e-7b7e-4c55-9d0f-2f4f7f3e9a11";

        /// <summary>
        /// This runs once per process, before any test uses Host. The bindings must exist before
        /// the SDK asks CommonFactory for these services.
        /// </summary>
        static Host()
        {
            CommonFactory.Bind<IApplicationInfo, ApplicationInfo>();
            CommonFactory.Bind<IFileSystemProvider, CommonToolkit.Core.FileSystem.UWP.FileSystemProvider>();
            CommonFactory.Bind<IStorageProvider, StorageProvider>();
            CommonFactory.Bind<IMessageBoxProvider, MessageBox>();

            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // backend can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // "key" and "secret" match Configuration(), so only a different secret is refused.
            Backend = new Backend(port, "key", "secret", new JObject());
            Backend.Start();
            // The SDK's HTTPS requests reach the local backend through this proxy. Child processes
            // inherit it as well.
            Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{port}/");

            // The static constructor blocks until the UI thread has its synchronization context
            // set and SynchronizationContextProvider initialized, so no test can run before that.
            var started = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                // Set first: UiContext captures this thread's dispatcher, and Initialize runs
                // after it on the same thread.
                SynchronizationContext.SetSynchronizationContext(new UiContext());
                SynchronizationContextProvider.Initialize();
                started.Set();
                // Dispatcher.Run doesn't return, so the thread is a background one and never keeps
                // the process alive.
                Dispatcher.Run();
            });
            uiThread.IsBackground = true;
            uiThread.Start();
            started.Wait();

            // The handler adds under the lock on Events, which is the same lock EventTypes reads
            // under.
            Distributor.OnActionOccurred += (sender, e) =>
            {
                lock (Events)
                {
                    Events.Add(e);
                }
            };
        }

        public static Backend Backend { get; }

        public static List<IPromotionEventArgs> Events { get; } = new List<IPromotionEventArgs>();

        public static RegionManager RegionManager { get; private set; }

        public static MessageBox MessageBox => (MessageBox)CommonFactory.GetInstance<IMessageBoxProvider>();

        public static IStorageProvider Storage => CommonFactory.GetInstance<IStorageProvider>();

        public static string LocalFolder => ApplicationData.Current.LocalFolder.Path;

        public static PromotionServiceConfiguration Configuration(string apiSecret = "secret")
        {
            return new PromotionServiceConfiguration { ApiKey = "key", ApiSecret = apiSecret, DistributedBy = "tests" };
        }

        /// <summary>
        /// Empties the local folder and the settings, serves the data, and starts over with new modules.
        /// </summary>
        public static void Reset(object data = null)
        {
            // Every test gets a fresh region manager holding only the Shell region, which the page
            // tests navigate.
            RegionManager = new RegionManager();
            RegionManager.Regions.Add(new Region("Shell"));
            ContainerLocator.SetContainerExtension(() => new Container().RegisterInstance<IRegionManager>(RegionManager));
            // Deletes the cached files, such as message states and the saved configuration, so
            // nothing carries over to the next test.
            foreach (var folder in Directory.GetDirectories(LocalFolder))
            {
                Directory.Delete(folder, true);
            }

            foreach (var file in Directory.GetFiles(LocalFolder))
            {
                File.Delete(file);
            }

            // Without DeviceId the next start registers again. isRated would keep the rate module
            // from starting.
            foreach (var key in new[] { "DeviceId", "isRated", "PromotionService.LastPurchaseUpdate" })
            {
                ApplicationData.Current.LocalSettings.Values.Remove(key);
            }

            ApplicationInfo.Platform = PlatformType.WPF;
            MessageBox.Shown.Clear();
            MessageBox.ButtonsToPress.Clear();
            Store.Receipts.Clear();
            // When no data is given, the test serves an empty service list.
            Backend.Data = JObject.FromObject(data ?? new { services = new string[0] });
            Backend.Calls.Clear();
            NewModules();
            // Cleared last, so anything recorded while NewModules runs is dropped.
            Events.Clear();
        }

        /// <summary>
        /// Binds new module instances, as a new start of the application has.
        /// </summary>
        public static void NewModules()
        {
            // The first call finds nothing bound. After that, the previous modules are finished
            // before new ones are bound.
            if (CommonFactory.IsBindingExist(typeof(ITeaserModule)))
            {
                ((TeaserModule)CommonFactory.GetInstance<ITeaserModule>()).Finish();
            }

            if (CommonFactory.IsBindingExist(typeof(IStoreModule)))
            {
                ((StoreModule)CommonFactory.GetInstance<IStoreModule>()).Finish();
            }

            // Lets the next InitializeAsync run as it does on a fresh start.
            Distributor.Instance.ClearInitialize();
            CommonFactory.Bind<IUpdateMessageModule, UpdateMessageModule>();
            CommonFactory.Bind<IRateMessageModule, RateMessageModule>();
            CommonFactory.Bind<ISystemMessageModule, SystemMessageModule>();
            CommonFactory.Bind<ITeaserModule, TeaserModule>();
        }

        public static List<Call> CallsTo(string route)
        {
            // Returns a copy taken under the lock on Calls, so callers can count and index it
            // while requests keep arriving.
            lock (Backend.Calls)
            {
                return Backend.Calls.Where(call => call.Route == route).ToList();
            }
        }

        public static List<PromotionEventType> EventTypes()
        {
            lock (Events)
            {
                return Events.Select(e => e.EventType).ToList();
            }
        }

        /// <summary>
        /// Waits until the condition holds, or fails after ten seconds.
        /// </summary>
        public static async Task WaitUntilAsync(Func<bool> condition, string what)
        {
            // 200 rounds of 50 ms make the ten seconds. The condition is checked once more after
            // the last delay. A condition with side effects runs them on every round.
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition(), "Timed out waiting for: " + what);
        }

        /// <summary>
        /// Returns null when the file doesn't exist, as it does after a message is deleted.
        /// </summary>
        public static string ReadLocalFile(string path)
        {
            var fullPath = Path.Combine(LocalFolder, path);
            return File.Exists(fullPath) ? File.ReadAllText(fullPath) : null;
        }
    }

    /// <summary>
    /// Runs the tests, then leaves the process with their result at once: on a normal exit Mono aborts its timer thread,
    /// which can die of that while it sorts its timers and so fail a run whose tests passed.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// _exit skips the runtime's own shutdown, so stdout is flushed first or buffered output
        /// would be lost. _exit doesn't return, and the return statement only satisfies the
        /// signature.
        /// </summary>
        public static int Main(string[] args)
        {
            var result = ConsoleRunner.Run(args).GetAwaiter().GetResult();
            Console.Out.Flush();
            _exit(result);
            return result;
        }

        [DllImport("libc")]
        private static extern void _exit(int status);
    }

    /// <summary>
    /// Posts work to the dispatcher of the thread that made it (Mono has no DispatcherSynchronizationContext).
    /// </summary>
    internal class UiContext : SynchronizationContext
    {
        /// <summary>
        /// Captured at construction, so the context must be created on the thread whose dispatcher
        /// it is meant to use.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public override void Post(SendOrPostCallback d, object state)
        {
            // Asynchronous: the callback runs later on the dispatcher's thread, not on the
            // caller's.
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);
        }
    }

    /// <summary>
    /// Runs the test collections in the order of their names: the bindings that tests make stay for the process.
    /// </summary>
    public class CollectionOrderer : ITestCollectionOrderer
    {
        public IReadOnlyCollection<TTestCollection> OrderTestCollections<TTestCollection>(IReadOnlyCollection<TTestCollection> testCollections)
            where TTestCollection : ITestCollection
        {
            // Ordinal comparison, so the order doesn't depend on the culture.
            return testCollections.OrderBy(collection => collection.TestCollectionDisplayName, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// The application's description; tests switch its platform.
    /// </summary>
    internal class ApplicationInfo : IApplicationInfo
    {
        /// <summary>
        /// Static, so a test switches the platform for every instance. Reset puts it back to WPF,
        /// which DistributorTests sees as an X-Platform of desktop-wpf.
        /// </summary>
        public static PlatformType Platform { get; set; } = PlatformType.WPF;

        public PlatformType PlatformType => Platform;

        public DeviceType DeviceType => DeviceType.Desktop;

        public string Version => "1.2.3.4";

        public bool IsApplicaitionFirstRun => false;

        public string ApplicationInternalName => "TestApp";
    }

    /// <summary>
    /// The application's message box: records each message and presses its first button named in <see cref="ButtonsToPress"/>.
    /// </summary>
    internal class MessageBox : IMessageBoxProvider
    {
        public List<(string Title, string Content, List<string> Buttons)> Shown { get; } = new List<(string, string, List<string>)>();

        public HashSet<string> ButtonsToPress { get; } = new HashSet<string>();

        public Task ShowAsync(string content, string title, IEnumerable<CustomButton> buttons)
        {
            // The buttons are copied into a list once, which serves both the record and the press.
            var buttonList = new List<CustomButton>(buttons);
            lock (this.Shown)
            {
                this.Shown.Add((title, content, buttonList.ConvertAll(button => button.Name)));
            }

            // Presses the first button, in the message's own order, whose name is in the set. If
            // none matches, the message stays unanswered. The action runs before ShowAsync
            // returns.
            buttonList.Find(button => this.ButtonsToPress.Contains(button.Name))?.Action();
            return Task.FromResult(0);
        }

        public Task ShowAsync(string message, string title)
        {
            return this.ShowAsync(message, title, new CustomButton[0]);
        }
    }
}
