/*
 * Wraps a command so that a caller on another thread can wait for it to run and then read its
 * result or exception. Execute runs the inner command, stores Result or ExecuteException, then
 * sets _Completed and signals an auto-reset named wait handle, all under lock(this).
 * WaitForCompletion waits on that handle and exits only once it sees _Completed under the same
 * lock, then closes the handle. Each instance is meant for one Execute and one WaitForCompletion.
 */
using System;
using System.Timers;
using System.Threading;
using Torrimex.Navsuite.Common;
using Torrimex.Toolkit.Collections;
using ExceptionManager = Torrimex.Toolkit.ExceptionManagement.ExceptionManager;
using Torrimex.Navsuite.Logging;
using Torrimex.Navsuite.TraceLoggingFilters;

namespace Torrimex.Navsuite.CommandQueue
{
    public class CommandWithResult : ICommand
    {

        #region Constructors

        public CommandWithResult(ICommand command)
        {
            _Completed = false;
            Command = command;
            // Combining a Guid, the command's type name and a timestamp makes the handle name
            // unique, so no other named handle is shared.
            WaitHandleName = string.Format("_{0}_{1}_{2}", 
                                          Guid.NewGuid(),
                                          command.GetType().Name,
                                          DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            _WaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset, WaitHandleName);
        }

        #endregion

        #region Public Members

        public readonly ICommand Command;
        public Exception ExecuteException;
        public object Result;
        private bool _Completed;

        public readonly string WaitHandleName;
        private EventWaitHandle _WaitHandle;

        #endregion

        #region Public Methods

        public void WaitForCompletion()
        {
            // The loop rechecks _Completed after each wake, so a signal that arrives without
            // completion does not end the wait.
            while(true) // wait until completion signals us by setting _WaitHandle
            {
                _WaitHandle.WaitOne();
                lock(this) // lock the unsignal until the completion flag is set (in one atom situation)
                {
                    if(_Completed)
                    {
                        _WaitHandle.Close();
                        _WaitHandle = null;
                        break;
                    }
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Always returns null, so callers read Result instead. Aborts and interrupts are reported
        /// as TimeoutException, and completion is signalled on every path.
        /// </summary>
        public object Execute()
        {
            try
            {
                Result = Command.Execute();
            }
            catch (ThreadAbortException)
            {
                // The runtime re-raises ThreadAbortException at the end of this catch, so the
                // waiter has to be released here.
                ExecuteException = new TimeoutException();
                lock (this)
                {
                    _Completed = true;
                    _WaitHandle.Set();
                }
                return null;
            }
            catch (ThreadInterruptedException)
            {
                ExecuteException = new TimeoutException();
                lock (this)
                {
                    _Completed = true;
                    _WaitHandle.Set();
                }
                return null;
            }
            catch (Exception ex)
            {
                ExecuteException = ex;
                lock (this)
                {
                    _Completed = true;
                    _WaitHandle.Set();
                }
                return null;
            }
            lock (this)
            {
                _Completed = true;
                _WaitHandle.Set();
            }
            return null;
        }

        public override string ToString()
        {
            return string.Format("CommandWithResult WaitHandleName:{0} Command:{1}",
                WaitHandleName,
                Command);            
        }

        #endregion
    }

}
