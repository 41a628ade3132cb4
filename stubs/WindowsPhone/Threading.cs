// Stand-in for Silverlight's System.Windows.Threading (Dispatcher, DispatcherOperation, DispatcherTimer): one UI queue the host pumps.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace System.Windows.Threading
{
    /// <summary>The UI thread's queue. There is one (Deployment.Current.Dispatcher); the host pumps it through PhoneHost.</summary>
    public sealed class Dispatcher
    {
        internal static readonly Dispatcher Main = new Dispatcher();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        internal readonly object Lock = new object();
        private readonly Queue<DispatcherOperation> _queue = new Queue<DispatcherOperation>();
        private readonly List<DispatcherTimer> _timers = new List<DispatcherTimer>();
        private int _running;

        internal Thread Thread;

        private Dispatcher() { }

        internal static TimeSpan Now { get { lock (Clock) return Clock.Elapsed; } }

        /// <summary>True on the UI thread.</summary>
        public bool CheckAccess() { return Thread != null && Thread == Thread.CurrentThread; }

        public DispatcherOperation BeginInvoke(Action a) { return Enqueue(new DispatcherOperation(a, null)); }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args) { return Enqueue(new DispatcherOperation(d, args)); }

        internal DispatcherOperation Enqueue(DispatcherOperation op)
        {
            if (op.Method == null) throw new ArgumentNullException("d");
            lock (Lock)
            {
                _queue.Enqueue(op);
                Monitor.PulseAll(Lock);
            }
            return op;
        }

        internal void AddTimer(DispatcherTimer t)
        {
            lock (Lock) { if (!_timers.Contains(t)) _timers.Add(t); Monitor.PulseAll(Lock); }
        }

        internal void RemoveTimer(DispatcherTimer t) { lock (Lock) _timers.Remove(t); }

        /// <summary>Nothing queued, no timer due and nothing running.</summary>
        internal bool IsIdle
        {
            get
            {
                lock (Lock) return _queue.Count == 0 && (_running == 0 || CheckAccess()) && DueTimer(Now) == null;
            }
        }

        private DispatcherTimer DueTimer(TimeSpan now)
        {
            foreach (var t in _timers) if (t.Due <= now) return t;
            return null;
        }

        /// <summary>Runs one queued operation or one due timer tick on the calling (UI) thread. False when there was nothing to do.</summary>
        internal bool RunOne()
        {
            DispatcherOperation op = null;
            DispatcherTimer timer = null;
            lock (Lock)
            {
                if (_queue.Count > 0) op = _queue.Dequeue();
                else
                {
                    var now = Now;
                    timer = DueTimer(now);
                    if (timer != null) timer.Due = now + (timer.Interval > TimeSpan.Zero ? timer.Interval : TimeSpan.FromMilliseconds(1));
                }
                if (op == null && timer == null) return false;
                _running++;
            }
            try
            {
                if (op != null) op.Run();
                else timer.RaiseTick();
            }
            catch (Exception e)
            {
                if (op != null && op.Waiter != null) op.Error = e;
                else PhoneHost.ReportUnhandled(e);
            }
            finally
            {
                if (op != null && op.Waiter != null) op.Waiter.Set();
                lock (Lock) { _running--; Monitor.PulseAll(Lock); }
            }
            return true;
        }

        /// <summary>Waits (at most max) for work to arrive or a timer to fall due.</summary>
        internal void WaitForWork(TimeSpan max)
        {
            lock (Lock)
            {
                if (_queue.Count > 0) return;
                var wait = max;
                var now = Now;
                foreach (var t in _timers)
                {
                    var d = t.Due - now;
                    if (d < wait) wait = d;
                }
                if (wait <= TimeSpan.Zero) return;
                Monitor.Wait(Lock, wait);
            }
        }

        /// <summary>Waits (at most max) until some operation has run or been queued.</summary>
        internal void WaitForChange(TimeSpan max)
        {
            lock (Lock) Monitor.Wait(Lock, max);
        }
    }

    /// <summary>A queued call.</summary>
    public sealed class DispatcherOperation
    {
        internal readonly Delegate Method;
        private readonly object[] _args;
        internal ManualResetEventSlim Waiter;
        internal Exception Error;

        internal DispatcherOperation(Delegate method, object[] args, ManualResetEventSlim waiter = null)
        {
            Waiter = waiter;
            Method = method;
            _args = args;
        }

        internal void Run()
        {
            var a = Method as Action;
            if (a != null) { a(); return; }
            try { Method.DynamicInvoke(_args); }
            catch (Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    /// <summary>A timer whose Tick runs on the UI queue.</summary>
    public class DispatcherTimer
    {
        private TimeSpan _interval;
        private bool _enabled;
        internal TimeSpan Due;

        public DispatcherTimer() { }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get { return _interval; }
            set
            {
                if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException("value");
                _interval = value;
                if (_enabled) Due = Dispatcher.Now + value;
            }
        }

        public bool IsEnabled
        {
            get { return _enabled; }
            set { if (value) Start(); else Stop(); }
        }

        public void Start()
        {
            Due = Dispatcher.Now + _interval;
            _enabled = true;
            Dispatcher.Main.AddTimer(this);
        }

        public void Stop()
        {
            _enabled = false;
            Dispatcher.Main.RemoveTimer(this);
        }

        internal void RaiseTick()
        {
            var h = Tick;
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
