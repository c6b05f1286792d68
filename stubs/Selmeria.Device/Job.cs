// Replacement of the maker's Selmeria.Device library (not served by any registry): the settings and
// the job runner that the allow-list and network-setting jobs share. The devices are stand-ins.
using Selmeria.Device.TPEInformation;

namespace Selmeria.Device.Job
{
    public static class Setting
    {
        public static string wwwrootPath = "";
    }

    public class DsJobBehavior
    {
        public delegate void SetCallBack(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList);

        public SetCallBack? _setCallBack;
        public volatile bool _restfulApiComplete;

        static readonly Dictionary<string, string> messages = new()
        {
            ["success"] = "The setting was applied.",
            ["loginFailed"] = "Failed to login",
            ["invalidIpAddress"] = "The IP address is not valid.",
            ["tooManyRules"] = "There are more rules than the device allows."
        };

        // Returns at once. On a background task, once the caller has set _restfulApiComplete, takes the
        // devices one by one; apply returns the message key of a failure, or null when the device took the setting.
        internal void RunJob<T>(List<T> requests, Func<T, IDDDeviceAddress> address, Func<T, StandInDevice, string?> apply)
        {
            Task.Run(async () =>
            {
                while (!_restfulApiComplete)
                    await Task.Delay(10);

                var statusList = new List<IDDDeviceOperationStatus>();
                _setCallBack?.Invoke("deviceOperation", "start", statusList);
                var addresses = requests.Select(address).ToList();
                var devices = addresses.Select(StandInDevices.Find).ToList();
                for (int i = 0; i < requests.Count; i++)
                {
                    statusList.Add(new IDDDeviceOperationStatus
                    {
                        ipAddress = devices[i]?.ipAddress ?? addresses[i].ipAddress,
                        macAddress = devices[i]?.macAddress ?? addresses[i].macAddress,
                        modelName = devices[i]?.modelName,
                        serverName = devices[i]?.serverName,
                        status = "running"
                    });
                }

                for (int i = 0; i < requests.Count; i++)
                {
                    var device = devices[i];
                    var key = device == null ? "loginFailed" : apply(requests[i], device) ?? "success";
                    statusList[i].status = key == "success" ? "success" : "failure";
                    statusList[i].message = new IDDMessage { key = key, value = messages[key] };
                    statusList[i].ipAddress = device?.ipAddress ?? statusList[i].ipAddress;
                    _setCallBack?.Invoke("deviceOperation", "progress", statusList);
                }
            });
        }
    }
}
