/*
 * Runs the service as a console program: it starts the service, blocks until Ctrl+C, then stops
 * it.
 */
using System;
using System.Threading;

namespace OmniaWCMService
{
    public static class Program
    {
        public static void Main()
        {
            var service = new OmniaWCMService();
            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets Stop run and join the task threads.
                e.Cancel = true;
                stopRequested.Set();
            };

            service.Start();
            stopRequested.WaitOne();
            service.Stop();
        }
    }
}
