/*
 * Feeds commands into a TsQueue and executes each one from the queue's ItemDequeued event, with an
 * optional per-command timeout and statistics logged every five minutes. Accept enqueues only
 * while the count is below MaxCount. ItemDequeued records the command in _ExecutingCommand, starts
 * the timeout timer, runs the command and stops the timer. If the timer elapses first, its handler
 * aborts the command when it is abortable and otherwise recycles the queue. AcceptAndWaitForResult
 * wraps the command in a CommandWithResult and blocks until that wrapper signals, while _TimerLock
 * keeps the dequeue path and the timer callback consistent.
 */
using System;
using System.Collections;
using System.Text;
using System.Timers;
using System.Threading;
using Torrimex.Navsuite.Common;
using Torrimex.Toolkit.Collections;
using ExceptionManager = Torrimex.Toolkit.ExceptionManagement.ExceptionManager;
using Torrimex.Navsuite.Logging;
using Torrimex.Navsuite.TraceLoggingFilters;
using System.Diagnostics;

namespace Torrimex.Navsuite.CommandQueue
{
	/// <summary>
	/// Owns the TsQueue, the optional timeout timer and the statistics timer; Dispose unhooks and
	/// disposes all three.
	/// </summary>
	public class CommandQueue : IDisposable
    {
        private System.Timers.Timer _timerLogger;
        /// <summary>
        /// The counters from here to _peakMaxQExcess cover the current logging interval only;
        /// _timerLogger_Elapsed reports them and then zeroes them.
        /// </summary>
        private long _enqueuedCount;
        private long _dequeuedCount;
        private long _peakQueueCount;
        /// <summary>
        /// Incremented once for each Accept call that is rejected because the queue is full, so it
        /// counts rejections in the interval.
        /// </summary>
        private long _peakMaxQExcess;
        /// <summary>
        /// Static, so every CommandQueue instance writes its trace output through this one filter.
        /// </summary>
        private static TraceLogFilter TraceLogFilter = TraceLogFilters.CommandQueue;
        /// <summary>
		/// Instatiates a non-timeout queue.
		/// </summary>
		public CommandQueue()
            : this("CommandQueue") {}
		
        /// <param name="threadName">The name of the thread, can be used to identify queue purpose</param>
		public CommandQueue(string threadName)
            : this(threadName, TimeSpan.MaxValue, ApartmentState.Unknown, ThreadPriority.Normal){}
        /// <summary>
        /// Passing TimeSpan.MaxValue, as the shorter constructors do, means no timeout timer is
        /// created at all.
        /// </summary>
        public CommandQueue(string threadName, TimeSpan timeout)
            : this(threadName, timeout, ApartmentState.Unknown, ThreadPriority.Normal){}

        /// <summary>
        /// Read once by the constructor when it builds the TsQueue and again on every Accept, so
        /// changing MaxCount later affects only the Accept check.
        /// </summary>
        private int _MaxCount = 65536;
		/// <summary>
		/// Guards _ExecutingCommand and _TimeoutTimer between the dequeue path and the timeout
		/// callback, which System.Timers.Timer raises on a thread-pool thread.
		/// </summary>
		private object _TimerLock = new object();
        
        public CommandQueue(string threadName, TimeSpan timeout, ApartmentState apartmentState, ThreadPriority threadPriority)
        {
            _ThreadName = threadName;
            // Example: a 30-second timeout gives an Interval of 30000 ms. The timer is not started
            // here; ItemDequeued starts it for each command.
            if (timeout != TimeSpan.MaxValue)
            {
                _TimeoutTimer = new System.Timers.Timer();
                _TimeoutTimer.Interval = timeout.TotalMilliseconds;
                _TimeoutTimer.Elapsed += new ElapsedEventHandler(_TimeoutTimer_Elapsed);
            }

            _Q = new TsQueue(threadName,5, _MaxCount,apartmentState,1,threadPriority);
            _Q.ItemDequeued += new TsQueue.ItemDequeuedEventHandler(ItemDequeued);

            _timerLogger = new System.Timers.Timer();
            // 300000 ms, so a statistics report is written every five minutes.
            _timerLogger.Interval = 300000;
            _timerLogger.Elapsed += new ElapsedEventHandler(_timerLogger_Elapsed);
            _timerLogger.Enabled = true;
            _timerLogger.Start();
            TraceLogFilter.WriteLine("CommandQueue TraceSwitch: " + TraceLogFilter.TraceSwitch.ToString());
        }

