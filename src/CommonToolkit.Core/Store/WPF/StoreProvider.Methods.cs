/*
 * Forwards each store call shown here to one StoreContextProvider created with this object,
 * returning its task as is without awaiting it, so results and exceptions reach the caller
 * straight from that provider. The constructor subscribes to the inner provider's
 * PurchaseSuccessful event and raises this object's own PurchaseSuccessful event with the same
 * event args. That subscription happens once per instance, before any method can be called, so a
 * purchase started through BuyAsync is reported to handlers attached here.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Store.UWP;

namespace CommonToolkit.Core.Store.WPF
{
    /// <summary>
    /// Sells products through the Microsoft Store by handing each call to a <see cref="StoreContextProvider"/>.
    /// </summary>
    public partial class StoreProvider
    {
        /// <summary>
        /// Created along with this object and never replaced, so every forwarded call and the
        /// re-raised event go through one instance.
        /// </summary>
        private readonly StoreContextProvider storeContextProvider = new StoreContextProvider();

        /// <summary>
        /// Initializes a new instance of the <see cref="StoreProvider"/> class.
        /// </summary>
        public StoreProvider()
        {
            // The sender becomes this object rather than the inner provider, while the event args
            // pass through unchanged, including any Receipt the inner provider set.
            this.storeContextProvider.PurchaseSuccessful += (sender, e) => this.PurchaseSuccessful.SafeInvoke(this, e);
        }

        /// <inheritdoc />
        public Task<PurchaseStatus> BuyAsync(string productId, bool necessaryShowPopup)
        {
            // The inner task is returned unawaited, so a failed purchase shows up only when the
            // caller awaits it.
            return this.storeContextProvider.BuyAsync(productId, necessaryShowPopup);
        }

        /// <inheritdoc />
        public Task<List<ProductDetails>> GetActiveProductsAsync()
        {
            return this.storeContextProvider.GetActiveProductsAsync();
        }

        /// <inheritdoc />
        public Task<string> GetAppReceiptAsync()
        {
            return this.storeContextProvider.GetAppReceiptAsync();
        }

        /// <inheritdoc />
        public Task<string> GetProductFormattedPriceAsync(string productId)
        {
            return this.storeContextProvider.GetProductFormattedPriceAsync(productId);
        }

        /// <inheritdoc />
        public Task<string> GetProductReceiptAsync(string productId)
        {
            return this.storeContextProvider.GetProductReceiptAsync(productId);
        }

        /// <inheritdoc />
        public Task<bool> IsAnyProductPurchasedAsync(params string[] productIds)
        {
            // The params array is handed over as is, so a call with no ids passes an empty array.
            return this.storeContextProvider.IsAnyProductPurchasedAsync(productIds);
        }

        /// <inheritdoc />
        public Task<bool> IsProductPurchasedAsync(params string[] productIds)
        {
            // Receives the array form; a call with exactly one string binds to the single-id
            // overload instead, because C# prefers the normal form of a method over the expanded
            // params form.
            return this.storeContextProvider.IsProductPurchasedAsync(productIds);
        }

        /// <inheritdoc />
        public Task<bool> IsProductPurchasedAsync(string productId)
        {
            // Chosen for a call such as IsProductPurchasedAsync("id"), even though the params
            // overload could also take it.
            return this.storeContextProvider.IsProductPurchasedAsync(productId);
        }

        /// <inheritdoc />
        public Task<string> RequestAppPurchaseAsync(bool includeReceipt)
        {
            return this.storeContextProvider.RequestAppPurchaseAsync(includeReceipt);
        }

        /// <inheritdoc />
        public Task ReloadSimulatorAsync(ICommonFile simulatorSettingsFile)
        {
            // The settings file is passed on without a null check here.
            return this.storeContextProvider.ReloadSimulatorAsync(simulatorSettingsFile);
        }

        /// <inheritdoc />
        public Task UpdateInformationAsync()
        {
            return this.storeContextProvider.UpdateInformationAsync();
        }

        /// <inheritdoc />
        public Task<IReadOnlyDictionary<string, string>> GetAnyProductFormattedPriceAsync(params string[] productIds)
        {
            // Builds nothing itself; the dictionary comes whole from the inner provider.
            return this.storeContextProvider.GetAnyProductFormattedPriceAsync(productIds);
        }
    }
}
