/*
 * Stands in for a store when none is available: each member of IStoreProvider answers at once with
 * a fixed default and never reaches any store. Queries return already-completed tasks carrying
 * false, null, Guid.Empty or NotPurchased, and the two void async methods finish immediately. This
 * class never raises PurchaseSuccessful, so subscribers get no callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonToolkit.Core.FileSystem;

namespace CommonToolkit.Core.Store.WPF
{
    /// <inheritdoc />
    public class EmptyStoreProvider : IStoreProvider
    {
        /// <inheritdoc />
        public Guid AppId => Guid.Empty;

        /// <inheritdoc />
        public bool IsSimulatorUsing => false;

        /// <inheritdoc />
        public object LicenseInformation => null;

        /// <inheritdoc />
        public Uri LinkUri => null;

        /// <inheritdoc />
        public event EventHandler<PurchaseSuccessfulEventArgs> PurchaseSuccessful;

        /// <inheritdoc />
        public Task<PurchaseStatus> BuyAsync(string productId, bool necessaryShowPopup)
        {
            // The result is NotPurchased whatever productId or necessaryShowPopup holds, and no
            // popup is shown.
            return Task.FromResult(PurchaseStatus.NotPurchased);
        }

        /// <inheritdoc />
        public Task<List<ProductDetails>> GetActiveProductsAsync()
        {
            // The result is null, not an empty list, so callers must check for null before
            // iterating.
            return Task.FromResult((List<ProductDetails>)null);
        }

        /// <inheritdoc />
        public Task<string> GetAppReceiptAsync()
        {
            // A null receipt means no receipt data exists.
            return Task.FromResult((string)null);
        }

        /// <inheritdoc />
        public Task<string> GetProductFormattedPriceAsync(string productId)
        {
            // The price is null for every productId.
            return Task.FromResult((string)null);
        }

        /// <inheritdoc />
        public Task<string> GetProductReceiptAsync(string productId)
        {
            // The receipt is null whatever productId is passed.
            return Task.FromResult((string)null);
        }

        /// <inheritdoc />
        public Task<bool> IsAnyProductPurchasedAsync(params string[] productIds)
        {
            // The result is false for any ids, including an empty array.
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public Task<bool> IsProductPurchasedAsync(params string[] productIds)
        {
            // The result is false whatever ids are given.
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public Task<bool> IsProductPurchasedAsync(string productId)
        {
            // The result is false for every productId.
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public Task<string> RequestAppPurchaseAsync(bool includeReceipt)
        {
            // The result is null even when includeReceipt is true.
            return Task.FromResult((string)null);
        }

        /// <inheritdoc />
        public async Task ReloadSimulatorAsync(ICommonFile simulatorSettingsFile)
        {
        }

        /// <inheritdoc />
        public async Task UpdateInformationAsync()
        {
        }

        /// <inheritdoc />
        public Task<IReadOnlyDictionary<string, string>> GetAnyProductFormattedPriceAsync(params string[] productIds)
        {
            // The result is null rather than an empty dictionary, so lookups by product id need a
            // null check first.
            return Task.FromResult((IReadOnlyDictionary<string, string>)null);
        }
    }
}
