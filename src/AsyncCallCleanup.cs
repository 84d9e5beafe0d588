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
    /// <summary>
    /// Ensures a proper cleanup after an Asynchronous call is made.
    /// </summary>
    /// <remarks>
    /// This class was introduced in response to a VerificationEngine crash that occured
    /// due to a number of return marked asynchronous calls (BeginInvoke) and then cleanup
    /// via ClearAsyncCalls within the VerificationObject / CommandQueue.
    /// Prior to the introduction of this class, the Asynchronous calls would 
    /// keep a reference to the Command they concern, and be destroyed with the next
    /// call to CommandQueue.Clear().
    /// Since the reference was not nulled, that did not assist the GC in its task.
    /// We can't rely in people doing things correctly, so we need to ensure
    /// that no Asynchronous call reference is kept longer that its expected life timespan.
    /// The way to do that ensuring is to create a one-use instance that kicks out
    /// a thread waiting for the asynchronous call to end, and can null references and destroy itself.
    /// </remarks>
    public class AsyncCallCleanup
    {
        /// <summary>
        /// Holds the BeginInvoke result only until EndInvoke returns on the cleanup thread, which
        /// is what lets the call's resources be released.
        /// </summary>
        private IAsyncResult _AsyncResult;
        /// <summary>
        /// Only one of the two delegate fields is ever set, depending on which constructor ran; the
        /// other stays null.
        /// </summary>
        private ExecuteCommandDelegate _ExecuteCommandDelegate;
        private ExecuteCommandDelegateWithOutException _ExecuteCommandDelegateWithOutException;

        /// <summary>
        /// Ensures a proper cleanup after an Asynchronous call is made.
        /// </summary>
        /// <remarks>
        /// Creates a thread that waits for the passed IAsyncResult to complete,
        /// and can clean the passed delegate (and through it, the command too). 
        /// </remarks>
        /// <param name="executeCommandDelegate">The delegate that was executed with BeginInvoke</param>
        /// <param name="asyncResult">The return from the call to BeginInvoke</param>
        public AsyncCallCleanup(
            ExecuteCommandDelegate executeCommandDelegate,
            IAsyncResult asyncResult)
        {
            _ExecuteCommandDelegate = executeCommandDelegate;
            _AsyncResult = asyncResult;
            // The thread keeps this instance reachable while it waits, so callers need not hold a
            // reference to it.
            Thread cleanupThread = new Thread(WaitForCallToComplete);
            cleanupThread.Name = "WaitForCallCompletion";
            // As a background thread it never keeps the process alive if the asynchronous call
            // never completes.
            cleanupThread.IsBackground = true;
            cleanupThread.Start();
        }

        /// <summary>
        /// Ensures a proper cleanup after an Asynchronous call is made.
        /// </summary>
        /// <remarks>
        /// Creates a thread that waits for the passed IAsyncResult to complete,
        /// and can clean the passed delegate (and through it, the command too). 
        /// </remarks>
        /// <param name="executeCommandDelegate">The delegate that was executed with BeginInvoke</param>
        /// <param name="asyncResult">The return from the call to BeginInvoke</param>
        public AsyncCallCleanup(
            ExecuteCommandDelegateWithOutException executeCommandDelegate,
            IAsyncResult asyncResult)
        {
            // Same as the other constructor, but for the delegate whose signature also reports the
            // exception through an out parameter.
            _ExecuteCommandDelegateWithOutException = executeCommandDelegate;
            _AsyncResult = asyncResult;
            Thread cleanupThread = new Thread(WaitForCallToComplete);
            cleanupThread.Name = "WaitForCallCompletion";
            cleanupThread.IsBackground = true;
            cleanupThread.Start();
        }

        /// <summary>
        /// Waits for the underlying action to complete, and clean up all references
        /// to the currently executing command in the delegate, so the GC can
        /// destroy it without waiting for subsequent commands to complete.
        /// </summary>
        /// <remarks>
        /// This is an instance method, while running on a separate thread, as it's the only
        /// natural way to have 'this' point to the current instance, and still let it run in
        /// its own thread.
        /// Also, this allow the nice use of the try/catch construct in the call to EndInvoke,
        /// to prevent .NET from messing up the environment by raising an "unhandled exception
        /// at thread level".
        /// </remarks>
        private void WaitForCallToComplete()
        {
            // Records this thread's ID so the short-lived cleanup threads show up in thread
            // monitoring.
            ThreadMonitor.LogThreadID(Thread.CurrentThread);
            try
            {
                // Both checks are independent, but only one field is non-null, so EndInvoke runs
                // exactly once per instance.
                if (_ExecuteCommandDelegateWithOutException != null)
                {
                    Exception innerException;
                    // The reported exception is collected only to satisfy the out parameter; it is
                    // discarded here.
                    _ExecuteCommandDelegateWithOutException.EndInvoke(out innerException, _AsyncResult);
                }
                if (_ExecuteCommandDelegate != null)
                {
                    // EndInvoke rethrows any exception the command raised, which the catch below
                    // swallows so it cannot end the process as an unhandled thread exception.
                    _ExecuteCommandDelegate.EndInvoke(_AsyncResult);
                }
            }
            catch (Exception)
            {
                // Just let it go... 
            }
        }
    }


}