        private void _TimeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_TimerLock) // lock timers to prevent simulatanious access
            {
                // ItemDequeued stops the timer under this same lock once a command finishes, so a
                // callback that was already pending then finds Enabled false and returns instead
                // of aborting the next command.
                if (_TimeoutTimer == null || _TimeoutTimer.Enabled == false)
                {
                    // if timer is disabled, do nothing
                    return;
                }
                // Stopped first so that an auto-resetting timer does not fire a second time for
                // the same command.
                _TimeoutTimer.Stop();

                if (_ExecutingCommand != null)
                {
                    ICommand commandToAbort = _ExecutingCommand;
                    // Commands passed in by TryAcceptAndWaitForResult arrive wrapped, and
                    // unwrapping them lets the inner command's IAbortableCommand be found.
                    if (_ExecutingCommand is CommandWithResult)
                    {
                        commandToAbort = (_ExecutingCommand as CommandWithResult).Command;
                    }

                    IAbortableCommand abortableCommand = commandToAbort as IAbortableCommand;
                    if (abortableCommand != null)
                    {
                        try
                        {
                            abortableCommand.Abort();
                        }
                        catch (Exception ex)
                        {
                            // An Abort failure is published and not rethrown, because nothing on
                            // the timer thread would catch it.
                            ExceptionManager.Publish(ex);
                        }
                    }
                    else
                    {
                        // With no Abort to call, the queue itself is recycled. ItemDequeued
                        // catches ThreadAbortException and ThreadInterruptedException, so a
                        // command ended this way only stops the timer.
                        RecycleThread();
                    }

                }
            }
        }

        /// <summary>
        /// The peak count is sampled before each enqueue. For example, accepting into a queue that
        /// holds 3 records a peak of 3, even though the queue then holds 4.
        /// </summary>
        void _timerLogger_Elapsed(object sender, ElapsedEventArgs e)
        {
            StringBuilder sb = new StringBuilder("*****CommandQueue Stats*****");

            sb.Append("\n\tThreadName: " + this.ThreadName);
            sb.Append("\n\tCurrent count: " + this.Count.ToString());
            sb.Append("\n\tPeak count: " + this._peakQueueCount.ToString());
            sb.Append("\n\tEnqueued: " + this._enqueuedCount.ToString());
            sb.Append("\n\tDequeued: " + this._dequeuedCount.ToString());
            sb.Append("\n\tPeak Max Count Excess: " + this._peakMaxQExcess.ToString());

            // Resetting makes each report cover only the last interval rather than a running
            // total.
            this._enqueuedCount = 0L;
            this._dequeuedCount = 0L;
            this._peakQueueCount = 0L;
            this._peakMaxQExcess = 0L;

            TraceLogFilter.WriteLine(TraceLevel.Info, sb.ToString());
        }
        
        public string ThreadName
        {
            get
            {
                return _Q.ThreadName;
            }
        }

        /// <summary>
        /// Turns the queue off and straight back on; it is used only for timed-out commands that
        /// are not abortable.
        /// </summary>
        private void RecycleThread()
        {
            _Q.Enabled = false;
            _Q.Enabled = true;
        }

        public bool OnDequeueThread
        {
            get { return _Q.OnDequeueThread; }
        }

        public int MaxCount
        {
            get { return _MaxCount; }
            set { _MaxCount = value; }
        }

		public bool Enabled
		{
			get {return _Q.Enabled;}
			set
			{
				_Q.Enabled = value;
			}
		}

		/// <summary>
		/// Returns the number of items in the queue.
		/// </summary>
		public int Count
		{
			get {return _Q.Count;}
		}
        private TsQueue _Q;
        private System.Timers.Timer _TimeoutTimer;
		
       /// <summary>
        /// Queues a command for execution.
        /// </summary>
        /// <param name="cmd">A ICommand to execute</param>
        public bool Accept(ICommand cmd)
        {
            return Accept(cmd, true);
        }

        /// <summary>
        /// checkEnqueueingThread is passed straight to TsQueue.Enqueue. A full queue returns false
        /// instead of throwing: with MaxCount at 65536, a queue holding 65535 accepts one more,
        /// while a queue holding 65536 rejects it and bumps _peakMaxQExcess.
        /// </summary>
        public bool Accept(ICommand command, bool checkEnqueueingThread)
        {
            if (_Q.Count < MaxCount)
            {
                if (_Q.Count > _peakQueueCount)
                    _peakQueueCount = _Q.Count;
                _Q.Enqueue(command, checkEnqueueingThread);
                _enqueuedCount++;
                return true;
            }
            else
            {
                _peakMaxQExcess = _peakMaxQExcess + 1;
                return false;
            }
        }

        /// <summary>
        /// Queues a command, waits for completion and returns the Execute() value
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>The Result from waiting on the command to complete</returns>
        public object AcceptAndWaitForResult(ICommand cmd)
        {
            // Turns the out exception into a throw, so an execution error, or the TimeoutException
            // from an aborted command, reaches the caller.
            Exception exception;
            object result = TryAcceptAndWaitForResult(cmd, out exception);
            if(exception != null)
            {
                throw exception;
            }
            return result;
        }

        /// <summary>
        /// Queues a command, waits for completion and returns the Execute() value
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        public object TryAcceptAndWaitForResult(ICommand cmd, out Exception exception)
        {
            exception = null;

            // The wrapper stores Result and ExecuteException and signals its wait handle when the
            // queue runs its Execute.
            CommandWithResult cwr = new CommandWithResult(cmd);
            if (!Accept(cwr, true))
            {
                // Unlike Accept, a full queue throws here, because otherwise the caller would wait
                // for a command that was never queued.
                throw new Exception("Queue full");
            }
            // Blocks with no limit of its own until the wrapper's Execute has run and signalled.
            cwr.WaitForCompletion();
            if (cwr.ExecuteException != null)
            {
                exception = cwr.ExecuteException;
                return null;
            }
            return cwr.Result;
        }

        private bool _Disposed;
        private string _ThreadName;
        /// <summary>
        /// Set by ItemDequeued to the command being run, and read by the timeout handler and by
        /// DisposeManaged to find what to abort.
        /// </summary>
        private ICommand _ExecutingCommand;


        /// <summary>
        /// Handles the command execution when the queue is empty.
        /// </summary>
        /// <param name="sender">The sender of the message</param>
        /// <param name="e">The EventArgs for the sender, containing the command to execute.</param>
        private void ItemDequeued(object sender, ItemDequeuedEventArgs e)
        {
            // An event that carries no item does nothing.
            if(e.HasItem)
            {
                try
                {
                    // The command is recorded and the timer started together under the lock, so
                    // the timeout handler never sees a running timer paired with a stale command.
                    lock (_TimerLock) // lock timers to prevent simulatanious access
                    {
                        _ExecutingCommand = (ICommand)e.Item;
                        _dequeuedCount++;
                        if (_TimeoutTimer != null)
                        {
                            _TimeoutTimer.Start();
                        }
                    }
                    
                    // Runs outside the lock, so the timeout handler can take the lock and abort
                    // while Execute is still in progress.
                    _ExecutingCommand.Execute();

                    lock (_TimerLock) // lock timers to prevent simulatanious access
                    {
                        _ExecutingCommand = null;
                        if (_TimeoutTimer != null)
                        {
                            _TimeoutTimer.Stop();
                        }
                    }
                }
                catch(ThreadAbortException)
                {
                    // An aborted or interrupted execution only stops the timer, and any error
                    // while stopping it is ignored.
                    if (_TimeoutTimer != null)
                    {
                        try
                        {
                            _TimeoutTimer.Stop();
                        }
                        catch
                        {
                        }
                    }
                    
                }
                catch (ThreadInterruptedException)
                {
                    if (_TimeoutTimer != null)
                    {
                        try
                        {
                            _TimeoutTimer.Stop();
                        }
                        catch
                        {
                        }
                    }

                }
                catch(Exception ex)
                {
					// Other exceptions from a command stop the timer and are published. Failures
					// in either step are swallowed, so this handler never throws back into
					// TsQueue.
					if(_TimeoutTimer != null)
					{
						try
						{
							_TimeoutTimer.Stop();
						}
						catch
						{
						}
					}
                    try
                    {
                        ExceptionManager.Publish(ex);
                    }
                    catch
                    {
                    }
                }    
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // _Disposed makes the second and any later calls do nothing.
            if(!this._Disposed)
            {
                if(disposing)
                {
                    this.DisposeManaged();
                }

                this.DisposeUnmanaged();

                this._Disposed = true;
            }
        }

        protected virtual void DisposeManaged()
		{
            // A running abortable command is asked to stop. Unlike the timeout path, a command
            // that is not abortable is left running while the queue is disabled and disposed.
            if (_ExecutingCommand != null)
            {
                ICommand commandToAbort = _ExecutingCommand;
                if (_ExecutingCommand is CommandWithResult)
                {
                    commandToAbort = (_ExecutingCommand as CommandWithResult).Command;
                }

                IAbortableCommand abortableCommand = commandToAbort as IAbortableCommand;
                if (abortableCommand != null)
                {
                    try
                    {
                        abortableCommand.Abort();
                    }
                    catch (Exception ex)
                    {
                        ExceptionManager.Publish(ex);
                    }
                }
            }

            if (_timerLogger != null)
            {
                // Removing a new delegate instance works because delegates compare equal by target
                // and method.
                _timerLogger.Elapsed -= new ElapsedEventHandler(_timerLogger_Elapsed);
                _timerLogger.Dispose();
                _timerLogger = null;
            }

            if (this._Q != null)
            {
                // Unhooking before disabling stops any further dequeue from reaching this
                // disposing instance.
                this._Q.ItemDequeued -= new TsQueue.ItemDequeuedEventHandler(ItemDequeued);
                this._Q.Enabled = false;
                this._Q.Dispose();
                this._Q = null;
            }

			if(_TimeoutTimer != null)
			{
				_TimeoutTimer.Dispose();
				_TimeoutTimer = null;
			}
        }

        /// <summary>
        /// Empty hook for subclasses; Dispose(bool) calls it whether or not disposing is true.
        /// </summary>
        protected virtual void DisposeUnmanaged()
        {
        }
    }// CommandQueue

	[Serializable]
	public class DoNothingCommand: ICommand
	{
        #region ICommand Members

        /// <summary>
        /// Does no work and returns null, so it fits anywhere an ICommand is needed without side
        /// effects.
        /// </summary>
        public object Execute()
        {
            return null;
        }

        #endregion
    }

	/// <summary>
	/// ApplicationException that is used when a CommandQueue times out.
	/// </summary>
	public class CommandQueueTimeoutException: ApplicationException
	{
		/// <summary>
		/// Constructs a basic CommandQueueTimeoutException
		/// </summary>
		public CommandQueueTimeoutException()
			:base(){}
		/// <summary>
		/// Constructs a CommandQueueTimeoutException with the specified message.
		/// </summary>
		/// <param name="message">The message to send to the observer</param>
		public CommandQueueTimeoutException(string message)
			:base(message){}
		/// <summary>
		/// Constructs a CommandQueueTimeoutException with the specified message 
		/// and using the specified inner exception
		/// </summary>
		/// <param name="message">The message to send to the observer</param>
		/// <param name="innerException">The related exception object that caused CommandQueueTimeoutException to be thrown</param>
		public CommandQueueTimeoutException(string message, Exception innerException)
			:base(message,innerException)
		{
		}
	}

}
