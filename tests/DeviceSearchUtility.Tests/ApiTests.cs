using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using DeviceSearchUtility.Controllers;
using Selmeria.Device.Job;
using Selmeria.Device.TPEInformation;

// The stand-in devices and the WebSocket list are shared state: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceSearchUtility.Tests
{
    // Devices of stubs/Selmeria.Device/devices.json: Lobby (198.51.100.10) and Gate (198.51.100.20) are left
    // as they are by a working program; the set jobs change the Storage device.
    public class ApiTests
    {
        const string Storage = "02:00:5E:00:00:30";
        const string Gate = "02:00:5E:00:00:20";
        static readonly WebApplicationFactory<Program> factory = new WebApplicationFactory<Program>();
        static readonly HttpClient client = factory.CreateClient();

        static Task<HttpResponseMessage> Post(string path, object body) => client.PostAsJsonAsync("/api/v1/utility/" + path, body);

        /// <summary>
        /// Gives the "data" member of the JSON answer; an answer without it makes the test fail at
        /// the null-forgiving index.
        /// </summary>
        static async Task<JsonNode> Query(string path, object body) =>
            JsonNode.Parse(await (await Post(path, body)).Content.ReadAsStringAsync())!["data"]!;

        // Set jobs run in the background: asks again until the answer shows the change, for five seconds at most.
        static async Task<JsonNode> QueryUntil(string path, object body, Func<JsonNode, bool> changed)
        {
            var data = await Query(path, body);
            // At most 50 retries 100 ms apart; after that the last answer is returned unchanged,
            // so the test's own asserts report the timeout.
            for (int i = 0; i < 50 && !changed(data); i++)
            {
                await Task.Delay(100);
                data = await Query(path, body);
            }
            return data;
        }

        /// <summary>
        /// A rule without ipAddress gives null in the array, so a missing field fails the
        /// comparison.
        /// </summary>
        static string?[] Addresses(JsonNode rules) => rules.AsArray().Select(r => (string?)r!["ipAddress"]).ToArray();

        [Fact]
        public async Task QueryAssignIpAnswersTheSettingsOfKnownDevicesOnly()
        {
            var list = (await Query("AssignIP/query_assignip", new { deviceAddressList = new object[] {
                new { ipAddress = "198.51.100.10" }, new { ipAddress = "198.51.100.99" }, new { macAddress = Gate.ToLower() } } }))["settingList"]!.AsArray();

            // The unknown address is dropped from the list (GetNetworkSetting keeps only found
            // devices) rather than answered with empty fields, and the order of the request is
            // kept.
            Assert.Equal(2, list.Count);
            Assert.Equal("198.51.100.10", (string?)list[0]!["ipv4Configuration"]!["ipAddress"]);
            Assert.Equal("255.255.255.0", (string?)list[0]!["ipv4Configuration"]!["subnetMask"]);
            Assert.Equal("2001:db8::10", (string?)list[0]!["ipv6Configuration"]!["ipAddress"]);
            Assert.Equal(Gate, (string?)list[1]!["macAddress"]);
            // Gate is expected to have no ipv6Configuration member at all in the answer, not one
            // with an empty address.
            Assert.Null(list[1]!["ipv6Configuration"]);
        }

        [Fact]
        public async Task AssignIpSetsTheNewAddressAndLeavesOneWithoutAnIPv4AddressAsItWas()
        {
            // Storage is listed first, so settingList[0] is Storage and [1] is Gate in every
            // answer to this query.
            var query = new { deviceAddressList = new[] { new { macAddress = Storage }, new { macAddress = Gate } } };
            var current = (string?)(await Query("AssignIP/query_assignip", query))["settingList"]![0]!["ipv4Configuration"]!["ipAddress"];
            var next = current == "198.51.100.31" ? "198.51.100.32" : "198.51.100.31";

            // Gate comes first in the job, so it is done with once Storage shows its new address.
            var response = await Post("AssignIP", new { settingList = new[] {
                new { macAddress = Gate, ipv4Configuration = new { ipAddress = "198.51.100.256", subnetMask = "255.255.0.0" }, ipv6Configuration = new { ipAddress = "2001:db8::20" } },
                new { macAddress = Storage, ipv4Configuration = new { ipAddress = next, subnetMask = "255.255.255.0" }, ipv6Configuration = new { ipAddress = "" } } } });
            // Storage's empty IPv6 address is skipped by SetNetworkSetting, so only its IPv4
            // settings change.
            var settings = (await QueryUntil("AssignIP/query_assignip", query,
                data => (string?)data["settingList"]![0]!["ipv4Configuration"]!["ipAddress"] == next))["settingList"]!;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(next, (string?)settings[0]!["ipv4Configuration"]!["ipAddress"]);
            // Gate's IPv4 address is refused as invalidIpAddress, and the lambda returns before
            // writing anything.
            Assert.Equal("198.51.100.20", (string?)settings[1]!["ipv4Configuration"]!["ipAddress"]);
            Assert.Equal("255.255.255.0", (string?)settings[1]!["ipv4Configuration"]!["subnetMask"]);
            // The IPv6 address sent for Gate is not applied either, since the refusal comes before
            // the IPv6 step.
            Assert.Null(settings[1]!["ipv6Configuration"]);
        }

        [Fact]
        public async Task AllowListQueryAnswersTheDeviceListOrFailedToLogin()
        {
            var lobby = await Query("AllowList/queryList", new { ipAddress = "198.51.100.10" });
            var unknown = await Query("AllowList/queryList", new { ipAddress = "198.51.100.99" });

            // Lobby is only ever read by these tests, so its values from devices.json hold on
            // every run.
            Assert.True((bool)lobby["enable"]!);
            Assert.Equal(new[] { "198.51.100.1", "198.51.100.2" }, Addresses(lobby["rule"]!));
            Assert.Equal(4, (int)lobby["maxRulesNumber"]!);
            // A device that answers is expected to have no message member, not an empty one.
            Assert.Null(lobby["message"]);
            Assert.Equal("Failed to login", (string?)unknown["message"]);
        }

        [Fact]
        public async Task AllowListSetsTheRulesAndLeavesADeviceWithRoomForFewerAsItWas()
        {
            // The IPv6 rule counts as valid, because SetAllowList accepts any address
            // IPAddress.TryParse reads. Three rules exceed Gate's limit of two.
            var rules = new[] { new { ipAddress = "198.51.100.5" }, new { ipAddress = "198.51.100.6" }, new { ipAddress = "2001:db8::5" } };

            // Gate takes two rules at most; it comes first in the job, so it is done with once Storage shows the rules.
            await Post("AllowList", new { deviceAddressList = new[] { new { macAddress = Gate }, new { macAddress = Storage } }, enable = true, rule = rules });
            var storage = await QueryUntil("AllowList/queryList", new { macAddress = Storage }, data => data["rule"]!.AsArray().Count > 0);
            var gate = await Query("AllowList/queryList", new { macAddress = Gate });

            Assert.True((bool)storage["enable"]!);
            Assert.Equal(rules.Select(r => r.ipAddress), Addresses(storage["rule"]!));
            // The rule count is checked before anything is written, so Gate keeps enable false and
            // no rules.
            Assert.False((bool)gate["enable"]!);
            Assert.Empty(gate["rule"]!.AsArray());
        }

        /// <summary>
        /// Polls the server's WebSocket list every 10 ms, about five seconds at most, and returns
        /// without failing. The later asserts then show whether the count was reached.
        /// </summary>
        static async Task WaitForWebSockets(int count)
        {
            for (int i = 0; i < 500 && WebSocketHandler.WebSockets.Count != count; i++)
                await Task.Delay(10);
        }

        /// <summary>
        /// The test server's own WebSocket client connects in memory, so no real port is opened.
        /// </summary>
        static Task<WebSocket> Connect() => factory.Server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/ws"), CancellationToken.None);

        static async Task<JsonNode> Receive(WebSocket socket)
        {
            var buffer = new byte[16 * 1024];
            // If no message arrives within five seconds, the receive is cancelled and the test
            // fails.
            var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
            return JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count))!;
        }

        [Fact]
        public async Task AssignIpProgressReachesWebSocketClients()
        {
            using var socket = await Connect();
            await WaitForWebSockets(1);
            await Post("AssignIP", new { settingList = new[] {
                new { macAddress = Storage, ipv4Configuration = new { ipAddress = "198.51.100.30" } },
                new { macAddress = "02:00:5E:00:00:FF", ipv4Configuration = new { ipAddress = "198.51.100.40" } } } });

            // From this job's "start" event to its last "progress" event.
            var events = new List<JsonNode>();
            // Collects this job's events until the last one collected says all jobs are complete.
            // If that never comes, Receive times out.
            while (events.Count == 0 || (string?)events[^1]["data"]!["allJobsCompleted"] != "complete")
            {
                var message = await Receive(socket);
                // Events are only collected from the first assignIp "start" onwards. This skips
                // other events and any progress from an earlier job still queued on the socket.
                if ((string?)message["data"]?["action"] == "assignIp" && (events.Count > 0 || (string?)message["status"] == "start"))
                    events.Add(message);
            }
            // RunJob sends the same status list after each device, so the last event holds the
            // results of both devices in request order.
            var statuses = events[^1]["data"]!["deviceOperationStatusList"]!.AsArray();

            Assert.Equal("progress", (string?)events[^1]["status"]);
            Assert.Equal(new[] { "success", "failure" }, statuses.Select(s => (string?)s!["status"]));
            Assert.Equal("Failed to login", (string?)statuses[1]!["message"]!["value"]);
            // The test closes its socket and waits for an empty list, so the next test's
            // WaitForWebSockets count starts from zero.
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await WaitForWebSockets(0);
        }

        [Fact]
        public async Task WebSocketClientsAreToldWhenOneLeaves()
        {
            using var staying = await Connect();
            using var leaving = await Connect();
            await WaitForWebSockets(2);
            await leaving.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);

            JsonNode notice;
            // Reads past events without a message member, such as job progress, until the notice
            // arrives.
            do notice = await Receive(staying); while (notice["message"] == null);

            // The leaving client is expected to be named by an integer, which may be negative.
            Assert.Matches(@"^-?\d+ closed the WebSocket connection\.$", (string?)notice["message"]);
            await staying.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await WaitForWebSockets(0);
        }

        [Fact]
        public async Task ProgressSentAsTheLastClientDropsIsSkippedAndTheDeviceCacheIsCleared()
        {
            // Seeds the device cache so that clearing it can be seen.
            DsList.OneInfoList.Add(new IDDDeviceAddress { ipAddress = "198.51.100.10" });
            var dropping = await Connect();
            await WaitForWebSockets(1);

            // The client goes without the close handshake as a job sends its progress.
            dropping.Abort();
            // Called directly with the shape of DsJobBehavior.SetCallBack. The send to the aborted
            // socket is expected to remove that socket, and with no client left, to empty
            // DsList.OneInfoList.
            AssignIPController.wsAssignIp("deviceOperation", "start", new List<IDDDeviceOperationStatus>());
            await WaitForWebSockets(0);

            Assert.Empty(DsList.OneInfoList);
        }

        [Fact]
        public async Task AboutAnswersTheShippedVerinfoOrNAWithoutOne()
        {
            async Task<string?[]> About()
            {
                var data = (await client.GetFromJsonAsync<JsonNode>("/api/v1/utility/About"))!["data"]!;
                return new[] { (string?)data["softwareName"], (string?)data["version"], (string?)data["buildDate"] };
            }

            // The shipped verinfo gives all three values.
            Assert.Equal(new[] { "Device Search Utility", "v1.0.0", "Build 2026-08-01" }, await About());
            var shipped = Setting.wwwrootPath;
            // An empty temporary folder has no verinfo. The name stays, while version and build
            // date fall back to N/A.
            Setting.wwwrootPath = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Assert.Equal(new[] { "Device Search Utility", "N/A", "N/A" }, await About());
            }
            finally
            {
                // Restored in finally, so later tests see the shipped path even when the assert
                // fails.
                Setting.wwwrootPath = shipped;
            }
        }

        [Fact]
        public async Task SwaggerDocumentListsTheFiveApiRoutes()
        {
            var paths = (await client.GetFromJsonAsync<JsonNode>("/swagger/v1/swagger.json"))!["paths"]!.AsObject();

            // The keys are sorted, so the check does not depend on the document's order. It
            // requires exactly these five paths and no others.
            Assert.Equal(new[] { "/api/v1/utility/About", "/api/v1/utility/AllowList", "/api/v1/utility/AllowList/queryList",
                "/api/v1/utility/AssignIP", "/api/v1/utility/AssignIP/query_assignip" }, paths.Select(p => p.Key).Order());
        }

        [Fact]
        public async Task PagePathsFallBackToIndexHtmlButApiPathsDoNot()
        {
            // A page path that is not a file is expected to get index.html, checked by its title.
            var page = await client.GetAsync("/devices/list");
            var api = await client.GetAsync("/api/v1/utility/Nothing");

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<title>Device Search Utility</title>", await page.Content.ReadAsStringAsync());
            // An unknown API path must give 404 rather than the page.
            Assert.Equal(HttpStatusCode.NotFound, api.StatusCode);
        }
    }
}
