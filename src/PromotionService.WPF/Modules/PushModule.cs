/*
 * Registers the app for a push notification channel, sends its URI to the server when it differs
 * from the cached one, and caches the accepted URI. A PushSettings object, loaded from storage by
 * a task started in the constructor, records the last channel update time and a disabled flag;
 * every method that touches the settings awaits that task first and rewrites the file afterwards.
 * StartAsync raises PushChanged only after the server accepts a new channel, and Finish raises
 * Finished.
 */
using CommonToolkit.Core.DependencyInjection.Factory;
using CommonToolkit.Core.Extensions;
using CommonToolkit.Core.Storage;
using PromotionService.DataAccess;
using PromotionService.Extensions;
using PromotionService.Interfaces;
using PromotionService.Models;
using PromotionService.Models.EventArgs;
using PromotionService.Providers;
using System;
using System.Threading.Tasks;
using Windows.Networking.PushNotifications;
using EventArgs = System.EventArgs;

namespace PromotionService.Modules
{
	internal class PushModule : IPushModule
	{
		public const string ChannelUrlHeader = "X-WNS-ChannelUrl";
		private const string PushIdHeader = "X-Push-Id";

		private readonly IStorageProvider storageProvider = CommonFactory.GetInstance<IStorageProvider>();

		/// <summary>
		/// Until this task completes, settings is still null.
		/// </summary>
		private readonly Task initializePushSettingsTask;
		private PushSettings settings;

		public event EventHandler<IPromotionEventArgs> OnActionOccurred;
		public event EventHandler<EventArgs> Finished;

		public PushModule()
		{
			initializePushSettingsTask = InitializePushSettingsAsync();
		}

		public async Task  StartAsync()
		{
			if (await TryRegisterAsync().ConfigureAwait(false))
			{
				InvokeActionEvent(PromotionEventType.PushChanged);
			}
		}

		public async Task UnregisterAsync()
		{
			// Clearing the cached push response and channel URI means the next registration finds
			// no cached id and sends the channel to the server again.
			await storageProvider.WriteToFileAsync<PushResponse>(Constants.PushCacheKey, null).ConfigureAwait(false);
			await storageProvider.WriteToFileAsync<string>(Constants.ChannelCacheKey, null).ConfigureAwait(false);

			await MarkSettingsAsDisabledAsync().ConfigureAwait(false);
		}

		private async Task<bool> TryRegisterAsync()
		{
			bool isConnected = false;
			string pushId = null;
			try
			{
				// Any exception, including cancellation, leaves pushId null, so the attempt counts
				// as not connected.
				var channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();
				pushId = channel?.Uri;
			}
			catch (TaskCanceledException) { }
			catch (Exception) { }

			if (!string.IsNullOrEmpty(pushId))
			{
				var cachedId = await storageProvider.ReadFromFileAsync<string>(Constants.ChannelCacheKey);
				// A URI equal to the cached one skips the request and leaves isConnected false, so
				// no event is raised and LastChannelUpdate is not refreshed.
				if (pushId != cachedId)
				{
					var response = await new PromotionRequest<PushResponse>
					{
						Headers = {{ ChannelUrlHeader, pushId }}
					}.GetResponseWithLinkCheckerAsync(Constants.PushGetListenInfo, Constants.PushCacheKey, new GenericCacher<PushResponse>()).ConfigureAwait(false);

					if (response.IsSuccess)
					{
						isConnected = true;

						await storageProvider.WriteToFileAsync(Constants.ChannelCacheKey, pushId).ConfigureAwait(false);
					}
				}
			}

			// Settings are rewritten on every attempt, including failed ones.
			await UpdateSettingsAsync(isConnected).ConfigureAwait(false);

			return isConnected;
		}

		public void Finish()
		{
			Finished.SafeInvoke(this, EventArgs.Empty);
		}

		private void InvokeActionEvent(PromotionEventType eventType, object argument = null)
		{
			PushEventArgs eventArgs = new PushEventArgs(eventType, argument);
			OnActionOccurred.SafeInvoke(this, eventArgs);
		}

		private async Task InitializePushSettingsAsync()
		{
			var pushSettings = await storageProvider.ReadFromFileAsync<PushSettings>(Constants.PushSettingsFileName);

			// A missing settings file yields default settings.
			settings = pushSettings ?? new PushSettings();
		}

		private async Task MarkSettingsAsDisabledAsync()
		{
			await initializePushSettingsTask.ConfigureAwait(false);

			settings.IsDisabled = true;

			await RewritePushSettingsAsync().ConfigureAwait(false);
		}

		private async Task UpdateSettingsAsync(bool isConnected)
		{
			await initializePushSettingsTask.ConfigureAwait(false);

			// Re-enabling after an unregister resets LastChannelUpdate to DateTime.MinValue ticks,
			// which is 0; a successful connection below then overwrites it with the current time.
			if (settings.IsDisabled)
			{
				settings.LastChannelUpdate = DateTime.MinValue.Ticks;
				settings.IsDisabled = false;
			}

			if (isConnected)
			{
				settings.LastChannelUpdate = DateTime.UtcNow.Ticks;
			}

			await RewritePushSettingsAsync().ConfigureAwait(false);
		}

		private async Task RewritePushSettingsAsync()
		{
			await storageProvider.WriteToFileAsync(Constants.PushSettingsFileName, settings);
		}
	}
}
