using System;

namespace CommonToolkit.Core.Store.WPF
{
    /// <inheritdoc />
    public partial class StoreProvider : IStoreProvider
    {
        /// <inheritdoc />
        public event EventHandler<PurchaseSuccessfulEventArgs> PurchaseSuccessful;

        #region Properties

        /// <inheritdoc />
        public Guid AppId { get; } = Guid.Empty;

        /// <inheritdoc />
        public bool IsSimulatorUsing { get; }

        /// <inheritdoc />
        public object LicenseInformation { get; }

        /// <inheritdoc />
        public Uri LinkUri { get; }

        #endregion
    }
}
