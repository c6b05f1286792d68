/*
 * Exposes allow-list reading and writing over HTTP and relays the progress of a write to every
 * WebSocket client. A query builds a fresh behavior/UCO pair, reads the host rules and the device
 * rules through ref outputs, and returns them with status 200 even when the read fails. A write
 * attaches wsAllowList as the behavior's progress callback before starting, so each report the
 * behavior makes becomes a JSON event that WebSocketHandler.Broadcast sends to all open
 * connections.
 */
using Selmeria.Device.AllowList;
using Selmeria.Device.TPEInformation;
using Microsoft.AspNetCore.Mvc;
using System.Collections;
using Newtonsoft.Json;

namespace DeviceSearchUtility.Controllers {
    [Route("api/v1/utility/[controller]")]
    [ApiController]
    public class AllowListController : ControllerBase
    {
        [HttpPost]
        [Route("queryList")]
        [ProducesResponseType(typeof(ResponseAllowList), 200)]
        public ObjectResult QueryAllowListSetting(IDDDeviceAddress request)
        {
            // Local data
            var allowList = new DsAllowListBehavior();
            var allowListUCO = new DsAllowListUCO();
            var response = new ResponseAllowList();
            response.data = new ResponseAllowListData();
            response.data.rule = new List<AllowListRule>();
            response.data.hostRule = new List<AllowListRule>();
            // If GetAllowList leaves these ref arguments unassigned, the response reports the list
            // as disabled, with no rules and a maximum of 0.
            var _allow = false;
            List<AllowListRule> _rule = new List<AllowListRule>();
            var _maxRulesNumber = 0;

            allowListUCO.allowListBehavior = allowList;

            // Host rules come from a separate call made before the device query, so they are
            // filled in even when GetAllowList fails.
            response.data.hostRule = allowListUCO.GetHostRuleList();
            var resultCode = allowListUCO.GetAllowList(request, ref _allow, ref _rule, ref _maxRulesNumber);
            response.data.enable = _allow;
            response.data.rule = _rule;
            response.data.maxRulesNumber = _maxRulesNumber;

            // Only -1 is turned into a message; the HTTP status stays 200 either way, so clients
            // have to check data.message to detect the failure.
            if (resultCode == -1)
                response.data.message = "Failed to login";

            // Response Data
            return StatusCode(200, response);
        }
        [HttpPost]
        [ProducesResponseType(200)]
        public ObjectResult PostAllowListSetting(RequestAllowList request)
        {
            // Local data
            var allowList = new DsAllowListBehavior();
            var allowListUCO = new DsAllowListUCO();

            allowListUCO.allowListBehavior = allowList;
            // The callback is attached before SetAllowList runs so that progress reported during
            // the write reaches wsAllowList; the completion flag is raised only after SetAllowList
            // returns.
            allowList._setCallBack = new DsAllowListBehavior.SetCallBack(wsAllowList);
            allowListUCO.SetAllowList(request);
            allowList._restfulApiComplete = true;

            // The reply body is empty; per-device results are delivered through the WebSocket
            // events built in wsAllowList.
            return StatusCode(200, "");
        }

        #region websocket function

        /// <summary>
        /// Builds the event {eventType, status, data: {action, allJobsCompleted,
        /// deviceOperationStatusList}} from one progress report and sends it to every open
        /// WebSocket.
        /// </summary>
        public static void wsAllowList(string eventType, string status, List<IDDDeviceOperationStatus> operationStatusList)
        {
            ArrayList deviceOperationStatusList = new ArrayList();

            // A "start" report sends an empty device list; any other status copies each device's
            // identity, status and key/value message, stamped with the current UTC time in
            // round-trip ("o") format.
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
            dataht["action"] = "allowList";
            // "complete" needs a non-empty list with no "running" entry; for example statuses done
            // and running give "running", and an empty list also gives "running".
            if(operationStatusList.Count != 0)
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
            // A new instance reaches all clients because the connection table it broadcasts to is
            // static.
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
