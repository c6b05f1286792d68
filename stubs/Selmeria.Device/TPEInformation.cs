// Replacement of the maker's Selmeria.Device library (not served by any registry): device addresses,
// job statuses, and the stand-in devices read from devices.json and held in memory. Nothing here uses the network.
using System.Text.Json;
using Selmeria.Device.AllowList;

namespace Selmeria.Device.TPEInformation
{
    public class IDDDeviceAddress
    {
        public string? ipAddress { get; set; }
        public string? macAddress { get; set; }
    }

    public class IDDMessage
    {
        public string key { get; set; } = "";
        public string value { get; set; } = "";
    }

    public class IDDDeviceOperationStatus
    {
        public string? ipAddress { get; set; }
        public string? macAddress { get; set; }
        public string? modelName { get; set; }
        public string? serverName { get; set; }
        public string? status { get; set; }
        public IDDMessage message { get; set; } = new IDDMessage();
    }

    public static class DsList
    {
        public static List<IDDDeviceAddress> OneInfoList = new List<IDDDeviceAddress>();
    }

    internal class StandInDevice
    {
        public string? ipAddress { get; set; }
        public string? macAddress { get; set; }
        public string? modelName { get; set; }
        public string? serverName { get; set; }
        public string? subnetMask { get; set; }
        public string? defaultGateway { get; set; }
        public string? ipv6Address { get; set; }
        public bool allowListEnable { get; set; }
        public List<AllowListRule> rules { get; set; } = new List<AllowListRule>();
        public int maxRulesNumber { get; set; }
    }

    internal static class StandInDevices
    {
        static readonly List<StandInDevice> devices = JsonSerializer.Deserialize<List<StandInDevice>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json")),
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!;

        // A device is found by its MAC address, else by its IP address.
        public static StandInDevice? Find(IDDDeviceAddress address)
        {
            return devices.FirstOrDefault(d => string.Equals(d.macAddress, address.macAddress, StringComparison.OrdinalIgnoreCase))
                ?? devices.FirstOrDefault(d => d.ipAddress == address.ipAddress);
        }
    }
}
