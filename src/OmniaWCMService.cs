/*
 * Owns the three worker tasks. Start creates each task with a back-reference to this object, which
 * lets the tasks reach one another's inboxes, then starts each task on its own thread and logs one
 * status line per task every 60 seconds. Stop disposes the timer first, then stops and joins the
 * tasks in the same order.
 */
using System;
using System.Threading;

namespace OmniaWCMService
{
    public class OmniaWCMService
    {
        public TaskWebSockets taskWebSockets;
        public TaskWCM taskWCM;
        public TaskMessaging taskMessaging;

        private Timer _statusTimer;

        /// <summary>
        /// Builds a new array on each read. Before Start the array holds three nulls, so Stop must
        /// not run before Start.
        /// </summary>
        private OmniaWCMServiceCoreTask[] Tasks { get { return new OmniaWCMServiceCoreTask[] { taskWebSockets, taskWCM, taskMessaging }; } }

        public void Start()
        {
            taskWebSockets = new TaskWebSockets(this);
            taskWCM = new TaskWCM(this);
            taskMessaging = new TaskMessaging(this);
            foreach (var task in Tasks)
                task.Start();
            // The first call comes after 60 seconds and then repeats every 60 seconds on a
            // thread-pool thread.
            _statusTimer = new Timer(state => LogStatus(), null, 60000, 60000);
        }

        public void Stop()
        {
            _statusTimer?.Dispose();
            foreach (var task in Tasks)
                task.Stop();
        }

        private void LogStatus()
        {
            foreach (var task in Tasks)
                Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} STATUS [{task.TaskName}] {task.ConnectionsInfo}");
        }
    }
}
