/*
 * Finds a Wi-Fi Direct device whose id ends with a target address, then pairs and connects to it,
 * retrying when a connect attempt fails. GetInstance hands out one shared instance, so the
 * watcher, the publisher, the target address and the current target device (_discoveredDevice) are
 * shared by all callers. Control runs from StartWatcher to the watcher's Added event, then
 * OnDeviceAdded, then NewDeviceFound. From there it either passes an existing link to WifiWraper
 * or goes through ConnectToNewDevice, ConnectDevice and Connect. setTargetWifiAddr must be called
 * before devices are reported, since every added device is matched against that address.
 */
using NLog;
using Communication.Common;
using Communication.Model;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFi;
using Windows.Devices.WiFiDirect;
using Windows.Networking;

namespace Communication.Wifi
{
    public class DiscoveryWrapper
    {
        public delegate void NotificationHandler(string message);
        public delegate void PairingHandler(DevicePairingRequestedEventArgs args);
        public delegate void DeviceListChangedHandler(DeviceInformation deviceInfo);
        public delegate void DeviceUpdatedHandler(DeviceInformationUpdate deviceInfoUpdate);
        public delegate void DiscoveredDeviceConnectHandler(ConnectedDevice device);
        public delegate void DiscoveredDeviceDisconnectHandler(WiFiDirectDevice wfdDevice);
        public delegate void DeviceClearHandler();

        /// <summary>
        /// Kept together with _deviceSelector so that StartWatcher builds a new watcher only when
        /// the selector string changes.
        /// </summary>
        private DeviceWatcher _deviceWatcher;
        private string _deviceSelector;

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        private WiFiDirectAdvertisementPublisher _publisher;
        public readonly object Lock = new object();
        /// <summary>
        /// Suffix that device ids must end with, compared ignoring case, in NewDeviceFound and
        /// findTarget.
        /// </summary>
        private string _targetWifiAddr;
        /// <summary>
        /// Set only by OnAdvertisementStatusChanged: true on Started, false on Stopped or Aborted.
        /// Any other status leaves it as it was.
        /// </summary>
        private bool _active = false;
        private static DiscoveryWrapper _instance;
        /// <summary>
        /// The device currently targeted. It is set in ConnectToNewDevice and NewDeviceFound, and
        /// cleared by ResetTargetDevice and DisConnectP2P.
        /// </summary>
        private DiscoveredDevice _discoveredDevice;

        public event NotificationHandler NotificationEvent;
        public event PairingHandler PairingEvent;
        public event DeviceListChangedHandler OnDeviceAddedEvent;
        public event DeviceUpdatedHandler OnDeviceRemovedEvent;
        public event DeviceUpdatedHandler OnDeviceUpdatedEvent;
        public event DiscoveredDeviceConnectHandler DiscoveredDeviceConnectedEvent;
        // Connection status changed
        public event DiscoveredDeviceDisconnectHandler DiscoveredDeviceDisconnectedEvent;
        public event DeviceClearHandler OnDeviceClearEvent;

