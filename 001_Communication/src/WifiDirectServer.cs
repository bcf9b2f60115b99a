/*
 * Controls Wi-Fi Direct for the application through a lazily created singleton with two roles. As
 * a client, it keeps the current end user and the target address and drives the DiscoveryWrapper
 * watcher. It retries discovery on a timer until the target is found, the retry is aborted, or the
 * retry limit is reached. As a PC host, it calls the native libWifiDirect library with numbered
 * actions, after running a helper executable to apply 5G settings. Native events arrive through a
 * callback registered in Init; Start and Stop are the client entry points, and PcHostStart and
 * PcHostStop the host ones.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Windows.Devices.WiFiDirect;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Communication.Common;
using Communication;
using Communication.Model;
using Multilanguage;
using NLog;
using Communication.Wifi;
using Newtonsoft.Json.Linq;

namespace Communication
{
    public class WifiDirectServer
    {
        /// <summary>
        /// Created on first access to Instance; the getter takes no lock.
        /// </summary>
        private static WifiDirectServer instance;
        public static WifiDirectServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WifiDirectServer();
                }
                return instance;
            }

        }

        private Communication.Model.ShareEndUser endUser;
        public ShareEndUser getCurrentUser()
        {
            return endUser;
        }

        public void setCurrentUser(ShareEndUser user)
        {
            endUser = user;
        }
        private static Logger _logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Guards WatcherStarted so that start and stop calls from different threads do not
        /// interleave their check and update.
        /// </summary>
        private object _watcherLock = new object();

        /// <summary>
        /// Category codes the native library passes to the callback; only ADV_ABORTED triggers any
        /// extra handling.
        /// </summary>
        private const int WIFI_DIRECT_CATEGORY_DEVICE_CONNECTED = 1;
        private const int WIFI_DIRECT_CATEGORY_DEVICE_DISCONNECTED = 2;
        private const int WIFI_DIRECT_CATEGORY_ADV_STARTED = 3;
        private const int WIFI_DIRECT_CATEGORY_ADV_STOPED = 4;
        private const int WIFI_DIRECT_CATEGORY_ADV_ABORTED = 5;
        private const int WIFI_DIRECT_CATEGORY_ADV_EXCEPTION = 6;
        private const int WIFI_DIRECT_CATEGORY_LOG = 7;

        private const int WIFI_DIRECT_CATEGORY_CONNECT_INCOMMINT = 8;


        /// <summary>
        /// Action codes for wifi_direct_do_action, each used by one host method below.
        /// </summary>
        private const int WIFI_DIRECT_ACTION_STATR = 1; /* for pc proxy server only */
        private const int WIFI_DIRECT_ACTION_STOP = 2; /* for pc proxy server only */
        private const int WIFI_DIRECT_ACTION_RESET = 3; /* for pc proxy server only */
        private const int WIFI_DIRECT_ACTION_QUIT = 4; /* for pc proxy server only */

        //direct c# function interface

        [DllImport((@"libWifiDirect.dll"), EntryPoint = "wifi_direct_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wifi_direct_init(fp_wifi_direct_callback callback);

        [DllImport((@"libWifiDirect.dll"), EntryPoint = "wifi_direct_do_action", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wifi_direct_do_action(int action, [MarshalAs(UnmanagedType.LPTStr)]StringBuilder parameter);

        //call back define
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int fp_wifi_direct_callback(int category, [MarshalAs(UnmanagedType.LPTStr)] string content);

        /// <summary>
        /// Holding the delegate in a static field keeps it reachable, so the garbage collector does
        /// not reclaim it while native code can still call it.
        /// </summary>
        private static fp_wifi_direct_callback function_direct;

        private string _targetWifiAddr;

        /// <summary>
        /// Both this setter and Init push the address into DiscoveryWrapper, so DiscoveryWrapper
        /// and this class hold the same value.
        /// </summary>
        public void setTargetWifiAddr(string targetWifiAddr)
        {
            _targetWifiAddr = targetWifiAddr;
            Communication.Wifi.DiscoveryWrapper.GetInstance().setTargetWifiAddr(_targetWifiAddr);
        }

        public string getTargetWifiAddr()
        {
            return _targetWifiAddr;
        }

        public void Init(string targetWifiAddr)
        {
            _targetWifiAddr = targetWifiAddr;

            _logger.Info("====== Init WifiDirectServer ================");
            Communication.Wifi.DiscoveryWrapper.GetInstance().setTargetWifiAddr(_targetWifiAddr);

            function_direct = new fp_wifi_direct_callback(WIFI_DIRECT_CALLBACK);
            // Registers the callback with the native library; the return value is ignored.
            wifi_direct_init(function_direct);
        }

        public bool WatcherStarted { get; set; }

        /// <summary>
        /// Counts watcher restarts in the current retry chain. StartDiscovery and every end of the
        /// chain reset it to 0.
        /// </summary>
        private int retryCount = 0;
        /// <summary>
        /// Each check is scheduled through DelayWorker.DelayInvoke with 5000. A check restarts the
        /// watcher and schedules another, until the target is found, the user's retry is aborted,
        /// or retryCount reaches 5. Starting from 0, the chain restarts the watcher at most five
        /// times (counts 0 to 4), and the sixth check ends it.
        /// </summary>
        public void RetryDiscovery()
        {
            DelayWorker.DelayInvoke(5000, () =>
            {
                if (DiscoveryWrapper.GetInstance().findTarget())
                {
                    _logger.Info("Target device already found.");
                    retryCount = 0;
                    return; // end
                }
                else
                {
                    if (DiscoveryWrapper.RetryIsAborted(this.endUser) || (retryCount >= 5))
                    {
                        _logger.Info(String.Format("====Cancel RetryDiscovery >>>>>>>>>>>{0} === retryCount:{1} ", this.endUser, retryCount));
                        retryCount = 0;
                        return; // end
                    }
                    else
                    {
                        _logger.Info(String.Format("====RetryDiscovery >>>>>>>>>>>{0} === retryCount:{1} ", this.endUser, retryCount));
                        DiscoveryWrapper.GetInstance().StartWatcher(WiFiDirectDeviceSelectorType.AssociationEndpoint);
                        retryCount++;
                        RetryDiscovery();
                    }
                }
            });

        }

        /// <summary>
        /// start sending packet, need to disable passive-mode to enable active discovery.
        /// </summary>
        public void StartDiscovery()
        {
            lock (_watcherLock)
            {
                _logger.Info(String.Format("wifi direct start---begin >>>>>>>>>>>{0} ", WatcherStarted));

                // A second call while the watcher runs does nothing, so no second retry chain is
                // started from here.
                if (!WatcherStarted)
                {
                    _logger.Info(String.Format("wifi direct start---StartWatcher >>>>>>>>>>>{0} {1}", WatcherStarted, this.endUser));
                    DiscoveryWrapper.GetInstance().StartWatcher(WiFiDirectDeviceSelectorType.AssociationEndpoint);
                    WatcherStarted = true;
                    retryCount = 0;
                    RetryDiscovery();
                }
            }
        }
        public void StopDiscovery()
        {
            lock (_watcherLock)
            {
                // Stops the watcher only if StartDiscovery started it.
                if (WatcherStarted)
                {
                    DiscoveryWrapper.GetInstance().StopWatcher();
                    WatcherStarted = false;
                }
            }
        }

        public void DisConnectP2P()
        {
            DiscoveryWrapper.GetInstance().DisConnectP2P();
        }

        /// <summary>
        /// Stores the user before starting discovery, because the retry chain reads endUser for its
        /// abort check and logs. Always returns 0.
        /// </summary>
        public int Start( Communication.Model.ShareEndUser user)
        {
            endUser = user;

            StartDiscovery();

            _logger.Info("wifi direct start---begin >>>>>>>>>>> ");

            int ret = 0;

            _logger.Info(String.Format("wifi direct start ---end {0}", ret));

            return ret;
        }

        /// <summary>
        /// Besides choosing the 32- or 64-bit helper by operating system, it deletes MurocApi.dll
        /// from the application folder on every call, if that file is present.
        /// </summary>
        private string getEvritraOneHelperPath()
        {
            string appPath = EvritraBusiness.GetAppPath();

            var filepath = appPath + "\\MurocApi.dll";
            if (System.IO.File.Exists(filepath))
            {
                System.IO.File.Delete(filepath);
            }

            if (Environment.Is64BitOperatingSystem)
            {
                appPath += "\\EvritraOneHelper64.exe";
            }
            else
            {
                appPath += "\\EvritraOneHelper32.exe";
            }

            return appPath;
        }

        //检查电脑能否连接5G
        public bool IsSupport5G()
        {
            // Runs the helper hidden, with "----checkwifi" and redirected output, and returns true
            // only if it exits within two seconds with code 1. A missing helper, a timeout, any
            // other exit code or any exception yields false.
            try
            {
                string appPath = getEvritraOneHelperPath();

                if (System.IO.File.Exists(appPath))
                {
                    _logger.Info("设置5G");
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = appPath;
                    startInfo.Arguments = "----checkwifi";

                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    using Process process = new Process();
                    process.StartInfo = startInfo;
                    process.EnableRaisingEvents = true;
                    try
                    {
                        process.Start();
                        // ExitCode exists only once the helper has exited; one still running after
                        // two seconds counts as no 5G support.
                        if (!process.WaitForExit(2000))
                            return false;
                        var ret = process.ExitCode;
                        _logger.Info($"Get support 5G ret:{ret}");
                        if (ret == 1)
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        // Rethrown to the outer handler, which logs it and falls through to return
                        // false.
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Runs the helper with "----wificonfig" in the same way and only logs its exit code. If
        /// the helper is still running after two seconds, its result is not checked.
        /// </summary>
        private void Set5GConfig()
        {
            try
            {
                string appPath = getEvritraOneHelperPath();
                if (System.IO.File.Exists(appPath))
                {
                    _logger.Info("设置5G");
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = appPath;
                    startInfo.Arguments = "----wificonfig";

                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    using Process process = new Process();
                    process.StartInfo = startInfo;
                    process.EnableRaisingEvents = true;
                    try
                    {
                        process.Start();
                        if (!process.WaitForExit(2000))
                            return;
                        var ret = process.ExitCode;
                        _logger.Info($"设置5G ret:{ret}");
                    }
                    catch (Exception e)
                    {
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Stops discovery, and drops the P2P link unless TransManager reports that it should be
        /// kept alive.
        /// </summary>
        public int Stop()//WifiClientService stop
        {
            _logger.Info(String.Format("wifi p2p client stop, isKeep alive:{0}", TransManager.Instance.IsKeepP2PAlive()));
            StopDiscovery();
            if (!TransManager.Instance.IsKeepP2PAlive())
            {
                DisConnectP2P();
            }    
            return 0;
        }

        /// <summary>
        /// Applies the 5G configuration before asking the native library to start, and returns the
        /// native result.
        /// </summary>
        public int PcHostStart()//wifiServerService start
        {
            Set5GConfig();

            _logger.Info(String.Format("wifi direct start---begin "));
            int ret = wifi_direct_do_action(WIFI_DIRECT_ACTION_STATR, null);
            _logger.Info(String.Format("wifi direct start ---end {0}", ret));

            return ret;
        }

        public int PcHostStop()//wifiServerService stop
        {
            // The native stop runs on its own thread, so this call waits at most three seconds. If
            // the stop takes longer, the thread keeps running and 0 is still returned.
            Thread thread = new Thread(() =>
            {
                try
                {
                    int ret = wifi_direct_do_action(WIFI_DIRECT_ACTION_STOP, null);
                    _logger.Info(String.Format("wifi direct stop {0}", ret));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            });
            thread.Start();
            thread.Join(TimeSpan.FromSeconds(3));
            return 0;
        }

        public int Reset()
        {
            int ret = wifi_direct_do_action(WIFI_DIRECT_ACTION_RESET, null);
            _logger.Info(String.Format("wifi direct reset {0}", ret));
            return ret;
        }

        public int Quit()
        {
            int ret = wifi_direct_do_action(WIFI_DIRECT_ACTION_QUIT, null);
            _logger.Info(String.Format("wifi direct quit {0}", ret));
            return ret;
        }

        /// <summary>
        /// Set on the first abort event and never cleared, so the retry message is logged only once
        /// per process.
        /// </summary>
        static bool StartTryed = false;

        // callback function
        public static int WIFI_DIRECT_CALLBACK(int category, [MarshalAs(UnmanagedType.LPTStr)] string content)
        {
            // Called from native code. Every event is logged, and on the first ADV_ABORTED event a
            // retry message is also logged. Always returns 1 to the library.
            _logger.Info(String.Format("wifi callback cat:{0} {1}", category, content));
            if (category == WIFI_DIRECT_CATEGORY_ADV_ABORTED)
            {
                if (!StartTryed)
                {
                    StartTryed = true;
                    _logger.Info("wifi try again!");
                }
            }

            return 1;
        }
    }
}
