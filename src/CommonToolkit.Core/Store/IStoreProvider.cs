using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonToolkit.Core.FileSystem;

namespace CommonToolkit.Core.Store
{
    /// <summary>
    /// Sells the application's products through a store.
    /// </summary>
    public interface IStoreProvider
    {
        /// <summary>
        /// Occurs when a purchase was successful.
        /// </summary>
        event EventHandler<PurchaseSuccessfulEventArgs> PurchaseSuccessful;

        /// <summary>
        /// Gets the application's id in the store.
        /// </summary>
        Guid AppId { get; }

        /// <summary>
        /// Gets a value indicating whether a store simulator is used.
        /// </summary>
        bool IsSimulatorUsing { get; }

        /// <summary>
        /// Gets the application's licence information.
        /// </summary>
        object LicenseInformation { get; }

        /// <summary>
        /// Gets the application's link in the store.
        /// </summary>
        Uri LinkUri { get; }

        /// <summary>
        /// Buys a product.
        /// </summary>
        Task<PurchaseStatus> BuyAsync(string productId, bool necessaryShowPopup);

        /// <summary>
        /// Gets the details of the products the user owns.
        /// </summary>
        Task<List<ProductDetails>> GetActiveProductsAsync();

        /// <summary>
        /// Gets the application's receipt.
        /// </summary>
        Task<string> GetAppReceiptAsync();

        /// <summary>
        /// Gets the formatted price of a product.
        /// </summary>
        Task<string> GetProductFormattedPriceAsync(string productId);

        /// <summary>
        /// Gets the receipt of a product.
        /// </summary>
        Task<string> GetProductReceiptAsync(string productId);

        /// <summary>
        /// Checks whether any of the products is purchased.
        /// </summary>
        Task<bool> IsAnyProductPurchasedAsync(params string[] productIds);

        /// <summary>
        /// Checks whether all of the products are purchased.
        /// </summary>
        Task<bool> IsProductPurchasedAsync(params string[] productIds);

        /// <summary>
        /// Checks whether the product is purchased.
        /// </summary>
        Task<bool> IsProductPurchasedAsync(string productId);

        /// <summary>
        /// Buys the application itself.
        /// </summary>
        Task<string> RequestAppPurchaseAsync(bool includeReceipt);

        /// <summary>
        /// Reloads the store simulator's settings.
        /// </summary>
        Task ReloadSimulatorAsync(ICommonFile simulatorSettingsFile);

        /// <summary>
        /// Updates the prices and licences of the products.
        /// </summary>
        Task UpdateInformationAsync();

        /// <summary>
        /// Gets the formatted prices of the products.
        /// </summary>
        Task<IReadOnlyDictionary<string, string>> GetAnyProductFormattedPriceAsync(params string[] productIds);
    }
}
