/*
 * Runs the SDK's Distributor from a console instead of a WPF application. Main binds console
 * implementations into CommonFactory, prints the Distributor's events, queues initialization on
 * the main thread's dispatcher and then blocks in Dispatcher.Run. A background thread reads
 * console lines and posts each one to ConsoleMessageBox.Answer on that dispatcher, so button
 * actions run on the main thread like clicks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommonToolkit.Controls.MessageBox;
using CommonToolkit.Core;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.FileSystem.UWP;
using CommonToolkit.Core.Storage;
using CommonToolkit.Core.Store;
using CommonToolkit.Core.Store.WPF;
using Prism.Ioc;
using Prism.Regions;
using PromotionService;
using PromotionService.Models;

// The SDK sends the host application's Guid as its package family name.
[assembly: Guid("0f8e4c2a-51d6-4b7e-9a3c-6d2e1b7f4a90")]

namespace Example
{
    /// <summary>
    /// A console host for the SDK: it does the WPF application's part and shows messages in the console.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Exactly three arguments are needed. Any other count prints the usage and exits with
            // code 2, so the args indexing below never runs short.
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: Example.exe API_KEY API_SECRET DISTRIBUTED_BY");
                Environment.Exit(2);
            }

            // The bindings go in before the Distributor is touched. Each Lazy makes its instance
            // on the first GetInstance, so the SDK and Main share one ConsoleMessageBox.
            CommonFactory.Bind<IApplicationInfo, ConsoleApplicationInfo>();
            CommonFactory.Bind<IStorageProvider, StorageProvider>();
            CommonFactory.Bind<IFileSystemProvider, FileSystemProvider>();
            CommonFactory.Bind<IStoreProvider, EmptyStoreProvider>();
            CommonFactory.Bind<IMessageBoxProvider, ConsoleMessageBox>();
            ContainerLocator.SetContainerExtension(() => new Container().RegisterInstance<IRegionManager>(new RegionManager()));

            Distributor.OnActionOccurred += (sender, e) => Console.WriteLine($"Action: {e.EventType} ({e.GetType().Name})");
            Distributor.Instance.PurchaseEnabledChanged += (sender, e) => Console.WriteLine($"Purchase enabled: {e.OldValue} -> {e.NewValue}");
            Distributor.Instance.IsDirectNavigationToStoreChanged += (sender, e) => Console.WriteLine($"Direct navigation to store: {e.OldValue} -> {e.NewValue}");
            var configuration = new PromotionServiceConfiguration { ApiKey = args[0], ApiSecret = args[1], DistributedBy = args[2] };

            // The main thread is the UI thread: its dispatcher runs the SDK's timers and the answers, as clicks.
            var dispatcher = Dispatcher.CurrentDispatcher;
            // This is installed before any dispatcher work, so awaits inside the queued lambda
            // resume through DispatcherContext.Post on this main thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherContext());
            SynchronizationContextProvider.Initialize();
            // The lambda is queued, not run, and nothing executes until Dispatcher.Run starts the
            // loop. It is async void, so the dispatcher goes on with other work while
            // initialization awaits.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
            {
                await Distributor.Instance.InitializeAsync(configuration);
                Console.WriteLine("Started. Type a button's number to press it; Enter on an empty line quits.");
            }));
            var messageBox = (ConsoleMessageBox)CommonFactory.GetInstance<IMessageBoxProvider>();
            // Console.ReadLine blocks, so reading happens off the dispatcher thread. As a
            // background thread it does not keep the process alive.
            new Thread(() =>
            {
                string line;
                while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                {
                    // Each line is handed to the dispatcher, so Answer and the button actions it
                    // runs share one thread with the SDK's code.
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<string>(messageBox.Answer), line);
                }

                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            // This blocks the main thread while it runs queued work. In the shown code the process
            // ends through Environment.Exit, not by this call returning.
            Dispatcher.Run();
        }
    }

    /// <summary>
    /// Posts work to the dispatcher of the thread that made it (Mono has no DispatcherSynchronizationContext).
    /// </summary>
    internal class DispatcherContext : SynchronizationContext
    {
        /// <summary>
        /// The dispatcher is captured when the context is made, here on the main thread, so posts
        /// from any thread land on that dispatcher.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        public override void Post(SendOrPostCallback d, object state)
        {
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, d, state);
        }
    }

    internal class ConsoleApplicationInfo : IApplicationInfo
    {
        public PlatformType PlatformType => PlatformType.WPF;

        public DeviceType DeviceType => DeviceType.Desktop;

        public string Version => "1.0.0.0";

        public bool IsApplicaitionFirstRun => false;

        public string ApplicationInternalName => "Example";
    }

    /// <summary>
    /// Prints each message with numbered buttons; the messages wait their turn for an answer.
    /// </summary>
    internal class ConsoleMessageBox : IMessageBoxProvider
    {
        /// <summary>
        /// The head of the queue is the message on screen, and later messages wait behind it. The
        /// lock guards the queue because ShowAsync may be called from any thread while Answer runs
        /// on the dispatcher.
        /// </summary>
        private readonly Queue<(string Title, string Content, List<CustomButton> Buttons, TaskCompletionSource<bool> Answered)> messages =
            new Queue<(string, string, List<CustomButton>, TaskCompletionSource<bool>)>();

        public Task ShowAsync(string content, string title, IEnumerable<CustomButton> buttons)
        {
            // The buttons are copied into a list so they are enumerated once and can be picked by
            // index later.
            var message = (title, content, new List<CustomButton>(buttons), new TaskCompletionSource<bool>());
            lock (this.messages)
            {
                this.messages.Enqueue(message);
                // A count of one means nothing else was on screen. Otherwise this message prints
                // when the ones before it are answered.
                if (this.messages.Count == 1)
                {
                    Print(message.Item1, message.Item2, message.Item3);
                }
            }

            // The task completes only after a button is pressed and its action has run.
            return message.Item4.Task;
        }

        public Task ShowAsync(string message, string title)
        {
            return this.ShowAsync(message, title, new[] { new CustomButton { Name = "OK" } });
        }

        /// <summary>
        /// Presses the button whose number the line holds, on the first message waiting.
        /// </summary>
        public void Answer(string line)
        {
            lock (this.messages)
            {
                if (this.messages.Count == 0)
                {
                    return;
                }

                var message = this.messages.Peek();
                // With buttons OK and Cancel, "2" picks Cancel, while "0", "3" or "x" print the
                // range and leave the message waiting.
                if (!int.TryParse(line, out var number) || number < 1 || number > message.Buttons.Count)
                {
                    Console.WriteLine($"Type a number from 1 to {message.Buttons.Count}.");
                    return;
                }

                this.messages.Dequeue();
                message.Buttons[number - 1].Action?.Invoke();
                message.Answered.SetResult(true);
                if (this.messages.Count > 0)
                {
                    var next = this.messages.Peek();
                    Print(next.Title, next.Content, next.Buttons);
                }
            }
        }

        private static void Print(string title, string content, List<CustomButton> buttons)
        {
            Console.WriteLine();
            Console.WriteLine($"== {title} ==");
            Console.WriteLine(content);
            // Buttons are numbered from 1, which matches the number - 1 index used in Answer.
            for (var i = 0; i < buttons.Count; i++)
            {
                Console.WriteLine($"  [{i + 1}] {buttons[i].Name}");
            }
        }
    }
}
