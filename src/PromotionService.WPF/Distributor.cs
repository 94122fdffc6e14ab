/*
 * Coordinates start-up of the promotion SDK. A static constructor binds module and provider
 * interfaces in CommonFactory, choosing platform-specific ones when the application reports UWP.
 * InitializeAsync then stores the configuration, registers the user on first run, fetches the list
 * of available services and launches the matching modules. Modules are started without being
 * awaited; the static handlers attached in LaunchModule forward their actions to the static
 * OnActionOccurred event and detach when a module reports Finished. InitializeBackgroundAsync
 * reloads the configuration saved by a completed InitializeAsync and may restart the push module;
 * both entry points share the isInitialized flag until ClearInitialize resets it.
 */
namespace PromotionService
{
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using CommonToolkit.Core.AppInfo;
    using CommonToolkit.Core.DependencyInjection.Factory;
    using CommonToolkit.Core.Extensions;
    using DataAccess;
    using Extensions;
    using Helpers;
    using Interfaces;
    using Models;
    using Models.EventArgs;
    using Providers;

    /// <summary>
    ///     Class that is responsible for integration PromotionService.
    /// </summary>
    public class Distributor : IDistributor
    {
        #region Constants

        /// <summary>
        /// Header under which the device MAC address is sent with the registration request; it is
        /// added only when a non-blank address is found.
        /// </summary>
        private const string MacAddressHeaderKey = "X-Mac-Address";

        #endregion

        #region Fields

        /// <summary>
        ///     Flag that shows whether current instance was initialised.
        /// </summary>
        private bool isInitialized;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes static members of the <see cref="Distributor" /> class.
        /// </summary>
        static Distributor()
        {
            // These bindings run once, before the first use of Distributor; the four message and
            // teaser modules are bound on every platform because InitializePromotionAsync resolves
            // them by service type.
            CommonFactory.Bind<IUpdateMessageModule, Modules.UpdateMessageModule>();
            CommonFactory.Bind<IRateMessageModule, Modules.RateMessageModule>();
            CommonFactory.Bind<ISystemMessageModule, Modules.SystemMessageModule>();
            CommonFactory.Bind<ITeaserModule, Modules.TeaserModule>();
            // Push, store, vote, update and background-task types are bound only on UWP, and
            // InitializeAsync checks IsBindingExist for IPushModule, IStoreModule and
            // IPromotionBackgroundTaskProvider, so those steps are skipped on other platforms.
            if (CommonFactory.GetInstance<IApplicationInfo>().PlatformType == PlatformType.UWP)
            {
                CommonFactory.Bind<IPromotionBackgroundTaskProvider, Providers.BackgroundTaskProvider>();
                CommonFactory.Bind<IPushModule, Modules.PushModule>();
                CommonFactory.Bind<IStoreModule, Modules.StoreModule>();
                CommonFactory.Bind<IVoteProvider, VoteProvider>();
                CommonFactory.Bind<IUpdateProvider, UpdateProvider>();
                CommonFactory.Bind<IPublisherFileWorker, Providers.UWP.PublisherFileWorker>();
            }
            else
            {
                // Non-UWP platforms get only the WPF file worker here; no push or store types are
                // bound.
                CommonFactory.Bind<IPublisherFileWorker, Providers.WPF.PublisherFileWorker>();
            }
        }

        #endregion

        /// <summary>
        ///     Gets current configuration which was provided by ProromotionSdk.
        /// </summary>
        internal static PromotionServiceConfiguration Configuration { get; private set; }

        /// <summary>
        ///     Event that fires when some action (from local or pushed configuration)
        ///     occurs in promotion service.
        /// </summary>
        public static event EventHandler<IPromotionEventArgs> OnActionOccurred;

        /// <summary>
        ///     Event that fires, when <see cref="IsPurchaseEnabled" /> property has been changed.
        /// </summary>
        public event EventHandler<GenericPromotionEventArgs<bool>> PurchaseEnabledChanged;

        /// <summary>
        ///     Event that fires, when <see cref="IsDirectNavigationToStore" /> property has been changed.
        /// </summary>
        public event EventHandler<GenericPromotionEventArgs<bool>> IsDirectNavigationToStoreChanged;

        #region Properties

        /// <summary>
        ///     Gets singleton value of <see cref="Distributor" /> object.
        /// </summary>
        public static Distributor Instance => Singleton<Distributor>.Instance;

