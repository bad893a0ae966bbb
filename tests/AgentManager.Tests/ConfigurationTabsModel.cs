/*
 * Runs each configuration-tabs test on a thread of its own whose Dispatcher is pumped by a nested
 * frame, so every await in the test resumes on that same thread through DispatcherContext. Run
 * builds the model inside the dispatched action, hands it to the test, disposes it, and only then
 * stops the frame. Any exception from setup or the test is kept and rethrown on the caller's
 * thread with its original stack. Select, Until and Detach are the steps tests use in between, and
 * Dispose detaches the view model's three aggregator handlers before disposing the agent folders.
 */
using AgentManager.BLL.EventAggregator;
using AgentsDashboard.ViewModels;
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace AgentManager.Tests
{
    /// <summary>
    /// The configuration tabs' view model over agent folders, made and driven on a thread of its own
    /// inside a pumped Dispatcher, as the view runs it; its handlers leave the aggregator at the end.
    /// </summary>
    public sealed class ConfigurationTabsModel : IDisposable
    {
        public readonly AgentFolders Agents;
        public readonly ConfiguratorTabsViewModel ViewModel;

        /// <summary>
        /// Private so only Run creates it, and so always on the dispatcher thread the view model
        /// expects.
        /// </summary>
        private ConfigurationTabsModel(string[] siblings)
        {
            Agents = new AgentFolders(siblings);
            ViewModel = new ConfiguratorTabsViewModel();
        }

        public static void Run(Func<ConfigurationTabsModel, Task> test, params string[] siblings)
        {
            // Written on the worker thread and read only after Join returns, which orders the two
            // accesses.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    // Installed before the async lambda starts, so each await inside the test
                    // posts its continuation back to this thread through BeginInvoke.
                    SynchronizationContext.SetSynchronizationContext(new DispatcherContext(dispatcher));
                    var frame = new DispatcherFrame();
                    // The async lambda runs as an Action and returns at its first await; the frame
                    // keeps pumping the queued continuations until the finally block clears
                    // Continue.
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
                    {
                        try
                        {
                            using (var model = new ConfigurationTabsModel(siblings))
                                await test(model);
                        }
                        catch (Exception e)
                        {
                            error = e;
                        }
                        finally
                        {
                            frame.Continue = false;
                        }
                    }));
                    // Blocks this thread and processes the Dispatcher queue until Continue is set
                    // to false.
                    Dispatcher.PushFrame(frame);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            thread.Start();
            // A hung test ends the wait after two minutes with a TimeoutException instead of
            // blocking the test run.
            if (!thread.Join(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("the view model's test did not end");
            // ExceptionDispatchInfo keeps the original stack trace, so a failed assertion reports
            // where it failed inside the test.
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Selects an agent as the agent list does, and waits until the tabs are filled.
        /// </summary>
        public async Task Select(string header, int index)
        {
            Agents.Aggregator.SendMessage(new AgentInfo { Header = header, PathInstallation = System.IO.Path.Combine(Agents.Directory, header), Index = index });
            await Until(() => !ViewModel.IsBusy);
        }

        public static async Task Until(Func<bool> condition, int seconds = 30)
        {
            // The condition is checked first, so a condition that already holds returns without
            // delay; otherwise it is polled every 50 ms until the deadline.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met");
                await Task.Delay(50);
            }
        }

        public static void Detach<T>(object viewModel, string handler)
        {
            // Delegates over the same target and method compare equal, so this one matches the
            // view model's handler without a reference to it; CreateDelegate throws if no method
            // of that name fits Action<T>.
            EventAggregator.GetInstance().UnregisterHandler((Action<T>)Delegate.CreateDelegate(typeof(Action<T>), viewModel, handler));
        }

        /// <summary>
        /// Hands awaits' continuations to the Dispatcher (Mono's WindowsBase has no
        /// DispatcherSynchronizationContext).
        /// </summary>
        private sealed class DispatcherContext : SynchronizationContext
        {
            private readonly Dispatcher _dispatcher;

            public DispatcherContext(Dispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback callback, object state)
            {
                // Post only queues the callback, which is what await continuations use.
                _dispatcher.BeginInvoke(DispatcherPriority.Normal, callback, state);
            }

            public override void Send(SendOrPostCallback callback, object state)
            {
                // Send blocks until the Dispatcher has run the callback.
                _dispatcher.Invoke(DispatcherPriority.Normal, callback, state);
            }
        }

        public void Dispose()
        {
            // The names must match the view model's handler methods exactly, or Detach throws here
            // and the remaining handlers stay registered.
            Detach<AgentInfo>(ViewModel, "SelectionChangeHandler");
            Detach<StartAgentMessage>(ViewModel, "StartAgentHandler");
            Detach<StopAgentMessage>(ViewModel, "StopAgentHandler");
            Agents.Dispose();
        }
    }
}
