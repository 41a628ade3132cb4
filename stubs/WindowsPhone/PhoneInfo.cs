// Stand-in for Microsoft.Phone.Net.NetworkInformation, Microsoft.Phone.Info and Microsoft.Devices: device facts the host sets (PhoneHost) and a settable network type.
using System.Windows;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        None,
        Ethernet,
        Wireless80211,
        MobileBroadbandGsm,
        MobileBroadbandCdma,
    }

    public static class NetworkInterface
    {
        private static volatile NetworkInterfaceType _type = NetworkInterfaceType.Wireless80211;

        /// <summary>The current connection; settable by the host (None = no network). Connected (Wi-Fi) by default.</summary>
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get { return _type; }
            set { _type = value; }
        }

        public static bool GetIsNetworkAvailable() { return _type != NetworkInterfaceType.None; }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static string DeviceManufacturer { get { return PhoneHost.DeviceManufacturer; } }
        public static string DeviceName { get { return PhoneHost.DeviceName; } }
    }

    public static class DeviceExtendedProperties
    {
        /// <summary>"DeviceUniqueId" (byte[]), "DeviceManufacturer", "DeviceName"; anything else throws ArgumentOutOfRangeException.</summary>
        public static object GetValue(string propertyName)
        {
            object v;
            if (TryGetValue(propertyName, out v)) return v;
            throw new System.ArgumentOutOfRangeException("propertyName");
        }

        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            // Only these three names are known; other names the phone answers, such as
            // "DeviceTotalMemory" or "ApplicationCurrentMemoryUsage", fall through to false here.
            switch (propertyName)
            {
                case "DeviceUniqueId": propertyValue = (byte[])PhoneHost.DeviceUniqueId.Clone(); return true;
                case "DeviceManufacturer": propertyValue = PhoneHost.DeviceManufacturer; return true;
                case "DeviceName": propertyValue = PhoneHost.DeviceName; return true;
            }
            propertyValue = null;
            return false;
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType { Emulator, Device }

    public static class Environment
    {
        public static DeviceType DeviceType { get { return PhoneHost.DeviceType; } }
    }
}
