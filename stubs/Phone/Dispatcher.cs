// Stand-in for the Windows Phone platform: the UI thread's dispatcher and its timer, so that the
// logic layer runs here. One thread of its own runs the queued calls in order, as the phone's UI
// thread does.
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        internal Dispatcher()
        {
            Thread thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "UI thread";
            thread.Start();
        }

        private void Run()
        {
            foreach (Action call in queue.GetConsumingEnumerable())
            {
                try
                {
                    call();
                }
                catch (Exception exception)
                {
                    // On the phone an unhandled exception here ends the app; the stand-in reports it.
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + exception);
                }
            }
        }

        public void BeginInvoke(Action action)
        {
            queue.Add(action);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            queue.Add(delegate { method.DynamicInvoke(args); });
        }
    }

    public class DispatcherTimer
    {
        private readonly object gate = new object();
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public event EventHandler Tick;

        public void Start()
        {
            lock (gate)
            {
                if (timer == null)
                {
                    Timer started = null;
                    started = new Timer(delegate { Deployment.Current.Dispatcher.BeginInvoke(delegate { RaiseTick(started); }); });
                    timer = started;
                    timer.Change(Interval, Interval);
                }
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void RaiseTick(Timer source)
        {
            lock (gate)
            {
                // A tick queued before Stop is dropped.
                if (timer != source)
                {
                    return;
                }
            }
            EventHandler handler = Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
