// Replacement of the maker's Selmeria.Device library (not served by any registry): allow lists,
// read from and set on the stand-in devices, and this machine's own addresses.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.AllowList
{
    public class AllowListRule
    {
        public string? ipAddress { get; set; }
    }

    public class RequestAllowList
    {
        public List<IDDDeviceAddress> deviceAddressList { get; set; } = new List<IDDDeviceAddress>();
        public bool enable { get; set; }
        public List<AllowListRule> rule { get; set; } = new List<AllowListRule>();
    }

    public class ResponseAllowList
    {
        public ResponseAllowListData? data { get; set; }
    }

    public class ResponseAllowListData
    {
        public bool enable { get; set; }
        public List<AllowListRule> rule { get; set; } = new List<AllowListRule>();
        public List<AllowListRule> hostRule { get; set; } = new List<AllowListRule>();
        public int maxRulesNumber { get; set; }
        public string? message { get; set; }
    }

    public class DsAllowListBehavior : DsJobBehavior
    {
    }

    public class DsAllowListUCO
    {
        public DsAllowListBehavior allowListBehavior = new DsAllowListBehavior();

        // One rule per IPv4 address of this machine's network interfaces that are up, loopback left out.
        public List<AllowListRule> GetHostRuleList()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => new AllowListRule { ipAddress = a.Address.ToString() })
                .ToList();
        }

        public int GetAllowList(IDDDeviceAddress deviceAddress, ref bool enable, ref List<AllowListRule> rule, ref int maxRulesNumber)
        {
            var device = StandInDevices.Find(deviceAddress);
            if (device == null)
                return -1;

            enable = device.allowListEnable;
            rule = device.rules;
            maxRulesNumber = device.maxRulesNumber;
            return 0;
        }

        public void SetAllowList(RequestAllowList request)
        {
            allowListBehavior.RunJob(request.deviceAddressList, a => a, (a, device) =>
            {
                if (request.rule.Count > device.maxRulesNumber)
                    return "tooManyRules";
                if (request.rule.Any(r => !IPAddress.TryParse(r.ipAddress, out _)))
                    return "invalidIpAddress";
                device.allowListEnable = request.enable;
                device.rules = request.rule;
                return null;
            });
        }
    }
}
