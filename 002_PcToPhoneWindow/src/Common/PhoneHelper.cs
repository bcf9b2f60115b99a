using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.Common
{
    class PhoneHelper
    {
        /// <summary>
        /// Builds the mirror request for a USB (adb) connection and passes it to the bridge with no
        /// owner window. The serial selects the device; the ip sent alongside it is adbip of
        /// C:\config.ini [config] (this machine, 127.0.0.1, by default) and the port is fixed.
        /// </summary>
        public static void CreatePhoneConectByADB(string deviceName)
        {
            JObject serverinfo = new JObject();
            serverinfo["connway"] = 0;
            string adbip = "127.0.0.1";
            WndHelper.LocalConfigTryGet("adbip", ref adbip);
            serverinfo["ip"] = adbip;
            serverinfo["port"] = 5555;
            serverinfo["recoder"] = false;
            serverinfo["serial"] = deviceName;
            serverinfo["style"] = 1;
            serverinfo["console"] = true;
            // Serialized as compact JSON, e.g. {"connway":0,"ip":...,"serial":"abc",...}, because
            // the bridge takes the request as one string.
            string request = serverinfo.ToString(Newtonsoft.Json.Formatting.None);
            var parmaters = string.Empty;
            // The return value and the reply written into parmaters are ignored, so a failed start
            // is not reported to the caller.
            WraperAPI.scr_do_action(IntPtr.Zero, (int)ScrAcitonType.SCR_ACTION_CREATE_MIRROR, request, ref parmaters);
        }

        /// <summary>
        /// Builds the mirror request for a network connection. Unlike the adb form it adds audio,
        /// round and codec, and it hands the main view handle to the bridge.
        /// </summary>
        public static void CreatePhoneConectDirect(string ip,string port,int codec)
        {
            JObject serverinfo = new JObject();
            serverinfo["connway"] = 1;
            serverinfo["ip"] = ip;
            int parseport = 5555;
            // A port that fails to parse leaves parseport at 0, not 5555, because TryParse
            // overwrites its out value on failure. "abc" therefore sends port 0.
            int.TryParse(port, out parseport);
            serverinfo["port"] = parseport;
            serverinfo["recoder"] = false;
            serverinfo["serial"] = "";
            serverinfo["style"] = 1;
            serverinfo["console"] = true;
            serverinfo["enableaudio"] = true;
            serverinfo["round"] = 0;
            serverinfo["codec"] = codec;

            string request = serverinfo.ToString(Newtonsoft.Json.Formatting.None);
            var parmaters = string.Empty;
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_CREATE_MIRROR, request, ref parmaters);
        }

        /// <summary>
        /// Returns the name of the first device the bridge lists, or "" when there is none, the
        /// reply is empty, or the first entry has no name.
        /// </summary>
        public static string GetDeviceName()
        {
            string deviceNames = string.Empty;
            // Get the device list
            WraperAPI.scr_do_action(IntPtr.Zero, (int)ScrAcitonType.SCR_ACTION_GET_DEVICE_LIST, null, ref deviceNames);
            // Any reply containing the text "null" anywhere is treated as "no devices" before
            // parsing.
            if (deviceNames.Contains("null")) return "";
            if (!string.IsNullOrWhiteSpace(deviceNames))
            {
                // Throws if the reply is not a JSON array; nothing here catches that.
                JArray devices = JArray.Parse(deviceNames);
                for (int i = 0; i < devices.Count; i++)
                {
                    var jpDevice = JObject.Parse(devices[i].ToString());
                    if (jpDevice != null)
                    {
                        // Returns inside the first pass of the loop, so only the first device is
                        // ever considered.
                        return jpDevice["name"]?.ToString() ?? "";
                    }
                }
            }

            return "";
        }
    }
}
