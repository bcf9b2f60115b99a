/*
 * Runs delegates on the WPF dispatcher after a delay, using a pool of five DispatcherTimers with
 * one slot per distinct delegate, so a new call for the same delegate restarts its timer with
 * fresh arguments instead of queuing a second run. A positive delay starts or restarts a timer,
 * zero invokes the delegate synchronously, and a negative delay cancels a pending run. Each
 * timer's Tag holds a workdata with the delegate, arguments and delay, and its Tick handler stops
 * the timer and posts the delegate. Calls from other threads re-post themselves to the dispatcher
 * before touching the timers.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Communication.Common
{
    public class DelayWorker
    {
        /// <summary>
        /// Payload kept in a timer's Tag; its fields are overwritten when a slot is reused, so a
        /// tick always runs the delegate and arguments assigned last.
        /// </summary>
        public class workdata
        {
            public Delegate del;
            public object[] pars;
            public int msecond;
            /// <summary>
            /// Stopping first makes each scheduling fire once; BeginInvoke queues the delegate
            /// rather than running it inside the tick handler.
            /// </summary>
            public void TimerTask_Tick(object sender, EventArgs e)
            {
                ((DispatcherTimer)sender).Stop();
                Application.Current.Dispatcher.BeginInvoke(this.del, this.pars);
            }
        }
        /// <summary>
        /// Allocated on first scheduling; slots are filled from index 0 upward and never set back
        /// to null, so a null slot means every later slot is also empty.
        /// </summary>
        private static DispatcherTimer[] lsTimers;
        /// <summary>
        /// At most this many distinct delegates can hold a timer at once.
        /// </summary>
        const int NUM_COUNT = 5;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Wraps the single typed argument into the params array of the general overload.
        /// </summary>
        public static void DelayInvoke<T>(int msecond, Action<T> del, T pars)
        {
            DelayInvoke(msecond, (Delegate)del, new object[] { pars });
        }

        public static void DelayInvoke(int msecond, Delegate del, params object[] pars)
        {
            // Off the UI thread the call re-posts itself and returns at once, so scheduling
            // happens asynchronously on the dispatcher thread.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Action<int, Delegate, object[]> actinner = DelayInvoke;
                Application.Current.Dispatcher.BeginInvoke(actinner, msecond, del, pars);
                return;
            }

            if (msecond > 0)
            {
                var timer = GetOrCreatTimer(del, pars, msecond);
                // Null when all five slots belong to other delegates whose timers are still
                // running; the request is then dropped with only a debug log.
                if (timer == null)
                {
                    _logger.Debug("Error:Timer is full");
                    return;
                }
                if (timer.IsEnabled)//已调度未执行
                {
                    _logger.Info(string.Format("delay invoke stop [{0}] {1}", del.Method.Name, timer.Interval));
                    // Stopping and restarting discards the pending tick, so repeated calls within
                    // the delay collapse into one run, msecond after the last call.
                    timer.Stop();
                }
                timer.Interval = TimeSpan.FromMilliseconds(msecond);
                _logger.Debug(string.Format("delay invoke start [{0}] {1}", del.Method.Name, msecond));
                timer.Start();
            }
            else if (msecond < 0)
            {
                // A negative delay cancels any pending run of this delegate instead of scheduling
                // one.
                DeleteTimer(del);
                return;
            }
            else
            {
                // This branch is reached only after CheckAccess succeeded, so the delegate runs
                // synchronously on the dispatcher thread.
                Application.Current.Dispatcher.Invoke(del, pars);
            }
        }

        /// <summary>
        /// Delegate equality compares target and method, so a new delegate instance for the same
        /// method and object finds the existing slot. Returns the workdata only when its timer was
        /// still pending; the slot itself stays allocated for reuse.
        /// </summary>
        private static workdata DeleteTimer(Delegate del)
        {
            if (lsTimers == null) return null;
            for (int i = 0; i < NUM_COUNT; i++)
            {
                if (lsTimers[i] != null)
                {
                    var work = lsTimers[i].Tag as Common.DelayWorker.workdata;
                    if (work.del == del)
                    {
                        if (lsTimers[i].IsEnabled)
                        {
                            lsTimers[i].Stop();
                            _logger.Debug(string.Format("delay timer be deleted,已停止 index:{0} {1} {2}", i, work.del.Method.Name, work.msecond));
                            return work;
                        }
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses a slot: the first empty one gets a new timer and workdata with the Tick handler
        /// wired once, and a slot already holding an equal delegate is reused with the new
        /// arguments and delay. Because slots fill in order, the scan meets any existing slot
        /// before the first empty one.
        /// </summary>
        private static DispatcherTimer GetOrCreatTimer(Delegate del, object[] pars, int msecond)
        {
            if (lsTimers == null)
            {
                lsTimers = new DispatcherTimer[NUM_COUNT];
            }

            DispatcherTimer timer = null;
            for (int i = 0; i < NUM_COUNT; i++)
            {
                if (lsTimers[i] == null)
                {
                    lsTimers[i] = new DispatcherTimer();
                    var work = new workdata { del = del, pars = pars, msecond = msecond };
                    lsTimers[i].Tick += work.TimerTask_Tick;
                    lsTimers[i].Tag = work;
                    timer = lsTimers[i];

                    _logger.Debug(string.Format("delay timer 创建新 index:{0} [{1}]", i, del.Method.Name));
                    break;
                }

                var existing = lsTimers[i].Tag as Common.DelayWorker.workdata;
                if (existing.del == del)
                {
                    existing.pars = pars;
                    existing.msecond = msecond;
                    timer = lsTimers[i];
                    _logger.Debug(string.Format("delay timer 发现现有 index:{0} [{1}]", i, del.Method.Name));
                    break;
                }
            }
            //寻找没在执行的
            if (timer == null)
            {
                //随机替换一个
                var random = new Random();
                // When the pool is full, one call in five first tries a random slot; if the roll
                // fails or that timer is running, the scan below takes the lowest-index idle
                // timer.
                if (random.NextDouble() < 0.2)
                {
                    int randomIndex = random.Next(NUM_COUNT);
                    if (!lsTimers[randomIndex].IsEnabled)
                    {
                        var inner = lsTimers[randomIndex].Tag as workdata;
                        _logger.Debug(string.Format("delay timer 已满随机替换当前无用 index:{4} [{0}] {1} -> {2} {3}", inner.del.Method.Name, inner.msecond, del.Method.Name, msecond, randomIndex));
                        // Reusing the existing workdata keeps its Tick subscription; only its
                        // fields change.
                        inner.del = del;
                        inner.pars = pars;
                        inner.msecond = msecond;
                        timer = lsTimers[randomIndex];
                    }
                }
                if (timer == null)
                {
                    for (int i = 0; i < NUM_COUNT; i++)
                    {
                        if (!lsTimers[i].IsEnabled)
                        {
                            var inner = lsTimers[i].Tag as workdata;
                            _logger.Debug(string.Format("delay timer 随机替换当前无用 index:{4} [{0}] {1} -> {2} {3}", inner.del.Method.Name, inner.msecond, del.Method.Name, msecond, i));
                            inner.del = del;
                            inner.pars = pars;
                            inner.msecond = msecond;
                            timer = lsTimers[i];
                            break;
                        }
                    }
                }
            }
            return timer;

        }

        /// <summary>
        /// Returns the cancelled workdata, or null when no slot held the delegate or its timer had
        /// already fired.
        /// </summary>
        public static workdata CancelInvoke(Delegate del)
        {
            return DeleteTimer(del);
        }
    }
}
