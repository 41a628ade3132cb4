/*
 * Static network checks based on the phone's current interface type. Any type other than None
 * counts as available, and wireless or Ethernet counts as unlimited.
 */
using Microsoft.Phone.Net.NetworkInformation;
using Telderia.Api.Network;

namespace Telderia.Api.Network
{
	public class NetworkHelper
	{
        public static bool _isNetworkAvailable = true;
		public static void SetNetworkAvailableTest(bool value)
		{
            _isNetworkAvailable = value;
		}

        public static bool IsUnlimited()
        {
            return NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet;
        }

        public static bool IsNetworkAvailable
		{
			get
			{
                return (NetworkInterface.NetworkInterfaceType != NetworkInterfaceType.None);
			}
		}
	}
}
