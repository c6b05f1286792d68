// Replacement of the maker's Selmeria.Device library (not served by any registry): network settings,
// read from and set on the stand-in devices.
using System.Net;
using System.Net.Sockets;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Network
{
    public class IPv4Configuration
    {
        public string? ipAddress { get; set; }
        public string? subnetMask { get; set; }
        public string? defaultGateway { get; set; }
    }

    public class IPv6Configuration
    {
        public string? ipAddress { get; set; }
    }

    public class NetworkSetting
    {
        public string? macAddress { get; set; }
        public IPv4Configuration? ipv4Configuration { get; set; }
        public IPv6Configuration? ipv6Configuration { get; set; }
    }

    public class RequestAssignIP
    {
        public List<NetworkSetting> settingList { get; set; } = new List<NetworkSetting>();
    }

    public class RequestQueryAssignIp
    {
        public List<IDDDeviceAddress> deviceAddressList { get; set; } = new List<IDDDeviceAddress>();
    }

    public class ResponseQueryAssignIp
    {
        public ResponseQueryAssignIpData? data { get; set; }
    }

    public class ResponseQueryAssignIpData
    {
        public List<NetworkSetting> settingList { get; set; } = new List<NetworkSetting>();
    }

    public class DsNetworkSettingBehavior : DsJobBehavior
    {
    }

    public class DsNetworkSettingUCO
    {
        public DsNetworkSettingBehavior networkSettingBehavior = new DsNetworkSettingBehavior();

        public void GetNetworkSetting(List<IDDDeviceAddress> deviceAddressList, ref List<NetworkSetting> networkList)
        {
            networkList = deviceAddressList.Select(StandInDevices.Find).OfType<StandInDevice>().Select(d => new NetworkSetting
            {
                macAddress = d.macAddress,
                ipv4Configuration = new IPv4Configuration { ipAddress = d.ipAddress, subnetMask = d.subnetMask, defaultGateway = d.defaultGateway },
                ipv6Configuration = new IPv6Configuration { ipAddress = d.ipv6Address ?? "" }
            }).ToList();
        }

        public void SetNetworkSetting(List<NetworkSetting> settingList)
        {
            networkSettingBehavior.RunJob(settingList, s => new IDDDeviceAddress { macAddress = s.macAddress }, (s, device) =>
            {
                var ipv4 = s.ipv4Configuration;
                if (!IPAddress.TryParse(ipv4?.ipAddress, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != ipv4!.ipAddress)
                    return "invalidIpAddress";
                device.ipAddress = ipv4.ipAddress;
                device.subnetMask = ipv4.subnetMask;
                device.defaultGateway = ipv4.defaultGateway;
                if (!string.IsNullOrEmpty(s.ipv6Configuration?.ipAddress))
                    device.ipv6Address = s.ipv6Configuration.ipAddress;
                return null;
            });
        }
    }
}
