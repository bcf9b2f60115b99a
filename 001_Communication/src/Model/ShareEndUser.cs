/*
 * Represents one remote peer in the sharing UI: identity (user name, icon, Wi-Fi Direct address,
 * numeric addresses), its links (Bluetooth GATT client and socket, command channel, Wi-Fi
 * channel), connection state and a list of transfers. The ConntionState setter maps connection
 * events onto the UI-facing UserState, and bindable properties raise PropertyChanged. New
 * transfers go to the front of TransmissionList; the Trans* callbacks remove received transfers
 * and set UserState, while UpdateTotalProcess and UpdateIconState recompute aggregate progress and
 * icon from the list when called.
 */
using Communication.BlueTooth;
using Communication.CmdChannel;
using Communication.Wifi;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using wclBluetooth;

namespace Communication.Model
{
    public class ShareEndUser : System.ComponentModel.INotifyPropertyChanged
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public EmVersion PhoneVersion { get; set; } = EmVersion.CurrentVersion_2_0;

        public EmEndType EndType { get; set; }
        public ObservableCollection<TransferInfo> TransmissionList { get; set; } = new ObservableCollection<TransferInfo>();
        /// <summary>
        /// Starts true, so a new peer is visible until hidden.
        /// </summary>
        private bool _IsVisibaly = true;

        internal ulong WifiAddrUInt { get; set; }
        /// <summary>
        /// MinValue until set; a failed Bluetooth connect while Connecting sets it ten seconds
        /// ahead of now.
        /// </summary>
        internal System.DateTime LastActiveTime { get; set; } = System.DateTime.MinValue;

        internal wclBluetooth.wclGattClient GattClient { get; set; }
        internal BlueSocket BlueClient { get; set; } = new BlueSocket();
        public EquipmentInfo Equipment { get; set; } = new EquipmentInfo();
        internal int ApType { get; set; }

        /// <summary>
        /// Decimal text of WifiAddrUInt, so two peers with the same address value share an id.
        /// </summary>
        public string DeviceId
        {
            get
            {
                return WifiAddrUInt.ToString();
            }
        }
        private sbyte rssi;
        public virtual sbyte Rssi
        {
            get
            {
                return rssi;
            }
            set
            {
                rssi = value;
                OnPropertyChanged("Rssi");
            }
        }

        private string _userIcon;

        public virtual string UserIcon
        {
            get { return _userIcon; }
            set
            {
                _userIcon = value;
                OnPropertyChanged("UserIcon");
            }
        }

        public bool IsVisibaly
        {
            get { return _IsVisibaly; }
            set
            {
                _IsVisibaly = value;
                OnPropertyChanged("IsVisibaly");
            }
        }
        private string userName;

        public string UserName
        {
            get { return userName; }
            set
            {
                userName = value;
                OnPropertyChanged("UserName");
            }
        }

        private string wifiDirectAddr;

        public string WifiDirectAddr
        {
            get { return wifiDirectAddr; }
            set
            {
                wifiDirectAddr = value;
                OnPropertyChanged("WifiDirectAddr");
            }
        }

        internal EmBlueErrorCode BlueErrorCode { get; set; }
        private EmConnState conntionState;
        public EmConnState ConntionState
        {
            get
            {
                return conntionState;
            }
            // Only a real change logs, updates UserState and notifies; UserState is updated first,
            // so its listeners are notified before ConntionState's.
            internal set
            {
                if (conntionState != value)
                {
                    if (value == EmConnState.None)
                    {
                        _logger.Debug(string.Format("conntionstate {0} -> {1}", conntionState, value));
                    }
                    _logger.Debug(string.Format("conntionstate {0}  --->  {1}", conntionState, value));
                    conntionState = value;

                    updateUIstate(conntionState);
                    OnPropertyChanged("ConntionState");
                }
            }
        }

        /// <summary>
        /// Maps connection events to UI state: None resets, a Wi-Fi error fails, a Bluetooth
        /// connection asks for confirmation, and a Bluetooth failure counts only while Connecting,
        /// otherwise it is just logged. Any other state leaves UserState unchanged.
        /// </summary>
        private void updateUIstate(EmConnState state)
        {
            switch (state)
            {
                case EmConnState.None:
                    UserState = EmUserUIState.None;
                    break;
                case EmConnState.BlueTooth_ConnectFailed:
                    if (UserState == EmUserUIState.Connecting)
                    {
                        UserState = EmUserUIState.ConnectFailed;
                        LastActiveTime = DateTime.Now.AddSeconds(10);
                    }
                    else
                    {
                        _logger.Warn("已经连接后的,蓝牙异常断开...");
                    }
                    break;
                case EmConnState.Wifi_ConnectError:
                    UserState = EmUserUIState.ConnectFailed;
                    break;
                case EmConnState.BlueTooth_Connected:
                    UserState = EmUserUIState.ConnectConfirmation;
                    break;
                default:
                    break;
            }
        }

        public EmWifiWay WifiWay { get; set; }

