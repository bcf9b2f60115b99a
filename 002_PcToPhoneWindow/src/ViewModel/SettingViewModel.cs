/*
 * Backs the settings panel: reads each option from the current user's registry at construction,
 * exposes it as a bindable property and writes it back when the user changes it. The bool options
 * are saved by their command handlers. The three phone-facing integer options (multimedia target,
 * office target, lock timeout) are saved and reported from their own setters through SendSettings.
 * SendSettings also logs a usage event and, when a device is selected, pushes all three values to
 * the phone. The _IsLoad flag keeps the constructor's first assignments from being saved or sent.
 */
using System;
using System.Security.Policy;
using System.Windows;
using Microsoft.Win32;
using NLog;
using PcToPhoneWindow.Common;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.IO;
using PcToPhoneWindow.View;
using System.Windows.Forms;
using System.Collections.Generic;

namespace PcToPhoneWindow.ViewModel
{
    public class SettingViewModel : ViewModelBase
    {
        #region 整个窗口的属性        
        private bool _AToWIsShowTips;
        /// <summary>
        /// 是否显示提示
        /// </summary>
        public bool AToWIsShowTips
        {
            get { return _AToWIsShowTips; }
            set
            {
                _AToWIsShowTips = value;
                this.RaisePropertyChanged(() => AToWIsShowTips);
            }
        }
        /// <summary>
        /// The view settings object is shared with the main view model, not held by this class.
        /// </summary>
        public ViewSetting ViewSettings => AppManager.Instance.MainViewModel.ViewSettings;
        private bool _AToWIsStartUp;
        /// <summary>
        /// 开机启动
        /// </summary>
        public bool AToWIsStartUp
        {
            get { return _AToWIsStartUp; }
            set
            {
                _AToWIsStartUp = value;
                this.RaisePropertyChanged(() => AToWIsStartUp);
            }
        }

        private BitmapSource _PhoneBackground;
        /// <summary>
        /// 手机背景
        /// </summary>
        public BitmapSource PhoneBackground
        {
            get { return _PhoneBackground; }
            set
            {
                _PhoneBackground = value;
                this.RaisePropertyChanged(() => PhoneBackground);
            }
        }

        private bool _AToWIsShowInTaskbar;
        /// <summary>
        /// 在任务快速栏显示
        /// </summary>
        public bool AToWIsShowInTaskbar
        {
            get { return _AToWIsShowInTaskbar; }
            set
            {
                _AToWIsShowInTaskbar = value;
                this.RaisePropertyChanged(() => AToWIsShowInTaskbar);
            }
        }

        private bool _AToWAutoOpen;
        /// <summary>
        /// 自动打开PC端读心
        /// </summary>
        public bool AToWAutoOpen
        {
            get { return _AToWAutoOpen; }
            set
            {
                _AToWAutoOpen = value;
                this.RaisePropertyChanged(() => AToWAutoOpen);
            }
        }

        private int _AToWMultiMediaShowPC;
        /// <summary>
        /// 多媒体文件 0手机(默认) 1.PC
        /// </summary>
        public int AToWMultiMediaShowPC
        {
            get { return _AToWMultiMediaShowPC; }
            set
            {
                _AToWMultiMediaShowPC = value;
                // SendSettings runs before the notification; during construction _IsLoad is still
                // false, so the call returns at once.
                SendSettings(1);
                this.RaisePropertyChanged(() => AToWMultiMediaShowPC);
            }
        }

        private int _AToWOfficeShowPC;
        /// <summary>
        /// 办公文件  0.手机  1.PC(默认)
        /// </summary>
        public int AToWOfficeShowPC
        {
            get { return _AToWOfficeShowPC; }
            set
            {
                _AToWOfficeShowPC = value;
                // Same path as the multimedia setter, with type 2 saving the office choice.
                SendSettings(2);
                this.RaisePropertyChanged(() => AToWOfficeShowPC);
            }
        }

