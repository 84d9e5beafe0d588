/*
 * Drives CommandQueue from outside and checks what callers see: the order and thread of execution,
 * a full queue, results and exceptions for waiting callers, timeouts and aborts, disabling, the
 * deadlock warning, statistics output, Dispose and AsyncCallCleanup. The constructor adds a
 * RecordingListener to the global Trace.Listeners so tests can search the trace text. Dispose
 * removes it and turns the shared switch off. Test parallelization is off for the assembly because
 * both the listener collection and the TraceLogFilters switch are static and shared.
 * ManualResetEvents hold commands at known points, so the tests can inspect the queue while a
 * command is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Torrimex.Navsuite.TraceLoggingFilters;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.Navsuite.CommandQueue.Tests
{
    public class CommandQueueTests : IDisposable
    {
        private RecordingListener _Listener = new RecordingListener();

        public CommandQueueTests()
        {
            Trace.Listeners.Add(_Listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_Listener);
            // The switch is static, so a test that raises its level would otherwise leave
            // statistics output on for the tests after it.
            TraceLogFilters.CommandQueue.TraceSwitch.Level = TraceLevel.Off;
        }

        [Fact]
        public void AcceptRunsCommandsInOrderOnTheQueueThread()
        {
            using (CommandQueue queue = new CommandQueue("Worker"))
            {
                ManualResetEvent started = new ManualResetEvent(false);
                ManualResetEvent gate = new ManualResetEvent(false);
                List<string> ran = new List<string>();
                // This first command holds the queue thread on gate, so the next three stay
                // queued; that is why Count is expected to be 3.
                queue.Accept(new Command(() => { started.Set(); return gate.WaitOne(); }));
                for (int i = 0; i < 3; i++)
                {
                    // The copy keeps each lambda's own number, because the for loop shares a
                    // single i across its passes.
                    int number = i;
                    queue.Accept(new Command(() =>
                    {
                        ran.Add(number + " " + Thread.CurrentThread.Name + " " + queue.OnDequeueThread);
                        return null;
                    }));
                }
                // Waiting until the blocker has started makes sure it is no longer counted.
                Assert.True(started.WaitOne(5000));
                Assert.Equal(3, queue.Count);
                Assert.False(queue.OnDequeueThread);

                gate.Set();
                // Commands run in order, so once this trailing command returns, the three before
                // it have finished.
                queue.AcceptAndWaitForResult(new DoNothingCommand());
                Assert.Equal(new[] { "0 Worker True", "1 Worker True", "2 Worker True" }, ran);
                Assert.Equal(0, queue.Count);
            }
        }

        [Fact]
        public void AFullQueueRejectsCommands()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                // With the queue disabled nothing is taken out, so the accepted command stays
                // counted against MaxCount.
                queue.Enabled = false;
                queue.MaxCount = 1;
                Assert.True(queue.Accept(new DoNothingCommand()));
                // Accept reports the full queue by returning false. The waiting call below is
                // expected to throw instead, and Assert.Throws needs exactly type Exception.
                Assert.False(queue.Accept(new DoNothingCommand()));
                Exception exception;
                Exception full = Assert.Throws<Exception>(() => queue.TryAcceptAndWaitForResult(new DoNothingCommand(), out exception));
                Assert.Equal("Queue full", full.Message);
                Assert.Equal(1, queue.Count);
            }
        }

        [Fact]
        public void WaitingCallersGetTheResultOrTheException()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                Assert.Equal(42, queue.AcceptAndWaitForResult(new Command(() => 42)));

                InvalidOperationException thrown = new InvalidOperationException("failed");
                // Assert.Same checks that the command's own exception instance reaches the caller,
                // not a wrapper.
                Assert.Same(thrown, Assert.Throws<InvalidOperationException>(
                    () => queue.AcceptAndWaitForResult(new Command(() => { throw thrown; }))));
                Exception exception;
                // The Try form returns null and hands over the same exception through its out
                // parameter.
                Assert.Null(queue.TryAcceptAndWaitForResult(new Command(() => { throw thrown; }), out exception));
                Assert.Same(thrown, exception);

                bool before = false;
                // The sleeping command runs first, so by the time the next wait returns, before is
                // already true.
                queue.Accept(new Command(() => { Thread.Sleep(100); before = true; return null; }));
                Assert.Null(queue.AcceptAndWaitForResult(new DoNothingCommand()));
                Assert.True(before);
            }
        }

        [Fact]
        public void ACommandPastTheTimeoutIsAbortedOrItsThreadReplaced()
        {
            using (CommandQueue queue = new CommandQueue("Timeout", TimeSpan.FromMilliseconds(300)))
            {
                // AbortableCommand blocks until Abort, so after 300 ms the queue is expected to
                // call Abort; Execute then returns "aborted" as the result.
                Assert.Equal("aborted", queue.AcceptAndWaitForResult(new AbortableCommand()));

                ManualResetEvent started = new ManualResetEvent(false);
                Task<Exception> blocked = Task.Run(() =>
                {
                    Exception exception;
                    // This plain ICommand cannot be aborted and never returns. Its caller is
                    // expected to get a TimeoutException, and the queue is expected to go on with
                    // a new thread.
                    queue.TryAcceptAndWaitForResult(new Command(() => { started.Set(); return new ManualResetEvent(false).WaitOne(); }), out exception);
                    return exception;
                });
                Assert.True(started.WaitOne(5000));
                bool behind = false;
                // Queued behind the blocked command; it can only run on a replacement thread.
                queue.Accept(new Command(() => { behind = true; return null; }));

                Assert.True(blocked.Wait(10000));
                Assert.IsType<TimeoutException>(blocked.Result);
                // The replacement thread is expected to carry the queue's name as well.
                Assert.Equal("Timeout", queue.AcceptAndWaitForResult(new Command(() => Thread.CurrentThread.Name)));
                Assert.True(behind);
            }
        }

        [Fact]
        public void AFailingCommandIsPublishedAndTheQueueGoesOn()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                // ExceptionManager.Publish writes exception.ToString(), which contains
                // "InvalidOperationException: command failed". The next command still returns 1.
                queue.Accept(new Command(() => { throw new InvalidOperationException("command failed"); }));
                Assert.Equal(1, queue.AcceptAndWaitForResult(new Command(() => 1)));
                Assert.Contains("InvalidOperationException: command failed", _Listener.Text);
            }
        }

        [Fact]
        public void DisabledQueueHoldsCommandsUntilEnabled()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                int ran = 0;
                queue.Enabled = false;
                queue.Accept(new Command(() => ++ran));
                queue.Accept(new Command(() => ++ran));
                // The pause gives a disabled queue time to run something, if it wrongly would.
                Thread.Sleep(200);
                Assert.Equal(2, queue.Count);
                Assert.Equal(0, ran);

                queue.Enabled = true;
                queue.AcceptAndWaitForResult(new DoNothingCommand());
                Assert.Equal(2, ran);
                Assert.Equal(0, queue.Count);
            }
        }

        [Fact]
        public void SettingEnabledAgainLeavesTheRunningCommandAlone()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                ManualResetEvent started = new ManualResetEvent(false);
                ManualResetEvent gate = new ManualResetEvent(false);
                Task<object> running = Task.Run(() => queue.AcceptAndWaitForResult(
                    new Command(() => { started.Set(); return gate.WaitOne(); })));
                Assert.True(started.WaitOne(5000));
                // Setting Enabled to its current value is expected not to disturb the running
                // command or its waiting caller.
                queue.Enabled = true;
                gate.Set();
                Assert.True(running.Wait(10000));
                // gate.WaitOne returned true, boxed as object.
                Assert.Equal(true, running.Result);
            }
        }

        [Fact]
        public void QueueingFromTheQueueThreadWarnsOnlyWhenChecked()
        {
            using (CommandQueue queue = new CommandQueue())
            {
                // Passing false skips the dequeue-thread check, so no "deadlocks" warning may
                // appear.
                queue.AcceptAndWaitForResult(new Command(() => queue.Accept(new DoNothingCommand(), false)));
                Assert.DoesNotContain("deadlocks", _Listener.Text);
                bool ran = false;
                // The one-argument Accept checks the caller's thread. Called from the queue
                // thread, it is expected to warn; it does not wait, so it does not deadlock.
                queue.AcceptAndWaitForResult(new Command(() => queue.Accept(new Command(() => ran = true))));
                // This waits until the command queued from inside has run.
                queue.AcceptAndWaitForResult(new DoNothingCommand());
                Assert.Contains("deadlocks", _Listener.Text);
                Assert.True(ran);
            }
        }

        [Fact]
        public void StatisticsAreWrittenWhenTheSwitchAllows()
        {
            // Info is set before construction because the constructor is expected to write the
            // switch line; "CommandQueue = Info" is NamedTraceSwitch.ToString.
            TraceLogFilters.CommandQueue.TraceSwitch.Level = TraceLevel.Info;
            using (CommandQueue queue = new CommandQueue("Stats"))
            {
                Assert.Contains("CommandQueue TraceSwitch: CommandQueue = Info", _Listener.Text);
                // MaxCount 2 on a disabled queue with three accepts: two stay queued and one is
                // rejected, which gives the expected "Enqueued: 2" and "Dequeued: 0".
                queue.MaxCount = 2;
                queue.Enabled = false;
                queue.Accept(new DoNothingCommand());
                queue.Accept(new DoNothingCommand());
                queue.Accept(new DoNothingCommand());
                // The private timer handler is called through reflection with null arguments, so
                // the test does not wait for the timer.
                MethodInfo logStatistics = typeof(CommandQueue).GetMethod("_timerLogger_Elapsed", BindingFlags.Instance | BindingFlags.NonPublic);
                logStatistics.Invoke(queue, new object[] { null, null });
                string text = _Listener.Text;
                foreach (string line in new[] { "ThreadName: Stats", "Current count: 2", "Peak count: 1",
                    "Enqueued: 2", "Dequeued: 0", "Peak Max Count Excess: 1" })
                {
                    Assert.Contains(line, text);
                }

                // Warning is below Info, so the second call writes nothing and the text stays
                // unchanged.
                TraceLogFilters.CommandQueue.TraceSwitch.Level = TraceLevel.Warning;
                logStatistics.Invoke(queue, new object[] { null, null });
                Assert.Equal(text, _Listener.Text);
            }
        }

        [Fact]
        public void DisposeAbortsTheRunningCommandAndRunsNoMore()
        {
            // There is no using block, because Dispose itself is under test.
            CommandQueue queue = new CommandQueue();
            AbortableCommand running = new AbortableCommand();
            int started = 0;
            queue.Accept(running);
            for (int i = 0; i < 3; i++)
            {
                queue.Accept(new Command(() => { Interlocked.Increment(ref started); Thread.Sleep(100); return null; }));
            }
            Assert.True(running.Started.WaitOne(5000));

            queue.Dispose();
            // WaitOne(0) only checks the event: Abort must already have been called by the time
            // Dispose returns.
            Assert.True(running.Aborted.WaitOne(0));
            // The worker may already have taken the command behind the aborted one while Dispose
            // ran; it takes none after that.
            Thread.Sleep(400);
            Assert.True(started <= 1);
        }

        [Fact]
        public void AsyncCallCleanupEndsTheCallOnItsOwnThread()
        {
            ICommand failing = new Command(() => { throw new InvalidOperationException(); });
            ExecuteCommandDelegate execute = command => command.Execute();
            ExecuteCommandDelegateWithOutException executeWithOutException = (ICommand command, out Exception exceptionThrown) =>
            {
                exceptionThrown = null;
                return command.Execute();
            };
            // Nothing else calls EndInvoke. AsyncCallCleanup is expected to end each call on a
            // thread named WaitForCallCompletion, which shows as "Thread WaitForCallCompletion" in
            // ThreadMonitor.LogThreadID's line.
            new AsyncCallCleanup(execute, execute.BeginInvoke(failing, null, null));
            new AsyncCallCleanup(executeWithOutException, executeWithOutException.BeginInvoke(failing, out Exception unused, null, null));

            // Polls for up to 100 × 50 ms, or 5 s, until both threads are logged.
            for (int i = 0; i < 100 && _Listener.Count("Thread WaitForCallCompletion") < 2; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(2, _Listener.Count("Thread WaitForCallCompletion"));
        }

        private class Command : ICommand
        {
            private ExecuteDelegate _Execute;

            public Command(ExecuteDelegate execute)
            {
                _Execute = execute;
            }

            public object Execute()
            {
                return _Execute();
            }
        }

        /// <summary>
        /// Blocks until it is aborted.
        /// </summary>
        private class AbortableCommand : IAbortableCommand
        {
            /// <summary>
            /// Public events let the tests see when Execute began and whether Abort was called.
            /// </summary>
            public ManualResetEvent Started = new ManualResetEvent(false);
            public ManualResetEvent Aborted = new ManualResetEvent(false);

            public object Execute()
            {
                Started.Set();
                // Execute returns only after Abort has set Aborted, so a returned "aborted" proves
                // that Abort ran.
                Aborted.WaitOne();
                return "aborted";
            }

            public void Abort()
            {
                Aborted.Set();
            }
        }

        /// <summary>
        /// Queue threads write to the listener while the test reads it, so every access to _Text
        /// takes its lock.
        /// </summary>
        private class RecordingListener : TraceListener
        {
            private StringBuilder _Text = new StringBuilder();

            public string Text
            {
                get { lock (_Text) { return _Text.ToString(); } }
            }

            public int Count(string part)
            {
                // Splitting "a x b x" on "x" gives three pieces, so two occurrences.
                return Text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
            }

            public override void Write(string message)
            {
                lock (_Text) { _Text.Append(message); }
            }

            public override void WriteLine(string message)
            {
                lock (_Text) { _Text.AppendLine(message); }
            }
        }
    }
}
