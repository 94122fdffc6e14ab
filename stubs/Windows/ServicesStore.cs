// Stand-in for the Windows Runtime's Windows.Services.Store API (the Microsoft Store's billing). It answers unpaid:
// no add-on licences and no products, until a test's own call offers a product; a purchase of an offered product
// then succeeds and grants its licence for this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

    public sealed class StoreContext : IInitializeWithWindow
    {
        private static readonly StoreContext Default = new StoreContext();

        private readonly Dictionary<string, StoreProduct> products = new Dictionary<string, StoreProduct>();
        private readonly Dictionary<string, StoreLicense> addOnLicenses = new Dictionary<string, StoreLicense>();

        private StoreContext()
        {
        }

        public static StoreContext GetDefault()
        {
            return Default;
        }

        /// <summary>
        /// Lets the store sell a durable add-on. Only tests call this.
        /// </summary>
        public void OfferProduct(string storeId, string inAppOfferToken, string formattedPrice)
        {
            lock (this.products)
            {
                this.products[storeId] = new StoreProduct(this, storeId, inAppOfferToken, "Durable", formattedPrice);
            }
        }

        /// <summary>
        /// The window handle is ignored; Windows uses it to own the store's purchase dialogs, which
        /// never open here.
        /// </summary>
        public void Initialize(IntPtr hwnd)
        {
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            lock (this.products)
            {
                return Task.FromResult(new StoreAppLicense(new Dictionary<string, StoreLicense>(this.addOnLicenses)));
            }
        }

        public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            lock (this.products)
            {
                var found = this.products.Values.Where(product => productKinds.Contains(product.ProductKind)).ToDictionary(product => product.StoreId);
                return Task.FromResult(new StoreProductQueryResult(found));
            }
        }

        public Task<StoreProductResult> GetStoreProductForCurrentAppAsync()
        {
            // Returns a placeholder for the app's own listing with empty store ID, offer token and
            // price, where Windows gives the app's real store product.
            return Task.FromResult(new StoreProductResult(new StoreProduct(this, string.Empty, string.Empty, "Application", string.Empty)));
        }

        /// <summary>
        /// Decides at once with no dialog, where Windows shows the user a purchase dialog;
        /// NetworkError and ServerError never come back from this stub.
        /// </summary>
        public Task<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            var status = StorePurchaseStatus.NotPurchased;
            lock (this.products)
            {
                if (this.addOnLicenses.ContainsKey(storeId))
                {
                    status = StorePurchaseStatus.AlreadyPurchased;
                }
                else if (this.products.TryGetValue(storeId, out var product))
                {
                    this.addOnLicenses.Add(storeId, new StoreLicense(product.InAppOfferToken));
                    status = StorePurchaseStatus.Succeeded;
                }
            }

            return Task.FromResult(new StorePurchaseResult(status));
        }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
        {
            this.AddOnLicenses = addOnLicenses;
        }

        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; }
    }

    public sealed class StoreLicense
    {
        internal StoreLicense(string inAppOfferToken)
        {
            this.InAppOfferToken = inAppOfferToken;
        }

        /// <summary>
        /// Always active and never expiring, whereas a store licence can be inactive or
        /// time-limited.
        /// </summary>
        public bool IsActive => true;

        public string InAppOfferToken { get; }

        public DateTimeOffset ExpirationDate => DateTimeOffset.MaxValue;
    }

    public sealed class StoreProduct
    {
        private readonly StoreContext context;

        internal StoreProduct(StoreContext context, string storeId, string inAppOfferToken, string productKind, string formattedPrice)
        {
            this.context = context;
            this.StoreId = storeId;
            this.InAppOfferToken = inAppOfferToken;
            this.ProductKind = productKind;
            this.Price = new StorePrice(formattedPrice);
            this.Skus = new List<StoreSku> { new StoreSku() };
        }

        public string StoreId { get; }

        public string InAppOfferToken { get; }

        public string ProductKind { get; }

        public StorePrice Price { get; }

        public IReadOnlyList<StoreSku> Skus { get; }

        public Task<StorePurchaseResult> RequestPurchaseAsync()
        {
            return this.context.RequestPurchaseAsync(this.StoreId);
        }
    }

    public sealed class StoreSku
    {
        public bool IsSubscription => false;
    }

    public sealed class StorePrice
    {
        internal StorePrice(string formattedPrice)
        {
            this.FormattedPrice = formattedPrice;
        }

        public string FormattedPrice { get; }

        public string FormattedRecurrencePrice => string.Empty;
    }

    public sealed class StoreProductQueryResult
    {
        internal StoreProductQueryResult(IReadOnlyDictionary<string, StoreProduct> products)
        {
            this.Products = products;
        }

        public IReadOnlyDictionary<string, StoreProduct> Products { get; }
    }

    public sealed class StoreProductResult
    {
        internal StoreProductResult(StoreProduct product)
        {
            this.Product = product;
        }

        public StoreProduct Product { get; }
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status)
        {
            this.Status = status;
        }

        public StorePurchaseStatus Status { get; }
    }

    public sealed class StoreSendRequestResult
    {
        public string Response { get; internal set; }
    }

    public static class StoreRequestHelper
    {
        /// <summary>
        /// Sends a request to the store. No store dialog can open here, so the request ends unanswered.
        /// </summary>
        public static Task<StoreSendRequestResult> SendRequestAsync(StoreContext context, uint requestKind, string parametersAsJson)
        {
            return Task.FromResult(new StoreSendRequestResult { Response = string.Empty });
        }
    }
}

/// <summary>
/// The shell interface that gives a Windows Runtime object the window that owns its dialogs.
/// </summary>
public interface IInitializeWithWindow
{
    void Initialize(IntPtr hwnd);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Hands the task back unchanged; the Windows Runtime version turns an asynchronous
        /// operation into a task.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this Task<TResult> source)
        {
            return source;
        }
    }
}
