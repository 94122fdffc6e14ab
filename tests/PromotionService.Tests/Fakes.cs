/*
 * Supplies the data the tests run on. Store answers IStoreProvider calls from the static Receipts
 * map, where a product counts as bought when its id is a key. Data builds anonymous objects that
 * Host turns into the backend's JSON for message and teaser lists. Receipts is static, so every
 * Store instance shares it, and Host.Reset clears it between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonToolkit.Core.FileSystem;
using CommonToolkit.Core.Store;

namespace PromotionService.Tests
{
    /// <summary>
    /// A store whose answers the test sets: the products bought and their receipts.
    /// </summary>
    internal class Store : IStoreProvider
    {
        /// <summary>
        /// Maps a product id to its receipt text. The presence of a key alone marks the product as
        /// bought.
        /// </summary>
        public static Dictionary<string, string> Receipts { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Raised only through RaisePurchaseSuccessful, so a test decides when a purchase
        /// completes.
        /// </summary>
        public event EventHandler<PurchaseSuccessfulEventArgs> PurchaseSuccessful;

        public Guid AppId => Guid.Empty;

        public bool IsSimulatorUsing => false;

        public object LicenseInformation => null;

        public Uri LinkUri => null;

        public void RaisePurchaseSuccessful(string productId, string receipt)
        {
            this.PurchaseSuccessful?.Invoke(this, new PurchaseSuccessfulEventArgs(productId) { Receipt = receipt });
        }

        /// <summary>
        /// Buying through the store never succeeds here. A test signals a purchase with
        /// RaisePurchaseSuccessful instead.
        /// </summary>
        public Task<PurchaseStatus> BuyAsync(string productId, bool necessaryShowPopup) => Task.FromResult(PurchaseStatus.NotPurchased);

        /// <summary>
        /// Each receipt key becomes an active product, with DateTime.MaxValue as its date.
        /// </summary>
        public Task<List<ProductDetails>> GetActiveProductsAsync() => Task.FromResult(Receipts.Keys.Select(id => new ProductDetails(true, id, DateTime.MaxValue)).ToList());

        public Task<string> GetAppReceiptAsync() => Task.FromResult(string.Empty);

        public Task<string> GetProductFormattedPriceAsync(string productId) => Task.FromResult(string.Empty);

        /// <summary>
        /// An id that is not a key throws KeyNotFoundException from the indexer. A key whose
        /// receipt is null throws InvalidOperationException.
        /// </summary>
        public Task<string> GetProductReceiptAsync(string productId) => Task.FromResult(Receipts[productId] ?? throw new InvalidOperationException("The store has no receipt for " + productId));

        /// <summary>
        /// Any: true if at least one id has a receipt. With no ids it returns false.
        /// </summary>
        public Task<bool> IsAnyProductPurchasedAsync(params string[] productIds) => Task.FromResult(productIds.Any(Receipts.ContainsKey));

        /// <summary>
        /// All: every id must have a receipt. For example, ("a", "b") with only "a" stored gives
        /// false, and no ids at all gives true.
        /// </summary>
        public Task<bool> IsProductPurchasedAsync(params string[] productIds) => Task.FromResult(productIds.All(Receipts.ContainsKey));

        /// <summary>
        /// A call with a single string binds to this overload instead of the params one.
        /// </summary>
        public Task<bool> IsProductPurchasedAsync(string productId) => Task.FromResult(Receipts.ContainsKey(productId));

        public Task<string> RequestAppPurchaseAsync(bool includeReceipt) => Task.FromResult(string.Empty);

        public Task ReloadSimulatorAsync(ICommonFile simulatorSettingsFile) => Task.FromResult(0);

        public Task UpdateInformationAsync() => Task.FromResult(0);

        public Task<IReadOnlyDictionary<string, string>> GetAnyProductFormattedPriceAsync(params string[] productIds) => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
    }

    /// <summary>
    /// Builds the backend's data.
    /// </summary>
    internal static class Data
    {
        /// <summary>
        /// Sent alongside each teaser: a ResourceDictionary holding one empty DataTemplate keyed
        /// TeaserTemplate.
        /// </summary>
        public const string Xaml = "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><DataTemplate x:Key=\"TeaserTemplate\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"/></ResourceDictionary>";

        /// <summary>
        /// Content is derived from the title, for example "Rate us" becomes "Rate us content". Each
        /// button uses its one string as both Title and Type. Because buttons follows the optional
        /// parameters, callers pass it by name, as in buttons: "Later".
        /// </summary>
        public static object Message(int id, string title, string showType = "Instant", string showArgument = "", string delayType = "Instant", string delayArgument = "", params string[] buttons)
        {
            return new
            {
                Id = id,
                Title = title,
                Content = title + " content",
                Buttons = buttons.Select(button => new { Title = button, Type = button }),
                CacheSettings = new { IsNeedCache = true },
                ShowSettings = new { Type = showType, Argument = showArgument },
                DelaySettings = new { DelayType = delayType, Argument = delayArgument }
            };
        }

        /// <summary>
        /// The version becomes MessageVersion. Any messages passed after active are listed as
        /// deleted, which makes the module drop them from its cache.
        /// </summary>
        public static object Messages(int version, object[] active, params object[] deleted)
        {
            return new { ActiveMessages = active, DeletedMessages = deleted, MessageVersion = version };
        }

        /// <summary>
        /// Builds one teaser with a single DEFAULT action. The blocker passes through as
        /// PurchaseShowBlocker, and Xaml becomes a sibling property named Xaml.
        /// </summary>
        public static object Teaser(int id, string showType = "Instant", string showArgument = "", object blocker = null, string action = "CloseTeaser", string actionArgument = "")
        {
            return new
            {
                Teaser = new
                {
                    Id = id,
                    Title = "Teaser " + id,
                    Content = "Teaser content",
                    ActionSettings = new Dictionary<string, object> { ["DEFAULT"] = new { Action = action, Argument = actionArgument } },
                    TeaserActionResults = new { TapActionResult = "MarkAsClosed", CloseActionResult = "Delay", RateActionResult = "MarkAsClosed" },
                    CacheSettings = new { IsNeedCache = true },
                    ShowSettings = new { Type = showType, Argument = showArgument, PurchaseShowBlocker = blocker },
                    DelaySettings = new { DelayType = "Instant", Argument = "" }
                },
                Xaml
            };
        }

        /// <summary>
        /// DeletedTeasers is always empty. Only the active teasers and the version vary.
        /// </summary>
        public static object Teasers(int version, params object[] active)
        {
            return new { ActiveTeasers = active, DeletedTeasers = new object[0], TeaserVersion = version };
        }
    }
}
