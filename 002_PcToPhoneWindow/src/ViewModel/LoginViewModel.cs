/*
 * Holds the bindable state of the device search screen: the list of share-end users found, radio
 * and network status flags, tip flags and a reconnection flag. Each setter stores the value and
 * raises PropertyChanged through ViewModelBase so the view updates. The refresh command empties
 * both the app-wide bluetooth list and the local collection and shows the search controls again.
 * It then fires UpdateSourceEvent so a subscribed view can reload. The view can also subscribe to
 * DoAnimationAgainEvent to restart an animation.
 */
using Communication.Model;
using Multilanguage;
using NLog;
using PcToPhoneWindow.Common;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace PcToPhoneWindow.ViewModel
{
    public class LoginViewModel : ViewModelBase
    {
        private ObservableCollection<ShareEndUser> _ShareEndUsers;
        #region 属性

        /// <summary>
        /// Assigning a new collection raises a notification here; Clear and Add on the existing
        /// collection rely on ObservableCollection's own change events instead.
        /// </summary>
        public ObservableCollection<ShareEndUser> ShareEndUsers
        {
            get { return _ShareEndUsers; }
            set
            {
                _ShareEndUsers = value;
                this.RaisePropertyChanged(() => ShareEndUsers);
            }
        }

        private bool _BlueToothStart;
        public bool BlueToothStart
        {
            get { return _BlueToothStart; }
            set
            {
                _BlueToothStart = value;
                this.RaisePropertyChanged(() => BlueToothStart);
            }
        }

        private bool m_ShowSearchControl = true;
        /// <summary>
        /// 是否显示搜索相关控件
        /// </summary>
        public bool ShowSearchControl
        {
            get { return m_ShowSearchControl; }
            set
            {
                m_ShowSearchControl = value;
                this.RaisePropertyChanged(() => ShowSearchControl);
            }
        }

        private bool m_VersionError = false;

        public bool VersionError
        {
            get { return m_VersionError; }
            set
            {
                m_VersionError = value;
                this.RaisePropertyChanged(() => VersionError);
            }
        }

        private bool _DiffNetTips = false;

        public bool DiffNetTips
        {
            get { return _DiffNetTips; }
            set
            {
                _DiffNetTips = value;
                this.RaisePropertyChanged(() => DiffNetTips);
            }
        }

        private bool _NetErrorTips = false;

        public bool NetErrorTips
        {
            get { return _NetErrorTips; }
            set
            {
                _NetErrorTips = value;
                this.RaisePropertyChanged(() => NetErrorTips);
            }
        }

        private bool _IsWiFiStart;
        public bool IsWiFiStart
        {
            get { return _IsWiFiStart; }
            set { _IsWiFiStart = value; this.RaisePropertyChanged(() => IsWiFiStart); }
        }


        /// <summary>
        /// A read-only passthrough to the main view model; this class raises no change notification
        /// for it.
        /// </summary>
        public bool IsConnect
        {
            get { return AppManager.Instance.MainViewModel.IsConnect; }
        }

        private bool _EnableRefresh = true;
        public bool EnableRefresh
        {
            get { return _EnableRefresh; }
            set { _EnableRefresh = value; this.RaisePropertyChanged(() => EnableRefresh); }
        }

        private bool _IsSupport5G = false;
        /// <summary>
        /// There is no setter; SetIsSupport5G is the way to change this value and notify the view.
        /// </summary>
        public bool IsSupport5G
        {
            get { return _IsSupport5G; }
        }

        private bool _Reconnection = false;
        public bool Reconnection
        {
            get { return _Reconnection; }
            set
            {
                // Logs each transition as old->new before the value is stored.
                _logger.Debug(string.Format("重连界面: {0}->{1}", _Reconnection, value));
                _Reconnection = value;
                RaisePropertyChanged(() => Reconnection);
            }
        }

        #endregion
        /// <summary>
        /// 设置5G图标,如果支持，显示蓝色图标，不支持显示灰色图标
        /// </summary>
        /// <param name="isSupport5G"></param>
        public void SetIsSupport5G(bool isSupport5G)
        {
            _IsSupport5G = isSupport5G;
            RaisePropertyChanged(() => IsSupport5G);

        }

        #region methods

        /// <summary>
        /// 刷新设备按钮
        /// </summary>
        public ICommand RefreshBtnCommand
        {
            // Each get builds a new command object wrapping RefreshClick.
            get { return new CommandBase(RefreshClick); }
        }

        private void RefreshClick()
        {
            _logger.Info("刷新按钮，清理蓝牙列表的数据");
            AppManager.Instance.ClearBlueList();
            // ShareEndUsers must already be assigned when refresh runs, or Clear throws on null.
            ShareEndUsers.Clear();
            ShowSearchControl = true;          
            // Fired last, after both lists are emptied, so subscribers reload from an empty state.
            UpdateWindow();
        }

        public event UpdateSource UpdateSourceEvent;
        public void UpdateWindow()
        {
            // The check skips the call when no view has subscribed.
            if(UpdateSourceEvent != null)
            {
                UpdateSourceEvent();
            }
        }
        #endregion

        public event DoAnimationAgain DoAnimationAgainEvent;

        /// <summary>
        /// Passes the end flag straight to subscribers; with no subscriber nothing happens.
        /// </summary>
        public void DoAnimationAgain(bool end)
        {
            if(DoAnimationAgainEvent!=null)
            {
                DoAnimationAgainEvent(end);
            }
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
