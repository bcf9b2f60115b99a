/*
 * Advertises the local Bluetooth address and the Wi-Fi SSID as custom Bluetooth LE beacons. The
 * data is split over up to three beacon objects, each carrying at most 14 SSID bytes.
 * BuildBeaconData encodes the parts and sets partCount, which StartBeacon then reads. With one
 * part, StartBeacon starts the first beacon directly; with more, it starts a 6-second timer whose
 * ticks stop every beacon and start the next part in turn. The radio given to StartBeacon is kept
 * for those ticks, so BuildBeaconData has to run before StartBeacon for the rotation to cover
 * every part.
 */
using Communication.Common;
using NLog;
using System;
using System.Text;
using System.Windows.Threading;
using wclBluetooth;
using wclCommon;

namespace Communication.BlueTooth
{
    /// <summary>
    /// 自定义广播，把ipaddress，昵称广播出去
    /// </summary>
    public class MultiBeacon
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Carries part 1. The two fields below carry parts 2 and 3.
        /// </summary>
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon2;
        wclBluetoothLeCustomBeacon wclBluetoothLeCustomBeacon3;
        wclBluetoothRadio Radio;

        byte[] enddata1;
        byte[] enddata2;
        byte[] enddata3;

        /// <summary>
        /// Number of parts produced by the last BuildBeaconData call; it is 0 before any build.
        /// </summary>
        int partCount;
        /// <summary>
        /// Index of the next part in the rotation. It is not reset when partCount changes.
        /// </summary>
        int BTswitch;

        /// <summary>
        /// Written as the CompanyId of each part's beacon. Because the field is public and static,
        /// a change only affects beacons built afterwards.
        /// </summary>
        public static ushort COMPANY_ID = 709;

