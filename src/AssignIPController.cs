/*
 * Applies and reads device network settings over HTTP and relays the progress of an apply to every
 * WebSocket client. Each request builds its own behavior/UCO pair. Apply attaches wsAssignIp as
 * the progress callback before starting, then answers with an empty body, and wsAssignIp turns
 * every later report into a JSON broadcast. Query copies the requested addresses, asks the UCO to
 * fill a settings list by reference, and blanks IPv6 blocks that carry no address. Both actions
 * are declared async but contain no await, so each runs to completion synchronously.
 */
using Microsoft.AspNetCore.Mvc;
using Selmeria.Device.Network;
using Selmeria.Device.TPEInformation;
using System.Collections;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DeviceSearchUtility;

namespace DeviceSearchUtility.Controllers
{
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class AssignIPController : ControllerBase
    {
        
        [HttpPost]
        [ProducesResponseType(200)]
        public async Task<ObjectResult> AssignIPSetting([FromBody] RequestAssignIP request)
        {
            var networkSettingUCO = new DsNetworkSettingUCO();
            var networkSettingBehavior = new DsNetworkSettingBehavior();
            networkSettingUCO.networkSettingBehavior = networkSettingBehavior;
            // The callback has to be in place before SetNetworkSetting so that progress reported
            // while applying reaches wsAssignIp; the completion flag is raised only after the call
            // returns.
            networkSettingBehavior._setCallBack = new DsNetworkSettingBehavior.SetCallBack(wsAssignIp);
            networkSettingUCO.SetNetworkSetting(request.settingList);
            networkSettingBehavior._restfulApiComplete = true;

            // Results for each device are not in this reply; they come through the WebSocket
            // events.
            return StatusCode(200, "");
        }

        [HttpPost()]
        [Route("query_assignip")]

        public async Task<ObjectResult> QueryAssignIPSetting([FromBody] RequestQueryAssignIp request)
        {
            var response = new ResponseQueryAssignIp();
            response.data = new ResponseQueryAssignIpData();
            response.data.settingList = new List<NetworkSetting>();
            var ipDatas = new List<IDDDeviceAddress>();
            var networkList = new List<NetworkSetting>();

            // Only ipAddress and macAddress are copied from each requested entry; an empty request
            // list gives an empty settingList.
            for (int i = 0; i < request.deviceAddressList.Count; i++)
            {
                IDDDeviceAddress ipData = new IDDDeviceAddress();
                ipData.ipAddress = request.deviceAddressList[i].ipAddress;
                ipData.macAddress = request.deviceAddressList[i].macAddress;
                ipDatas.Add(ipData);
            }

            var networkSettingUCO = new DsNetworkSettingUCO();
            var networkSettingBehavior = new DsNetworkSettingBehavior();
            networkSettingUCO.networkSettingBehavior = networkSettingBehavior;
            networkSettingUCO.GetNetworkSetting(ipDatas,ref networkList);

            // This assigns the same list object, so the IPv6 edits in the loop below apply to the
            // response directly.
            response.data.settingList = networkList;
            for(int i = 0; i < networkList.Count; i++)
            {
                // An IPv6 configuration whose address is null or "" is replaced by null, so the
                // client receives null rather than a block of empty fields.
                if (networkList[i].ipv6Configuration.ipAddress == null)
                {
                    response.data.settingList[i].ipv6Configuration = null;
                }
                else if(networkList[i].ipv6Configuration.ipAddress == "")
                {
                    response.data.settingList[i].ipv6Configuration = null;
                }
            }
            
            return StatusCode(200, response);
        }

        #region websocket function

        /// <summary>
        /// Same message shape as the allow-list relay, with action "assignIp": {eventType, status,
        /// data: {action, allJobsCompleted, deviceOperationStatusList}}.
        /// </summary>
        public static void wsAssignIp(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList)
        {
            ArrayList deviceOperationStatusList = new ArrayList();

            // A "start" report carries an empty device list; other statuses add one entry per
            // device, each stamped with the current UTC time in "o" format.
            if (status != "start")
            {
                for (int ii = 0; ii < operationStatusList.Count; ii++)
                {
                    Hashtable deviceOperationStatus = new Hashtable();
                    Hashtable message = new Hashtable();
                    deviceOperationStatus["ipAddress"] = operationStatusList[ii].ipAddress;
                    deviceOperationStatus["macAddress"] = operationStatusList[ii].macAddress;
                    deviceOperationStatus["modelName"] = operationStatusList[ii].modelName;
                    deviceOperationStatus["serverName"] = operationStatusList[ii].serverName;
                    deviceOperationStatus["status"] = operationStatusList[ii].status;
                    deviceOperationStatus["lastUpdatedTime"] = DateTime.UtcNow.ToString("o");
                    message["key"] = operationStatusList[ii].message.key;
                    message["value"] = operationStatusList[ii].message.value;
                    deviceOperationStatus["message"] = message;
                    deviceOperationStatusList.Add(deviceOperationStatus);
                }
            }

            Hashtable dataht = new Hashtable();
            dataht["action"] = "assignIp";
            // "complete" only when at least one status exists and none is "running"; an empty list
            // reports "running".
            if (operationStatusList.Count != 0)
            {
                dataht["allJobsCompleted"] = "complete";
                for (int i = 0; i < operationStatusList.Count; i++)
                {
                    if (operationStatusList[i].status == "running")
                    {
                        dataht["allJobsCompleted"] = "running";
                    }
                }          
            }
            else
            {
                dataht["allJobsCompleted"] = "running";
            }

            dataht["deviceOperationStatusList"] = deviceOperationStatusList;
            // A fresh handler is enough because WebSocketHandler keeps its connections in a static
            // table.
            WebSocketHandler wsHandler = new WebSocketHandler();
            Hashtable reqdt = new Hashtable();
            reqdt["eventType"] = eventType;
            reqdt["status"] = status;
            reqdt["data"] = dataht;
            string reqStringData = Newtonsoft.Json.JsonConvert.SerializeObject(reqdt);
            wsHandler.Broadcast(reqStringData);
        }
        #endregion
    }
}
