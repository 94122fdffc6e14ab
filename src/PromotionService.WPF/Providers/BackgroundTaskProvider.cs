/*
 * Manages the Windows background task used for push updates. Unregistering removes every
 * registration carrying the push-update name, and registering adds that name again under two
 * triggers. Distributor calls the unregister method before the register method, so previous
 * registrations are cleared before new ones are added.
 */
namespace PromotionService.Providers
{
    using System;
    using System.Threading.Tasks;
    using Interfaces;
    using Windows.ApplicationModel.Background;

    /// <summary>
    ///     Provides methods for registering of background tasks.
    /// </summary>
    internal class BackgroundTaskProvider : IPromotionBackgroundTaskProvider
    {
        #region Constants

        /// <summary>
        /// Format pattern that yields the task's entry-point class name, here
        /// PromotionService.BackgroundTasks.PushUpdateBackgroundTask.
        /// </summary>
        private const string BackgroundTasksNamespacePattern = "PromotionService.BackgroundTasks.{0}";
        private const string PushUpdateBackgroundTaskName = "PushUpdateBackgroundTask";

        #endregion

        #region Fields

        /// <summary>
        ///     Defines static singleton reference.
        /// </summary>
        private static readonly Lazy<BackgroundTaskProvider> instance = new Lazy<BackgroundTaskProvider>(
            () => { return new BackgroundTaskProvider(); },
            true);

        #endregion

        #region Methods

        /// <summary>
        ///     Unregisters all previously registered tasks.
        /// </summary>
        public void UnregisterPromotionBackgroundTasks()
        {
            var allTasks = BackgroundTaskRegistration.AllTasks;
            foreach (var task in allTasks)
            {
                // Matching is by name only, so both registrations made by
                // RegisterPushUpdateBackgroundTaskAsync are removed together; passing true also
                // cancels a running instance of the task.
                if (task.Value.Name == PushUpdateBackgroundTaskName)
                {
                    task.Value.Unregister(true);
                }
            }
        }

        /// <summary>
        ///     Registers background task that checks push messages.
        /// </summary>
        public async Task RegisterPushUpdateBackgroundTaskAsync()
        {
            // Access is requested before registering; if registration is then refused, the
            // exception is caught in RegisterBackgroundTask.
            await BackgroundExecutionManager.RequestAccessAsync();

            var taskEntryPoint = string.Format(BackgroundTasksNamespacePattern, PushUpdateBackgroundTaskName);
            var internetCondition = new SystemCondition(SystemConditionType.InternetAvailable);

            // The first registration runs the task whenever internet access becomes available;
            // false makes the trigger repeat rather than fire once.
            var pushUpdateOnInternetTrigger = new SystemTrigger(SystemTriggerType.InternetAvailable, false);
            this.RegisterBackgroundTask(
                taskEntryPoint,
                PushUpdateBackgroundTaskName,
                pushUpdateOnInternetTrigger,
                null);

            // A second registration under the same name uses a maintenance trigger of 1440 minutes
            // (one day) and runs only while internet is available.
            var period = TimeSpan.FromDays(1);
            var updateMaintenanceTrigger = new MaintenanceTrigger((uint)period.TotalMinutes, false);
            this.RegisterBackgroundTask(
                taskEntryPoint,
                PushUpdateBackgroundTaskName,
                updateMaintenanceTrigger,
                internetCondition);
        }

        /// <summary>
        ///     Registers background tasks.
        /// </summary>
        /// <param name="entryPoint">The entry point.</param>
        /// <param name="taskName">Name of the task.</param>
        /// <param name="trigger">The trigger.</param>
        /// <param name="condition">The condition.</param>
        private void RegisterBackgroundTask(
            string entryPoint,
            string taskName,
            IBackgroundTrigger trigger,
            IBackgroundCondition condition)
        {
            var builder = new BackgroundTaskBuilder { Name = taskName, TaskEntryPoint = entryPoint };

            builder.SetTrigger(trigger);

            if (condition != null)
            {
                builder.AddCondition(condition);
            }

            // Registration failures, including denied access, are swallowed, so callers continue
            // without learning whether the task was registered.
            try
            {
                builder.Register();
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
