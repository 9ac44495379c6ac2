/*
 * Base class for the worker tasks. Each task runs on its own background thread, which calls
 * OnStart once, then calls Work about every 10 ms until Stop is requested, and finally calls
 * OnStop. An exception from any of these steps is logged and swallowed, so the loop keeps going.
 * Other threads hand messages in through AppendToInbox, and the task drains them with ReadInbox
 * inside Work. Log lines go to standard output with a timestamp, a level and the task name.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace OmniaWCMService
{
    public abstract class OmniaWCMServiceCoreTask
    {
        protected OmniaWCMService _father;

        /// <summary>
        /// Concurrent because producers such as broker callbacks and other task threads enqueue
        /// while this task's thread dequeues.
        /// </summary>
        private readonly ConcurrentQueue<OmniaMsgHeader> _inbox = new ConcurrentQueue<OmniaMsgHeader>();
        private Thread _thread;
        /// <summary>
        /// Volatile so that the worker thread sees the flag that Stop sets from another thread.
        /// </summary>
        private volatile bool _stopRequested;

        protected OmniaWCMServiceCoreTask(OmniaWCMService father)
        {
            _father = father;
        }

        public abstract string TaskName { get; }
        public abstract string ConnectionsInfo { get; }
        public abstract void Work();

        protected virtual void OnStart()
        {
        }
        protected virtual void OnStop()
        {
        }

        public void Start()
        {
            _stopRequested = false;
            // A background thread does not keep the process alive on its own.
            _thread = new Thread(Run) { IsBackground = true, Name = TaskName };
            _thread.Start();
        }
        public void Stop()
        {
            _stopRequested = true;
            // Waits until the current Work step and OnStop finish. If Start never ran, _thread is
            // null and nothing waits.
            _thread?.Join();
        }

        public void AppendToInbox(OmniaMsgHeader msg)
        {
            _inbox.Enqueue(msg);
        }
        protected OmniaMsgHeader ReadInbox()
        {
            // Returns null when the queue is empty, so callers loop until they get null.
            return _inbox.TryDequeue(out var msg) ? msg : null;
        }

        protected void Info(string msg)
        {
            Log("INFO", msg);
        }
        protected void Warning(string msg)
        {
            Log("WARNING", msg);
        }
        protected void Error(string msg)
        {
            Log("ERROR", msg);
        }
        protected void Debug(string format, Exception exc, params object[] args)
        {
            // Appends the exception's full text after a space; a null exception adds nothing.
            Log("DEBUG", string.Format(format, args) + (exc == null ? string.Empty : " " + exc));
        }

        private void Log(string level, string msg)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} [{TaskName}] {msg}");
        }

        private void Run()
        {
            Execute(OnStart);
            while (!_stopRequested)
            {
                Execute(Work);
                // The pause keeps an idle loop from spinning, so an inbox message can wait up to
                // about 10 ms plus the current Work time.
                Thread.Sleep(10);
            }
            Execute(OnStop);
        }

        private void Execute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exc)
            {
                // Logs only the exception message, not the stack trace.
                Error("Task step failed, ex: " + exc.Message);
            }
        }
    }
}
