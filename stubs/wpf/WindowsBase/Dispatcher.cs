// Stand-in for WPF's dispatcher (WindowsBase), used only by the tests on machines without the WPF
// runtime. One dispatcher thread for the process runs the queued work in order, as WPF's UI
// thread does; only the members the library calls are here.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class DispatcherOperation
    {
        internal readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        internal Delegate Method;
        internal object[] Args;
        internal object Result;
        internal Exception Error;
    }

    public sealed class Dispatcher
    {
        private readonly BlockingCollection<DispatcherOperation> queue = new BlockingCollection<DispatcherOperation>();
        private readonly Thread thread;
        private static readonly Lazy<Dispatcher> current = new Lazy<Dispatcher>(() => new Dispatcher());

        public static Dispatcher CurrentDispatcher
        {
            get { return current.Value; }
        }

        private Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "Dispatcher" };
            thread.Start();
        }

        private void Run()
        {
            foreach (var op in queue.GetConsumingEnumerable())
            {
                try
                {
                    op.Result = op.Method.DynamicInvoke(op.Args);
                }
                catch (Exception e)
                {
                    op.Error = e.InnerException ?? e;
                }
                op.Done.Set();
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public DispatcherOperation BeginInvoke(Delegate method, params object[] args)
        {
            var op = new DispatcherOperation { Method = method, Args = args };
            queue.Add(op);
            return op;
        }

        public object Invoke(Delegate method, params object[] args)
        {
            if (CheckAccess())
            {
                return method.DynamicInvoke(args);
            }
            var op = BeginInvoke(method, args);
            op.Done.Wait();
            if (op.Error != null)
            {
                throw op.Error;
            }
            return op.Result;
        }

        public void Invoke(Action callback)
        {
            Invoke((Delegate)callback);
        }
    }

    public class DispatcherObject
    {
        public Dispatcher Dispatcher { get; protected set; }
    }

    /// <summary>
    /// Raises Tick on the dispatcher thread every Interval while enabled.
    /// </summary>
    public class DispatcherTimer
    {
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        private readonly Timer timer;

        public DispatcherTimer()
        {
            timer = new Timer(_ => dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsEnabled)
                {
                    Tick?.Invoke(this, EventArgs.Empty);
                }
            })));
        }

        public event EventHandler Tick;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public object Tag { get; set; }

        public void Start()
        {
            IsEnabled = true;
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            IsEnabled = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