        /// <summary>
        ///     Gets value indicating whether is in app purchasing enabled or not.
        /// </summary>
        public bool IsPurchaseEnabled { get; private set; } = true;

        /// <summary>
        ///     Gets value indicating whether store should be opened in app or browser.
        /// </summary>
        public bool IsDirectNavigationToStore { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        ///     Initializes <see cref="Distributor" /> object with specified parameters and configuration.
        /// </summary>
        /// <param name="configuration">Configuration for PromotionService SDK.</param>
        public async Task InitializeAsync(PromotionServiceConfiguration configuration) =>
            await this.InitializeAsync(configuration, Services.All);

        /// <summary>
        ///     Initializes <see cref="Distributor" /> object with specified parameters and configuration.
        /// </summary>
        /// <param name="configuration">Configuration for PromotionService SDK.</param>
        /// <param name="services">Flags which value specify which models can be called.</param>
        public async Task InitializeAsync(PromotionServiceConfiguration configuration, Services services)
        {
            // The flag is set before any await, so a second call made while the first is still
            // running returns at once instead of repeating registration and module start-up;
            // InitializeBackgroundAsync checks and sets the same flag.
            if (!isInitialized)
            {
                isInitialized = true;
                // Runs before the first await, so the static Configuration is assigned even if a
                // later step fails or registration is refused.
                this.CheckConfiguration(configuration);

                var canContinue = true;

                // Existence is checked before UpdateApplicationDataAsync runs, so the first-run
                // test reflects what earlier sessions stored rather than data this update may have
                // just written.
                var isApplicationDataExist = UserInformationProvider.Instance.IsDataExist();
                await UserInformationProvider.Instance.UpdateApplicationDataAsync().ConfigureAwait(false);

                if (!isApplicationDataExist)
                {
                    // Registration is attempted only on first run, and a failed registration stops
                    // every module start-up below.
                    canContinue = await this.TryToRegisterUserAsync().ConfigureAwait(false);
                }

                if (canContinue)
                {
                    // The Services flags decide which parts run; the overload without flags passes
                    // Services.All.
                    if (services.HasFlag(Services.Promotions))
                    {
                        // Awaited so that IsPurchaseEnabled and IsDirectNavigationToStore are
                        // updated and their change events raised before the push and store modules
                        // are launched.
                        await this.InitializePromotionAsync();
                    }

                    if (CommonFactory.IsBindingExist(typeof(IPushModule)))
                    {
                        var pushModule = CommonFactory.GetInstance<IPushModule>();

                        // With the push flag the module is started and background tasks are
                        // registered again; without it, earlier push and background-task
                        // registrations are removed, so clearing the flag on a later launch undoes
                        // the earlier setup.
                        if (services.HasFlag(Services.Push))
                        {
                            LaunchModule(pushModule);
                            this.StartBackgroundTasksAsync();
                        }
                        else
                        {
                            pushModule.UnregisterAsync().FireAndForget();
                            if (CommonFactory.IsBindingExist(typeof(IPromotionBackgroundTaskProvider)))
                            {
                                CommonFactory.GetInstance<IPromotionBackgroundTaskProvider>()
                                    .UnregisterPromotionBackgroundTasks();
                            }
                        }
                    }

                    // The store module has no Services flag and is launched whenever it is bound,
                    // which by the static constructor happens only on UWP.
                    if (CommonFactory.IsBindingExist(typeof(IStoreModule)))
                    {
                        LaunchModule(CommonFactory.GetInstance<IStoreModule>());
                    }

                    // The configuration is saved only after start-up got this far, which gives
                    // InitializeBackgroundAsync the file it reads.
                    await this.SaveConfigurationAsync(configuration).ConfigureAwait(false);
                }
                else
                {
                    // After a failed registration the flag is cleared and local user data removed,
                    // so the next InitializeAsync call again finds no data and retries
                    // registration from the start.
                    this.isInitialized = false;
                    UserInformationProvider.Instance.ClearLocalData();
                }
            }
        }

        /// <summary>
        /// Resets the shared flag so the next InitializeAsync or InitializeBackgroundAsync call
        /// runs its full start-up again; modules already launched keep running.
        /// </summary>
        public void ClearInitialize()
        {
            this.isInitialized = false;
        }

        /// <summary>
        ///     Checks the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <exception cref="ArgumentNullException"></exception>
        private void CheckConfiguration(PromotionServiceConfiguration configuration)
        {
            Configuration = configuration;
            // Throws only while a debugger is attached; otherwise a null or empty configuration is
            // kept in Configuration and initialisation continues.
            if (Configuration == null || Configuration.IsEmpty)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    throw new ArgumentNullException(
                        nameof(Configuration),
                        "Promotion service configuration (api key and secret, secret, distributedBy) can NOT be null!");
                }
            }
        }

