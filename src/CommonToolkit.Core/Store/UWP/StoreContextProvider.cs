namespace CommonToolkit.Core.Store.UWP
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using CommonToolkit.Controls.MessageBox;
    using CommonToolkit.Core.Analytics;
    using CommonToolkit.Core.DependencyInjection.Factory;
    using CommonToolkit.Core.Extensions;
    using CommonToolkit.Core.FileSystem;
    using Windows.ApplicationModel.Store;
    using Windows.Services.Store;
    using Windows.Storage;

    /// <summary>
    /// Represents StoreContextProvider realization.
    /// </summary>
    public class StoreContextProvider : IStoreProvider
    {
        /// <summary>
        ///  No connection title resource key.
        /// </summary>
        private const string NoConnectionTitleResourceKey = "NoInternetConnectionTitle";

        /// <summary>
        /// No connection message resource key.
        /// </summary>
        private const string NoConnectionMessageResourceKey = "NoInternetConnectionMessage";

        /// <summary>
        /// Resource path.
        /// </summary>
        private const string ResourcePath = "CommonToolkit.Core/Resources";

        /// <summary>
        /// Instance of <see cref="StoreContext"/>.
        /// </summary>
        private StoreContext storeContext;

        /// <summary>
        /// Represents already getted associated products.
        /// </summary>
        private StoreProductQueryResult cachedStoreProductQueryResult = null;

        /// <summary>
        /// Used to get all information about store products. .
        /// </summary>
        private readonly string[] productFilterList = new string[] { "Consumable", "Durable", "UnmanagedConsumable" };

        /// <summary>
        /// Initializes a new instance of the <see cref="StoreContextProvider"/> class.
        /// </summary>
        public StoreContextProvider()
        {
            // The default context is kept for the lifetime of this provider, together with the
            // cached product query.
            this.storeContext = StoreContext.GetDefault();
        }

        /// <summary>
        /// Occurs when purchase was successful.
        /// </summary>
        public event EventHandler<PurchaseSuccessfulEventArgs> PurchaseSuccessful;

        /// <summary>
        /// Gets app's AppId.
        /// </summary>
        public Guid AppId => CurrentApp.AppId;

        /// <summary>
        /// Gets app's LinkUri.
        /// </summary>
        public Uri LinkUri => CurrentApp.LinkUri;

        /// <summary>
        /// Gets a value indicating whether is simluator using.
        /// </summary>
        public bool IsSimulatorUsing => false;

        /// <summary>
        /// Gets license information.
        /// </summary>
        public object LicenseInformation => CurrentApp.LicenseInformation;
        
        /// <summary>
        /// Gets details of all add-on licenses.
        /// </summary>
        /// <returns>All add-on product details.</returns>
        public async Task<List<ProductDetails>> GetActiveProductsAsync()
        {
            var appLicense = await this.storeContext.GetAppLicenseAsync();
            if (appLicense != null)
            {
                // Every add-on licence is mapped, whatever its IsActive value; the offer token
                // serves as the product id, and the expiry keeps its clock time but loses its
                // offset.
                var activeProductDetails = from p in appLicense.AddOnLicenses
                                           select new ProductDetails(p.Value.IsActive, p.Value.InAppOfferToken, p.Value.ExpirationDate.DateTime);

                return activeProductDetails.ToList();
            }

            // Null, rather than an empty list, when the store returns no app licence.
            return null;
        }

        /// <summary>
        /// Executes buy operation.
        /// </summary>
        /// <param name="productId">Product to buy.</param>
        /// <param name="necessaryShowPopup">Indicates that popup must be showed.</param>
        /// <returns><see cref="PurchaseStatus"/>.</returns>
        public async Task<PurchaseStatus> BuyAsync(string productId, bool necessaryShowPopup)
        {
            // Stays NotPurchased when there is no app licence, the dialog is cancelled, no store
            // id is found, or the store gives no result.
            var purchaseStatus = PurchaseStatus.NotPurchased;

            var appLicense = await this.storeContext.GetAppLicenseAsync();

            if (appLicense != null)
            {
                // Ids are matched against the add-on's in-app offer token, not its store id; any
                // licence with that token counts as owned, active or not.
                if (!appLicense.AddOnLicenses.Any(p => p.Value.InAppOfferToken == productId))
                {
                    PurchaseDialogResult dialogResult = PurchaseDialogResult.Ok;
                    IPurchaseLoadingControl purchaseLoadingControl = null;

                    // The dialog is optional: without a binding, or when no popup is asked for,
                    // the result stays Ok and the purchase goes ahead.
                    if (necessaryShowPopup && CommonFactory.IsBindingExist(typeof(IPurchaseLoadingControl)))
                    {
                        purchaseLoadingControl = CommonFactory.GetInstance<IPurchaseLoadingControl>();
                        dialogResult = await purchaseLoadingControl?.ShowAsync(productId);
                    }

                    if (dialogResult == PurchaseDialogResult.Ok)
                    {
                        // The store id is looked up in the cached product query; an empty id means
                        // the token was not found there.
                        var storeId = await this.GetStoreIdFromToken(productId);

                        if (!string.IsNullOrEmpty(storeId))
                        {
                            ((IInitializeWithWindow)(object)this.storeContext).Initialize(Process.GetCurrentProcess().MainWindowHandle);
                            // The store purchase UI relies on the context being tied to the main
                            // window just above; the loading dialog stays open until the request
                            // completes.
                            var purchaseResult = await this.storeContext.RequestPurchaseAsync(storeId);
                            purchaseLoadingControl?.Hide();
                            if (purchaseResult != null)
                            {
                                // A null result, or a store status not listed below, leaves the
                                // status at NotPurchased.
                                switch (purchaseResult.Status)
                                {
                                    case StorePurchaseStatus.Succeeded:
                                        purchaseStatus = PurchaseStatus.Purchased;
                                        break;

                                    case StorePurchaseStatus.AlreadyPurchased:
                                        purchaseStatus = PurchaseStatus.AlreadyPurchased;
                                        break;

                                    case StorePurchaseStatus.NotPurchased:
                                    case StorePurchaseStatus.NetworkError:
                                    case StorePurchaseStatus.ServerError:
                                        purchaseStatus = PurchaseStatus.NotPurchased;
                                        break;
                                }
                            }

                            // Only a new purchase raises the event and reports analytics;
                            // AlreadyPurchased does neither.
                            if (purchaseStatus == PurchaseStatus.Purchased)
                            {
                                // Notify complete.
                                var args = new PurchaseSuccessfulEventArgs(productId);
                                this.PurchaseSuccessful.SafeInvoke(this, args);

                                // Not awaited, so BuyAsync returns without waiting for the price
                                // lookup and the analytics call.
                                this.SendTransactionAsync(productId).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // A missing store id is reported to the user with the no-connection
                            // message, after the loading dialog is hidden.
                            purchaseLoadingControl?.Hide();
                            await this.ShowNoConnectionDialog();
                        }

                        purchaseLoadingControl = null;
                    }
                }
                else
                {
                    // An add-on already licensed is not bought again; the result is
                    // AlreadyPurchased, with no dialog shown.
                    purchaseStatus = PurchaseStatus.AlreadyPurchased;
                }
            }

            return purchaseStatus;
        }
        
        /// <summary>
        /// Get product formatted price.
        /// </summary>
        /// <param name="productId">Product id.</param>
        /// <returns>Formatted price.</returns>
        public async Task<string> GetProductFormattedPriceAsync(string productId)
        {
            // An unknown product, or an empty query, gives an empty string.
            var formattedPrice = string.Empty;
            // Queries the store on every call instead of using the cached product query.
            var queryResult = await this.storeContext.GetAssociatedStoreProductsAsync(this.productFilterList);
            if (queryResult != null &&
                queryResult.Products.Any())
            {
                // FirstOrDefault on the dictionary yields a default pair when nothing matches, and
                // its Value is null.
                var product = queryResult.Products.FirstOrDefault(p => p.Value.InAppOfferToken == productId).Value;
                if (product != null)
                {
                    var sku = product.Skus.FirstOrDefault();
                    // The first SKU decides: a subscription shows the recurring price, anything
                    // else the one-time price.
                    if (sku != null && sku.IsSubscription)
                    {
                        formattedPrice = product.Price.FormattedRecurrencePrice;
                    }
                    else
                    {
                        formattedPrice = product.Price.FormattedPrice;
                    }
                }
            }

            return formattedPrice;
        }

        /// <summary>
        /// Get all formatted prices.
        /// </summary>
        /// <param name="productIds">Ids of product.</param>
        /// <returns>Formatted prices.</returns>
        public async Task<IReadOnlyDictionary<string, string>> GetAnyProductFormattedPriceAsync(params string[] productIds)
        {
            var prices = new Dictionary<string, string>();
            var queryResult = await this.storeContext.GetAssociatedStoreProductsAsync(this.productFilterList);
            if (queryResult != null &&
                queryResult.Products.Any())
            {
                // Ids not found are left out of the result instead of being mapped to an empty
                // string; a repeated id makes Add throw, since the key already exists.
                foreach (var productId in productIds)
                {
                    var product = queryResult.Products.FirstOrDefault(p => p.Value.InAppOfferToken == productId).Value;
                    if (product != null)
                    {
                        // This placeholder is replaced just below with the recurring or one-time
                        // price.
                        prices.Add(productId, string.Empty);
                        var sku = product.Skus.FirstOrDefault();
                        if (sku != null && sku.IsSubscription)
                        {
                            prices[productId] = product.Price.FormattedRecurrencePrice;
                        }
                        else
                        {
                            prices[productId] = product.Price.FormattedPrice;
                        }
                    }
                }
            }

            return prices;
        }

        /// <summary>
        /// Verifies that any of the product is purchased.
        /// </summary>
        /// <param name="productIds">Any product ids.</param>
        /// <returns>True when any of the product is purchased and false otherwise.</returns>
        public async Task<bool> IsAnyProductPurchasedAsync(params string[] productIds)
        {
            // An empty id list, or no app licence, gives false.
            var isAnyPurchased = false;
            var appLicense = await this.storeContext.GetAppLicenseAsync();
            if (appLicense != null)
            {
                foreach (var productId in productIds)
                {
                    // Owned means any add-on licence carries the token, active or not; the first
                    // match ends the search.
                    isAnyPurchased = appLicense.AddOnLicenses.Any(p => p.Value.InAppOfferToken == productId);
                    if (isAnyPurchased)
                    {
                        break;
                    }
                }
            }

            return isAnyPurchased;
        }

        /// <summary>
        /// Verifies that product is purchased.
        /// </summary>
        /// <param name="productId">Product which needs to validate.</param>
        /// <returns>True if product is purchased and false otherwise.</returns>
        public async Task<bool> IsProductPurchasedAsync(string productId)
        {
            var purchased = false;

            var appLicense = await this.storeContext.GetAppLicenseAsync();
            if (appLicense != null)
            {
                // Any licence with the token counts, whatever its IsActive value.
                purchased = appLicense.AddOnLicenses.Any(p => p.Value.InAppOfferToken == productId);
            }

            return purchased;
        }

        /// <summary>
        /// Verifies that product is purchased.
        /// </summary>
        /// <param name="productIds">Products which needs to validate.</param>
        /// <returns>True if all products are purchased and false otherwise.</returns>
        public async Task<bool> IsProductPurchasedAsync(params string[] productIds)
        {
            // Gives false for an empty id list, for no app licence, and when the user holds no
            // add-on licences at all.
            var purchased = false;

            var appLicense = await this.storeContext.GetAppLicenseAsync();
            if (appLicense != null && appLicense.AddOnLicenses.Count > 0)
            {
                foreach (var productId in productIds)
                {
                    // The first id without a licence ends the loop with false; true needs every id
                    // matched.
                    if (appLicense.AddOnLicenses.Any(p => p.Value.InAppOfferToken == productId))
                    {
                        purchased = true;
                    }
                    else
                    {
                        purchased = false;
                        break;
                    }
                }
            }

            return purchased;
        }

        /// <summary>
        /// Update all subscription and in-app products prices (if any) and activation status. No needed for WindowsPhoneStore.
        /// </summary>
        public async Task UpdateInformationAsync()
        {
            // Fills the product cache only while it is still empty; once filled, the store is not
            // queried again here.
            await this.GetAssociatedStoreProducts();
        }

        /// <summary>
        /// Execute product purchase for the current app.
        /// </summary>
        /// <param name="includeReceipt">Include receipt.</param>
        /// <returns>String that represents result.</returns>
        public async Task<string> RequestAppPurchaseAsync(bool includeReceipt)
        {
            StoreProductResult product = await this.storeContext.GetStoreProductForCurrentAppAsync();
            StorePurchaseResult result = await product.Product.RequestPurchaseAsync();
            
            return string.Empty;
        }
        
        /// <summary>
        /// Reload all sandbox data from local for Simulator.
        /// </summary>
        /// <param name="simulatorSettingsFile">Simulation settings file for Store simulation.</param>
        /// <returns>A task.</returns>
        public Task ReloadSimulatorAsync(ICommonFile simulatorSettingsFile)
        {
            // Does nothing for this provider, whose IsSimulatorUsing is always false.
            return Task.FromResult(0);
        }
        
        /// <summary>
        /// Gets a list of UnfulfilledConsumables.
        /// </summary>
        /// <returns>List of UnfulfilledConsumables.</returns>
        public Task<IReadOnlyList<UnfulfilledConsumable>> GetUnfulfilledConsumablesAsync()
        {
            throw new NotImplementedException("GetUnfulfilledConsumablesAsync not implemented in StoreContextProvider");
        }

        /// <summary>
        /// Gets app receipt.
        /// </summary>
        /// <returns>Receipt.</returns>
        public Task<string> GetAppReceiptAsync()
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Gets the product receipt.
        /// </summary>
        /// <param name="productId">The product identifier.</param>
        /// <returns>Receipt.</returns>
        public Task<string> GetProductReceiptAsync(string productId)
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Gets store ID from Token
        /// </summary>
        /// <param name="inAppOfferToken">InAppOffer Token ID</param>
        /// <returns>Store Id</returns>
        private async Task<string> GetStoreIdFromToken(string inAppOfferToken)
        {
            string storeId = null;
            var queryResult = await this.GetAssociatedStoreProducts();
            if (queryResult != null)
            {
                // Matches on the in-app offer token and returns the product's store id, which
                // RequestPurchaseAsync takes; null when not found.
                var product = queryResult.Products.FirstOrDefault(p => p.Value.InAppOfferToken == inAppOfferToken).Value;
                if (product != null)
                {
                    storeId = product.StoreId;
                }
            }

            return storeId;
        }

        /// <summary>
        /// Gets associated store products.
        /// </summary>
        /// <returns>Returns array of Associated product keys</returns>
        private async Task<StoreProductQueryResult> GetAssociatedStoreProducts()
        {
            // The first non-null result is kept for the provider's lifetime, and later calls
            // return it without querying the store.
            if (this.cachedStoreProductQueryResult == null)
            {
                // Only the product kinds in productFilterList are requested: consumables, durables
                // and unmanaged consumables.
                var queryResult = await this.storeContext.GetAssociatedStoreProductsAsync(this.productFilterList);
                this.cachedStoreProductQueryResult = queryResult;
            }

            return this.cachedStoreProductQueryResult;
        }

        /// <summary>
        /// Show no internet list.
        /// </summary>
        /// <returns>Nothing.</returns>
        private async Task ShowNoConnectionDialog()
        {
            // Strings come from the toolkit's own resources, looked up by the two key constants.
            ResourceManager res = new ResourceManager(typeof(Strings.Resources));
            var title = res.GetString(NoConnectionTitleResourceKey);
            var message = res.GetString(NoConnectionMessageResourceKey);
            // The message goes first and the title second.
            await CommonFactory.GetInstance<IMessageBoxProvider>().ShowAsync(message, title);
        }

        /// <summary>
        /// Sends transaction data to analytics service.
        /// </summary>
        /// <param name="productId">Product id.</param>
        /// <returns>Returns result.</returns>
        private async Task SendTransactionAsync(string productId)
        {
            // Analytics
            if (CommonFactory.IsBindingExist(typeof(IAnalyticProvider)))
            {
                // The market is the two-letter code of the user's home geographic region.
                var currentMarket = new Windows.Globalization.GeographicRegion().CodeTwoLetter;
                // Queries the store again for the price; an unknown product sends an empty price.
                var formattedPrice = await this.GetProductFormattedPriceAsync(productId);

                // Send transaction to Analytic provider.
                CommonFactory.GetInstance<IAnalyticProvider>().SendTransaction(productId, formattedPrice, currentMarket);
            }
        }
    }
}