        public MultiBeacon()
        {
            Init();
        }
        DispatcherTimer dispatcherTimer;
        /// <summary>
        /// Creates the three beacons and the rotation timer. The constructor calls this, and
        /// BuildBeaconData, StartBeacon and StopBeacon all use these objects.
        /// </summary>
        public void Init()
        {
            wclBluetoothLeCustomBeacon = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon.OnStarted += wclBluetoothLeCustomBeacon_OnStarted;
            wclBluetoothLeCustomBeacon.OnStopped += wclBluetoothLeCustomBeacon_OnStopped;
            wclBluetoothLeCustomBeacon2 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon2.OnStarted += wclBluetoothLeCustomBeacon2_OnStarted;
            wclBluetoothLeCustomBeacon2.OnStopped += wclBluetoothLeCustomBeacon2_OnStopped;
            wclBluetoothLeCustomBeacon3 = new wclBluetoothLeCustomBeacon();
            wclBluetoothLeCustomBeacon3.OnStarted += wclBluetoothLeCustomBeacon3_OnStarted;
            wclBluetoothLeCustomBeacon3.OnStopped += wclBluetoothLeCustomBeacon3_OnStopped;
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 6);
        }
        /// <summary>
        /// A DispatcherTimer first ticks one interval after Start, so with several parts nothing is
        /// advertised for the first 6 seconds. A partCount of 0 or 1 starts the first beacon at
        /// once, and a nonzero result is logged in hex.
        /// </summary>
        public void StartBeacon(wclBluetoothRadio Radio)
        {
            this.Radio = Radio;
            if (partCount > 1)
            {
                dispatcherTimer.Start();
                _logger.Info("开始Beacon广播");
            }
            else
            {
                int res = wclBluetoothLeCustomBeacon.Start(Radio);
                if (res != 0)
                    _logger.Info("BeginListen Error: 0x" + res.ToString("X8"));
            }
        }
        
        /// <summary>
        /// Each part is laid out as byte 0 = 255, the address bytes from offset 1, byte 7 = part
        /// number, byte 8 = total parts, and the SSID slice from byte 9 on. Bytes 7 and 8 are
        /// written after the address copy, so they replace whatever address bytes fell there. The
        /// SSID is split into slices 0-13, 14-27 and 28-41, built largest first.
        /// </summary>
        public int BuildBeaconData()
        {
            byte[] addr = BitConverter.GetBytes(EvritraBusiness.LocalBlueAddr);

            string ssid = String.Empty;
            var wifissid = EvritraBusiness.GetSSID(ref ssid);
            //数据包从1开始
            int partCount = 0;
            var wifissidbytes = System.Text.Encoding.UTF8.GetBytes(wifissid);
            //按42算
            int len_pack = 0;
            // The UTF-8 SSID is cut to 42 bytes, which is three 14-byte slices.
            if (wifissidbytes.Length > 42)
            {
                _logger.Warn(string.Format("长度可能过长 {0}", wifissid));
                len_pack = 42;
            }
            else
            {
                len_pack = wifissidbytes.Length;
            }
            //第3个包
            if (len_pack > 28)
            {
                //贪婪获取
                var part3Length = len_pack - 28;
                // Example: a 30-byte SSID gives part 3 as bytes 28-29, an 11-byte packet. len_pack
                // then drops to 28, part 2 takes bytes 14-27 and part 1 takes bytes 0-13, all
                // three marked total 3, and the method returns 3.
                byte[] part3Bytes = new byte[part3Length];
                Buffer.BlockCopy(wifissidbytes, 28, part3Bytes, 0, part3Length);

                enddata3 = new byte[9 + part3Bytes.Length];
                Buffer.BlockCopy(addr, 0, enddata3, 1, addr.Length);

                enddata3[0] = 255;
                enddata3[7] = 3;
                enddata3[8] = 3;
                Buffer.BlockCopy(part3Bytes, 0, enddata3, 9, part3Bytes.Length);
                wclBluetoothLeCustomBeacon3.Data = enddata3;
                wclBluetoothLeCustomBeacon3.CompanyId = MultiBeacon.COMPANY_ID;

                // partCount keeps the highest part built, since the largest part is handled first.
                if (partCount == 0)
                    partCount = 3;
                ///保证后续包从第14个开始
                len_pack -= (len_pack - 28);
            }

            //第2个包
            if (len_pack > 14)
            {
                //贪婪获取
                var part2Length = len_pack - 14;
                byte[] part2Bytes = new byte[part2Length];
                Buffer.BlockCopy(wifissidbytes, 14, part2Bytes, 0, part2Length);

                enddata2 = new byte[9 + part2Bytes.Length];
                Buffer.BlockCopy(addr, 0, enddata2, 1, addr.Length);

                enddata2[0] = 255;
                Buffer.BlockCopy(part2Bytes, 0, enddata2, 9, part2Bytes.Length);
                enddata2[7] = 2;
                // Totals are computed from the full SSID length rather than from len_pack, so an
                // SSID longer than 42 bytes still reports 3.
                if (wifissidbytes.Length > 28)
                {
                    enddata2[8] = 3;//表示总数
                }
                else
                {
                    enddata2[8] = 2;//表示总数
                }
                wclBluetoothLeCustomBeacon2.Data = enddata2;
                wclBluetoothLeCustomBeacon2.CompanyId = MultiBeacon.COMPANY_ID;
                if (partCount == 0)
                    partCount = 2;
                len_pack -= (len_pack - 14);
            }

            //第1个包
            if (len_pack > 0)
            {
                var part1Length = len_pack;
                byte[] part1Bytes = new byte[part1Length];
                Buffer.BlockCopy(wifissidbytes, 0, part1Bytes, 0, part1Length);
                enddata1 = new byte[9 + part1Bytes.Length];
                Buffer.BlockCopy(addr, 0, enddata1, 1, addr.Length);

                enddata1[0] = 255;
                Buffer.BlockCopy(part1Bytes, 0, enddata1, 9, part1Bytes.Length);

                enddata1[7] = 1;
                // Total rule: more than 28 bytes gives 3, 15 to 28 gives 2, and 1 to 14 gives 1.
                // For example, a 20-byte SSID yields parts 1 and 2, both marked total 2.
                if (wifissidbytes.Length > 28)
                {
                    enddata1[8] = 3;//表示总数
                }
                else if (wifissidbytes.Length > 14)
                {
                    enddata1[8] = 2;
                }
                else
                {
                    enddata1[8] = 1;//表示总数
                }
                wclBluetoothLeCustomBeacon.Data = enddata1;
                wclBluetoothLeCustomBeacon.CompanyId = MultiBeacon.COMPANY_ID;
                if (partCount == 0)
                    partCount = 1;
            }
            // An empty SSID builds no part and returns 0. The beacons keep any Data from an
            // earlier build, and StartBeacon then starts the first beacon directly.
            this.partCount = partCount;
            return partCount;
        }


        /// <summary>
        /// Each tick stops all three beacons before starting the chosen one, so the parts take
        /// turns. With a partCount of 0 or 1 no branch runs, res stays 0, and all beacons stay
        /// stopped.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            int res = 0;
            wclBluetoothLeCustomBeacon.Stop();
            wclBluetoothLeCustomBeacon2.Stop();
            wclBluetoothLeCustomBeacon3.Stop();

            if (partCount == 3)
            {
                // BTswitch cycles 0,1,2,0 here, so each part gets one turn per round.
                switch (BTswitch % 3)
                {
                    case 1:
                        res = wclBluetoothLeCustomBeacon2.Start(Radio);
                        break;
                    case 2:
                        res = wclBluetoothLeCustomBeacon3.Start(Radio);
                        break;
                    default:
                        res = wclBluetoothLeCustomBeacon.Start(Radio);
                        break;
                }
                BTswitch++;
                if (BTswitch > 2)
                    BTswitch = 0;
            }
            else if (partCount == 2)
            {
                // With two parts, an even BTswitch starts part 1 and an odd one starts part 2,
                // alternating on each tick.
                if (BTswitch % 2 == 1)
                {
                    res = wclBluetoothLeCustomBeacon2.Start(Radio);
                }
                else
                {
                    res = wclBluetoothLeCustomBeacon.Start(Radio);
                }
                BTswitch++;
                if (BTswitch > 1)
                    BTswitch = 0;
            }
            // Only the result of starting the chosen beacon is checked; the Stop results are
            // ignored.
            if (res != 0)
            {
                _logger.Error("multibeacon .. start failed");
            }
 
        }

        private void wclBluetoothLeCustomBeacon_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon_OnStopped(object sender, EventArgs e)
        {
        }
        private void wclBluetoothLeCustomBeacon2_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon2_OnStopped(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon3_OnStarted(object sender, EventArgs e)
        {
        }

        private void wclBluetoothLeCustomBeacon3_OnStopped(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stops the rotation timer and all three beacons; only the first beacon's result is
        /// logged.
        /// </summary>
        internal void StopBeacon()
        {
            _logger.Info("Custom  StopBeacon");
            dispatcherTimer.Stop();
            wclBluetoothLeCustomBeacon2.Stop();
            wclBluetoothLeCustomBeacon3.Stop();
            if (wclBluetoothLeCustomBeacon.Advertising)
            {
                _logger.Info("Custom beacon is Advertising. Stopping...");
                int res = wclBluetoothLeCustomBeacon.Stop();
                if (res != 0)
                    _logger.Info("Error: 0x" + res.ToString("X8"));
                else
                    _logger.Info("Custom Beacon has been stopped");
            }
        }
    }
}