        private string _AToWSaveWindowPath;
        /// <summary>
        /// 手机上点击保存后存放的位置 默认C:\ProgramData\Evritra\devicecenter\AToW
        /// </summary>
        public string AToWSaveWindowPath
        {
            get { return _AToWSaveWindowPath; }
            set
            {
                _AToWSaveWindowPath = value;
                this.RaisePropertyChanged(() => AToWSaveWindowPath);
            }
        }

        /// <summary>
        /// 设置控件是否显示
        /// </summary>
        private bool _ShowSetting;
        [Obsolete]
        public bool ShowSetting
        {
            get { return _ShowSetting; }
            set
            {
                _ShowSetting = value;
                this.RaisePropertyChanged(() => ShowSetting);
            }
        }

        private int _AToWAutoLockScreen;
        /// <summary>
        /// 自动锁定屏幕10分钟(默认) 0.10  1.20  2.30  3.永不
        /// </summary>
        public int AToWAutoLockScreen
        {
            get { return _AToWAutoLockScreen; }
            set
            {
                _AToWAutoLockScreen = value;
                // Type 3 recomputes the lock string before saving and sending.
                SendSettings(3);
                this.RaisePropertyChanged(() => AToWAutoLockScreen);
            }
        }

        private int _HowToShowSetting = 1;

        public int HowToShowSetting
        {
            get { return _HowToShowSetting; }
            set { _HowToShowSetting = value;this.RaisePropertyChanged(()=>HowToShowSetting); }
        }
        
        public bool ShowAutoStartupSetting { get; set; } = true;
        #endregion
        /// <summary>
        /// The registry subkey under the current user that every load and save in this class
        /// shares.
        /// </summary>
        private string _KeyPath = "Software\\Evritra\\PCManager\\AToW";
        /// <summary>
        /// The fallback save folder, built under the ProgramData directory and passed when the
        /// registry holds no path.
        /// </summary>
        private string _DefaultAToWPath = Path.Combine(Environment.GetEnvironmentVariable("Programdata"), "Evritra", "devicecenter", "AToW");
        /// <summary>
        /// The lock timeout in the format sent to the phone: minutes as text, or "-1" for never. It
        /// starts at "10" and only SendSettings recomputes it.
        /// </summary>
        private string _AToWAutoLockString = "10";


        /// <summary>
        /// Set only after every value has loaded. If loading throws, it stays false, and the
        /// integer setters never save or send for this instance.
        /// </summary>
        private bool _IsLoad = false;
        #region 构造方法
        public SettingViewModel()
        {
            try
            {
                // Each bool is read as an int and compared with 1, so any stored value other than
                // 1 reads as false.
                AToWIsShowTips = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWIsShowTips", 1) == 1;
                AToWIsStartUp = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWIsStartUp", 0) == 1;
                AToWIsShowInTaskbar = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWIsShowInTaskbar", 1) == 1;
                AToWAutoOpen = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWAutoOpen", 0) == 1;
                // These integer setters would call SendSettings, but _IsLoad is still false, so
                // nothing is saved or sent while loading.
                AToWMultiMediaShowPC = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWMultiMediaShowPC", 0);
                AToWAutoLockScreen = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWAutoLockScreen", 0);
                AToWOfficeShowPC = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWOfficeShowPC", 1);
                // Appending an empty string turns a null result into empty text rather than null.
                AToWSaveWindowPath = RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWSaveWindowPath", _DefaultAToWPath, RegistryValueKind.String) + "";
                _IsLoad = true;


            }
            catch (Exception e)
            {
                // A failed read or cast logs only the message, and the properties not yet assigned
                // keep their field defaults.
                _logger.Error(e.Message);
            }
        }
        #endregion

        #region 命令
        /// <summary>
        /// 改变是否显示tips
        /// </summary>
        public ICommand ShowTipsCommand
        {
            get { return new CommandBase(ShowTipsClick); }
        }

        /// <summary>
        /// 是否开机启动
        /// </summary>
        public ICommand StartUpCommand
        {
            get { return new CommandBase(StartUpClick); }
        }

        /// <summary>
        /// 是否在任务快速栏显示
        /// </summary>
        public ICommand ShowInTaskbarCommand
        {
            get { return new CommandBase(ShowInTaskbarClick); }
        }

