using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cybevel.Core.Presentation;
using XNDashboard.ViewModels.DeviceViewModels;
using Xunit;

// The view models share the default messenger, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XNDashboard.Tests
{
    /// <summary>
    /// Records what the program asks to show instead of showing it.
    /// </summary>
    internal class RecordingDialogService : IDialogService
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Messages { get; } = new List<string>();

        public Task ShowErrorAsync(string message, string title = "", string presenterKey = null)
        {
            Errors.Add(message);
            return Task.CompletedTask;
        }

        public Task ShowMessageAsync(string message, string title = "")
        {
            Messages.Add(message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs test bodies on one thread with its own synchronization context, as the program runs its
    /// view models on the WPF dispatcher.
    /// </summary>
    internal static class Ui
    {
        private sealed class SingleThreadContext : SynchronizationContext
        {
            public readonly BlockingCollection<(SendOrPostCallback, object)> Queue = new BlockingCollection<(SendOrPostCallback, object)>();

            // Work posted after the test has ended (a monitor still running) is dropped.
            public override void Post(SendOrPostCallback d, object state)
            {
                try { Queue.Add((d, state)); } catch (InvalidOperationException) { }
            }

            public override void Send(SendOrPostCallback d, object state) => throw new NotSupportedException();
        }

        public static void Run(Func<Task> body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                var context = new SingleThreadContext();
                SynchronizationContext.SetSynchronizationContext(context);
                context.Post(async _ =>
                {
                    try
                    {
                        await body();
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                    finally
                    {
                        context.Queue.CompleteAdding();
                    }
                }, null);
                foreach (var (callback, state) in context.Queue.GetConsumingEnumerable())
                    callback(state);
            });
            thread.Start();
            thread.Join();
            if (failure != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The condition was not met in time.");
                await Task.Delay(10);
            }
        }
    }

    /// <summary>
    /// Connects and disconnects devices through their commands, as their panels' buttons do.
    /// </summary>
    internal static class Connection
    {
        public static async Task ConnectAsync(params DeviceViewModel[] devices)
        {
            foreach (var device in devices)
            {
                device.ConnectCommand.Execute(null);
                await Ui.WaitUntil(() => device.IsConnected && !device.IsBusy);
            }
        }

        // Also stops the monitors, which otherwise keep polling after the test.
        public static async Task DisconnectAsync(params DeviceViewModel[] devices)
        {
            foreach (var device in devices)
            {
                device.DisconnectCommand.Execute(null);
                await Ui.WaitUntil(() => device.IsNotConnected && !device.IsBusy);
            }
        }
    }

    internal static class Temp
    {
        public static string Folder()
        {
            var path = Path.Combine(Path.GetTempPath(), "xndashboard-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
