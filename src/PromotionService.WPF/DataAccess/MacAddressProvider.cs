/*
 * Reads the physical address of one local network interface and returns it as six dash-separated,
 * two-digit uppercase hex pairs, or an empty string when no interface is found. The work runs
 * synchronously and is wrapped in an already completed task.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace PromotionService.DataAccess
{
	internal static class MacAddressProvider
	{
		//constants for different network adapters names
		private const string VirtualAdapterId = "VIRTUAL";
		private const string WlanAdapterId = "WIRELESS LAN ADAPTER";
		private const string WifiAdapterId = "WI-FI";
		private const string EthernetAdapterId = "ETHERNET";
		private const string BluetoothAdapterId = "BLUETOOTH NETWORK CONNECTION";
		private const string WifiXboxAdapterId = "WIFI";
		private const string WlanXboxAdapterId = "MINIPORT ADAPTER";

		public static Task<string> GetMacAddressAsync()
		{
			var macAddress = string.Empty;

			var interfaces = NetworkInterface.GetAllNetworkInterfaces();
			if (interfaces != null && interfaces.Any())
			{
				// The last interface reported as Ethernet is chosen; when none is Ethernet, the
				// first interface in the list is used instead.
				var selectedInterface = interfaces.LastOrDefault(@interface => @interface.NetworkInterfaceType == NetworkInterfaceType.Ethernet) ?? interfaces[0];

				byte[] mac = selectedInterface.GetPhysicalAddress()?.GetAddressBytes();
				if(mac != null && mac.Length > 0)
					macAddress = $"{mac[0]:X2}-{mac[1]:X2}-{mac[2]:X2}-{mac[3]:X2}-{mac[4]:X2}-{mac[5]:X2}";
			}


			return Task.FromResult(macAddress);
		}
	}
}