        /// <summary>
        /// 关闭按钮
        /// </summary>
        public ICommand CloseCommand
        {
            get { return new CommandBase(CloseClick); }
        }

        /// <summary>
        /// 换路径按钮
        /// </summary>
        public ICommand ChangePathCommand
        {
            get { return new CommandBase(ChangePathClick); }
        }

        public ICommand AutoOpenCommand
        {
            get { return new CommandBase(AutoOpenClick); }
        }
        #endregion
        #region 方法
        private void ChangePathClick()
        {
            var dialog = new FolderBrowserDialog();
            // A cancelled dialog changes nothing.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string path = dialog.SelectedPath;
                // A folder that fails the access check is only logged, and the previous path stays
                // in place.
                if(!EvritraBusiness.IsDirectoryAccessed(path))
                {
                    _logger.Info("你选择的文件没有权限");
                    return;
                }
                // The usage event is logged first; then the property is updated and the path
                // written to the registry, because the setter does not save by itself.
                BigDataMethod.clickEvent("AW2007", "path", path);
                AToWSaveWindowPath = path;
                SaveAToWSaveWindowPath();
            }
        }

        /// <summary>
        /// Closing goes through the main view model: it clears ShowSetting there, then runs its
        /// SettingClick.
        /// </summary>
        private void CloseClick()
        {
            AppManager.Instance.MainViewModel.ShowSetting = false;
            AppManager.Instance.MainViewModel.SettingClick();
        }

        private void ShowTipsClick()
        {
            // Reports and saves the property's current value without toggling it, so the bound
            // control must already have changed it when the command runs.
            BigDataMethod.clickEvent("AW2003", "select", AToWIsShowTips ? "on" : "off");
            SaveToRegedit("AToWIsShowTips", AToWIsShowTips, RegistryValueKind.DWord);
        }

        private void StartUpClick()
        {
            BigDataMethod.clickEvent("AW2004", "select", AToWIsStartUp ? "on" : "off");
            SaveToRegedit("AToWIsStartUp", AToWIsStartUp, RegistryValueKind.DWord);
        }

        private void ShowInTaskbarClick()
        {
            BigDataMethod.clickEvent("AW2004", "select", AToWIsShowInTaskbar ? "on" : "off");
            SaveToRegedit("AToWIsShowInTaskbar", AToWIsShowInTaskbar, RegistryValueKind.DWord);
        }

        private WaitView waitView;

