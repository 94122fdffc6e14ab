/*
 * Fetches the promotional teaser set from the server, reconciles the locally cached teaser states
 * and XAML templates with it, and then decides for each active teaser whether to show it now,
 * after a timer, on a given page, after a number of launches or when an application event arrives.
 * StartAsync drives the reconciliation and fans out to StartTeaserAsync per teaser, which routes
 * through PrepareTeaserAsync or the delay settings into the Show* methods. Shown teasers report
 * back through tap, close and rate callbacks that record the action on the server and persist the
 * teaser's new state in ProcessActionResult. Three pieces of shared state (pending timers, open
 * teasers and page-navigation subscriptions) must all drain before TryToFinish raises Finished and
 * detaches from the static TeaserService events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommonToolkit.Core;
using CommonToolkit.Core.AppInfo;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Store;
using Newtonsoft.Json.Linq;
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
    /// Teaser state (cancelled, deferred, launch count) is read and written through
    /// TeaserStateProvider around almost every decision, so each step loads the current state
    /// rather than holding it across calls.
    /// </summary>
    internal class TeaserModule : ITeaserModule
    {
        /// <summary>
        /// Cache key under which the teaser response is stored, so a failed network fetch can fall
        /// back to the cached teaser set.
        /// </summary>
        private const string CacheKey = "TeaserCache";
        /// <summary>
        /// Keyed by teaser id; each entry is a Navigated handler still subscribed on every region
        /// that was not already on the target page, and any entry keeps TryToFinish from finishing.
        /// </summary>
        private readonly ConcurrentDictionary<int, EventHandler<RegionNavigationEventArgs>> navigationHandlers = new ConcurrentDictionary<int, EventHandler<RegionNavigationEventArgs>>();
        private readonly IApplicationInfo applicationInfo = CommonFactory.GetInstance<IApplicationInfo>();
        /// <summary>
        /// Teasers waiting for an application event; it is touched from several async
        /// continuations, so every access locks on the list itself.
        /// </summary>
        private readonly List<TeaserResponse> eventTeasers = new List<TeaserResponse>();
        private IRegionManager regionManager;
        /// <summary>
        /// Count of running delay timers, raised when a timer starts and lowered when it ticks;
        /// above zero it keeps the module alive.
        /// </summary>
        private int teasersWithDelay;
        /// <summary>
        /// Count of teasers currently on screen: raised just before a teaser is posted for display
        /// and lowered by whichever of its tap, close or rate callbacks runs.
        /// </summary>
        private int teasersShowing;
        /// <summary>
        /// Set once any teaser is handed to TeaserService, so StartAsync knows a later callback
        /// will call TryToFinish.
        /// </summary>
        private bool isAnyTeaserShown;

        public TeaserModule()
        {
            // The region manager is taken from the Prism container because page-bound teasers and
            // NavigateToPage actions need the application's regions.
            regionManager = ContainerLocator.Container.Resolve<IRegionManager>();
            // These handlers are on static events, which hold a reference to this instance until
            // Finish removes them.
            TeaserService.TeaserClosing += OnTeaserClosing;
            TeaserService.TeaserOpening += OnTeaserOpening;
        }

        public event EventHandler<IPromotionEventArgs> OnActionOccurred;
        public event EventHandler<EventArgs> Finished;

        public void InitializeDirectNavigationToStore(bool isDirectNavigationToStore)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The response carries three teaser groups: deleted ones, active ones flagged Added or
        /// Updated, and active ones that stay unchanged.
        /// </summary>
        public async Task StartAsync()
        {
            var teasersRequest = new PromotionRequest<CompositeTeaserResponse>();
            // On the application's first run the header asks the server for the whole teaser set
            // rather than only the changes.
            if (applicationInfo.IsApplicaitionFirstRun)
            {
                teasersRequest.Headers["X-Result-Type"] = "all";
            }

            // The link checker, cache key and TeaserCacher let the result come either from the
            // network or from the local cache, which ResultAccessMode reports.
            var teasers = await teasersRequest.GetResponseWithLinkCheckerAsync(Constants.LinkGetTeasersService, CacheKey, new TeaserCacher()).ConfigureAwait(false);
            if (teasers?.Result != null)
            {
                // Only a successful network result is confirmed back to the server with its
                // TeaserVersion; a cached result does not report a version.
                if (!teasers.HasError && teasers.ResultAccessMode == DataAccessMode.Network)
                {
                    var confirmationRequest = new PromotionRequest<bool>
                    {
                        Method = HttpMethod.Post,
                        Headers = { { "X-Teaser-Version", teasers.Result.TeaserVersion.ToString() } }
                    };
                    await confirmationRequest.ExecuteWithLinkCheckerAsync(Constants.LinkRegisterUserTeaserCache).ConfigureAwait(false);
                }

                var deletedTeasers = teasers.Result.DeletedTeasers.Select(t => t.Teaser);
                // Updated teasers are deleted as well so their stale state and template do not
                // survive next to the new version.
                var changedTeasers = teasers.Result.ActiveTeasers.Where(t => t.Teaser.Condition == Condition.Updated).Select(t => t.Teaser);
                var createdAndModifiedTeasers = teasers.Result.ActiveTeasers.Where(t => (t.Teaser.Condition == Condition.Added || t.Teaser.Condition == Condition.Updated) && t.Teaser.CacheSettings.IsNeedCache);
                // For example, one deleted and one updated teaser give a two-item list, and both
                // lose their stored state and template.
                var teasersToDelete = deletedTeasers.Concat(changedTeasers).ToList();
                // Deletion is awaited before saving so a template that was just re-saved for an
                // Updated teaser is not wiped by its own deletion.
                await Task.WhenAll(new List<Task>
                                       {
                                           TeaserStateProvider.DeleteTeaserStatesAsync(teasersToDelete),
                                           TeaserTemplateProvider.DeleteTeaserTemplatesAsync(teasersToDelete)
                                       }).ConfigureAwait(false);
                // Only Added or Updated teasers whose CacheSettings ask for caching get their
                // template written to disk.
                await Task.WhenAll(new List<Task>(createdAndModifiedTeasers.Select(teaserResponse => TeaserTemplateProvider.SaveTeaserTemplateAsync(teaserResponse)))).ConfigureAwait(false);
                if (teasers.Result.ActiveTeasers.Any())
                {
                    var startTasks = new List<Task>();
                    // All teasers start concurrently; each one reads and writes its own stored
                    // state.
                    foreach (var teaser in teasers.Result.ActiveTeasers)
                    {
                        startTasks.Add(StartTeaserAsync(teaser));
                    }

                    // Once every teaser has started, any that were not shown immediately are held
                    // either by a timer counter, a navigation handler or the event list.
                    await Task.WhenAll(startTasks).ConfigureAwait(false);
                    //none of the teasers was shown or waits for an event: nothing else finishes the module
                    if (!isAnyTeaserShown && !eventTeasers.Any())
                    {
                        // TryToFinish rather than Finish, because a delay timer or a page
                        // subscription can still be pending even though nothing was shown yet.
                        TryToFinish();
                    }
                }
                else
                {
                    // Nothing to show: finish straight away so listeners on Finished are not left
                    // waiting.
                    Finish();
                }
            }
            else
            {
                Finish();
            }
        }

        private async Task StartTeaserAsync(TeaserResponse teaser)
        {
            var teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaser.Teaser).ConfigureAwait(false);
            // A teaser the user closed for good, or one blocked by a purchase, is never started
            // again.
            if (teaserState.IsCancelled)
            {
                return;
            }

            // If the purchase blocker now hides the teaser it is cancelled permanently instead of
            // being skipped for this run only.
            if (await CheckAvailabilityAsync(teaser.Teaser.ShowSettings).ConfigureAwait(false))
            {
                // IsNeedShowLater means the user previously chose to see it later, so
                // DelaySettings apply instead of ShowSettings.
                if (teaserState.IsNeedShowLater)
                {
                    var isShowed = false;
                    var delaySettings = teaser.Teaser.DelaySettings;
                    switch (delaySettings.Type)
                    {
                        case DelayType.Instant:
                            // Marked as shown as soon as the timer is set, so the deferred flag is
                            // cleared before the timer actually fires.
                            isShowed = true;
                            await ShowTeaserWithDelayAsync(teaser, delaySettings.Argument).ConfigureAwait(false);
                            break;
                        case DelayType.AfterLaunchCount:
                            // The increment is applied before the check, so the current launch
                            // counts; the incremented value is saved below either way.
                            teaserState.LaunchedCount++;
                            isShowed = await ShowTeaserAfterLaunchCount(teaser, delaySettings.Argument, teaserState.LaunchedCount).ConfigureAwait(false);
                            break;
                        case DelayType.AfterApplicationEvent:
                            lock (eventTeasers)
                            {
                                // Event-deferred teasers are added without loading their template;
                                // TryInvokeTeaserByEvent loads it later through
                                // ShowInstantTeaserWithXamlCheck.
                                eventTeasers.Add(teaser);
                            }

                            break;
                        default:
                            throw new ArgumentException("Type");
                    }

                    if (isShowed)
                    {
                        // Resetting both fields makes the next run treat the teaser as a normal
                        // teaser with its ShowSettings again.
                        teaserState.LaunchedCount = 0;
                        teaserState.IsNeedShowLater = false;
                    }

                    await TeaserStateProvider.SaveTeaserStateAsync(teaser.Teaser, teaserState).ConfigureAwait(false);
                }
                else
                {
                    await PrepareTeaserAsync(teaser).ConfigureAwait(false);
                }
            }
            else
            {
                await MarkTeaserAsCanceledAsync(teaser.Teaser, teaserState).ConfigureAwait(false);
            }
        }

        private async Task MarkTeaserAsCanceledAsync(Teaser teaser, TeaserState teaserState = null)
        {
            if (teaserState == null)
            {
                teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaser).ConfigureAwait(false);
            }

            if (teaserState != null)
            {
                teaserState.IsCancelled = true;
                await TeaserStateProvider.SaveTeaserStateAsync(teaser, teaserState).ConfigureAwait(false);
            }
        }

        private async Task PrepareTeaserAsync(TeaserResponse teaser)
        {
            // A teaser that arrived without XAML in this response is shown from the template
            // cached on disk.
            if (string.IsNullOrWhiteSpace(teaser.Xaml))
            {
                teaser.Xaml = await TeaserTemplateProvider.GetTeaserTemplateAsync(teaser.Teaser).ConfigureAwait(false);
            }

            var showSettings = teaser.Teaser.ShowSettings;
            switch (showSettings.Type)
            {
                case ShowType.Instant:
                    await ShowInstantTeaserAsync(teaser).ConfigureAwait(false);
                    break;
                case ShowType.WithDelay:
                    await ShowTeaserWithDelayAsync(teaser, showSettings.Argument).ConfigureAwait(false);
                    break;
                case ShowType.OnConcretePage:
                    await ShowTeaserOnConcretePage(teaser).ConfigureAwait(false);
                    break;
                case ShowType.AfterLaunchCount:
                    // Launch counting only works for cached teasers, since the count lives in
                    // stored state; an uncached AfterLaunchCount teaser is never shown.
                    if (teaser.Teaser.CacheSettings.IsNeedCache)
                    {
                        var teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaser.Teaser).ConfigureAwait(false);
                        teaserState.LaunchedCount++;
                        if (await ShowTeaserAfterLaunchCount(teaser, showSettings.Argument, teaserState.LaunchedCount).ConfigureAwait(false))
                        {
                            // After showing, the count restarts at zero, so with an argument of 3
                            // the teaser appears on every third launch.
                            teaserState.LaunchedCount = 0;
                        }
                        await TeaserStateProvider.SaveTeaserStateAsync(teaser.Teaser, teaserState).ConfigureAwait(false);
                    }

                    break;
                case ShowType.AfterEvent:
                    // The template is already loaded at this point, so TryInvokeTeaserByEvent can
                    // show this teaser with ShowInstantTeaserAsync.
                    lock (eventTeasers)
                    {
                        eventTeasers.Add(teaser);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException("Type");
            }
        }

        /// <summary>
        /// Returns false only when the purchase blocker lists product identifiers and the store
        /// reports them bought; with no blocker, no identifiers, no store binding or an
        /// unrecognised blocker type, the teaser stays available.
        /// </summary>
        private async Task<bool> CheckAvailabilityAsync(ShowSettings showSettings)
        {
            var result = true;
            if (!string.IsNullOrEmpty(showSettings.PurchaseShowBlocker?.Argument))
            {
                // The argument is a comma-separated list of product identifiers, for example "a,
                // b,,c" yields the entries "a", " b" and "c" once empty parts are dropped.
                var argumentEntries = showSettings.PurchaseShowBlocker.Argument.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (argumentEntries.Any())
                {
                    var identifiers = new Collection<string>();

                    for (var i = 0; i < argumentEntries.Length; i++)
                    {
                        // Trimming makes " b" into "b", and an entry of only spaces is left out
                        // entirely.
                        var entry = argumentEntries[i].Trim();
                        if (!string.IsNullOrEmpty(entry) && !string.IsNullOrWhiteSpace(entry))
                        {
                            identifiers.Add(entry);
                        }
                    }

                    if (identifiers.Any() && CommonFactory.IsBindingExist(typeof(IStoreProvider)))
                    {
                        var storeProvider = CommonFactory.GetInstance<IStoreProvider>();
                        // AllIdentifiers passes every identifier to one IsProductPurchasedAsync
                        // call, while AnyIdentifier hides the teaser as soon as any of them is
                        // bought.
                        if (showSettings.PurchaseShowBlocker.Type == PurchaseShowBlockerType.AllIdentifiers)
                        {
                            result = !await storeProvider.IsProductPurchasedAsync(identifiers.ToArray()).ConfigureAwait(false);
                        }
                        else if (showSettings.PurchaseShowBlocker.Type == PurchaseShowBlockerType.AnyIdentifier)
                        {
                            result = !await storeProvider.IsAnyProductPurchasedAsync(identifiers.ToArray()).ConfigureAwait(false);
                        }
                    }
                }
            }

            return result;
        }

        private async Task ShowInstantTeaserAsync(TeaserResponse teaserResponse)
        {
            var result = true;
            // Actions is keyed by action key; when no financial action exists FirstOrDefault
            // returns a default pair whose Value is null, which the next check relies on.
            var action = teaserResponse.Teaser.Actions.FirstOrDefault(t => t.Value?.Type == TeaserActionType.FinancialTransaction);
            // A teaser that sells a product the user already owns is cancelled rather than shown.
            if (action.Value != null && CommonFactory.IsBindingExist(typeof(IStoreProvider)))
            {
                result = !await CommonFactory.GetInstance<IStoreProvider>().IsProductPurchasedAsync(action.Value.Argument).ConfigureAwait(false);
            }

            if (result)
            {
                Action<string> tapAction = parameter =>
                                               {
                                                   // Each callback lowers the on-screen counter before
                                                   // running its action, so ProcessActionResult's
                                                   // TryToFinish already sees the teaser as closed.
                                                   Interlocked.Decrement(ref teasersShowing);
                                                   DetermineTapAction(teaserResponse, parameter)?.Invoke();
                                               };
                Action closeAction = () =>
                                         {
                                             Interlocked.Decrement(ref teasersShowing);
                                             DetermineCloseAction(teaserResponse)?.Invoke();
                                         };
                Action rateAction = () =>
                                        {
                                            Interlocked.Decrement(ref teasersShowing);
                                            DetermineRateAction(teaserResponse)?.Invoke();
                                        };
                // The counter and flag are set before posting, so TryToFinish cannot finish
                // between posting and display.
                Interlocked.Increment(ref teasersShowing);
                isAnyTeaserShown = true;
                // Display is posted through SynchronizationContextProvider, so TeaserService
                // builds the teaser on that posted context rather than on the current pool thread.
                await SynchronizationContextProvider.PostAsync(async () => await TeaserService.ShowTeaserAsync(teaserResponse, tapAction, closeAction, rateAction).ConfigureAwait(false)).ConfigureAwait(false);
            }
            else
            {
                // The stored state is cancelled, so StartTeaserAsync skips this teaser on every
                // later run.
                var teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaserResponse.Teaser).ConfigureAwait(false);
                teaserState.IsCancelled = true;
                await TeaserStateProvider.SaveTeaserStateAsync(teaserResponse.Teaser, teaserState).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The argument is a number of seconds, for example "30" shows the teaser half a minute
        /// later; text that does not parse as a double schedules nothing and leaves the counter
        /// untouched.
        /// </summary>
        private async Task ShowTeaserWithDelayAsync(TeaserResponse teaser, string argument)
        {
            if (double.TryParse(argument, out var seconds))
            {
                // The DispatcherTimer is created inside the posted callback so that it belongs to
                // the dispatcher of that context and ticks there.
                await SynchronizationContextProvider.PostAsync(() =>
                                                                   {
                                                                       var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                                                                       EventHandler tickHandler = null;
                                                                       tickHandler = async (sender, e) =>
                                                                                         {
                                                                                             // Stopping the timer and removing the handler make
                                                                                             // it fire exactly once.
                                                                                             timer.Stop();
                                                                                             timer.Tick -= tickHandler;
                                                                                             // The counter drops before the teaser is shown, but
                                                                                             // the show itself raises teasersShowing first, so
                                                                                             // TryToFinish still cannot finish in between.
                                                                                             Interlocked.Decrement(ref teasersWithDelay);
                                                                                             // Availability is checked again at tick time because
                                                                                             // a purchase made during the delay can now block the
                                                                                             // teaser.
                                                                                             if (await CheckAvailabilityAsync(teaser.Teaser.ShowSettings).ConfigureAwait(false))
                                                                                             {
                                                                                                 await ShowInstantTeaserWithXamlCheck(teaser).ConfigureAwait(false);
                                                                                             }
                                                                                             else
                                                                                             {
                                                                                                 await MarkTeaserAsCanceledAsync(teaser.Teaser).ConfigureAwait(false);
                                                                                             }
                                                                                         };
                                                                       Interlocked.Increment(ref teasersWithDelay);
                                                                       timer.Tick += tickHandler;
                                                                       timer.Start();
                                                                   });
            }
        }

        private async Task ShowTeaserOnConcretePage(TeaserResponse teaser)
        {
            if (regionManager != null)
            {
                // The argument must equal the journal entry's Uri string exactly; there is no case
                // folding or path normalisation.
                var pageName = teaser.Teaser.ShowSettings.Argument;
                // This handler stays subscribed after showing, so every later navigation to the
                // page shows the teaser again until ProcessActionResult removes it.
                EventHandler<RegionNavigationEventArgs> appNavigatedHandler = async (sender, e) =>
                                                                                  {
                                                                                      var navigationEntry = e.NavigationContext.NavigationService.Journal.CurrentEntry;
                                                                                      if (navigationEntry?.Uri != null && navigationEntry.Uri.ToString() == pageName)
                                                                                      {
                                                                                          if (await CheckAvailabilityAsync(teaser.Teaser.ShowSettings).ConfigureAwait(false))
                                                                                          {
                                                                                              await ShowInstantTeaserAsync(teaser).ConfigureAwait(false);
                                                                                          }
                                                                                          else
                                                                                          {
                                                                                              await MarkTeaserAsCanceledAsync(teaser.Teaser).ConfigureAwait(false);
                                                                                          }
                                                                                      }
                                                                                  };
                // A region already on the target page shows the teaser at once; every other region
                // is watched for a later navigation to it.
                foreach (var region in regionManager.Regions)
                {
                    var navigationEntry = region.NavigationService.Journal.CurrentEntry;
                    if (navigationEntry?.Uri != null && navigationEntry.Uri.ToString() == pageName)
                    {
                        await ShowInstantTeaserAsync(teaser).ConfigureAwait(false);
                    }
                    else
                    {
                        region.NavigationService.Navigated += appNavigatedHandler;
                    }
                }

                // Stored even when the teaser was shown immediately, which keeps the module from
                // finishing until the teaser's action is processed; TryAdd keeps the first handler
                // if the id is already present.
                navigationHandlers.TryAdd(teaser.Teaser.Id, appNavigatedHandler);
            }
        }

        /// <summary>
        /// Returns whether the count hit the threshold; the default of -1 means the caller passed
        /// no count, so it is read from stored state.
        /// </summary>
        private async Task<bool> ShowTeaserAfterLaunchCount(TeaserResponse teaser, string argument, int launchedCount = -1)
        {
            var isSuccess = false;
            if (launchedCount == -1)
            {
                var teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaser.Teaser).ConfigureAwait(false);
                launchedCount = teaserState.LaunchedCount;
            }

            // A zero count is turned into -1 so the modulo test below does not succeed on a fresh
            // count; for example, with an argument of 3, -1 % 3 is -1 and nothing is shown.
            if (launchedCount == 0)
            {
                launchedCount = -1;
            }

            // With argument "3", counts 3 and 6 show the teaser while 4 and 5 do not; an argument
            // that does not parse as an unsigned integer never shows it.
            if (uint.TryParse(argument, out var count) && launchedCount % count == 0)
            {
                isSuccess = true;
                // The show task is started but not awaited, so the method reports success before
                // the teaser is on screen.
                ShowInstantTeaserWithXamlCheck(teaser).ConfigureAwait(false);
            }

            return isSuccess;
        }

        /// <summary>
        /// Used on every path where the teaser may have been queued before its template was loaded,
        /// such as timers and event-deferred teasers.
        /// </summary>
        private async Task ShowInstantTeaserWithXamlCheck(TeaserResponse teaser)
        {
            if (string.IsNullOrWhiteSpace(teaser.Xaml))
            {
                teaser.Xaml = await TeaserTemplateProvider.GetTeaserTemplateAsync(teaser.Teaser).ConfigureAwait(false);
            }

            await ShowInstantTeaserAsync(teaser).ConfigureAwait(false);
        }

        /// <summary>
        /// Called from the tap callback with the key of the pressed button; the returned action
        /// runs right after, and any action type not handled below leaves the empty action in
        /// place.
        /// </summary>
        private Action DetermineTapAction(TeaserResponse teaser, string key)
        {
            Action result = () => { };
            // An empty key selects the teaser's default action, and other keys are upper-cased
            // invariantly because the action keys are matched in upper case.
            var currentKey = string.IsNullOrEmpty(key) ? Teaser.DefaultActionKey : key.ToUpperInvariant();
            if (teaser.Teaser.Actions.ContainsKey(currentKey))
            {
                var chosenAction = teaser.Teaser.Actions[currentKey];
                switch (chosenAction.Type)
                {
                    case TeaserActionType.CloseTeaser:
                        result = async () =>
                                     {
                                         // Every branch raises its analytics event first and then
                                         // applies TapActionResult, which decides whether the
                                         // teaser is deferred or closed for good.
                                         InvokeActionEvent(PromotionEventType.TeaserButtonClick, chosenAction.Argument);
                                         await ProcessActionResult(teaser, teaser.Teaser.ActionResults.TapActionResult).ConfigureAwait(false);
                                     };
                        break;
                    case TeaserActionType.FinancialTransaction:
                        result = async () =>
                                     {
                                         var tasks = new Collection<Task>();
                                         InvokeActionEvent(PromotionEventType.TeaserButtonPurchase, chosenAction.Argument);
                                         if (!string.IsNullOrEmpty(chosenAction.Argument) && CommonFactory.IsBindingExist(typeof(IStoreProvider)))
                                         {
                                             var storeProvider = CommonFactory.GetInstance<IStoreProvider>();
                                             // The purchase runs on the posted context without the
                                             // store popup, and the action result is processed
                                             // alongside it rather than after it.
                                             var buyingTask = SynchronizationContextProvider.PostAsync(async () => await storeProvider.BuyAsync(chosenAction.Argument, necessaryShowPopup: false));
                                             tasks.Add(buyingTask);
                                         }

                                         tasks.Add(ProcessActionResult(teaser, teaser.Teaser.ActionResults.TapActionResult));
                                         await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
                                     };
                        break;
                    case TeaserActionType.Link:
                        result = async () =>
                                     {
                                         InvokeActionEvent(PromotionEventType.TeaserButtonOpenLink, chosenAction.Argument);
                                         // Only absolute http or https links are opened in the
                                         // default handler; any other argument is ignored but the
                                         // action result is still applied.
                                         if (Uri.TryCreate(chosenAction.Argument, UriKind.Absolute, out var linkUri) &&
                                             (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps))
                                         {
                                             Process.Start(linkUri.AbsoluteUri);
                                         }
                                         await ProcessActionResult(teaser, teaser.Teaser.ActionResults.TapActionResult).ConfigureAwait(false);
                                     };
                        break;
                    case TeaserActionType.NavigateToPage:
                        result = async () =>
                                     {
                                         InvokeActionEvent(PromotionEventType.TeaserButtonNavigateToPage, chosenAction.Argument);
                                         if (regionManager != null)
                                         {
                                             Exception exception = null;
                                             var splitChars = new[] { Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar };
                                             // The argument is split on both slash kinds and only
                                             // the first and last segments are used, so
                                             // "MainRegion/Views/Settings" navigates region
                                             // "MainRegion" to "Settings".
                                             var navigateArgs = chosenAction.Argument.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                                             if (navigateArgs.Length >= 2)
                                             {
                                                 var regionName = navigateArgs.First();
                                                 var navigateSource = navigateArgs.Last();
                                                 if (!string.IsNullOrEmpty(regionName) && !string.IsNullOrEmpty(navigateSource))
                                                 {
                                                     if (regionManager.Regions.ContainsRegionWithName(regionName))
                                                     {
                                                         regionManager.RequestNavigate(regionName, navigateSource);
                                                     }
                                                     else
                                                     {
                                                         exception = new ArgumentException($"Region manager doesn't contains this region {regionName}!", nameof(regionName));
                                                     }
                                                 }
                                                 else
                                                 {
                                                     exception = new ArgumentException("Region Name or Navigation Source shouldn`t be empty!");
                                                 }
                                             }
                                             else
                                             {
                                                 exception = new ArgumentException($"Wrong arguments count - {navigateArgs.Length}. Min value should be - 2 (region name and navigation source)", nameof(navigateArgs.Length));
                                             }

                                             // Argument errors are only raised with a debugger
                                             // attached; otherwise the navigation is skipped and
                                             // the action result still runs.
                                             if (exception != null && Debugger.IsAttached)
                                             {
                                                 throw exception;
                                             }
                                         }

                                         await ProcessActionResult(teaser, teaser.Teaser.ActionResults.TapActionResult).ConfigureAwait(false);
                                     };
                        break;
                }

                // The executed key is reported to the server when the action is chosen, before it
                // runs, and the returned task is not awaited.
                SaveTeaserActionExecuted(teaser.Teaser.Id, currentKey);
            }
            else if (Debugger.IsAttached)
            {
                // An unknown key with no debugger attached yields the empty action, so the teaser
                // closes without any result being processed.
                throw new ArgumentException($"Server didn't sent for us any action for current key - {key} or default key - {Teaser.DefaultActionKey}", nameof(key));
            }

            return result;
        }

        private Action DetermineCloseAction(TeaserResponse teaser)
        {
            // A plain close reports the TeaserButtonClick event with no argument, applies
            // CloseActionResult and records the default close key.
            return async () =>
                       {
                           InvokeActionEvent(PromotionEventType.TeaserButtonClick);
                           await ProcessActionResult(teaser, teaser.Teaser.ActionResults.CloseActionResult).ConfigureAwait(false);
                           SaveTeaserActionExecuted(teaser.Teaser.Id, Teaser.DefaultCloseActionKey);
                       };
        }

        private Action DetermineRateAction(TeaserResponse teaser)
        {
            return async () =>
                {
                    // The store rating flow is only attempted for the Store platform and when the
                    // running system exposes StoreRequestHelper; anything else falls through to
                    // the close handling below.
                    if (CommonFactory.GetInstance<IApplicationInfo>().PlatformType == PlatformType.Store &&
                        Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.Services.Store.StoreRequestHelper"))
                    {
                        InvokeActionEvent(PromotionEventType.TeaserButtonRate);

                        var storeContext = Windows.Services.Store.StoreContext.GetDefault();
                        // A WPF process must hand its main window handle to StoreContext through
                        // IInitializeWithWindow before the store can show its dialog.
                        var initializeWindowsProvider = (IInitializeWithWindow)(object)storeContext;
                        var interopHelper = new WindowInteropHelper(Application.Current.MainWindow);
                        initializeWindowsProvider.Initialize(interopHelper.Handle);
                        // The response is a JSON string; only a "status" field equal to "success"
                        // counts as a completed rating.
                        var result = await Windows.Services.Store.StoreRequestHelper.SendRequestAsync(storeContext, 16, string.Empty).AsTask();
                        if (!string.IsNullOrEmpty(result.Response))
                        {
                            JObject content = null;
                            try
                            {
                                // A malformed response is treated like a failed rating and falls
                                // through to the close handling.
                                content = JObject.Parse(result.Response);
                            }
                            catch (Newtonsoft.Json.JsonReaderException)
                            {
                                //ignore
                            }

                            if (content?.SelectToken("status")?.ToString() == "success")
                            {
                                SaveTeaserActionExecuted(teaser.Teaser.Id, Teaser.DefaultRateActionKey);
                                await ProcessActionResult(teaser, teaser.Teaser.ActionResults.RateActionResult).ConfigureAwait(false);
                                return;
                            }
                        }
                    }

                    // Whenever the rating did not succeed, the teaser is handled exactly as if the
                    // user had closed it.
                    SaveTeaserActionExecuted(teaser.Teaser.Id, Teaser.DefaultCloseActionKey);
                    await ProcessActionResult(teaser, teaser.Teaser.ActionResults.CloseActionResult).ConfigureAwait(false);
                };
        }

        /// <summary>
        /// Every tap, close and rate path ends here, so this is where page subscriptions are
        /// dropped, the new state is saved and finishing is tried.
        /// </summary>
        private async Task ProcessActionResult(TeaserResponse teaser, TeaserActionResult actionResult)
        {
            // Removing the teaser's handler from every region both stops repeat shows on
            // navigation and lets TryToFinish succeed.
            if (navigationHandlers.ContainsKey(teaser.Teaser.Id))
            {
                var handler = navigationHandlers[teaser.Teaser.Id];
                navigationHandlers.TryRemove(teaser.Teaser.Id, out _);
                if (regionManager != null)
                {
                    foreach (var region in regionManager.Regions)
                    {
                        region.NavigationService.Navigated -= handler;
                    }
                }
            }

            var teaserState = await TeaserStateProvider.GetTeaserStateAsync(teaser.Teaser).ConfigureAwait(false);
            switch (actionResult)
            {
                case TeaserActionResult.Delay:
                    // Delay resets the launch count and marks the teaser for later, so the next
                    // StartTeaserAsync run follows DelaySettings.
                    teaserState.LaunchedCount = 0;
                    teaserState.IsNeedShowLater = true;
                    teaserState.LaterDate = DateTime.UtcNow;
                    // An Instant delay restarts the timer in this session; an AfterLaunchCount
                    // delay waits for a later run, and an event delay keeps the teaser listening.
                    if (teaser.Teaser.DelaySettings.Type == DelayType.Instant)
                    {
                        await ShowTeaserWithDelayAsync(teaser, teaser.Teaser.DelaySettings.Argument).ConfigureAwait(false);
                    }
                    else if (teaser.Teaser.DelaySettings.Type == DelayType.AfterApplicationEvent)
                    {
                        lock (eventTeasers)
                        {
                            // The check keeps a teaser already waiting for an event from being
                            // queued twice.
                            if (!eventTeasers.Contains(teaser))
                            {
                                eventTeasers.Add(teaser);
                            }
                        }
                    }

                    break;
                case TeaserActionResult.MarkAsClosed:
                    // MarkAsClosed cancels the teaser permanently and stops it from reacting to
                    // further application events.
                    teaserState.IsCancelled = true;
                    lock (eventTeasers)
                    {
                        eventTeasers.Remove(teaser);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(actionResult));
            }

            await TeaserStateProvider.SaveTeaserStateAsync(teaser.Teaser, teaserState).ConfigureAwait(false);
            // A newly started delay timer raises teasersWithDelay, so finishing is postponed until
            // it has fired.
            TryToFinish();
        }

        /// <summary>
        /// Reports to the server which action key the user chose for a teaser, sending both as
        /// request headers.
        /// </summary>
        private async Task SaveTeaserActionExecuted(int teaserId, string actionKey)
        {
            var request = new PromotionRequest<CompositeTeaserResponse>
                          {
                              Method = HttpMethod.Post,
                              Headers =
                              {
                                  { "X-Teaser-Id", teaserId.ToString() },
                                  { "X-Action-Key", actionKey }
                              }
                          };
            await request.ExecuteWithLinkCheckerAsync(Constants.LinkSaveTeaserActionExecuted);
        }

        private void InvokeActionEvent(PromotionEventType eventType, object argument = null)
        {
            var eventArgs = new TeaserEventArgs(eventType, argument);
            OnActionOccurred.SafeInvoke(this, eventArgs);
        }

        private void TryToFinish()
        {
            // All three conditions must hold: no timer pending, no page subscription left, no
            // teaser on screen; teasers waiting for events do not count here.
            if (teasersWithDelay <= 0 && !navigationHandlers.Any() && teasersShowing <= 0)
            {
                Finish();
            }
        }

        /// <summary>
        /// Raises Finished first, then resets the timer counter, drops the navigation handler
        /// entries and detaches from TeaserService; the handlers stay subscribed on the regions
        /// themselves.
        /// </summary>
        public void Finish()
        {
            Finished.SafeInvoke(this, EventArgs.Empty);
            teasersWithDelay = 0;
            navigationHandlers.Clear();
            TeaserService.TeaserClosing -= OnTeaserClosing;
            TeaserService.TeaserOpening -= OnTeaserOpening;
        }

        /// <summary>
        /// Forwards TeaserService's opening and closing notifications as TeaserShow and
        /// TeaserHidden events to OnActionOccurred listeners.
        /// </summary>
        private void OnTeaserOpening(object sender, EventArgs e)
        {
            InvokeActionEvent(PromotionEventType.TeaserShow);
        }

        private void OnTeaserClosing(object sender, EventArgs e)
        {
            InvokeActionEvent(PromotionEventType.TeaserHidden);
        }

        /// <summary>
        /// Shows every queued teaser whose comma-separated event list names this event; the list is
        /// matched without regard to case.
        /// </summary>
        public async Task TryInvokeTeaserByEvent(string eventId)
        {
            List<TeaserResponse> allTeasers;
            lock (eventTeasers)
            {
                // A copy is taken under the lock because ProcessActionResult may add to or remove
                // from the list while this loop awaits.
                allTeasers = eventTeasers.ToList();
            }

            foreach (var teaser in allTeasers)
            {
                // A teaser deferred by the user is matched against DelaySettings, any other
                // against ShowSettings; with "Saved,Exported", an event id of "saved" matches.
                if ((await TeaserStateProvider.GetTeaserStateAsync(teaser.Teaser).ConfigureAwait(false)).IsNeedShowLater)
                {
                    if (Array.Exists(teaser.Teaser.DelaySettings.Argument.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                     e => string.Equals(e, eventId, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The teaser stays queued after showing, so the same event shows it again
                        // until its action result removes it.
                        await ShowInstantTeaserWithXamlCheck(teaser);
                    }
                }
                else if (Array.Exists(teaser.Teaser.ShowSettings.Argument.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                                      e => string.Equals(e, eventId, StringComparison.OrdinalIgnoreCase)))
                {
                    await ShowInstantTeaserAsync(teaser);
                }
            }
        }
    }
}
