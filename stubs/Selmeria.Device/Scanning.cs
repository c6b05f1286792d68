// Replacement of the maker's Selmeria.Device library (not served by any registry): the parts of device
// search that websockethandler.cs touches.
namespace Selmeria.Device.Scanning
{
    public class DsScanDeviceBehavior
    {
        public delegate int WebSocketCallback();
        public static WebSocketCallback? _webSocketCallback;
    }

    public static class DsFindDevice
    {
        // Device search is not part of this program, so there is no search to stop.
        public static void StopFindDevice() { }
    }
}