        public void ShowWaitView()
        {
            // With auto-open on, a new WaitView window is created and shown; with it off, any open
            // one is closed and the reference dropped.
            if (AToWAutoOpen)
            {
                waitView = new WaitView();
                waitView.Show();
            }
            else
            {
                waitView?.Close();
                waitView = null;
            }
        }
        private void AutoOpenClick()
        {
            ShowWaitView();
            // The window is shown or closed before the setting is saved.
            SaveToRegedit("AToWAutoOpen", AToWAutoOpen, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Maps the stored index to a display label; any index outside 0 to 3 falls back to the
        /// 10-minute label.
        /// </summary>
        private string LockScreenToString(int lockScreen)
        {
            switch (lockScreen)
            {
                case 0:
                    return "10分钟";
                case 1:
                    return "20分钟";
                case 2:
                    return "30分钟";
                case 3:
                    return "永不";
            }
            return "10分钟";
        }
        private bool toSend = false;
        /// <summary>
        /// 设置发送到手机端,0是所有设置，1\2\3是指定设置
        /// </summary>
        public void SendSettings(int type = 0)
        {
            // Returns before anything is saved, logged or sent until construction has finished
            // loading.
            if (!_IsLoad)
            {
                return;
            }
            // These defaults are what the usage event reports if the type matches no branch below.
            string selection = "phone";
            string activity = "AW2005";
            if (type == 1)
            {
                // For type 1, 0 reports "phone" and any other value "pc"; the choice is then
                // saved.
                selection = AToWMultiMediaShowPC == 0 ? "phone" : "pc";
                activity = "AW2005";
                SaveAToWMultiMediaShowPC();
            }
            else if (type == 2)
            {
                selection = AToWOfficeShowPC == 0 ? "phone" : "pc";
                activity = "AW2006";
                SaveAToWOfficeShowPC();
            }
            else if (type == 3 || type == 0)
            {
                // Types 3 and 0 derive the lock string: index 2 gives label 30分钟, stripped to
                // "30"; index 3 gives 永不, sent as "-1".
                selection = LockScreenToString(AToWAutoLockScreen);
                _AToWAutoLockString = selection == "永不" ? "-1" : selection.Replace("分钟", "");
                activity = "AW2006";
                SaveAToWAutoLockScreen();
            }

            // The usage event is logged even when no device is selected.
            BigDataMethod.clickEvent(activity, "select", selection);
            // With no selected end user, the change is only saved locally and nothing is sent.
            if (AppManager.Instance.MainViewModel.SelectEndUser == null) return;

            // All three values go out on every send, whichever setting changed; the lock value is
            // the one computed by the last type 3 or 0 call, or "10" if none has run.
            Dictionary<string, string> settings = new Dictionary<string, string>();
            settings.Add("showmedia", AToWMultiMediaShowPC.ToString());
            settings.Add("showoffice", AToWOfficeShowPC.ToString());
            settings.Add("lockscreen", _AToWAutoLockString);
            _logger.Info($"SendSetting to phone; showmedia={AToWMultiMediaShowPC}; showoffice={AToWOfficeShowPC}; lockscreen={_AToWAutoLockString}");
            AppManager.Instance.SendSettings(settings);
        }

        /// <summary>
        /// 多媒体文件保存到 0.手机（默认） 1.PC
        /// </summary>
        public void SaveAToWMultiMediaShowPC()
        {
            _logger.Info("Save AToWMultiMediaShowPC to regedit");
            SaveToRegedit("AToWMultiMediaShowPC", AToWMultiMediaShowPC, RegistryValueKind.DWord);
        }

        /// <summary>
        /// 办公文件保存到 0.手机  1.PC
        /// </summary>
        public void SaveAToWOfficeShowPC()
        {
            _logger.Info("Save SaveAToWOfficeShowPC to regedit");
            SaveToRegedit("AToWOfficeShowPC", AToWOfficeShowPC, RegistryValueKind.DWord);
        }

        /// <summary>
        /// 自动锁定屏幕10分钟(默认) 0.10  1.20  2.30  3.永不
        /// </summary>
        private void SaveAToWAutoLockScreen()
        {
            _logger.Info("Save AToAutoLockScreen to regedit");
            SaveToRegedit("AToWAutoLockScreen", AToWAutoLockScreen, RegistryValueKind.DWord);
        }

        /// <summary>
        /// 手机上点击保存后存放的位置 默认C:\ProgramData\Evritra\devicecenter\AToW
        /// </summary>
        public void SaveAToWSaveWindowPath()
        {
            // Called after the folder picker accepts a path, since the property setter itself does
            // not write to the registry.
            SaveToRegedit("AToWSaveWindowPath", AToWSaveWindowPath, RegistryValueKind.String);
        }

        /// <summary>
        /// 存储int类型的设置到注册表中
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        private void SaveToRegedit(string keyName, int value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            _logger.Info("change keyName=" + keyName + ";_KeyPath=" + _KeyPath + ",value=" + value);
            // The int is passed to the helper as text, together with the requested value kind.
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, value.ToString(), kind);
        }

        /// <summary>
        /// 存储bool类型的设置到注册表中 
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        private void SaveToRegedit(string keyName, bool value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            // Bools are stored as "1" or "0", matching the == 1 test used when loading.
            string valueText = value ? "1" : "0";
            _logger.Info("change keyName=" + keyName + ";_KeyPath=" + _KeyPath + ",value=" + value);
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, valueText, kind);
        }
        /// <summary>
        /// 存储字符串类型的设置到注册表中
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        private void SaveToRegedit(string keyName, string value, RegistryValueKind kind = RegistryValueKind.String)
        {
            _logger.Info("change keyName=" + keyName + ";_KeyPath=" + _KeyPath + ",value=" + value);
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, value, kind);
        }

        #endregion
        private static Logger _logger = LogManager.GetCurrentClassLogger();

    }
}
