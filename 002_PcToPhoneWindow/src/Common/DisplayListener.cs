/*
 * Watches the console display power state through the Windows power-setting notification API and
 * turns changes into events. Register subscribes HandlerCallback for GUID_CONSOLE_DISPLAY_STATE.
 * Each change is mapped to an EmDisplayState, the delay timer is started on display off and
 * stopped on on or dimmed, and then Changed is raised. If the display stays off for LongOffTime,
 * LongOffIdead fires once.
 */
using NLog;
using PcToPhoneWindow;
using System;
using System.Runtime.InteropServices;


namespace PcToPhoneWindow.Common
{
    public class DisplayListener
    {
        Logger _logger = LogManager.GetCurrentClassLogger();
        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid(0x6fe69556, 0x704a, 0x47a0, 0x8f, 0x24, 0xc2, 0x8d, 0x93, 0x6f, 0xda, 0x47);

        /// <summary>
        /// Raised from the dispatcher timer's Tick, so handlers run on the UI thread.
        /// </summary>
        public event Action LongOffIdead;
        public event Action<EmDisplayState> Changed;
        /// <summary>
        /// Zero, the default, disables the long-off timer. A non-zero value is read only when the
        /// timer is first created.
        /// </summary>
        public System.TimeSpan LongOffTime { get; internal set; } = System.TimeSpan.Zero;

        public System.Windows.Threading.DispatcherTimer delaytimer;
        private System.Threading.Timer timer2;
        /// <summary>
        /// Holding the subscription struct in a field keeps its callback delegate reachable from
        /// this object while native code may still call it.
        /// </summary>
        private DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _recipient;
        private IntPtr _handle;

        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private delegate int DeviceNotifyCallbackRoutine(IntPtr context, int type, IntPtr setting);

        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            public DeviceNotifyCallbackRoutine Callback;
            public IntPtr Context;
        }
        private const int DEVICE_NOTIFY_CALLBACK = 2;

        [DllImport("Powrprof.dll", SetLastError = true)]
        private static extern int PowerSettingRegisterNotification(ref Guid settingGuid, uint flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, ref IntPtr registrationHandle);
        [DllImport("Powrprof.dll", SetLastError = true)]
        private static extern int PowerSettingUnregisterNotification(IntPtr registrationHandle);

        public void Register()
        {
            _recipient = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
            {
                Callback = HandlerCallback,
                Context = IntPtr.Zero
            };
            IntPtr registrationHandle = IntPtr.Zero;
            // On success (0), the handle is kept for Unregister. On failure, only the error code
            // is written to the console and no notifications arrive.
            int result = PowerSettingRegisterNotification(ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_CALLBACK, ref _recipient, ref registrationHandle);
            if (result == 0)
            {
                _handle = registrationHandle;
            }
            else
            {
                Console.WriteLine("Error: {0}", result);
            }
        }

        public void Unregister()
        {
            // A zero handle means not registered, so calling this twice, or after a failed
            // Register, does nothing.
            if (_handle != IntPtr.Zero)
            {
                PowerSettingUnregisterNotification(_handle);
                _handle = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        private int HandlerCallback(IntPtr context, int eventType, IntPtr setting)
        {
            if (eventType == PBT_POWERSETTINGCHANGE)
            {
                // Data holds only the first byte of the notification payload, which is all this
                // code reads.
                var broadcastSetting = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(setting, typeof(POWERBROADCAST_SETTING));
                if (broadcastSetting.PowerSetting == GUID_CONSOLE_DISPLAY_STATE)
                {
                    // 0 is off, 1 is on and 2 is dimmed; any other value is ignored, and Changed
                    // is not raised.
                    switch (broadcastSetting.Data)
                    {
                        case 0:
                            _logger.Info("Display OFF");
                            innertInvoke(EmDisplayState.DisplayOff);
                            break;
                        case 1:
                            _logger.Info("Display ON");
                            innertInvoke(EmDisplayState.DisplayOn);
                            break;
                        case 2:
                            _logger.Info("Display DIMMED");
                            innertInvoke(EmDisplayState.DisplayDimm);
                            break;
                    }
                }
            }
            return 0;
        }

        private void innertInvoke(EmDisplayState state)
        {
            switch(state)
            {
                case EmDisplayState.DisplayOff:
                    // Timer work is sent to the application dispatcher, which the DispatcherTimer
                    // runs on. Invoke waits for it to finish before Changed is raised.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { timer_start(); }));
                    break;
                case EmDisplayState.DisplayDimm:
                case EmDisplayState.DisplayOn:
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { timer_stop(); }));
                    break;
            }

            // Changed is raised on the thread that delivered the notification, not on the
            // dispatcher.
            if (Changed != null)
            {
                Changed(state);
            }
        }

        private void timer_stop()
        {
            if (delaytimer != null)
            {
                _logger.Info("SC timer stop");
                delaytimer.Stop();
            }

            if (timer2 != null)
            {
                timer2.Change(-1, -1);
            }
        }

        private void timer_start()
        {
            // With no timeout configured, display off arms nothing.
            if (LongOffTime == System.TimeSpan.Zero)
            {
                return;
            }

            if (delaytimer == null)
            {
                delaytimer = new System.Windows.Threading.DispatcherTimer();
                delaytimer.Interval = LongOffTime;
                delaytimer.Tick += Delaytimer_Tick;
            }
            // With LongOffTime of 5 minutes, a display off at 0, on at 3 and off again at 4 stops
            // and then restarts the countdown, so Tick fires at 9.
            delaytimer.Start();

            _logger.Info($"SC timer start {LongOffTime}");
        }

        private void TimerCallback(object state)
        {
            _logger.Info($"SC timer2 fire {LongOffTime}");
        }

        /// <summary>
        /// Stopping after the callback makes the timer one-shot: LongOffIdead fires once per
        /// display-off period.
        /// </summary>
        private void Delaytimer_Tick(object sender, EventArgs e)
        {
            _logger.Info("SC delay timer1 fire");
            if (LongOffIdead != null)
            {
                LongOffIdead();
            }

            // 目前存在 1 次屏幕单次操作状态变化，多次右键菜单切换，导致多个 delay timer 运行阻止 close 成功的问题，需要停止所有 timer。
            delaytimer.Stop();
        }
    }
}
