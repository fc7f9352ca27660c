// Connects Cx23rClientComponent to a device and prints what it reports, until Enter is pressed.
// Usage: dotnet run --project example -- <host> <port> <user name> <password>
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using Newtonsoft.Json;
using Quatezo.Common.UI.Components;

namespace Quatezo.Common.Example
{
    /// <summary>
    /// Runs the component on the main thread by pumping posted callbacks itself; a console process
    /// has no message loop to do this.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Queues posted callbacks for the main thread's loop, as a UI thread's message loop would.
        /// </summary>
        private class LoopContext : SynchronizationContext
        {
            /// <summary>
            /// Post fills this collection from any thread and the foreach at the end of Main drains
            /// it; completing it on the Disconnected status ends that loop.
            /// </summary>
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                Queue.Add(() => d(state));
            }
        }

        private static int Main(string[] args)
        {
            var context = new LoopContext();
            // Installed as the main thread's current context before the component is created; the
            // loop below runs whatever is posted to it.
            SynchronizationContext.SetSynchronizationContext(context);
            var component = new Cx23rClientComponent(new Container());

            // On Disconnected the queue is completed, so the loop drains what is left and Main
            // goes on to check the task.
            component.StatusChanged += delegate
            {
                Console.WriteLine("Status: {0}", component.Status);
                if (component.Status == Cx23rClientComponentStatus.Connected)
                    Console.WriteLine(
                        "Can view files: {0}, download files: {1}, delete files: {2}",
                        component.CanViewFiles,
                        component.CanDownloadFiles,
                        component.CanDeleteFiles);
                else if (component.Status == Cx23rClientComponentStatus.Disconnected)
                    context.Queue.CompleteAdding();
            };
            // The device sends one kind of event, sie_files.
            component.State.Changed += delegate
            {
                // Cx23rState's indexer gives null after a Reset, so the handler must check for
                // null before printing.
                var e = component.State["sie_files"];
                if (e != null)
                    Console.WriteLine("{0:T} {1}: {2}", e.Timestamp, e.EventName, e.Data.ToString(Formatting.None));
            };

            // args are host, port, user name and password in that order; the returned task is only
            // checked after the loop ends.
            var task = component.Connect(args[0], Int32.Parse(args[1]), false, args[2], args[3]);
            Console.WriteLine("Press Enter to disconnect.");
            // A background thread, so a pending ReadLine does not keep the process alive after
            // Main returns; Disconnect is posted so that it runs on the main thread's loop.
            new Thread(() =>
            {
                Console.ReadLine();
                context.Post(state => component.Disconnect(), null);
            }) { IsBackground = true }.Start();

            // Blocks while the queue is empty and ends only once adding is completed and the queue
            // is drained.
            foreach (var action in context.Queue.GetConsumingEnumerable())
                action();

            // A wrong password, for example, faults the task with a Cx23rException, and its
            // message is printed with exit code 1.
            if (task.IsFaulted)
            {
                Console.Error.WriteLine("Error: {0}", task.Exception.InnerException.Message);
                return 1;
            }
            return 0;
        }
    }
}
