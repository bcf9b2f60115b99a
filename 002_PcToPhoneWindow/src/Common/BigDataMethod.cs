/*
 * Sends usage telemetry through the Sdk wrapper. Init sets the app key and starts the SDK. Each
 * public event method takes an event id, usually one of the string constants in the nested
 * classes, and reports it under a fixed category and label. Every event method logs the id, starts
 * a new thread that calls Sdk.LM_TrackEvent, and returns 0 at once, so the caller never waits for
 * or sees the SDK result. Failures inside those threads are caught and only logged. The only
 * shared state is the logger and the constant label and app key.
 */
namespace PcToPhoneWindow.Common
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NLog;
    using System;
    using System.Threading;

    public static class BigDataMethod
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Member names become the category argument through ToString, so renaming a member changes
        /// the category string sent for every event of that kind; for example, Click is sent as
        /// "Click".
        /// </summary>
        public enum BigDataEvritraDriverMgrCategory
        {
            Click,
            Show,
            Business,
            Report
        }

        /// <summary>
        /// Event id constants grouped into nested classes. The methods below take them as plain
        /// strings, so nothing ties a given id to a particular category method.
        /// </summary>
        public class AToWBigDataEvent
        {
            public class DurationBigData
            {
                public const string ReportAppStartTest = "AW7003";
                public const string ReportConnectTime = "AW7001";
                public const string ReportControlTime = "AW7002";
                public const string ReportSlideNegativeScreen = "AW7004";
            }

            public class MainViewBigData
            {
                public const string ClickConnect = "AW1006";
                public const string ClickConnectTo = "AW1009";
                public const string ClickLearnMore = "AW1005";
                public const string ReportConnected = "AW1007";
                public const string ReportConnectedTo = "AW1010";
                public const string ClickCancelOnConnecting = "AW1008";
                public const string ClickTaskIconLeft = "AW1001";
                public const string ClickAToWSwitch = "AW1003"; 
                public const string ClickBlueSwitch = "AW1004";

                public const string ShowMainView = "AW1002";
                public const string ClickTouchButton = "AW1011";
                public const string ShowBlueTips = "AW1012";
                public const string ClickCloseBlueTips = "AW1013";
                public const string ClickBlueTipsSettingButton = "AW1014";
                public const string ClickBlueTips = "AW1015";
            }

            public class NotificationBigData
            {
                public const string ClickNotification = "AW5001";
                public const string ShowNotification = "AW5002";
            }

            public class SettingBigData
            {
                public const string ClickAutoLockScreen = "AW2006";
                public const string ClickSettingButton = "AW2001";
                public const string ClickSettingChangeDir = "AW2007";
                public const string ClickSettingMedia = "AW2005";
                public const string ClickSettingOffice = "AW2006";
                public const string ClickSettingShowTips = "AW2003";
                public const string ClickSettingStartUp = "AW2004";
                public const string ShowSettingView = "AW2002";
            }

            public class ShowOrHideFrameBigData
            {
                public const string ClickHideFrame = "AW8001";
                public const string ClickShowFrame = "AW8002";
            }

            public class TrayBigData
            {
                public const string ClickFiexdInTask = "AW6006";
                public const string ClickTaskIconRight = "AW6001";
                public const string ClickTrayBreakLink = "AW6003";
                public const string ClickTrayCancelInTask = "AW6004";
                public const string ClickTrayQuit = "AW6005";
                public const string ShowTrayIcon = "AW6002";
            }

            public class TransFileBigData
            {
                public const string ClickClear = "AW3006";
                public const string ClickDetails = "AW3007";
                public const string ClickSettingOrTransFileCancel = "AW3005";
                public const string ClickTransFileButton = "AW3001";
                public const string ClickTransFileToPc = "AW3003";
                public const string ClickTransFileToPhone = "AW3004";
                public const string ReportTransResult = "AW3008";
                public const string ShowTransFileView = "AW3002";
            }

            public class TransMsgBigData
            {
                public const string ClickTransFileClose = "AW4003";
                public const string ClickTransFileDetails = "AW4002";
                public const string ShowTransFileTips = "AW4001";
            }
        }

        /// <summary>
        /// Sent as the label argument of every tracked event.
        /// </summary>
        private const string _label = "AToW_BigData";
        private const string _appKey = "YOUR_APP_KEY";

        /// 初始化BigData
        /// <summary>
        /// 初始化BigData
        /// </summary>
        /// <returns></returns>
        public static int Init()
        {
            try
            {
                // LM_SetAppKey is called while this log message is built, so this line is what
                // sets the app key before LM_Init runs. Dropping or reordering the log call would
                // skip or move that step.
                _logger.Info(string.Format("LM_SetAppKey = {0}; appKey={1}", Sdk.LM_SetAppKey(_appKey), _appKey));
                // The return value is LM_Init's own result. An exception from either SDK call
                // yields 0 instead, after its message is logged.
                return Sdk.LM_Init();
            }
            catch (Exception e)
            {
                _logger.Info($"{ e.Message }");
                return 0;
            }
        }

        /// <summary>
        /// Business-category event with no extra parameters; it returns before the event is
        /// actually sent.
        /// </summary>
        public static uint businessEvent(string eventName)
        {
            _logger.Info("BigData-> businessEvent :" + eventName);

            // A fresh thread per event keeps the caller from blocking on the SDK. It is a
            // foreground thread by default, so a call still in progress can keep the process alive
            // at exit.
            Thread thread = new Thread(() =>
            {
                try
                {
                    // No extra parameters: an empty pair is passed by reference with a pair count
                    // of 0.
                    ParamPair paramPairs = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Business.ToString(), eventName, _label, 1, 0, ref paramPairs);
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the exception is swallowed, so a telemetry
                    // failure never reaches the caller or ends the process.
                    _logger.Info($"{ e.Message }");
                }
            });
            // Start returns immediately, so the 0 below says nothing about whether tracking
            // succeeded.
            thread.Start();

            return 0;
        }


        /// <summary>
        /// Same flow as businessEvent, but the event is filed under the Show category.
        /// </summary>
        public static uint showEvent(string eventName)
        {
            _logger.Info("BigData-> showEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    ParamPair paramPairs = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Show.ToString(), eventName, _label, 1, 0, ref paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"showEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        /// <summary>
        /// Report-category event without parameters; the overloads below add one or two key/value
        /// pairs.
        /// </summary>
        public static uint reportEvent(string eventName)
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    ParamPair paramPairs = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _label, 1, 0, ref paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        /// <summary>
        /// Sends one key/value pair with a Report event. The arguments are captured by the lambda
        /// and read on the worker thread, after this method may already have returned.
        /// </summary>
        public static uint reportEvent(string eventName, string key, string value)
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    // The single pair goes into an array, and the count argument is 1 to match its
                    // length.
                    ParamPair[] paramPairs = new ParamPair[1];
                    paramPairs[0].Key = key;
                    paramPairs[0].Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _label, 1, 1, paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        /// <summary>
        /// Report event with two key/value pairs, sent in argument order.
        /// </summary>
        public static uint reportEvent(string eventName, string key, string value, string key2, string value2)
        {
            _logger.Info("BigData-> reportEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    // The count passed (2) equals the number of filled entries and must stay equal
                    // to it if pairs are added or removed.
                    ParamPair[] paramPairs = new ParamPair[2];
                    paramPairs[0].Key = key;
                    paramPairs[0].Value = value;
                    paramPairs[1].Key = key2;
                    paramPairs[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Report.ToString(), eventName, _label, 1, 2, paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"reportEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        /// <summary>
        /// Click-category counterpart of showEvent.
        /// </summary>
        public static uint clickEvent(string eventName)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    ParamPair paramPairs = new ParamPair();
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _label, 1, 0, ref paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        /// <summary>
        /// Unlike the two-pair overload, the single pair is passed by reference as one struct
        /// rather than in an array, with count 1.
        /// </summary>
        public static uint clickEvent(string eventName, string key, string value)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    ParamPair paramPairs = new ParamPair();
                    paramPairs.Key = key;
                    paramPairs.Value = value;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _label, 1, 1, ref paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }

        public static uint clickEvent(string eventName, string key, string value, string key2, string value2)
        {
            _logger.Info("BigData-> clickEvent :" + eventName);
            Thread thread = new Thread(() =>
            {
                try
                {
                    // Pairs are stored as (key, value) then (key2, value2), and the count argument
                    // is 2.
                    ParamPair[] paramPairs = new ParamPair[2];
                    paramPairs[0].Key = key;
                    paramPairs[0].Value = value;
                    paramPairs[1].Key = key2;
                    paramPairs[1].Value = value2;
                    Sdk.LM_TrackEvent(BigDataEvritraDriverMgrCategory.Click.ToString(), eventName, _label, 1, 2, paramPairs);
                }
                catch (Exception e)
                {
                    _logger.Info($"clickEvent:{ e.Message }");
                }
            });
            thread.Start();

            return 0;
        }
    }
}
