/*
 * Fetches promotional messages from a server endpoint, clears stored state for deleted or
 * deactivated messages, and shows each remaining message as a message box in one of four ways: at
 * once, after a timer, on a given navigation page, or on every Nth launch. StartAsync starts one
 * task per active message. StartMessageAsync sends postponed messages through their DelaySettings
 * and all others through PrepareMessageAsync and their ShowSettings. Button clicks run handlers
 * picked by ChooseAction, which save per-message state through MessageStateProvider and raise
 * OnActionOccurred. Three pieces of shared state decide in TryToFinish when Finished is raised:
 * the count of pending timers, the count of open boxes and the page-navigation handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonToolkit.Controls.MessageBox;
using CommonToolkit.Core;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Extensions;
using Prism.Ioc;
using Prism.Regions;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Helpers;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.EventArgs;
using PromotionService.Providers;

namespace PromotionService.Modules
{
    /// <summary>
    /// Subclasses configure it in their constructors by setting ApiAddress, CacheKey, MessageType
    /// and, if needed, the action delegates; StartAsync reads them.
    /// </summary>
    abstract class BaseMessageModule : IModule
    {
        /// <summary>
        /// Raised on each button press, with event args chosen from MessageType in
        /// InvokeActionEvent.
        /// </summary>
        public event EventHandler<IPromotionEventArgs> OnActionOccurred;
        /// <summary>
        /// Raised by Finish, either directly when there is nothing to show or through TryToFinish
        /// once nothing is pending.
        /// </summary>
        public event EventHandler<EventArgs> Finished;

        protected readonly IMessageBoxProvider MessageBoxProvider = CommonFactory.GetInstance<IMessageBoxProvider>();
        protected readonly IApplicationInfo ApplicationInfo = CommonFactory.GetInstance<IApplicationInfo>();
        /// <summary>
        /// Maps a message id to the Navigated handler subscribed for a page-bound message. While it
        /// holds any entry, TryToFinish does not finish. TryAdd keeps the first handler if the same
        /// id is added twice.
        /// </summary>
        private readonly ConcurrentDictionary<int, EventHandler<RegionNavigationEventArgs>> navigationHandlers = new ConcurrentDictionary<int, EventHandler<RegionNavigationEventArgs>>();

        private IRegionManager regionManager;
        /// <summary>
        /// Number of delay timers scheduled but not yet ticked, changed only through Interlocked.
        /// </summary>
        private int messagesWithDelay;
        /// <summary>
        /// Number of boxes shown whose buttons have not been pressed. Each button action decrements
        /// it before the chosen handler runs, so that handler's TryToFinish already counts the box
        /// as closed.
        /// </summary>
        private int messagesShowing;
        /// <summary>
        /// Set by ShowInstantMessage. StartAsync reads it to decide whether to try finishing
        /// itself, because otherwise only button handlers call TryToFinish.
        /// </summary>
        private bool isAnyMessageShown;

        protected string ApiAddress;
        protected string CacheKey;
        /// <summary>
        /// Called only by the Rate button; a true result marks the message cancelled so later runs
        /// skip it.
        /// </summary>
        protected Func<Task<bool>> RateTask;
        protected Action UpdateAction;
        /// <summary>
        /// When set, CancelAction and LaterAction replace the default handlers in ChooseAction
        /// entirely, so the default state saving and TryToFinish do not run.
        /// </summary>
        protected Action CancelAction;
        protected Action LaterAction;
        /// <summary>
        /// On first use ChooseAction stores its default close handler here, and later Close buttons
        /// reuse it.
        /// </summary>
        protected Action CloseAction;
        protected MessageType MessageType;

        public virtual async Task StartAsync()
        {
            // Resolved at start rather than at construction; page-bound messages are skipped while
            // it is null.
            regionManager = ContainerLocator.Container.Resolve<IRegionManager>();
            var messagesRequest = new PromotionRequest<CompositeMessageResponse>();
            //add 'all' header if this launch is run by first time
            if (ApplicationInfo.IsApplicaitionFirstRun)
            {
                messagesRequest.Headers["X-Result-Type"] = "all";
            }
            var messagesResponse = await messagesRequest.GetResponseWithLinkCheckerAsync(ApiAddress, CacheKey, new MessageCacher()).ConfigureAwait(false);
            if (messagesResponse?.Result != null)
            {
                // Only an error-free result that came from the network triggers the version report
                // below.
                if (!messagesResponse.HasError && messagesResponse.ResultAccessMode == DataAccessMode.Network)
                {
                    //send new message version (which was loaded from server)
                    var request = new PromotionRequest<bool>
                    {
                        Method = System.Net.Http.HttpMethod.Post,
                        Headers = { ["X-Message-Version"] = messagesResponse.Result.MessageVersion.ToString() }
                    };
                    await request.ExecuteWithLinkCheckerAsync(Constants.LinkRegisterUserCache).ConfigureAwait(false);
                }
                // Both deleted messages and active ones marked Deactivated lose their stored
                // state. The two deletions run concurrently and finish before any message starts.
                var deletedMessagesTask = MessageStateProvider.DeleteMessageStatesAsync(messagesResponse.Result.DeletedMessages);
                var deactivatedMessagesTask = MessageStateProvider.DeleteMessageStatesAsync(messagesResponse.Result.ActiveMessages.Where(msg => msg.Condition == Condition.Deactivated));
                await Task.WhenAll(deletedMessagesTask, deactivatedMessagesTask).ConfigureAwait(false);
                if (messagesResponse.Result.ActiveMessages.Any())
                {
                    var startTasks = new List<Task>();
                    foreach (var message in messagesResponse.Result.ActiveMessages)
                    {
                        message.Type = MessageType;
                        // All messages start concurrently, and StartAsync waits for every start
                        // task.
                        startTasks.Add(StartMessageAsync(message));
                    }
                    await Task.WhenAll(startTasks).ConfigureAwait(false);
                    //none of the messages was shown: nothing else finishes the module
                    if (!isAnyMessageShown)
                    {
                        // TryToFinish still does nothing while a timer is counted in
                        // messagesWithDelay or a navigation handler is registered.
                        TryToFinish();
                    }
                }
                else
                {
                    Finish();
                }
            }
            else //there are no messages for this event
            {
                Finish();
            }
        }

        /// <summary>
        /// Cancelled messages are dropped. Postponed messages (Later was pressed) follow
        /// DelaySettings: Instant shows the box after Argument seconds, and AfterLaunchCount counts
        /// this launch and shows on multiples of Argument. Once shown, the postponement and count
        /// are cleared.
        /// </summary>
        private async Task StartMessageAsync(MessageResponse activeMessage)
        {
            var messageState = await MessageStateProvider.GetMessageStateAsync(activeMessage).ConfigureAwait(false);
            if (messageState.IsCancelled)
            {
                return;
            }
            if (messageState.IsNeedShowLater)
            {
                bool isShowed = false;
                switch (activeMessage.DelaySettings.Type)
                {
                    case DelayType.Instant:
                        isShowed = true;
                        await ShowMessageWithDelayAsync(activeMessage, activeMessage.DelaySettings.Argument).ConfigureAwait(false);
                        break;
                    case DelayType.AfterLaunchCount:
                        // This launch is counted before the test, and the new count is saved below
                        // whether or not the box is shown.
                        messageState.LaunchedCount++;
                        isShowed = await ShowMessageAfterLaunchCount(activeMessage, activeMessage.DelaySettings.Argument, messageState.LaunchedCount).ConfigureAwait(false);
                        break;
                    default:
                        throw new ArgumentException("Type");
                }
                if (isShowed)
                {
                    messageState.LaunchedCount = 0;
                    messageState.IsNeedShowLater = false;
                }
                await MessageStateProvider.SaveMessageStateAsync(activeMessage, messageState).ConfigureAwait(false);
            }
            else
            {
                await PrepareMessageAsync(activeMessage).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// AfterLaunchCount is tracked only when CacheSettings ask for caching; otherwise such a
        /// message is never shown. With Argument "3", launches 1 and 2 save counts 1 and 2, and
        /// launch 3 reaches 3, shows the box and resets the count to 0.
        /// </summary>
        private async Task PrepareMessageAsync(MessageResponse message)
        {
            switch (message.ShowSettings.Type)
            {
                case ShowType.Instant:
                    await ShowInstantMessage(message).ConfigureAwait(false);
                    break;
                case ShowType.OnConcretePage:
                    await ShowMessageOnConcretePage(message).ConfigureAwait(false);
                    break;
                case ShowType.WithDelay:
                    await ShowMessageWithDelayAsync(message, message.ShowSettings.Argument).ConfigureAwait(false);
                    break;
                case ShowType.AfterLaunchCount:
                    if (message.CacheSettings.IsNeedCache)
                    {
                        var messageState = await MessageStateProvider.GetMessageStateAsync(message);
                        messageState.LaunchedCount++;
                        if (await ShowMessageAfterLaunchCount(message, message.ShowSettings.Argument, messageState.LaunchedCount).ConfigureAwait(false))
                        {
                            messageState.LaunchedCount = 0;
                        }
                        await MessageStateProvider.SaveMessageStateAsync(message, messageState).ConfigureAwait(false);
                    }
                    break;
                default:
                    throw new ArgumentException("Type");
            }
        }

        /// <summary>
        /// Builds one button per message button. Each button decrements messagesShowing and then
        /// runs the handler ChooseAction picks for its type. The box itself is posted through
        /// SynchronizationContextProvider.
        /// </summary>
        private async Task ShowInstantMessage(MessageResponse message)
        {
            var buttons = new List<CustomButton>();
            foreach (var moduleButton in message.Buttons)
            {
                var item = new CustomButton
                {
                    Name = moduleButton.Title,
                    Action = () =>
                    {
                        Interlocked.Decrement(ref messagesShowing);
                        ChooseAction(message, moduleButton.Type)?.Invoke();
                    }
                };
                buttons.Add(item);
            }
            // Counted before the box is posted, so a TryToFinish called elsewhere cannot finish
            // while the box is open.
            Interlocked.Increment(ref messagesShowing);
            isAnyMessageShown = true;
            await SynchronizationContextProvider.PostAsync(async () =>
            {
                await MessageBoxProvider.ShowAsync(message.Content, message.Title, buttons);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Shows the message at once in any region already on the page named by
        /// ShowSettings.Argument, and subscribes a handler to every other region so the message
        /// shows when that region reaches the page. The handler is stored by message id even if the
        /// box was already shown, so TryToFinish waits until a button handler removes it through
        /// CheckNavigationSubscription.
        /// </summary>
        private async Task ShowMessageOnConcretePage(MessageResponse message)
        {
            if (regionManager == null)
            {
                return;
            }
            var pageName = message.ShowSettings.Argument;
            EventHandler<RegionNavigationEventArgs> appNavigatedHandler = async (sender, e) =>
            {
                var entry = e.NavigationContext.NavigationService.Journal.CurrentEntry;
                // A page matches only when the journal entry's full Uri string equals Argument
                // exactly.
                if (entry?.Uri != null && entry.Uri.ToString() == pageName)
                {
                    await ShowInstantMessage(message).ConfigureAwait(false);
                }
            };
            foreach (var region in regionManager.Regions)
            {
                var currentEntry = region.NavigationService.Journal.CurrentEntry;
                //it works only if region IS Shell which contains Host
                if (currentEntry?.Uri != null && currentEntry.Uri.ToString() == pageName)
                {
                    await ShowInstantMessage(message).ConfigureAwait(false);
                }
                else
                {
                    region.NavigationService.Navigated += appNavigatedHandler;
                }
            }
            navigationHandlers.TryAdd(message.Id, appNavigatedHandler);
        }

        /// <summary>
        /// Schedules the message on a DispatcherTimer of argument seconds. If the argument does not
        /// parse as a double, nothing is shown or counted. The tick stops the timer and detaches
        /// its handler, so each timer fires once, and decrements messagesWithDelay before showing
        /// the box.
        /// </summary>
        private async Task ShowMessageWithDelayAsync(MessageResponse message, string argument)
        {
            if (double.TryParse(argument, out var seconds))
            {
                await SynchronizationContextProvider.PostAsync(() =>
                {
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                    // Declared as null first so the lambda can refer to itself when it
                    // unsubscribes.
                    EventHandler tickHandler = null;
                    tickHandler = async (sender, e) =>
                    {
                        timer.Stop();
                        timer.Tick -= tickHandler;
                        Interlocked.Decrement(ref messagesWithDelay);
                        await ShowInstantMessage(message).ConfigureAwait(false);
                    };
                    Interlocked.Increment(ref messagesWithDelay);
                    timer.Tick += tickHandler;
                    timer.Start();
                });
            }
        }

        /// <summary>
        /// Shows the message when launchedCount is a multiple of argument and reports whether it
        /// did; -1 means read the count from stored state. With argument "3", counts 3 and 6 show
        /// the box and 4 does not. A count of 0 becomes -1, so it is not taken as a multiple when
        /// argument is above 1. A non-numeric argument gives false.
        /// </summary>
        private async Task<bool> ShowMessageAfterLaunchCount(MessageResponse message, string argument, int launchedCount = -1)
        {
            bool isSuccess = false;
            if (launchedCount == -1)
            {
                var messageState = await MessageStateProvider.GetMessageStateAsync(message).ConfigureAwait(false);
                launchedCount = messageState.LaunchedCount;
            }
            if (launchedCount == 0)
            {
                launchedCount = -1;
            }
            if (uint.TryParse(argument, out var value) && launchedCount % value == 0)
            {
                isSuccess = true;
                ShowInstantMessage(message).ConfigureAwait(false);
            }
            return isSuccess;
        }

        /// <summary>
        /// Returns the handler for one button type. Each default handler raises OnActionOccurred
        /// first, then saves the choice and calls TryToFinish. The Ok, Cancel, Rate and Later
        /// handlers also drop this message's navigation handler.
        /// </summary>
        private Action ChooseAction(MessageResponse message, ButtonType buttonType)
        {
            switch (buttonType)
            {
                case ButtonType.Ok:
                    return () =>
                    {
                        InvokeActionEvent(PromotionEventType.Ok);
                        UpdateAction?.Invoke();
                        CheckNavigationSubscription(message);
                        TryToFinish();
                    };
                case ButtonType.Cancel:
                    // The saved cancellation makes StartMessageAsync skip this message on later
                    // runs.
                    return CancelAction ?? (async () =>
                    {
                        InvokeActionEvent(PromotionEventType.Cancel);
                        CheckNavigationSubscription(message);
                        var messageState = await MessageStateProvider.GetMessageStateAsync(message);
                        messageState.IsCancelled = true;
                        await MessageStateProvider.SaveMessageStateAsync(message, messageState).ConfigureAwait(false);
                        TryToFinish();
                    });
                case ButtonType.Rate:
                    return async () =>
                    {
                        InvokeActionEvent(PromotionEventType.Rate);
                        CheckNavigationSubscription(message);
                        // Only a successful RateTask marks the message cancelled; a failed one
                        // leaves it to show again.
                        if (await RateTask.Invoke())
                        {
                            var messageState = await MessageStateProvider.GetMessageStateAsync(message);
                            messageState.IsCancelled = true;
                            await MessageStateProvider.SaveMessageStateAsync(message, messageState).ConfigureAwait(false);
                        }
                        TryToFinish();                        
                    };
                case ButtonType.Close:
                    return CloseAction ?? (CloseAction = () =>
                    {
                        InvokeActionEvent(PromotionEventType.Close);
                        //App close
                        TryToFinish();
                        Application.Current.Shutdown();
                    });
                case ButtonType.Later:
                    // Later resets the launch count and sets IsNeedShowLater, so the next
                    // StartMessageAsync takes the DelaySettings path.
                    return LaterAction ?? (async () =>
                    {
                        InvokeActionEvent(PromotionEventType.Later);
                        CheckNavigationSubscription(message);
                        var messageState = await MessageStateProvider.GetMessageStateAsync(message);
                        messageState.LaunchedCount = 0;
                        messageState.IsNeedShowLater = true;
                        messageState.LaterDate = DateTime.UtcNow;
                        //also, we can launch a delay again
                        if (message.DelaySettings.Type == DelayType.Instant)
                        {
                            await ShowMessageWithDelayAsync(message, message.DelaySettings.Argument).ConfigureAwait(false);
                        }
                        await MessageStateProvider.SaveMessageStateAsync(message, messageState).ConfigureAwait(false);
                        TryToFinish();
                    });
                default:
                    throw new ArgumentException("buttonType");
            }
        }

        /// <summary>
        /// Maps MessageType to its event-args type. An unknown type throws only while a debugger is
        /// attached; otherwise no event is raised.
        /// </summary>
        private void InvokeActionEvent(PromotionEventType eventType)
        {
            IPromotionEventArgs args = null;
            switch (MessageType)
            {
                case MessageType.Rate:
                    args = new RateMessageEventArgs(eventType);
                    break;
                case MessageType.Update:
                    args = new UpdateMessageEventArgs(eventType);
                    break;
                case MessageType.System:
                    args = new SystemMessageEventArgs(eventType);
                    break;
                default:
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        throw new ArgumentException("We have NOT promotion event args for this kind of messages!!!", nameof(MessageType));
                    }
                    break;
            }
            if (args != null)
            {
                OnActionOccurred.SafeInvoke(this, args);
            }
        }

        /// <summary>
        /// Removes this message id's page handler and detaches it from every region. Nothing
        /// happens if none was registered or regionManager is null.
        /// </summary>
        private void CheckNavigationSubscription(MessageResponse message)
        {
            if (regionManager != null && navigationHandlers.ContainsKey(message.Id))
            {
                var handler = navigationHandlers[message.Id];
                navigationHandlers.TryRemove(message.Id, out _);
                foreach (var region in regionManager.Regions)
                {
                    region.NavigationService.Navigated -= handler;
                }
            }
        }

        /// <summary>
        /// Finishes only when no timer is pending, no page handler is registered and no box is
        /// open; otherwise a later button handler calls it again.
        /// </summary>
        private void TryToFinish()
        {
            if (messagesWithDelay <= 0 && !navigationHandlers.Any() && messagesShowing <= 0)
            {
                Finish();
            }
        }

        /// <summary>
        /// Raises Finished first, then clears the configured actions and the page-handler records.
        /// </summary>
        public void Finish()
        {
            Finished.SafeInvoke(this, EventArgs.Empty);
            RateTask = null;
            UpdateAction = null;
            CancelAction = null;
            LaterAction = null;
            CloseAction = null;
            navigationHandlers.Clear();
        }
    }
}
