namespace PromotionService
{
	/// <summary>
	/// Server addresses are built as string.Format(ServerAddressPattern, prefix, link), with {0}
	/// taking PromotePrefix or PushPrefix and {1} taking a link. For example, PromotePrefix with
	/// LinkRegisterUser gives a path ending in promote/v1/RegisterUser/, and PushPrefix with
	/// PushGetListenInfo gives push/v1/GetListenInfo/. The prefix comes first and already ends in a
	/// slash, so links must not start with one.
	/// </summary>
	internal static class Constants
	{
		/// <summary>
		/// Specifies the name of the operation system.
		/// </summary>
		internal const string VersionWindows10 = "Windows 10";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string PlatformMobile = "mobile";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string PlatformXbox = "xbox";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string PlatformDesktop = "desktop";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string PlatformDesktopWpf = "desktop-wpf";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string WindowsMobileFamilyName = "Windows.Mobile";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string WindowsDesktopFamilyName = "Windows.Desktop";

		/// <summary>
		/// Specifies the name of the platform.
		/// </summary>
		internal const string WindowsXboxFamilyName = "Windows.Xbox";

		/// <summary>
		/// Specifies the path where mobile device konstructor contains hardware buttons.
		/// </summary>
		internal const string HardwareButtonPath = "Windows.Phone.UI.Input.HardwareButtons";

		/// <summary>
		/// Specifies the server URL for promotion services. Please use string.Format method to build a full adress.
		/// </summary>
		internal const string ServerAddressPattern = "https://api.promotion-server.example/{0}{1}";

		/// <summary>
		/// Specifies a prefix for promotion services.
		/// </summary>
		internal const string PromotePrefix = "promote/";

		/// <summary>
		/// Specifies a prefix for push services.
		/// </summary>
		internal const string PushPrefix = "push/";

		/// <summary>
		/// Specifies the link to register user service.
		/// </summary>
		internal const string LinkRegisterUser = "v1/RegisterUser/";

		/// <summary>
		/// Specifies the link to available services.
		/// </summary>
		internal const string LinkAvailableServices = "v1/GetAvailableServices/";

		/// <summary>
		/// Specifies the link to register user cache service.
		/// </summary>
		internal const string LinkRegisterUserCache = "v1/RegisterUserCache/";

		/// <summary>
		/// Specifies the link to register user teaser cache service.
		/// </summary>
		internal const string LinkRegisterUserTeaserCache = "v1/RegisterUserTeaserCache/";

		/// <summary>
		/// Specifies the link to the rate service.
		/// </summary>
		internal const string LinkGetRateService = "v1/GetRateMessages/";

		/// <summary>
		/// Specifies the link to get update service.
		/// </summary>
		internal const string LinkGetUpdateService = "v1/GetUpdateMessages/";

		/// <summary>
		/// Specifies the link to get update service.
		/// </summary>
		internal const string LinkGetSystemService = "v1/GetSystemMessages/";

		/// <summary>
		/// Specifies the link to the rate service.
		/// </summary>
		internal const string LinkGetTeasersService = "v1/GetTeasers/";

		/// <summary>
		/// Specifies the link to register vote service.
		/// </summary>
		internal const string LinkRegisterVote = "v1/RegisterUserVote/";

		/// <summary>
		/// Specifies the link to save teaser action executed event.
		/// </summary>
		internal const string LinkSaveTeaserActionExecuted = "v1/SaveTeaserActionExecuted";

		/// <summary>
		/// Specifies a link to a service that provides WNS listen.
		/// </summary>
		internal const string PushGetListenInfo = "v1/GetListenInfo/";

		/// <summary>
		/// Specifies the link to store register purchases info service.
		/// </summary>
		internal const string StoreRegisterPurchasesInfo = "v1/RegisterUserInAppPurchases/";

		/// <summary>
		/// Specifies a dictionary key for cache of available services in file system or isolated storage.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string ServicesCacheKey = "ServicesCache";

		/// <summary>
		/// Specifies a dictionary key for cache of available push services in file system or isolated storage.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string PushCacheKey = "PushCache";

		/// <summary>
		/// Specifies a dictionary key for cache of channel uri.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string ChannelCacheKey = "ChannelCache";

		/// <summary>
		/// Specifies a dictionary key for cache of rate messages in file system or isolated storage.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string RateMessageCacheKey = "RateMessageCache";

		/// <summary>
		/// Specifies a dictionary key for cache of update messages in file system or isolated storage.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string UpdateMessageCacheKey = "UpdateMessageCache";

		/// <summary>
		/// Specifies a dictionary key for cache of system messages in file system or isolated storage.
		/// </summary>
		/// <remarks>This constant concates with a prefix.</remarks>
		internal const string SystemMessageCacheKey = "SystemMessageCache";

		/// <summary>
		/// Specifies a formatter string to build the path to resource file for rate.
		/// </summary>
		internal const string RatePathFormat = "Messages/Rate/{0}.mst";

		/// <summary>
		/// Specifies a formatter string to build the path to resource file for update.
		/// </summary>
		internal const string UpdatePathFormat = "Messages/Update/{0}.mst";

		/// <summary>
		/// Specifies a formatter string to build the path to resource file for system.
		/// </summary>
		internal const string SystemPathFormat = "Messages/System/{0}.mst";

		/// <summary>
		/// Specifies a formatter string to build the path to resource file for teaser state.
		/// </summary>
		internal const string TeaserStatePathFormat = "Teasers/{0}.tst";

		/// <summary>
		/// Specifies a formatter string to build the path to resource file for teaser xaml.
		/// </summary>
		internal const string TeaserXamlPathFormat = "Teasers/{0}.tml";

		/// <summary>
		/// Specifies the name of the configuration file that will contain a publisher information.
		/// </summary>
		internal const string ConfigurationFileName = "PromotionService.Configuration";

		/// <summary>
		/// Specifies the name of the configuration file that will contain a publisher information.
		/// </summary>
		internal const string PushSettingsFileName = "PromotionService.PushSettings";
	}
}
