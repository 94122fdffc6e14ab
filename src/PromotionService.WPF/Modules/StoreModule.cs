/*
 * Reports in-app purchase receipts to the server, and does so only when an IStoreProvider binding
 * exists. StartAsync subscribes to purchase events and, once PurchaseUpdatePeriod has passed since
 * the stored last-update ticks, collects receipts for all active products with at most four
 * lookups running at once and posts them in one request. Each later successful purchase posts its
 * own receipt at once. The last-update time is stored only when the full upload is judged
 * successful, and Finish unsubscribes before raising Finished.
 */
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.Storage;
using CommonToolkit.Core.Store;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.EventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EventArgs = System.EventArgs;

namespace PromotionService.Modules
{
	internal class StoreModule : IStoreModule
	{
		private readonly IStorageProvider storageProvider = CommonFactory.GetInstance<IStorageProvider>();
		private readonly IStoreProvider storeProvider;

		/// <summary>
		/// Guards the shared receipts list because several lookup tasks add to it concurrently.
		/// </summary>
		private object receiptsLock = new object();
		/// <summary>
		/// Settings key holding the UTC ticks of the last full receipt upload.
		/// </summary>
		private const string LastUpdateTicksKey = "PromotionService.LastPurchaseUpdate";

		public event EventHandler<IPromotionEventArgs> OnActionOccurred;
		public event EventHandler<EventArgs> Finished;

		public StoreModule()
		{
			if (CommonFactory.IsBindingExist(typeof(IStoreProvider)))
			{
				storeProvider = CommonFactory.GetInstance<IStoreProvider>();
			}
		}

		public async Task StartAsync()
		{
			if (storeProvider != null)
			{
				storeProvider.PurchaseSuccessful += OnPurchaseSuccessful;

				var lastUpdateTicks = storageProvider.ReadFromSettings<long>(LastUpdateTicksKey);
				// A negative value is clamped to 0, which the DateTime constructor accepts; 0
				// ticks is the year 1, so lastUpdate plus the period lies in the past and the
				// first start always uploads.
				if (lastUpdateTicks < 0)
				{
					lastUpdateTicks = 0;
				}
				var lastUpdate = new DateTime(lastUpdateTicks, DateTimeKind.Utc);
				var nextUpdate = lastUpdate.Add(Distributor.Configuration.PurchaseUpdatePeriod);

				if (nextUpdate <= DateTime.UtcNow)
				{
					await SendAllPurchasesAsync().ConfigureAwait(false);
				}
			}
		}

		private async Task SendAllPurchasesAsync()
		{
			// A failed product fetch sets this to false so the timestamp is not written and the
			// next start retries, while a null or empty product list with no exception still
			// counts as updated.
			bool isShouldUpdate = true;
			List<ProductDetails> activeProducts = null;
			try
			{
				activeProducts = await storeProvider.GetActiveProductsAsync().ConfigureAwait(false);
			}
			catch (Exception) { isShouldUpdate = false; }

			if (activeProducts != null && activeProducts.Any())
			{
				var receipts = new List<string>();
				// Waiting on the semaphore before Task.Run throttles the loop itself to four
				// pending lookups, and the release in finally frees a slot even when a lookup
				// throws.
				using (var semaphore = new SemaphoreSlim(4))
				{
					var tasks = new List<Task>();
					foreach (var activeProduct in activeProducts)
					{
						await semaphore.WaitAsync().ConfigureAwait(false);
						Task task = Task.Run(async () =>
						{
							try
							{
								var receipt = await storeProvider.GetProductReceiptAsync(activeProduct.ProductId);

								if (!string.IsNullOrEmpty(receipt))
								{
									lock (receiptsLock)
									{
										receipts.Add(receipt);
									}
								}
							}
							finally
							{
								semaphore.Release();
							}
						});
						tasks.Add(task);
					}

					// An exception from any receipt lookup surfaces here and ends the method
					// before the timestamp is written.
					await Task.WhenAll(tasks).ConfigureAwait(false);
				}

				// An empty receipts list counts as sent, because TrySendReceiptsAsync returns true
				// when there is nothing to post.
				isShouldUpdate = await TrySendReceiptsAsync(receipts).ConfigureAwait(false);
			}

			if (isShouldUpdate)
			{
				storageProvider.WriteToSettings(LastUpdateTicksKey, DateTime.UtcNow.Ticks);
			}
		}

		private async void OnPurchaseSuccessful(object sender, PurchaseSuccessfulEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Receipt))
			{
				// The send result is ignored here; only the periodic upload records success.
				await TrySendReceiptsAsync(new List<string> { e.Receipt }).ConfigureAwait(false);
			}
		}

		private async Task<bool> TrySendReceiptsAsync(List<string> receipts)
		{
			bool isSend = true;

			// A null or empty list posts nothing and returns true.
			if (receipts != null && receipts.Any())
			{
				var response = await new PromotionRequest<bool>
				{
					PostContent = receipts,
					Method = HttpMethod.Post
				}.ExecuteWithLinkCheckerAsync(Constants.StoreRegisterPurchasesInfo).ConfigureAwait(false);

				isSend = response.IsSuccess;
			}

			return isSend;
		}

		private void InvokeActionEvent(PromotionEventType eventType, object argument = null)
		{
			TeaserEventArgs teaserEventArgs = new TeaserEventArgs(eventType, argument);
			OnActionOccurred.SafeInvoke(this, teaserEventArgs);
		}

		public void Finish()
		{
			// Detaches the purchase handler only when a store provider was bound at construction.
			if (storeProvider != null)
			{
				storeProvider.PurchaseSuccessful -= OnPurchaseSuccessful;
			}
			Finished.SafeInvoke(this, EventArgs.Empty);
		}
	}
}
