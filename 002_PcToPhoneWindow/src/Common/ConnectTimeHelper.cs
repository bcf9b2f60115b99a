/*
 * Process-wide stopwatch for a connection. SaveTime records the connect moment and the start and
 * end of a hidden period, and the getters turn these into minute strings.
 */
using System;

namespace PcToPhoneWindow.Common
{
    public class ConnectTimeHelper
    {
        private static ConnectTimeHelper _instance;

        private ConnectTimeHelper()
        {
        }

        public static ConnectTimeHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ConnectTimeHelper();
                }
                return _instance;
            }
        }

        //连接成功的时间
        private DateTime _StartTime;
        //最小化时间
        private DateTime _HideStartTime;
        //最小化时间
        private TimeSpan _HideTime;

        public void SaveTime(ConnectType connectType)
        {
            switch (connectType)
            {
                case ConnectType.CreateTime:
                    _StartTime = DateTime.Now;
                    break;
                case ConnectType.HideTime:
                    _HideStartTime = DateTime.Now;
                    break;
                case ConnectType.ShowTime:
                    // Only the latest hide period is kept. ShowTime before any HideTime measures
                    // from DateTime.MinValue, giving a huge span.
                    _HideTime = DateTime.Now.Subtract(_HideStartTime);
                    break;
            }
        }

        //此次连接生命周期
        public string GetConnectTime()
        {
            // Minutes since CreateTime, formatted with the current culture; for example, 90
            // seconds gives "1.5".
            return DateTime.Now.Subtract(_StartTime).TotalMinutes + "";
        }

        //连接手机最小化时间
        public string GetControlTime()
        {
            return _HideTime.TotalMinutes + "";
        }
    }
}
