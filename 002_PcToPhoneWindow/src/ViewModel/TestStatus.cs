/*
 * Reads optional switches from a config.ini at the root of drive C when that file exists, and
 * exposes them as read-only flags and values. With no file, every property keeps its field
 * default. Each key comes from the "config" section through WndHelper.LocalConfigTryGet, and most
 * flags turn on only when their value is exactly "1". Two keys act on other components directly:
 * language changes the UI language, and childmirror can switch the app's runtime architecture.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Multilanguage;
using Newtonsoft.Json;
using NLog;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.ViewModel
{
    public class TestStatus
    {
        private bool _ShowTestBlueList = false;

        private string[] _TestBlue;
 
        private bool _ShowHotKey;
        private bool _ShowEvritraTray;
        private string _EvritraTrayPath = "";

        private bool _EvritraAsyncScreen;
 
        private bool _EnableDiffNetTips;


        public bool ShowTestBlueList
        {
            get { return _ShowTestBlueList; }
        }


        public string[] TestBlue
        {
            get { return _TestBlue; }
        }

 

        public bool ShowHotKey
        {
            get { return _ShowHotKey; }
        }

        public bool ShowEvritraTray
        {
            get { return _ShowEvritraTray; }
        }

 
        public string EvritraTrayPath
        {
            get { return _EvritraTrayPath; }
        }

        public bool EvritraAsyncScreen
        {
            get { return _EvritraAsyncScreen; }
        }
        
        public bool EnableDiffNetTips
        {
            get { return _EnableDiffNetTips; }
        }

        private string _SetLanguage = "";        
        public string SetLanguage
        {
            get { return _SetLanguage; }
        }
        private bool _CanDragWin = false;

        public bool CanDragWin
        {
            get { return _CanDragWin; }
        }

        private double _MarginTop;

        public double MarginTop
        {
            get { return _MarginTop; }
        }
        private bool _MSSetting = true;
        public bool MSSetting
        {
            get { return _MSSetting; }
        }
        public TestStatus()
        {
            // Without the file, the constructor returns before any key is read, so no default is
            // overridden.
            if (!File.Exists(@"C:\config.ini"))
            {
                return;
            }
            
            string blueList = "";            
            //蓝牙设备
            WndHelper.LocalConfigTryGet("bluelist", ref blueList, @"C:\config.ini", "config");
            if (!string.IsNullOrEmpty(blueList))
            {
                _ShowTestBlueList = true;
                // The list is split on semicolons; e.g. "A;B" yields two entries, and a trailing
                // semicolon adds an empty one.
                _TestBlue = blueList.Split(';');
            }

            //托盘助手
            string trayHelper = "";
            WndHelper.LocalConfigTryGet("lenovotray", ref trayHelper, @"C:\config.ini", "config");
            // Only exactly "1" enables the tray helper; values such as "true" or " 1" do not.
            if (!string.IsNullOrEmpty(trayHelper) && trayHelper == "1")
            {
                var workPath = AppDomain.CurrentDomain.BaseDirectory;
                _ShowEvritraTray = true;
                // The helper executable is chosen by the operating system's bitness and resolved
                // in the application's base directory.
                _EvritraTrayPath = Path.Combine(workPath, Environment.Is64BitOperatingSystem ? "ZalreFenHelper64.exe" : "ZalreFenHelper86.exe");
            }
            #region hotkey
            string hotkey = "";
            WndHelper.LocalConfigTryGet("hotkey", ref hotkey, @"C:\config.ini", "config");
            if (!string.IsNullOrEmpty(hotkey) && hotkey == "1")
            {
                _ShowHotKey = true;
            }
            #endregion            
            
            string asyncScreen = "";
            WndHelper.LocalConfigTryGet("asyncscreen", ref asyncScreen, @"C:\config.ini", "config");
            if (!string.IsNullOrWhiteSpace(asyncScreen) && asyncScreen == "1")
            {
                _EvritraAsyncScreen = true;
            }
            //diffnet
            string enablediffnet = "";
            WndHelper.LocalConfigTryGet("enablediffnet", ref enablediffnet, @"C:\config.ini", "config");
            if (!string.IsNullOrWhiteSpace(enablediffnet) && enablediffnet == "1")
            {
                _EnableDiffNetTips = true;
            }
            //languages
            string language = "";
            WndHelper.LocalConfigTryGet("language", ref language, @"C:\config.ini", "config");
            if (!string.IsNullOrWhiteSpace(language))
            {
                // The language changes here, as a side effect of construction, rather than through
                // a property.
                GlobalClass.ChangeLanguage(language);
            }
            //candragwin
            string dragWin = "";
            WndHelper.LocalConfigTryGet("candragwin", ref dragWin, @"C:\config.ini", "config");
            if (!string.IsNullOrWhiteSpace(dragWin) && dragWin == "1")
            {
                _CanDragWin = true;
            }
            string marginTop = "";
            WndHelper.LocalConfigTryGet("margintop", ref marginTop, @"C:\config.ini", "config");
            if (!string.IsNullOrWhiteSpace(marginTop))
            {
                double margin;
                // Text that does not parse leaves MarginTop at 0; parsing follows the current
                // culture's number format.
                if (double.TryParse(marginTop, out margin))
                {
                    _MarginTop = margin;
                }
            }

            //RunTimeArch
            string runTimeArch = "";
            WndHelper.LocalConfigTryGet("childmirror", ref runTimeArch, @"C:\config.ini", "config");
            // Only "0" changes the runtime architecture, setting it to PInvokeDll; any other value
            // leaves AppManager's setting as it is.
            if (!string.IsNullOrWhiteSpace(runTimeArch) && runTimeArch == "0")
            {
                AppManager.Instance.RunTimeArch = EmRunTimeArch.PInvokeDll;
            }
            //是否设置中显示PC端设置
            string mssetting = "";
            WndHelper.LocalConfigTryGet("mssetting", ref mssetting, @"C:\config.ini", "config");
            // Works the opposite way to the other switches: MSSetting starts true and only "0"
            // turns it off.
            if (!string.IsNullOrWhiteSpace(mssetting) && mssetting == "0")
            {
                _MSSetting = false;
            }
        }

    }
}