        /// <summary>
        /// True both for a plain Wi-Fi connection and for Wi-Fi connected with a Bluetooth error.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return ConntionState == EmConnState.Wifi_Connected
                    || ConntionState == EmConnState.Wifi_Connedted_With_BlueErr;
            }
        }

        private EmUserUIState uistate;
        public EmUserUIState UserState
        {
            get
            {
                return uistate;
            }
            set
            {
                // Assigning the current value is ignored, so repeated events raise no extra
                // notifications.
                if (uistate != value)
                {
                    _logger.Debug(string.Format("UserState {0}  ===>  {1}", uistate, value));
                    uistate = value;
                    OnPropertyChanged("UserState");
                }
            }
        }
        internal ulong ReadIPAddr { get; set; }
        public string ApAddr { get; internal set; }
        public string ApPassword { get; internal set; }

        public long ActiveAddress { get; internal set; }

        private double totalProcess;
        public double TotalProcess
        {
            get
            {
                return totalProcess;
            }
            set
            {
                totalProcess = value;
                OnPropertyChanged("TotalProcess");
            }
        }
        public EmTransIconState iconState;
        public EmTransIconState IconState
        {
            get
            {
                return iconState;
            }
            set
            {
                iconState = value;
                OnPropertyChanged("IconState");
            }
        }
        /// <summary>
        /// None for an empty list, Error if any transfer is in a disk-full, network-error or
        /// refused state, otherwise Ready.
        /// </summary>
        private EmTransIconState ComputeIconState()
        {
            if (TransmissionList.Count == 0)
                return EmTransIconState.None;
            foreach (TransferInfo tinfo in TransmissionList)
            {
                if (tinfo.TranState == EmTransState.DiskFullError
                    || tinfo.TranState == EmTransState.NetError
                    || tinfo.TranState == EmTransState.Refuse)
                    return EmTransIconState.Error;
            }
            return EmTransIconState.Ready;
        }
        /// <summary>
        /// Averages the 0–100 Progress values. Example: 40 and 80 give 120/200 = 0.6, returned as
        /// 60. A single item returns its own Progress; an empty list gives 0.
        /// </summary>
        private double ComputeTotalProcess()
        {
            if (TransmissionList.Count == 0)
                return 0;
            double progressSum = 0;
            double fullProgress = 0;
            double rate = 0;
            if (TransmissionList.Count == 1)
            {
                return TransmissionList[0].Progress;
            }
            foreach (TransferInfo item in TransmissionList)
            {
                progressSum += item.Progress;
            }
            fullProgress = 100 * TransmissionList.Count;
            rate = progressSum / fullProgress;
            rate = rate * 100;
            return rate;
        }

        /// <summary>
        /// Binds the transfer to this user and inserts it first, so the newest transfer is at index
        /// 0.
        /// </summary>
        internal void AddTrans(TransferInfo tinfo)
        {
            if (tinfo.EndUser != this)
                tinfo.EndUser = this;
            TransmissionList.Insert(0, tinfo);
        }

        /// <summary>
        /// Only received transfers leave the list; sent ones stay with their final state.
        /// </summary>
        internal void TransReject(TransferInfo currentTransferInfo)
        {
            if (currentTransferInfo.TransDir == EmTransDir.Revice)
            {
                TransmissionList.Remove(currentTransferInfo);
            }
            UserState = EmUserUIState.TransReject;
        }

        internal void TransFinish(TransferInfo currentTransferInfo)
        {
            if (currentTransferInfo.TransDir == EmTransDir.Revice)
            {
                TransmissionList.Remove(currentTransferInfo);
            }
        }

        internal void TransError(TransferInfo currentTransferInfo)
        {
            if (currentTransferInfo.TransDir == EmTransDir.Revice)
            {
                TransmissionList.Remove(currentTransferInfo);
            }
            UserState = EmUserUIState.TransError;
        }

        /// <summary>
        /// Unlike the reject, finish and error paths, cancel also recomputes IconState from the
        /// remaining list.
        /// </summary>
        internal void TransCancel(TransferInfo currentTransferInfo)
        {
            if (currentTransferInfo.TransDir == EmTransDir.Revice)
            {
                TransmissionList.Remove(currentTransferInfo);
            }
            UserState = EmUserUIState.TransCancel;
            UpdateIconState();
        }

        public void UpdateTotalProcess()
        {
            // Assigning TotalProcess raises PropertyChanged even when the value is unchanged.
            TotalProcess = ComputeTotalProcess();
        }
        public void UpdateIconState()
        {
            IconState = ComputeIconState();
            _logger.Info("IconState  " + IconState.ToString());
        }

        /// <summary>
        /// navtie netty 命令连接
        /// </summary>
        internal CmdChannelNetty CmdChannel { get; set; }

        public override string ToString()
        {
            // ReadIPAddr is printed in hexadecimal.
            return string.Format("User:{0} Blue:{1} s:{2}", userName, ReadIPAddr.ToString("X"), conntionState);
        }

        internal EmTask NextTask { get; set; }

        public bool IsWifiConnected
        {
            get
            {
                return conntionState == EmConnState.Wifi_Connected
                || conntionState == EmConnState.Wifi_Connedted_With_BlueErr;
            }
        }

        internal CClientDevice WifiChannel { get; set; }
    }







}