        /// <summary>
        /// Posts a registration request with no body and treats the user as registered when the
        /// response carries no Error. A null response also counts as success, because the
        /// null-conditional yields null, which compares equal to null.
        /// </summary>
        private async Task<bool> TryToRegisterUserAsync()
        {
            var request = new PromotionRequest<object> { Method = HttpMethod.Post };

            var macAddress = await MacAddressProvider.GetMacAddressAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(macAddress))
            {
                request.Headers[MacAddressHeaderKey] = macAddress;
            }

            var jsonResponse = await request
                                   .ExecuteWithLinkCheckerAsync<object>(Constants.LinkRegisterUser)
                                   .ConfigureAwait(false);

            return jsonResponse?.Error == null;
        }

        /// <summary>
        ///     Initializes promotion module.
        /// </summary>
        private async Task InitializePromotionAsync()
        {
            // The list is fetched through GenericCacher, which on a network error substitutes the
            // last stored list, so modules can still be launched offline.
            var availableServices = await GetAvailableServicesAsync()
                                        .ConfigureAwait(false);

            if (availableServices != null)
            {
                if (availableServices.Settings != null)
                {
                    // Each setting raises its event only when the value differs, passing the
                    // previous value first. Example: IsPurchaseEnabled starts true and the server
                    // sends false, so PurchaseEnabledChanged is raised with (true, false).
                    if (this.IsPurchaseEnabled != availableServices.Settings.IsPurchaseEnabled)
                    {
                        var currentValue = this.IsPurchaseEnabled;
                        this.IsPurchaseEnabled = availableServices.Settings.IsPurchaseEnabled;
                        this.PurchaseEnabledChanged.SafeInvoke(
                            this,
                            new GenericPromotionEventArgs<bool>(currentValue, this.IsPurchaseEnabled));
                    }

                    if (this.IsDirectNavigationToStore != availableServices.Settings.IsDirectNavigationToStore)
                    {
                        var currentValue = this.IsDirectNavigationToStore;
                        this.IsDirectNavigationToStore = availableServices.Settings.IsDirectNavigationToStore;
                        this.IsDirectNavigationToStoreChanged.SafeInvoke(
                            this,
                            new GenericPromotionEventArgs<bool>(currentValue, this.IsDirectNavigationToStore));
                    }
                }

                // Each listed service maps to one module resolved from CommonFactory; unknown
                // values are skipped by the continue, and a service listed twice passes through
                // LaunchModule twice.
                if (availableServices.Services != null && availableServices.Services.Any())
                {
                    foreach (var availableService in availableServices.Services)
                    {
                        IModule currentModule;
                        switch (availableService)
                        {
                            case PromotionServices.UpdateMessage:
                                currentModule = CommonFactory.GetInstance<IUpdateMessageModule>();
                                break;
                            case PromotionServices.RateMessage:
                                currentModule = CommonFactory.GetInstance<IRateMessageModule>();
                                break;
                            case PromotionServices.SystemMessage:
                                currentModule = CommonFactory.GetInstance<ISystemMessageModule>();
                                break;
                            case PromotionServices.Teaser:
                                currentModule = CommonFactory.GetInstance<ITeaserModule>();
                                break;
                            default:
                                continue;
                        }

                        LaunchModule(currentModule);
                    }
                }
            }
        }

        /// <summary>
        ///     Tries to call TeaserModule by event.
        /// </summary>
        /// <param name="eventName">Event name.</param>
        public async Task TryInvokeTeaserByEvent(string eventName)
        {
            // Independent of InitializeAsync: the teaser module is resolved from the binding made
            // in the static constructor on each call.
            await CommonFactory.GetInstance<ITeaserModule>().TryInvokeTeaserByEvent(eventName);
        }

        /// <summary>
        ///     Initializes <see cref="Distributor" /> object with necessary background services.
        /// </summary>
        public async Task InitializeBackgroundAsync()
        {
            // Shares isInitialized with InitializeAsync, so in a process where the foreground
            // start-up already ran, this method does nothing.
            if (!isInitialized)
            {
                isInitialized = true;
                var storageProvider = CommonFactory.GetInstance<CommonToolkit.Core.Storage.IStorageProvider>();

                // Reads the file written by SaveConfigurationAsync; without a usable configuration
                // nothing further runs.
                Configuration =
                    await storageProvider.ReadFromFileAsync<PromotionServiceConfiguration>(
                        Constants.ConfigurationFileName).ConfigureAwait(false);
                if (Configuration != null && !Configuration.IsEmpty)
                {
                    var pushSettings =
                        await storageProvider.ReadFromFileAsync<PushSettings>(Constants.PushSettingsFileName)
                            .ConfigureAwait(false);

                    if (pushSettings != null && !pushSettings.IsDisabled)
                    {
                        // LastChannelUpdate is read as UTC ticks, and the push module restarts
                        // only once PushUpdatePeriod has passed since then. Example: with a
                        // 24-hour period and a last update 30 hours ago, 30 ≥ 24 so StartAsync
                        // runs; after 10 hours it does not.
                        var lastUpdateTime = new DateTime(pushSettings.LastChannelUpdate, DateTimeKind.Utc);
                        if (lastUpdateTime.Add(Configuration.PushUpdatePeriod) <= DateTime.UtcNow)
                        {
                            await CommonFactory.GetInstance<IPushModule>().StartAsync().ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        ///     Saves configuration to isolated storage.
        /// </summary>
        private async Task SaveConfigurationAsync(PromotionServiceConfiguration configuration)
        {
            // Null or empty configurations are not written, so a previously saved file stays in
            // place.
            if (configuration != null && !configuration.IsEmpty)
            {
                await CommonFactory.GetInstance<CommonToolkit.Core.Storage.IStorageProvider>().WriteToFileAsync(
                    Constants.ConfigurationFileName,
                    configuration).ConfigureAwait(false);
            }
        }

        /// <summary>
        ///     Starts background tasks.
        /// </summary>
        private async Task StartBackgroundTasksAsync()
        {
            // Existing promotion tasks are unregistered first, so repeated start-ups do not pile
            // up registrations under the same name.
            if (CommonFactory.IsBindingExist(typeof(IPromotionBackgroundTaskProvider)))
            {
                var taskProvider = CommonFactory.GetInstance<IPromotionBackgroundTaskProvider>();
                taskProvider.UnregisterPromotionBackgroundTasks();
                await taskProvider.RegisterPushUpdateBackgroundTaskAsync().ConfigureAwait(false);
            }
        }

        private static async Task<ServicesResponse> GetAvailableServicesAsync()
        {
            // The services cache key lets GenericCacher store each successful response and hand
            // back the stored one when the request fails; a null response gives a null result.
            var request = new PromotionRequest<ServicesResponse>();
            var jsonResponse = await request
                                   .GetResponseWithLinkCheckerAsync<ServicesResponse>(
                                       Constants.LinkAvailableServices,
                                       Constants.ServicesCacheKey,
                                       new GenericCacher<ServicesResponse>())
                                   .ConfigureAwait(false);

            return jsonResponse?.Result;
        }

        /// <summary>
        /// Handlers are attached before StartAsync is called, so events raised early in start-up
        /// are forwarded; StartAsync is not awaited here.
        /// </summary>
        private static void LaunchModule(IModule module)
        {
            module.Finished += OnModuleFinished;
            module.OnActionOccurred += OnModuleActionOccurred;
            module.StartAsync().FireAndForget();
        }

        /// <summary>
        /// Detaches both handlers once the module reports Finished, so later actions from that
        /// module are no longer forwarded.
        /// </summary>
        private static void OnModuleFinished(object sender, EventArgs e)
        {
            if (sender is IModule module)
            {
                module.Finished -= OnModuleFinished;
                module.OnActionOccurred -= OnModuleActionOccurred;
            }
        }

        /// <summary>
        /// Forwards each module action to the static event with a null sender, so the raising
        /// module is not passed on as the sender.
        /// </summary>
        private static void OnModuleActionOccurred(object sender, IPromotionEventArgs e)
        {
            OnActionOccurred.SafeInvoke(null, e);
        }

        #endregion
    }
}
