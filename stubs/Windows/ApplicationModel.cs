// Stand-in for the Windows Runtime's Windows.ApplicationModel API: the package of the running program, the
// background task registrations (kept for this process) and the old licensing API (CurrentApp).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();

        /// <summary>
        /// Gets the folder that the running program was started from.
        /// </summary>
        public StorageFolder InstalledLocation => StorageFolder.Create(AppDomain.CurrentDomain.BaseDirectory);
    }

    public sealed class PackageId
    {
        /// <summary>
        /// Gets the name of the running program, which stands for the package family name.
        /// </summary>
        public string FamilyName { get; } = (Assembly.GetEntryAssembly() ?? typeof(PackageId).Assembly).GetName().Name;
    }
}

namespace Windows.ApplicationModel.Background
{
    public enum BackgroundAccessStatus { AllowedSubjectToSystemPolicy }

    public enum SystemTriggerType { InternetAvailable }

    public enum SystemConditionType { InternetAvailable }

    public interface IBackgroundTrigger
    {
    }

    public interface IBackgroundCondition
    {
    }

    public sealed class SystemTrigger : IBackgroundTrigger
    {
        public SystemTrigger(SystemTriggerType triggerType, bool oneShot)
        {
            this.TriggerType = triggerType;
        }

        public SystemTriggerType TriggerType { get; }
    }

    public sealed class MaintenanceTrigger : IBackgroundTrigger
    {
        public MaintenanceTrigger(uint freshnessTime, bool oneShot)
        {
            this.FreshnessTime = freshnessTime;
        }

        public uint FreshnessTime { get; }
    }

    public sealed class SystemCondition : IBackgroundCondition
    {
        public SystemCondition(SystemConditionType conditionType)
        {
        }
    }

    public static class BackgroundExecutionManager
    {
        /// <summary>
        /// Always reports access as allowed without asking, whereas Windows can also report that
        /// access is denied.
        /// </summary>
        public static Task<BackgroundAccessStatus> RequestAccessAsync()
        {
            return Task.FromResult(BackgroundAccessStatus.AllowedSubjectToSystemPolicy);
        }
    }

    public sealed class BackgroundTaskBuilder
    {
        private IBackgroundTrigger trigger;

        public string Name { get; set; }

        public string TaskEntryPoint { get; set; }

        public void SetTrigger(IBackgroundTrigger trigger)
        {
            this.trigger = trigger;
        }

        /// <summary>
        /// The condition is dropped, so the registration depends on its trigger alone; Windows
        /// holds the task until the condition is met.
        /// </summary>
        public void AddCondition(IBackgroundCondition condition)
        {
        }

        public BackgroundTaskRegistration Register()
        {
            if (this.trigger == null)
            {
                throw new InvalidOperationException("A background task needs a trigger.");
            }

            var registration = new BackgroundTaskRegistration(this.Name, this.trigger);
            lock (BackgroundTaskRegistration.Registrations)
            {
                BackgroundTaskRegistration.Registrations.Add(registration.TaskId, registration);
            }

            return registration;
        }
    }

    /// <summary>
    /// A registered background task; registrations last as long as this process.
    /// </summary>
    public sealed class BackgroundTaskRegistration
    {
        internal static readonly Dictionary<Guid, BackgroundTaskRegistration> Registrations = new Dictionary<Guid, BackgroundTaskRegistration>();

        internal BackgroundTaskRegistration(string name, IBackgroundTrigger trigger)
        {
            this.Name = name;
            this.Trigger = trigger;
        }

        public static IReadOnlyDictionary<Guid, BackgroundTaskRegistration> AllTasks
        {
            get
            {
                lock (Registrations)
                {
                    return new Dictionary<Guid, BackgroundTaskRegistration>(Registrations);
                }
            }
        }

        public Guid TaskId { get; } = Guid.NewGuid();

        public string Name { get; }

        public IBackgroundTrigger Trigger { get; }

        /// <summary>
        /// cancelTask is ignored here, while Windows also cancels a running instance when it is
        /// true.
        /// </summary>
        public void Unregister(bool cancelTask)
        {
            lock (Registrations)
            {
                Registrations.Remove(this.TaskId);
            }
        }
    }
}

namespace Windows.ApplicationModel.Store
{
    /// <summary>
    /// The licence of the running program, which this stand-in doesn't know.
    /// </summary>
    public sealed class LicenseInformation
    {
    }

    public sealed class UnfulfilledConsumable
    {
    }

    public static class CurrentApp
    {
        /// <summary>
        /// A fixed empty GUID, not the store's ID for the app that Windows gives.
        /// </summary>
        public static Guid AppId => Guid.Empty;

        public static Uri LinkUri => new Uri("ms-windows-store://pdp/?PFN=" + Package.Current.Id.FamilyName);

        public static LicenseInformation LicenseInformation { get; } = new LicenseInformation();
    }
}