        /// <summary>
        /// Creates the instance on first call. The constructor is private, so this is the only way
        /// to get one.
        /// </summary>
        public static DiscoveryWrapper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new DiscoveryWrapper();
            }
            return _instance;
        }

        /// <summary>
        /// Only subscribes to publisher status changes; no advertisement is started here.
        /// </summary>
        private DiscoveryWrapper()
        {
            _publisher = new WiFiDirectAdvertisementPublisher();
            _publisher.StatusChanged += OnAdvertisementStatusChanged;
        }

        private void OnAdvertisementStatusChanged(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
        {
            _logger.Info($" OnAdvertisementStatusChanged================>>{ args.Status}");
            if (args.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
                _active = true;
            }
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Stopped)
            {
                _active = false;
            }
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
            {
                _logger.Info($" {args.Error}================>>Aborted.");
                _active = false;
                // Aborted errors other than these two are logged only by the generic Aborted line
                // above.
                if (args.Error == WiFiDirectError.RadioNotAvailable)
                {
                    _logger.Info(" The radio was turned off.");
                }
                else if (args.Error == WiFiDirectError.ResourceInUse)
                {
                    _logger.Info("The stack couldn't accept any additional IEs.  Need to turn off any other applications which could be advertising.");
                }
            }
        }

        public void setTargetWifiAddr(string targetWifiAddr)
        {
            this._targetWifiAddr = targetWifiAddr;
        }


        /// <summary>
        /// A null user returns false, so connect retries go on when no user is current.
        /// Wifi_Connected is in the list, so retries also stop once a connection already exists.
        /// </summary>
        public static bool RetryIsAborted(ShareEndUser user)
        {
            return user != null && (user.UserState == EmUserUIState.ConnectCancel
                || user.UserState == EmUserUIState.ConnectCancelByMySelf
                || user.UserState == EmUserUIState.ConnectFailed
                || user.ConntionState == EmConnState.BlueTooth_ConnectFailed
                || user.ConntionState == EmConnState.DisConnecting
                || user.ConntionState == EmConnState.Wifi_Connected
                || user.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr);
        }

        /// <summary>
        /// Makes up to ten attempts and returns true only when Connect handed back a device. For
        /// example, a cancel seen before the third attempt breaks the loop with wfdDevice still
        /// null, so the result is false. Ten failed attempts take the connect time plus about one
        /// second of sleep after each.
        /// </summary>
        public async Task<bool> ConnectDevice(DiscoveredDevice device)
        {
            WiFiDirectDevice wfdDevice = null;
            var retryTimes = 10;
            for (var i = 0; i < retryTimes; i++)
            {
                // The user is read again on every pass, so a cancel made during the previous
                // attempt stops the loop before another Connect.
                ShareEndUser user = WifiDirectServer.Instance.getCurrentUser();
                _logger.Info($"ConnectDevice retryTimes {i} ========{user}==");
                if (RetryIsAborted(user))
                {
                    break;
                }
                _logger.Info($"ConnectDevice retryTimes {i} ========");
                wfdDevice = await Connect(device);
                _logger.Info($"ConnectDevice wfdDevice:{wfdDevice}");
                if (wfdDevice != null)
                {
                    break;
                }
                // Thread.Sleep blocks the calling thread for one second between attempts instead
                // of yielding.
                Thread.Sleep(1000);
            }
            return wfdDevice != null;
        }

        /// <summary>
        /// Subscribers hear about every added device; NewDeviceFound then filters by the target
        /// address.
        /// </summary>
        private void OnDeviceAdded(DeviceWatcher deviceWatcher, DeviceInformation deviceInfo)
        {
            OnDeviceAddedEvent?.Invoke(deviceInfo);
            NewDeviceFound(deviceInfo);
        }

        /// <summary>
        /// This is async void, so callers cannot await it or see its exceptions. It reads the link
        /// state of the target already held, replaces the target when the id differs, and then
        /// either runs a full connect or hands an existing link to WifiWraper.
        /// </summary>
        async private void ConnectToNewDevice(DeviceInformation deviceInfo)
        {
            WiFiDirectDevice wfdDevice = null;
            // wfdDevice describes the target held before this call, not deviceInfo. It stays null
            // when there was no target or FromIdAsync threw.
            if (_discoveredDevice != null)
            {
                try
                {
                    wfdDevice = await WiFiDirectDevice.FromIdAsync(_discoveredDevice.DeviceInfo.Id);
                }
                catch (Exception e)
                {
                    _logger.Info($"===>ConnectToNewDevice FromIdAsync {e}");
                }

            }

            // Entered when there is no target yet or a different device was found; the same id
            // keeps the existing target object.
            if (_discoveredDevice == null || !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
            {
                if (_discoveredDevice != null && wfdDevice != null
                    && wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                {
                    //there is L2 Link exist, close it first, to avoid L2 link exist but L3 link broken
                    await DisConnectP2P();
                    // Gives the closed link time to go down before the new target is connected.
                    Thread.Sleep(3000);
                }
                // After any old link has been closed, the new device becomes the target that
                // ConnectDevice works on below.
                _discoveredDevice = new DiscoveredDevice(deviceInfo);
            }

            // A missing or unconnected device object leads to the full pair-and-connect path with
            // retries. ConnectDevice errors are only logged.
            if (wfdDevice == null || wfdDevice.ConnectionStatus != WiFiDirectConnectionStatus.Connected)
            {
                try
                {
                    await ConnectDevice(_discoveredDevice);
                }
                catch (Exception e)
                {
                    _logger.Info($"===>ConnectToNewDevice {e}");
                }

            }
            else
            {
                // on android device, after p2p wifi is disconnected, it can not reconnect in the dotnet code, please use java code to
                // remove the android persistant group.
                _logger.Info($"ConnectToNewDevice connected on L2 layer.");
                // The link already exists at L2, so pairing and retries are skipped and the
                // current user is passed straight to the adapter connect.
                WifiWraper.GetInstance().UpdateConnectConfirm();
                WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());
            }
        }

        /// <summary>
        /// Ignores devices whose id does not end with _targetWifiAddr, so an id ending in "AB:CD"
        /// matches a target "ab:cd". If the matching device already has a connected L2 link, it is
        /// recorded and handed to WifiWraper. Otherwise, and after any exception, it falls through
        /// to ConnectToNewDevice.
        /// </summary>
        async private void NewDeviceFound(DeviceInformation deviceInfo)
        {
            _logger.Info($"===>OnDeviceAdded:{ deviceInfo.Id} { deviceInfo.Name},_targetWifiAddr:{_targetWifiAddr} _discoveredDevice:{_discoveredDevice}.");
            if (!deviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            try
            {
                WiFiDirectDevice wfdDevice = await WiFiDirectDevice.FromIdAsync(deviceInfo.Id);
                // Indexing element 0 below throws when the list is empty. The catch then sends
                // control to the ConnectToNewDevice call at the end.
                var endpointPairs = wfdDevice.GetConnectionEndpointPairs();
                int i = 0;
                foreach (EndpointPair pair in endpointPairs)
                {
                    _logger.Info($"EndpointPair[{i}] = {pair.RemoteHostName} {endpointPairs[0].LocalHostName}");
                    ++i;
                }


                var remoteIp = endpointPairs[0].RemoteHostName;
                var localIp = endpointPairs[0].LocalHostName;
                _logger.Info($"NewDeviceFound connected on L2 layer name:{localIp.DisplayName}, status:{wfdDevice.ConnectionStatus}");
                // Only a new or different device is recorded here; the same id keeps the existing
                // target.
                if (_discoveredDevice == null || !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
                {
                    if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        // ConnectToNewDevice is async void and not awaited, so it runs until its
                        // first await, then this method carries on and assigns _discoveredDevice.
                        ConnectToNewDevice(deviceInfo);
                    }

                    if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        _discoveredDevice = new DiscoveredDevice(deviceInfo);
                    }
                }
                // A connected link is handed over and the method returns, skipping the final
                // ConnectToNewDevice.
                if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                {
                    // on android device, after p2p wifi is disconnected, it can not reconnect in the dotnet code, please use java code to
                    // remove the android persistant group.
                    WifiWraper.GetInstance().UpdateConnectConfirm();
                    WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());
                    return;
                }
            }
            catch (Exception e)
            {
                _logger.Info($"NewDeviceFound failed:{e}");
            }
            // Reached when the matching device is not connected at L2 or reading it threw.
            _logger.Info($"ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");
            ConnectToNewDevice(deviceInfo);
            _logger.Info($"====!!! ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");
        }


        /// <summary>
        /// Only forwards the removal and logs it; the current target is not cleared here.
        /// </summary>
        private void OnDeviceRemoved(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            OnDeviceRemovedEvent?.Invoke(deviceInfoUpdate);
            _logger.Info($"OnDeviceRemoved:{deviceInfoUpdate}{deviceInfoUpdate.Id}");
        }

        private void OnDeviceUpdated(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            OnDeviceUpdatedEvent?.Invoke(deviceInfoUpdate);
            _logger.Info($"===>>OnDeviceUpdated:{deviceInfoUpdate}{deviceInfoUpdate.Id}");
        }

        private void OnEnumerationCompleted(DeviceWatcher deviceWatcher, object args)
        {
            _logger.Info($"===>>OnEnumerationCompleted======");
        }

        private void OnWatcherStopped(DeviceWatcher deviceWatcher, object args)
        {
            _logger.Info($"==!!!!======>>OnWatcherStopped:{_discoveredDevice}{deviceWatcher.Status}");
        }

        /// <summary>
        /// False when no target is held; otherwise true only if the target's id still ends with the
        /// current address, ignoring case.
        /// </summary>
        public bool findTarget()
        {
            return _discoveredDevice != null
                && _discoveredDevice.DeviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase);
        }

        void StartPublisher()
        {
            _logger.Info($">>===== start advertisement...{_publisher.Status}");
            var status = _publisher.Status;

        }

        void StopPublisher()
        {
            var status = _publisher.Status;
        }

        public void ResetWatcher()
        {

        }

        /// <summary>
        /// Clears subscribers' device lists, then ensures a watcher exists for the selector and
        /// starts it. If the first start fails, one more start is passed to DelayWorker.DelayInvoke
        /// with 500.
        /// </summary>
        public void StartWatcher(WiFiDirectDeviceSelectorType selectorType)
        {
            OnDeviceClearEvent?.Invoke();

            NotificationEvent?.Invoke("Finding Devices...");
            _logger.Info("Finding Devices...");

            string deviceSelector = WiFiDirectDevice.GetDeviceSelector(selectorType);
            // DeviceWatcher.Stop is asynchronous: the status moves to Stopping first.
            // DoWatcherStart refuses that state, which is when the delayed retry below matters.
            if (_deviceWatcher!=null && _deviceWatcher.Status == DeviceWatcherStatus.Started)
            {
                _deviceWatcher.Stop();
            }

            // The watcher and its handlers are created once per selector, so repeated calls never
            // attach the handlers twice. Later calls with the same selector reuse the watcher.
            if (_deviceWatcher == null || _deviceSelector != deviceSelector)
            {
                // A replaced watcher that has finished enumerating would still report devices.
                if (_deviceWatcher != null && _deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
                    _deviceWatcher.Stop();
                _deviceSelector = deviceSelector;
                // Asks for the Wi-Fi Direct information elements as an extra property, so they
                // arrive with each DeviceInformation.
                _deviceWatcher = DeviceInformation.CreateWatcher(
                deviceSelector,
                new string[] { "System.Devices.WiFiDirect.InformationElements" }
                );
                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                _deviceWatcher.Stopped += OnWatcherStopped;
            }

            _logger.Info($"Init Device Watcher...{_deviceWatcher.Status}");

            // A watcher that finished enumerating cannot be started again until it has been
            // stopped.
            if (_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                _deviceWatcher.Stop();
            }

            // There is only one delayed retry; if it also finds the watcher in a state it cannot
            // start from, nothing further happens here.
            if (!DoWatcherStart())
            {
                DelayWorker.DelayInvoke(500, new Action(() =>
                {
                    _logger.Info($"Retry to start Watcher...");
                    DoWatcherStart();

                }));
            }

        }

        /// <summary>
        /// Returns true only when Start was called and did not throw. It returns false for a null
        /// watcher, for any state other than Created, Stopped or Aborted (for example Stopping),
        /// and when Start throws.
        /// </summary>
        bool DoWatcherStart()
        {
            if (_deviceWatcher == null)
            {
                return false;
            }

            if (_deviceWatcher.Status == DeviceWatcherStatus.Created
                || _deviceWatcher.Status == DeviceWatcherStatus.Stopped
                || _deviceWatcher.Status == DeviceWatcherStatus.Aborted)
            {
                try
                {
                    _deviceWatcher.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.Info($"DoWatcherStart failed. {ex}");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Does the same log-and-start step as the delayed lambda in StartWatcher; the result of
        /// DoWatcherStart is dropped.
        /// </summary>
        void RetryWatcherStart()
        {
            _logger.Info($"Retry to start Watcher...");
            DoWatcherStart();
        }

        /// <summary>
        /// Drops the target without closing any link, so the next matching device is treated as a
        /// new target.
        /// </summary>
        public void ResetTargetDevice()
        {
            this._discoveredDevice = null;
        }

        /// <summary>
        /// Closes the target's link through Close and logs any failure. The target is cleared even
        /// when Close throws, so the next ConnectToNewDevice builds a fresh DiscoveredDevice.
        /// </summary>
        async public Task DisConnectP2P()
        {
            _logger.Debug($"DisConnectP2P _discoveredDevice: {_discoveredDevice}.");
            if (_discoveredDevice != null)
            {
                try
                {
                    WiFiDirectDevice device = await Close(_discoveredDevice);
                    _logger.Debug($"DisConnectP2P device {device}");
                }
                catch (Exception e)
                {
                    _logger.Debug($"DisConnectP2P failed _discoveredDevice: {_discoveredDevice} {e}.");
                }
            }
            this._discoveredDevice = null;
        }

        /// <summary>
        /// Stop is called only from Started or EnumerationCompleted. The notification is sent in
        /// every case, and the second log may still show Stopping because Stop is asynchronous.
        /// </summary>
        public void StopWatcher()
        {
            if (_deviceWatcher == null)
            {
                _logger.Info($"StopWatcher Devices watcher is null...");
                return;
            }
            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
            if ((_deviceWatcher.Status == DeviceWatcherStatus.Started)
                ||
                (_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
            {
                _deviceWatcher.Stop();
            }
            NotificationEvent?.Invoke("Device watcher stopped.");
            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
        }

        /// <summary>
        /// Pairs using group owner negotiation. Any status other than Paired, including one for a
        /// device already paired, gives Paired = false and raises a notification.
        /// </summary>
        private async Task<PairResult> RequestPairDeviceAsync(DeviceInformationPairing pairing)
        {
            var connectionParams = new WiFiDirectConnectionParameters();
            connectionParams.PreferredPairingProcedure = WiFiDirectPairingProcedure.GroupOwnerNegotiation;

            DevicePairingResult result = await pairing.PairAsync(DevicePairingProtectionLevel.Default, connectionParams);

            _logger.Info($">>>====RequestPairDeviceAsync Status: {result.Status}");
            if (result.Status != DevicePairingResultStatus.Paired)
            {
                NotificationEvent?.Invoke($"PairAsync failed, Status: {result.Status}");
                return new PairResult { Paired = false, Status = result.Status };
            }

            return new PairResult { Paired = true, Status = result.Status };
        }

        private void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            PairingEvent?.Invoke(args);
        }

        /// <summary>
        /// connect after pair success successfully.
        /// </summary>
        /// <returns></returns>
        async public Task<WiFiDirectDevice> Connect(DiscoveredDevice discoveredDevice)
        {
            if (discoveredDevice == null)
            {
                _logger.Info("No device selected, please select one.");
                NotificationEvent?.Invoke("No device selected, please select one.");
                return null;
            }

            _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...");
            NotificationEvent?.Invoke($"Connecting to {discoveredDevice.DeviceInfo.Name}...");
            // The pairing state is only logged; a pairing request is made in both cases.
            if (!discoveredDevice.DeviceInfo.Pairing.IsPaired)
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is NOT Paired");
            }
            else
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is Paired");
            }

            await RequestPairDeviceAsync(discoveredDevice.DeviceInfo.Pairing);

            // connect this device, and process in the wfdDevice.OnConnectionStatusChanged
            WiFiDirectDevice wfdDevice = null;
            try
            {
                // The handler is attached to the new device object on every successful
                // FromIdAsync, so each attempt that gets this far subscribes its own object.
                wfdDevice = await WiFiDirectDevice.FromIdAsync(discoveredDevice.DeviceInfo.Id);
                wfdDevice.ConnectionStatusChanged += OnConnectionStatusChanged;
                var endpointPairs = wfdDevice.GetConnectionEndpointPairs();
                // If no endpoint pair is available, this throws, the device is released and the
                // method returns null, which ConnectDevice treats as a failed attempt and retries.
                HostName remoteIp = endpointPairs[0].RemoteHostName;
                HostName localIp = endpointPairs[0].LocalHostName;
                _logger.Info($"Devices connected on L2 layer, connecting to IP Address: {remoteIp}, local IP Address:{localIp}");
                // Once the endpoint pair has been read, the link is treated as up and handed to
                // WifiWraper before the device is returned to ConnectDevice.
                WifiWraper.GetInstance().UpdateConnectConfirm();
                WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());

                return wfdDevice;
            }
            catch (TaskCanceledException)
            {
                NotificationEvent?.Invoke($"FromIdAsync was canceled by user");
                _logger.Info($"FromIdAsync was canceled by user");
                return null;
            }
            catch (Exception ex)
            {
                NotificationEvent?.Invoke($"L2 layer connect operation threw an exception: {ex.Message}");
                _logger.Info($"L2 layer connect operation threw an exception: {ex.Message}");
                // Releases the device object created in this attempt, so a failed attempt does not
                // keep its connection handle.
                wfdDevice?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Opens a fresh device object by id and disposes it to release the link. The disposed
        /// object is returned, and callers only log it. Errors from FromIdAsync reach the caller;
        /// DisConnectP2P catches them.
        /// </summary>
        async public Task<WiFiDirectDevice> Close(DiscoveredDevice device)
        {
            _logger.Info($"Devices ready to disconnect");

            // device is the Discovered device, may be around 5 seconds, for findAll, after removed, the device still exist
            WiFiDirectDevice wfdDevice = await WiFiDirectDevice.FromIdAsync(device.DeviceInfo.Id);
            // The status is taken before Dispose, since a disposed device can no longer be read,
            // and is logged for diagnosis only.
            var status = wfdDevice.ConnectionStatus;
            wfdDevice.Dispose();
            NotificationEvent?.Invoke($"Devices disconnected");
            _logger.Info($"=============>>>Devices disconnected<<<====== {status}");
            return wfdDevice;
        }

        /// <summary>
        /// Logs and notifies every status change of device objects created by Connect.
        /// </summary>
        private void OnConnectionStatusChanged(WiFiDirectDevice sender, object arg)
        {
            var status = sender.ConnectionStatus;
            _logger.Info($"=====Connection status changed: {sender.ConnectionStatus}");
            NotificationEvent?.Invoke($"Connection status changed: {sender.ConnectionStatus}");
        }

        /// <summary>
        /// Awaits the unpair and reports its status. device and its DeviceInfo must not be null,
        /// because they are read directly.
        /// </summary>
        public async Task UnPairAsync(DiscoveredDevice device)
        {
            _logger.Info($"UnPairAsync begin.");

            var unpairStatus = await device.DeviceInfo.Pairing.UnpairAsync();

            NotificationEvent?.Invoke($"Unpair result: {unpairStatus.Status}");
            _logger.Info($"Unpair result: {unpairStatus.Status}");
        }

        /// <summary>
        /// Lets other code send a message to the same subscribers through NotificationEvent.
        /// </summary>
        public void ShowNotification(string message)
        {
            NotificationEvent?.Invoke(message);
        }
    }
}
