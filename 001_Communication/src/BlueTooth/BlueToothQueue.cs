/*
 * Keeps one shared list of discovered Bluetooth endpoints for the UI, plus DicMap, which maps both
 * their Bluetooth and Wi-Fi addresses to each user. Connections from either side come in through
 * RegisterRemoteClient or RegisterLocateClient. These either refresh LastActiveTime on a known
 * user or add a new user through DealWithSearchedEndPoint. Unregistering never removes a user; it
 * only moves the connection state on. A DispatcherTimer started by TrimIdleStart prunes users that
 * have been idle too long and are not in a live state, raising OnSearchedEndPoint with false
 * before each removal. Beacon sightings arrive through CheckExistBeacon, and CollectionPartName
 * reassembles remote names that are sent in numbered parts.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace Communication.BlueTooth
{
    public class BlueToothQueue
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created on the first GetInstance call and shared after that. The constructor is private,
        /// so GetInstance is the only way to get an instance.
        /// </summary>
        static BlueToothQueue _instance;

        /// <summary>
        /// Users are added to this list directly, but List_Remove only queues their removal on the
        /// dispatcher. The list can therefore still briefly hold users that are already gone from
        /// DicMap.
        /// </summary>
        public ObservableCollection<ShareEndUser> UIDeviceList { set; get; }

        /// <summary>
        /// Raised with true when DealWithSearchedEndPoint adds a user, and with false when
        /// TrimIdleConnect drops an idle one.
        /// </summary>
        public event Action<ShareEndUser, bool> OnSearchedEndPoint;
        /// <summary>
        /// Raised by CheckDistinct when DistanceDetect.Watch returns true, and by the detector's
        /// no-signal callback for the user that was watched last.
        /// </summary>
        public event Action<ShareEndUser> OnLongDistanced;

        DispatcherTimer timerclear;
        const int IntenalTimeSecond = 5;
        /// <summary>
        /// Idle seconds after which TrimIdleConnect may drop a user. With ticks every 5 seconds, a
        /// user goes between 14 and 19 seconds after its last activity.
        /// </summary>
        const int NoSignleSecond = 14;

        DistanceDetect _distancedetect;
        /// <summary>
        /// The user last passed to the distance detector; the detector's no-signal callback reports
        /// this user.
        /// </summary>
        ShareEndUser curuser;

        /// <summary>
        /// Each user is stored under its ReadIPAddr and, when nonzero, its WifiAddrUInt, so a
        /// beacon can be matched by either address.
        /// </summary>
        Dictionary<ulong, ShareEndUser> DicMap = new Dictionary<ulong, ShareEndUser>();

        /// <summary>
        /// Name collections still missing parts, keyed by Wi-Fi address. An entry is dropped once
        /// its name is complete or when a part arrives with a different count.
        /// </summary>
        Dictionary<ulong, CollName> dicColl = new Dictionary<ulong, CollName>();

        /// <summary>
        /// Gathers the numbered parts of a remote name. Parts are 1-based and kept by index, so
        /// they can arrive in any order.
        /// </summary>
        internal class CollName
        {
            static Logger _logger = LogManager.GetCurrentClassLogger();
            public  ulong mainaddr;
            ulong _blueaddr = 0;
            public ulong blueaddr
            {
                get { return _blueaddr; }
                set
                {
                    _blueaddr = value;
                }
            }
            public int count;
            List<byte>[] parts;
            private string remotename = string.Empty;
            public CollName(int count)
            {
                this.count = count;
                parts = new List<byte>[count];
            }
            /// <summary>
            /// True only when every slot from 1 to count has arrived. This is what keeps SetData
            /// from decoding a partial name.
            /// </summary>
            bool isfull()
            {
                if (parts != null)
                    return parts.All(t => t != null);
                return false;
            }
            /// <summary>
            /// Returns true only on the call that fills the last slot. An index outside 1..count
            /// returns false, and a repeated index keeps the first data. Bytes are copied from
            /// offset up to length or up to the first zero byte. Example: with count 2, part 2
            /// arrives first and returns false; part 1 then returns true, and RemoteName is part
            /// 1's bytes followed by part 2's, decoded as UTF-8.
            /// </summary>
            public bool SetData(int index, byte[] data, int offset,int length)
            {
                if (index < 1 || index > count)
                    return false;
                index-=1;
                if (parts[index] != null)
                {
                    return isfull();
                }
                List<byte> part = new List<byte>();
                parts[index] = part;
                for (int i = offset; i < offset + length; i++)
                {
                    if (data[i] == 0)
                        break;
                    part.Add(data[i]);
                }
                if (isfull())
                {
                    List<byte> bytes = new List<byte>();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        bytes.AddRange(parts[i]);
                    }
                    remotename = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
                    return true;
                }
                return false;
            }
            public string RemoteName
            {
                get { return remotename; }
            }
        }

        /// <summary>
        /// Feeds one name part into the collection for wifiaddr and returns that collection only
        /// when this part completes the name. A negative length from
        /// EvritraBusiness.GetZeroByteLength drops the part before any state changes. A part whose
        /// count differs from the stored collection discards the whole collection, so gathering
        /// starts over.
        /// </summary>
        internal CollName CollectionPartName(ulong wifiaddr,ulong blueaddr,int count,int index,byte[] data,int offset)
        {
            int len = EvritraBusiness.GetZeroByteLength(data, offset);
            if (len < 0)
                return null;

            CollName coll = null;
            if (!dicColl.TryGetValue(wifiaddr, out coll ))
            {
                coll = new CollName(count);
                dicColl.Add(wifiaddr, coll);
            }
            //不管有没有，这里都要更新blueaddr,以防反扫应答过来的信息
            if (blueaddr != 0)
                coll.blueaddr = blueaddr;

            if (count != coll.count)
            {
                _logger.Error("广播包有毒");
                dicColl.Remove(wifiaddr);
                return null;
            }
            // A completed collection leaves dicColl, so a later broadcast of the same name starts
            // again from empty slots.
            if (coll.SetData(index, data, offset, len))
            {
                dicColl.Remove(wifiaddr);
                return coll;
            }
            return null;
        }

        public static BlueToothQueue GetInstance()
        {
            if (_instance == null)
            {
                _instance = new BlueToothQueue();
            }
            return _instance;
        }

        private BlueToothQueue()
        {
            UIDeviceList = new ObservableCollection<ShareEndUser>();
        }

        public int Count
        {
            get { return UIDeviceList.Count; }
        }

        public ShareEndUser this[int index]
        {
            get
            {
                return UIDeviceList[index];
            }
        }

        /// <summary>
        /// Searches UIDeviceList by ReadIPAddr only, not DicMap. A Wi-Fi address therefore never
        /// matches here, and a user whose removal is queued can still be found until the dispatcher
        /// runs that removal.
        /// </summary>
        public ShareEndUser Find(ulong address)
        {
            return UIDeviceList.FirstOrDefault(t => t.ReadIPAddr == address);
        }


       /// <summary>
       /// Records a connection opened by the remote device. A known address gets its ClientRemote
       /// replaced and LastActiveTime refreshed, which keeps TrimIdleConnect from dropping it. An
       /// unknown address becomes a new user, added through DealWithSearchedEndPoint.
       /// </summary>
       public void RegisterRemoteClient(wclBluetooth.wclRfCommServerClientConnection Client,string remoteName)
        {
            var exuser = Find((ulong)Client.Address);
            if (exuser == null)
            {
                exuser = new ShareEndUser();
                exuser.ReadIPAddr =(ulong) Client.Address;
                if (string.IsNullOrEmpty(exuser.UserName))
                {
                    exuser.UserName = remoteName;
                }
                exuser.BlueClient.ClientRemote = Client;
                exuser.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterRemoteClient Add 一个连接.. {0}", exuser));
                DealWithSearchedEndPoint(exuser, true);
            }
            else
            {
                if(exuser.BlueClient.ClientRemote!=null)
                    _logger.Info(string.Format("ClientRemote 替换 {0}", exuser.BlueClient.ClientRemote.Server.State));
                exuser.BlueClient.ClientRemote = Client;
                ///存在的情况下时间更新
                exuser.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterRemoteClient 更新存在一个连接.. {0}", exuser));
            }
        }

        /// <summary>
        /// Clears only ClientRemote. The user stays listed while DealWithSearchedEndPoint with
        /// false moves its ConntionState on, and TrimIdleConnect handles the actual removal.
        /// </summary>
        public void UnRegisterRemoteClient(wclBluetooth.wclRfCommServerClientConnection Client)
        {
            var exuser = Find((ulong)Client.Address);
            if (exuser!=null)
            {
                _logger.Info(string.Format("蓝牙移除对端.. {0}", exuser));
                exuser.BlueClient.ClientRemote = null;

                CheckIdleConn();
                DealWithSearchedEndPoint(exuser,false);
            }
        }

        /// <param name="Client">本地搜寻</param>
        /// <param name="BlueAddress">蓝牙地址</param>
        /// <param name="ActiveAddress">主动Wifi-Direct地址</param>
        /// <param name="WifiAddress">被动Wifi-Direct地址</param>
        public void RegisterLocateClient(wclBluetooth.wclRfCommClient Client, ulong BlueAddress, long ActiveAddress, ulong WifiAddress, string remotename, string ssidname,EmEndType endtype)
        {
            // adduser is true on every path that reaches the check for a new user below, so a new
            // user is always added through DealWithSearchedEndPoint.
            ShareEndUser exuser = null;
            bool adduser = false;
            // Without a Bluetooth address the device can only be matched by the name it was stored
            // under, the remote name or else the SSID name; a random number then stands in as its
            // key, so this user is not found again by address later.
            if (BlueAddress == 0)
            {
                if (ActiveAddress != 0 && !string.IsNullOrEmpty(ssidname))
                {
                    BlueAddress = (ulong)(new Random().Next());
                   // Matches on remotename when it is set and on ssidname otherwise, the same rule
                   // used below to name a new user.
                   exuser= UIDeviceList.FirstOrDefault(t => t.UserName == (string.IsNullOrEmpty(remotename) ? ssidname : remotename));
                    adduser = true;
                }
                else
                {
                    return;
                }
            }
            else
            { 
                exuser = Find(BlueAddress);
                adduser = true;
            }

            // A new user takes the Bluetooth address as ReadIPAddr and stores both Wi-Fi
            // addresses; List_Add then indexes these in DicMap.
            if (exuser == null)
            {
                exuser = new ShareEndUser();
                exuser.ReadIPAddr = BlueAddress;
                exuser.ActiveAddress = ActiveAddress;
                exuser.WifiAddrUInt = WifiAddress;
                if (string.IsNullOrEmpty(exuser.UserName))
                {
                    exuser.UserName = remotename;
                }
                if(string.IsNullOrEmpty(exuser.UserName))
                    exuser.UserName = ssidname;

                exuser.BlueClient.ClientSelf = Client;
                exuser.EndType =endtype;
                exuser.LastActiveTime = DateTime.Now;
                DealWithSearchedEndPoint(exuser, adduser);
            }
            else
            {
                // An existing user gets a new ClientSelf and ActiveAddress, but keeps the
                // ReadIPAddr and WifiAddrUInt from its first registration.
                if (exuser.BlueClient.ClientSelf != null)
                    _logger.Info(string.Format("ClientSelf 替换 {0}", exuser.BlueClient.ClientSelf.State));
                exuser.BlueClient.ClientSelf = Client;
                exuser.ActiveAddress = ActiveAddress;

                if (string.IsNullOrEmpty(exuser.UserName))
                {
                    exuser.UserName = remotename;
                }
                exuser.LastActiveTime = DateTime.Now;
                _logger.Info(string.Format("RegisterLocateClient 已经存在一个连接.. {0}", exuser));
            }

        }

        /// <summary>
        /// Disconnects and clears ClientSelf. If Disconnect throws, the exception is logged and
        /// ClientSelf stays set. In either case the state change through DealWithSearchedEndPoint
        /// still runs.
        /// </summary>
        public void UnRegisterLocateClient(wclBluetooth.wclRfCommClient Client)
        {
            var exuser = Find((ulong)Client.Address);
            if (exuser != null)
            {
                _logger.Info(string.Format("蓝牙断开本端.. {0}", exuser));
                if (exuser.BlueClient != null && exuser.BlueClient.ClientSelf != null)
                {
                    try
                    {
                        exuser.BlueClient.ClientSelf.Disconnect();
                        exuser.BlueClient.ClientSelf = null;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    } 
                }
                else
                {
                    _logger.Error(string.Format("btep BlueClient is null {0}" , exuser));
                }
                CheckIdleConn();
                DealWithSearchedEndPoint(exuser, false);
            }
        }

        /// <summary>
        /// 清理空闲链接(单位 秒)
        /// </summary>
        public void TrimIdleStart()
        {
            // The timer is created only once; later calls just restart it. A DispatcherTimer ticks
            // on the dispatcher thread that created it.
            if (timerclear == null)
            { 
                timerclear = new DispatcherTimer();
                timerclear.Interval = TimeSpan.FromSeconds(IntenalTimeSecond);
                timerclear.Tick += Timerclear_Tick;
            }
            timerclear.Start();
        }

        private void Timerclear_Tick(object sender, EventArgs e)
        {
            TrimIdleConnect(NoSignleSecond);
        }

        /// <summary>
        /// Stops the ticks but keeps the timer, so TrimIdleStart can resume it.
        /// </summary>
        public void TrimIdleStop()
        {
            if (timerclear != null)
            {
                timerclear.Stop();
            }
        }

        /// <param name="idleSecond">清理空闲间隔(秒)</param>
        public void TrimIdleConnect(double idleSecond)
        {
            for (int i = UIDeviceList.Count - 1; i >= 0; i--)
            {
                var user = UIDeviceList[i];
                // Users whose LastActiveTime is DateTime.MinValue never expire.
                if (user.LastActiveTime == DateTime.MinValue)
                { 
                    continue;
                }
                TimeSpan span = DateTime.Now - user.LastActiveTime;
                if (span.TotalSeconds >= idleSecond)
                {
                    //如果等于为连接失败//传输中
                    if (user.ConntionState!=EmConnState.None
                        &&user.ConntionState != EmConnState.BlueTooth_ConnectFailed
                        ||user.UserState==EmUserUIState.Connecting
                        )
                    {
                        // Because && binds tighter than ||, a user is kept when its state is
                        // neither None nor BlueTooth_ConnectFailed, or when its UserState is
                        // Connecting, and keeping it restarts its idle time. Example: a user idle
                        // for 15 seconds in BlueTooth_Connected is kept, while one idle for 15
                        // seconds in None and not Connecting is removed.
                        user.LastActiveTime = DateTime.Now;
                    }
                    else
                    {
                        _logger.Info(string.Format("Long time no see {0} {1} {2} ", user.ConntionState,user.UserState,user)
                            + string.Format("{0} ", user.LastActiveTime.ToString("HH:mm:ss"))
                            + string.Format("{0}", span)
                            );
                        // The false event is raised before the removal is queued, so handlers
                        // still see the user in UIDeviceList.
                        OnSearchedEndPoint?.Invoke(user, false);
                        List_Remove(i);
                    }
                }
            }
        }
        
        void CheckIdleConn()
        {
        }
        /// <summary>
        /// Dictionary.Add throws on a key that is already present. Neither address may already be
        /// in DicMap, and a nonzero ReadIPAddr equal to WifiAddrUInt would also collide.
        /// </summary>
        void List_Add(ShareEndUser user)
        {
            if(user.ReadIPAddr!=0)
                DicMap.Add(user.ReadIPAddr, user);
            if(user.WifiAddrUInt!=0)
                DicMap.Add(user.WifiAddrUInt, user);
            UIDeviceList.Add(user);
        }

        /// <summary>
        /// 清空常规设备显示集合，不过连接中的设备生存周期会依然延续。
        /// </summary>
        public void ClearBlueList()
        {
            // Unlike TrimIdleConnect, this raises no OnSearchedEndPoint event for the users it
            // removes. List_Remove queues the list change on the dispatcher rather than making it
            // during this loop.
            foreach (var item in UIDeviceList)
            {
                _logger.Info(string.Format("清理蓝牙信息 {0}", item.ToString()));
                List_Remove(item);
            }
        }
        /// <summary>
        /// A null user is ignored. DicMap entries are removed at once, and Dictionary.Remove just
        /// returns false for a missing key, including 0. The UIDeviceList removal is queued with
        /// BeginInvoke on the application dispatcher.
        /// </summary>
        void List_Remove(ShareEndUser user)
        {
            if(user==null)
                return;
            //添加流程中可以被删除,饶了
            DicMap.Remove(user.WifiAddrUInt);
            DicMap.Remove(user.ReadIPAddr);

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                UIDeviceList.Remove(user);
            }));
        }
        /// <summary>
        /// The user is looked up by index immediately, even though its removal from the list is
        /// deferred.
        /// </summary>
        void List_Remove(int index)
        {
            List_Remove(UIDeviceList[index]);
        }

        /// <summary>
        /// With add true, this first raises OnSearchedEndPoint(true), even for a user already
        /// listed, and then lists the user unless one with the same ReadIPAddr exists. With add
        /// false, nothing is removed. DisConnecting is left as it is, a Wi-Fi connection becomes
        /// Wifi_Connedted_With_BlueErr, and any other state becomes BlueTooth_ConnectFailed, which
        /// lets TrimIdleConnect drop the user once it is idle.
        /// </summary>
        void DealWithSearchedEndPoint(ShareEndUser user, bool add)
        {
            if (add)
            {
                OnSearchedEndPoint?.Invoke(user, true);

                var exuser = UIDeviceList.FirstOrDefault(t => t.ReadIPAddr == user.ReadIPAddr);
                if (exuser == null)
                {
                    exuser = user;
                    List_Add(exuser);
                }
                exuser.ReadIPAddr = user.ReadIPAddr;
            }
            else
            {
                if (user.ConntionState == EmConnState.DisConnecting)
                {
                    _logger.Info("蓝牙事先断开");
                    return;
                }
                //结束了
                if (user.ConntionState != EmConnState.Wifi_Connected
                    && user.ConntionState != EmConnState.Wifi_Connedted_With_BlueErr
                    )
                {
                    _logger.Info(string.Format("如果wifi已经连接不进行断开 {0}.", user.ConntionState));
                    user.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                }
                else
                {
                    _logger.Info(string.Format("wifi连接过程中蓝牙突然断开. {0}", user.ConntionState));
                    user.ConntionState = EmConnState.Wifi_Connedted_With_BlueErr;
                }
            }
        }

        /// <summary>
        /// Only connected users are watched. The detector is created and subscribed once, on first
        /// use. curuser is overwritten on every call, so the no-signal callback reports the most
        /// recently watched user.
        /// </summary>
        private void CheckDistinct(ShareEndUser user)
        {
            if (user.IsConnected)
            {
                if (_distancedetect == null)
                {
                    _distancedetect = new DistanceDetect();
                    _distancedetect.LongTimeNoLowSingle += _distancedetect_LongTimeNoLowSingle;
                }
                curuser = user;
                if (_distancedetect.Watch(user.Rssi))
                {
                    _logger.Info("检测到距离超长...");
                    OnLongDistanced?.Invoke(user);
                }
            }
        }

        private void _distancedetect_LongTimeNoLowSingle()
        {
            _logger.Debug("超距后无信号");
            if (curuser != null)
                OnLongDistanced?.Invoke(curuser);
        }

        /// <summary>
        /// Beacon发现返回值
        /// </summary>
        internal EmBlueState CheckExistBeacon(ulong realaddr,long address, ulong wifiAddr, sbyte rssi)
        {
            // The Wi-Fi address is tried first, and only that match runs the distance check. A
            // match on the real Bluetooth address only refreshes Rssi and LastActiveTime. Either
            // match returns Connecting; no match returns None and changes nothing.
            if (DicMap.ContainsKey(wifiAddr))
            {
                var user = DicMap[wifiAddr];
                user.Rssi = rssi;
                user.LastActiveTime = DateTime.Now;
                CheckDistinct(user);
                return EmBlueState.Connecting;
            }
            else if (DicMap.ContainsKey(realaddr))
            {
                var user = DicMap[realaddr];
                user.Rssi = rssi;
                user.LastActiveTime = DateTime.Now;
                return EmBlueState.Connecting;
            }
            return EmBlueState.None;
        }



    }
}
