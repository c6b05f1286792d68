/*
 * Holds every open WebSocket connection in a static table keyed by the socket's hash code and
 * pushes text messages to those connections. ProcessWebSocket registers a connection, records it
 * as the latest, and exposes that id to the scanner through a static callback. It then reads and
 * logs incoming frames until a close frame or an error arrives, unregisters the connection and
 * announces the closure to the clients still connected. When the last connection goes, the cached
 * device list is cleared and device discovery is stopped. Broadcast and Unicast convert a string
 * to UTF-8 once and send it in parallel, while Send locks each socket so only one send at a time
 * runs on it.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using System.Text;
using System;
using Selmeria.Device.Job;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selmeria.Device.TPEInformation;
using Selmeria.Device.Scanning;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc;
using System.Runtime.InteropServices;
namespace DeviceSearchUtility {

    public class WebSocketHandler
    {
        //List of all concurrent connections
        public static ConcurrentDictionary<int, WebSocket> WebSockets = new ConcurrentDictionary<int, WebSocket>();
        //default websocket definitions
        private readonly ILogger logger;
        //default constructor of Websocket
        public WebSocketHandler() { }
        /// <summary>
        /// Constructor that takes a logger.
        /// </summary>
        public WebSocketHandler(ILogger<WebSocketHandler> logger)
        {
            //Inject default params into the websocket definition
            this.logger = logger;
        }
        /// <summary>
        /// Hash code of the most recently registered connection; the scanner reads it through
        /// GetWebSocketIdx.
        /// </summary>
        public static int lastIndex = 0;
        
        public static int GetWebSocketIdx()
        {
            return lastIndex;
        }
        public async Task ProcessWebSocket(WebSocket webSocket)
        {
            //Buffer for the data received
            var buffer = new byte[1024 * 4];

            try
            {
                //Try to add this websocket connect to the list
                WebSockets.TryAdd(webSocket.GetHashCode(), webSocket);
                //Remember this connection as the latest websocket id
                lastIndex = webSocket.GetHashCode();
                // The scanner reads the connection id by calling this static delegate; every exit
                // path below resets it to null.
                DsScanDeviceBehavior._webSocketCallback = new DsScanDeviceBehavior.WebSocketCallback(GetWebSocketIdx);
                var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                // Incoming frames are only logged; a message longer than the 4 KB buffer arrives
                // over several receives. The loop ends when a close frame sets CloseStatus.
                while (!result.CloseStatus.HasValue)
                {
                    Console.WriteLine("ProcessWebSocket loop start");
                    var cmd = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    Console.WriteLine(cmd);
                    Console.WriteLine("ProcessWebSocket loop await receiveAsync");
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    Console.WriteLine("ProcessWebSocket loop end, receiveAsync");
                }
                //Close websocket connection
                await webSocket.CloseAsync(
                    result.CloseStatus.Value,
                    result.CloseStatusDescription,
                    CancellationToken.None);
                // The socket is removed before WSClose broadcasts, so only the remaining clients
                // get the notice.
                DsScanDeviceBehavior._webSocketCallback = null;
                //Remove closed Websocket from list
                WebSockets.TryRemove(webSocket.GetHashCode(), out _);
                //Send closewebsocket message to the front-end
                WSClose($"{webSocket.GetHashCode()} closed the WebSocket connection.");
            }
            catch (WebSocketException ex)
            {
                // Handle WebSocketException
                if (ex.Message.Contains("The remote party closed the WebSocket connection without completing the close handshake."))
                {
                    Console.WriteLine("WebSocket connection closed unexpectedly by the remote party.");
                }
                else
                {
                    // Handle other WebSocketExceptions
                    Console.WriteLine("WebSocketException: " + ex.Message);
                }
                // On a receive failure the socket is disposed, not closed through a handshake, and
                // then cleaned up the same way as a normal close.
                webSocket.Dispose();
                DsScanDeviceBehavior._webSocketCallback = null;
                //Remove closed Websocket from list
                WebSockets.TryRemove(webSocket.GetHashCode(), out _);
                //Send closewebsocket message to the front-end
                WSClose($"{webSocket.GetHashCode()} WebSocket connection closed unexpectedly.");

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.Message);
                webSocket.Dispose();
                DsScanDeviceBehavior._webSocketCallback = null;
                //Remove closed Websocket from list
                WebSockets.TryRemove(webSocket.GetHashCode(), out _);
                //Send closewebsocket message to the front-end
                WSClose($"{webSocket.GetHashCode()} WebSocket connection closed unexpectedly due to{ex.Message}");
            }

            // Runs after every exit path; when no connections remain, the cached device list is
            // emptied and scanning is stopped.
            if (WebSockets.Count == 0)
            {
                //List cache of device
                Selmeria.Device.TPEInformation.DsList.OneInfoList.Clear();
                //stop looking for device
                Selmeria.Device.Scanning.DsFindDevice.StopFindDevice();
            }
        }
        #region websocket send function
        /// <summary>
        /// Sends only to the open socket whose hash code equals idx; a message for an id that is no
        /// longer in the table is dropped.
        /// </summary>
        public void Unicast(string message, int idx)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            var arraySegment = new ArraySegment<byte>(bytes, 0, bytes.Length);

            // Every connection is visited, but only the one whose id matches receives the message.
            Parallel.ForEach(WebSockets.Values, webSocket =>
            {
                if (webSocket.State == WebSocketState.Open && idx == webSocket.GetHashCode())
                {
                    Send(webSocket, arraySegment);
                }
            });
        }
        /// <summary>
        /// Sends the same UTF-8 bytes to every connection that is Open at the time of the check.
        /// </summary>
        public void Broadcast(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            var arraySegment = new ArraySegment<byte>(bytes, 0, bytes.Length);

            Parallel.ForEach(WebSockets.Values, webSocket =>
            {
                if (webSocket.State == WebSocketState.Open)
                {
                    Send(webSocket, arraySegment);
                }
            });

        }
        //One send at a time on each connection; a client that drops meanwhile is removed by ProcessWebSocket
        private static void Send(WebSocket webSocket, ArraySegment<byte> arraySegment)
        {
            try
            {
                // WebSocket does not allow concurrent sends on one socket; locking on the socket
                // and waiting for the send to finish keeps sends on each connection one at a time,
                // while different sockets still send in parallel.
                lock (webSocket)
                {
                    webSocket.SendAsync(arraySegment, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // A failed send is logged and skipped, so one bad connection does not stop the
                // others.
                Console.WriteLine("Exception: " + ex.Message);
            }
        }
        public void WSClose(string message)
        {
            // Sends {"message": ...} to all open clients; a new instance works because the
            // connection table is static.
            WebSocketHandler wsHandler = new WebSocketHandler();
            Hashtable dataht = new Hashtable();
            dataht["message"] = message;
            string reqStringData = Newtonsoft.Json.JsonConvert.SerializeObject(dataht);
            wsHandler.Broadcast(reqStringData);
        }
        #endregion
        public class ResponseWebSocket
        {
            public ResponseWebSocketData data { get; set; }
        }
        public class ResponseWebSocketData
        {
            public string Message { get; set; }
        }
    }
}
