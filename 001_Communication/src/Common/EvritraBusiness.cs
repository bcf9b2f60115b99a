using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Communication.Model;
using Communication.Wifi;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Communication.Common
{
    /// <summary>
    /// Library-wide state (application mode, local addresses, connection flags) and the helpers
    /// the transfer code shares: config, names, addresses, MD5, Base64, file header, store path,
    /// temp files and packages.
    /// </summary>
    public static class EvritraBusiness
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private const string LocalConfigPath = @"C:\config.ini";
        private const string LocalConfigSection = "config";
        private const string SettingKeyPath = "Software\\Evritra\\PCManager\\AToW";

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public static EMApplicationMode AppModel { get; set; }

        /// <summary>
        /// Another program holds the Wi-Fi Direct adapter (a hotspot is open).
        /// </summary>
        public static bool OccupyByOther { get; set; }
        /// <summary>
        /// The PC also hosts a P2P group for phones that cannot own one.
        /// </summary>
        public static bool CompatOldPhoneP2p { get; set; }
        /// <summary>
        /// Set when the phone's hello answer carries its P2P address (the phone owns the group).
        /// </summary>
        public static bool PhoneAsP2POwner { get; set; }
        /// <summary>
        /// The hello being sent belongs to a reconnect.
        /// </summary>
        public static bool TempIsRetry { get; set; }
        /// <summary>
        /// Demo switch: file data over Bluetooth, phone beacons only logged.
        /// </summary>
        public static bool IsBlueToothDemo { get; set; }
        /// <summary>
        /// Other PCs' beacons (0xFF frames) are only of use in the PC-to-PC quick-post mode.
        /// </summary>
        public static bool IsScanPC
        {
            get { return AppModel == EMApplicationMode.QuickTrans; }
        }
        /// <summary>
        /// The PC advertises its address and SSID (MultiBeacon) only in the quick-post mode, where
        /// other PCs scan for it.
        /// </summary>
        public static bool IsStartBeacon
        {
            get { return AppModel == EMApplicationMode.QuickTrans; }
        }

        /// <summary>
        /// Local Bluetooth address as a 48-bit number (0x112233445566 for 11:22:33:44:55:66), 0
        /// when unknown.
        /// </summary>
        public static ulong LocalBlueAddr { get; private set; }
        public static string LocalBlueAddrString { get; private set; } = string.Empty;
        /// <summary>
        /// Wi-Fi adapter MAC, "XX:XX:XX:XX:XX:XX".
        /// </summary>
        public static string LocalWifiAddr { get; private set; } = string.Empty;
        public static string LocalWifiIP { get; private set; } = string.Empty;

        /// <summary>
        /// Fills the local addresses from the network adapters: the Wi-Fi adapter (not a virtual
        /// one, an up one first) gives LocalWifiAddr and LocalWifiIP; the Bluetooth PAN adapter,
        /// whose MAC is the radio address, gives LocalBlueAddr (0 when there is none).
        /// </summary>
        public static void Initialize()
        {
            try
            {
                var nets = NetworkInterface.GetAllNetworkInterfaces();
                var wifi = nets.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                                           && !n.Description.Contains("Virtual"))
                               .OrderBy(n => n.OperationalStatus == OperationalStatus.Up ? 0 : 1)
                               .FirstOrDefault();
                if (wifi != null)
                {
                    LocalWifiAddr = FormatMac(wifi.GetPhysicalAddress().GetAddressBytes());
                    LocalWifiIP = GetIPv4(wifi);
                }

                var blue = nets.FirstOrDefault(n => n.Description.Contains("Bluetooth"));
                if (blue != null)
                {
                    ulong addr = 0;
                    foreach (byte b in blue.GetPhysicalAddress().GetAddressBytes())
                    {
                        addr = (addr << 8) | b;
                    }
                    LocalBlueAddr = addr;
                }
                LocalBlueAddrString = CommunicationLayer.ConvertToRealAddr(LocalBlueAddr);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private static string FormatMac(byte[] bytes)
        {
            return string.Join(":", bytes.Select(b => b.ToString("X2")));
        }

        private static string GetIPv4(NetworkInterface net)
        {
            var ip = net.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? string.Empty : ip.Address.ToString();
        }

        /// <summary>
        /// Reads key from the [config] section of C:\config.ini, as the app does. True only when
        /// the file exists and the value is not empty.
        /// </summary>
        public static bool LocalConfigTryGet(string key, out string value)
        {
            value = string.Empty;
            try
            {
                if (File.Exists(LocalConfigPath))
                {
                    StringBuilder temp = new StringBuilder(255);
                    if (GetPrivateProfileString(LocalConfigSection, key, "", temp, 255, LocalConfigPath) > 0)
                    {
                        value = temp.ToString();
                        return true;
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
        /// Value of key in section of the plugin's configuration (WrapPlugin.dll).
        /// </summary>
        public static string GetConfigByKey(string section, string key)
        {
            StringBuilder buff = new StringBuilder(4096);
            APIWraper.GetConfigByKey(section, key, buff, buff.Capacity);
            return buff.ToString();
        }

        public static string GetDeviceName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// "mt" of the hello: this end is a PC.
        /// </summary>
        public static int GetMachineType()
        {
            return (int)EmEndType.Pc;
        }

        /// <summary>
        /// IPv4 address of the up adapter that has a gateway (the local network), else of any up
        /// adapter; empty when there is none.
        /// </summary>
        public static string GetLocalIP()
        {
            try
            {
                var nets = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderBy(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork) ? 0 : 1);
                foreach (var net in nets)
                {
                    string ip = GetIPv4(net);
                    if (!string.IsNullOrEmpty(ip))
                    {
                        return ip;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }

        public static string GetSSID()
        {
            string pwd = string.Empty;
            return GetSSID(ref pwd);
        }

        public static string GetSSID(ref string pwd)
        {
            return WifiWraper.GetInstance().GetSSID(ref pwd);
        }

        /// <summary>
        /// True when a Wi-Fi Direct virtual adapter is already up (another program's hotspot).
        /// </summary>
        public static bool CheckOtherHotSpotIsOpen()
        {
            string mac = null;
            return !string.IsNullOrEmpty(GetWokingWifiDirectMacID(ref mac));
        }

        /// <summary>
        /// MAC of the Wi-Fi Direct virtual adapter that is up, also put into mac; empty when none
        /// is working.
        /// </summary>
        public static string GetWokingWifiDirectMacID(ref string mac)
        {
            try
            {
                foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (net.Description.Contains("Microsoft Wi-Fi Direct Virtual Adapter") && net.OperationalStatus == OperationalStatus.Up)
                    {
                        mac = FormatMac(net.GetPhysicalAddress().GetAddressBytes());
                        return mac;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Folder of the running program, without a trailing separator.
        /// </summary>
        public static string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// 16 hex characters taken from a new GUID.
        /// </summary>
        public static string GenerateShortUuid()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// The first n characters, with "..." when text was cut.
        /// </summary>
        public static string StringCut(string s, int n)
        {
            if (s == null || s.Length <= n)
            {
                return s;
            }
            return s.Substring(0, n) + "...";
        }

        /// <summary>
        /// Number of bytes from offset up to the first zero byte, or to the end of data.
        /// </summary>
        public static int GetZeroByteLength(byte[] data, int offset)
        {
            int i = offset;
            while (i < data.Length && data[i] != 0)
            {
                i++;
            }
            return i - offset;
        }

        public static byte[] GetBase64Btye(string base64)
        {
            return Convert.FromBase64String(base64);
        }

        public static string GetBase64FromBS(byte[] bs)
        {
            return Convert.ToBase64String(bs);
        }

        /// <summary>
        /// Lower-case hex MD5 of the file's content; empty when it cannot be read.
        /// </summary>
        public static string GetMd5FromFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return string.Empty;
                }
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    return ToHex(md5.ComputeHash(stream));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, path);
            }
            return string.Empty;
        }

        /// <summary>
        /// One lower-case hex MD5 over the contents of all the files, in list order; empty when
        /// one cannot be read.
        /// </summary>
        public static string GetMd5FromFiles(List<PacketFile> files)
        {
            try
            {
                using (var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5))
                {
                    byte[] buffer = new byte[128 * 1024];
                    foreach (var file in files)
                    {
                        using (var stream = File.OpenRead(file.FileFullPath))
                        {
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                md5.AppendData(buffer, 0, read);
                            }
                        }
                    }
                    return ToHex(md5.GetHashAndReset());
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }

        private static string ToHex(byte[] hash)
        {
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Size in bytes, 0 when the file does not exist.
        /// </summary>
        public static long GetFileSize(string path)
        {
            return File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        /// <summary>
        /// The text header sent before a file on the file channel, read back by
        /// S_ChannelHandle.TryParserPhoneName: {"uuid","filename","name" (this device),
        /// "filesize","index","total"}.
        /// </summary>
        public static string GetPhoneSpaceName(string uuid, string fileName, long size, int index, int total)
        {
            return new JObject
            {
                { "uuid", uuid },
                { "filename", fileName },
                { "name", GetDeviceName() },
                { "filesize", size },
                { "index", index },
                { "total", total }
            }.ToString(Formatting.None);
        }

        /// <summary>
        /// The save folder set in the app's settings (HKCU AToWSaveWindowPath), else the app's
        /// default %ProgramData%\Evritra\devicecenter\AToW (the temp folder stands for ProgramData
        /// where that variable does not exist). The folder is created if missing.
        /// </summary>
        public static string GetLocalStorePath()
        {
            string baseDir = Environment.GetEnvironmentVariable("Programdata") ?? Path.GetTempPath();
            string dir = Path.Combine(baseDir, "Evritra", "devicecenter", "AToW");
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(SettingKeyPath, false))
                    {
                        string configured = key?.GetValue("AToWSaveWindowPath") as string;
                        if (!string.IsNullOrEmpty(configured))
                        {
                            dir = configured;
                        }
                    }
                }
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, dir);
            }
            return dir;
        }

        /// <summary>
        /// Path for name inside dir that names no existing file: "a.txt", then "a (1).txt",
        /// "a (2).txt"... The folder is created if missing.
        /// </summary>
        public static string GetLocalStorePath(string dir, string name)
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, dir);
            }
            return GetFreeName(Path.Combine(dir, name));
        }

        private static string GetFreeName(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            string free = path;
            for (int i = 1; File.Exists(free); i++)
            {
                free = Path.Combine(dir, string.Format("{0} ({1}){2}", stem, i, ext));
            }
            return free;
        }

        /// <summary>
        /// Renames a finished "x.temp" to "x" (to a free name beside it when "x" exists) and
        /// returns the final path; empty when it fails.
        /// </summary>
        public static string FileRecoveryTempFile(string tempPath)
        {
            try
            {
                if (string.IsNullOrEmpty(tempPath) || !tempPath.EndsWith(".temp") || !File.Exists(tempPath))
                {
                    return string.Empty;
                }
                string final = GetFreeName(tempPath.Substring(0, tempPath.Length - ".temp".Length));
                File.Move(tempPath, final);
                return final;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, tempPath);
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes a received thumbnail to a new file in the temp folder and returns its path;
        /// empty when it fails.
        /// </summary>
        public static string WriteTempThumb(byte[] data)
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "thumb_" + GenerateShortUuid() + ".jpg");
                File.WriteAllBytes(path, data);
                return path;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Base64 thumbnail of a file offer to a temp image file path; empty when there is none or
        /// it is not Base64.
        /// </summary>
        public static string ConvertBaseb4ToThumb(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            try
            {
                return WriteTempThumb(Convert.FromBase64String(base64));
            }
            catch (FormatException ex)
            {
                _logger.Error(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Clears the read-only attribute so the opened document can be edited and saved.
        /// </summary>
        public static void ModifyFileReadOnly(string path)
        {
            try
            {
                var attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, path);
            }
        }

        /// <summary>
        /// Opens the file with its associated program; errors are logged.
        /// </summary>
        public static void OpenFile(string path)
        {
            try
            {
                _logger.Info(string.Format("打开文件 {0}", path));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Package to send: a PacketFile for one file (or when single), a PacketMultiFile holding a
        /// PacketFile per file, its Size the sum, for several.
        /// </summary>
        public static PackageBase PacketLoadFiles(string[] files, bool single = false)
        {
            if (single || files.Length == 1)
            {
                return LoadFile(files[0]);
            }
            PacketMultiFile multi = new PacketMultiFile(files.Length);
            multi.PackageId = Guid.NewGuid();
            foreach (string file in files)
            {
                multi.InnerFiles.Add(LoadFile(file));
            }
            multi.Size = multi.InnerFiles.Sum(f => f.FileSize);
            return multi;
        }

        private static PacketFile LoadFile(string file)
        {
            PacketFile pf = new PacketFile();
            pf.PackageId = Guid.NewGuid();
            pf.FileFullPath = file;
            pf.Name = Path.GetFileName(file);
            pf.FileSize = GetFileSize(file);
            return pf;
        }
    }
}
