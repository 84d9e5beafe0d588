using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using ExceptionManager = Torrimex.Toolkit.ExceptionManagement.ExceptionManager;

namespace Torrimex.Toolkit.Collections
{
    /// <summary>
    /// A thread-safe first-in first-out queue of objects, emptied by its own dequeue threads, which
    /// raise ItemDequeued once per item, in order.
    /// </summary>
    public class TsQueue : IDisposable
    {
        public delegate void ItemDequeuedEventHandler(object sender, ItemDequeuedEventArgs e);

        /// <summary>
        /// Raised on a dequeue thread for each item, outside the queue's lock.
        /// </summary>
        public event ItemDequeuedEventHandler ItemDequeued;

        private object _Lock = new object();
        private Queue _Queue;
        private string _ThreadName;
        private int _MaxCount;
        private ApartmentState _ApartmentState;
        private int _DequeueThreadCount;
        private ThreadPriority _ThreadPriority;
        /// <summary>
        /// The running dequeue threads; a thread that is no longer in it takes no further item.
        /// </summary>
        private Thread[] _DequeueThreads = new Thread[0];
        private bool _Enabled;

        /// <summary>
        /// Creates the queue and starts its dequeue threads.
        /// </summary>
        /// <param name="threadName">The name of each dequeue thread</param>
        /// <param name="initialCapacity">The initial capacity of the inner queue</param>
        /// <param name="maxCount">The number of waiting items at which Enqueue throws</param>
        /// <param name="apartmentState">The dequeue threads' apartment state; Unknown leaves the default</param>
        /// <param name="dequeueThreadCount">The number of dequeue threads</param>
        /// <param name="threadPriority">The dequeue threads' priority</param>
        public TsQueue(string threadName, int initialCapacity, int maxCount, ApartmentState apartmentState,
            int dequeueThreadCount, ThreadPriority threadPriority)
        {
            _Queue = new Queue(initialCapacity);
            _ThreadName = threadName;
            _MaxCount = maxCount;
            _ApartmentState = apartmentState;
            _DequeueThreadCount = dequeueThreadCount;
            _ThreadPriority = threadPriority;
            Enabled = true;
        }

        public string ThreadName
        {
            get { return _ThreadName; }
        }

        /// <summary>
        /// The number of items waiting.
        /// </summary>
        public int Count
        {
            get { lock (_Lock) { return _Queue.Count; } }
        }

        /// <summary>
        /// True when called on one of this queue's running dequeue threads.
        /// </summary>
        public bool OnDequeueThread
        {
            get { lock (_Lock) { return Array.IndexOf(_DequeueThreads, Thread.CurrentThread) >= 0; } }
        }

        /// <summary>
        /// Setting false interrupts the dequeue threads and does not wait for them; waiting items
        /// stay queued. Setting true starts new dequeue threads.
        /// </summary>
        public bool Enabled
        {
            get { lock (_Lock) { return _Enabled; } }
            set
            {
                lock (_Lock)
                {
                    if (_Enabled == value)
                    {
                        return;
                    }
                    _Enabled = value;
                    Thread[] replaced = _DequeueThreads;
                    _DequeueThreads = new Thread[value ? _DequeueThreadCount : 0];
                    foreach (Thread thread in replaced)
                    {
                        thread.Interrupt();
                    }
                    for (int i = 0; i < _DequeueThreads.Length; i++)
                    {
                        Thread thread = new Thread(DequeueItems);
                        thread.Name = _ThreadName;
                        thread.IsBackground = true;
                        thread.Priority = _ThreadPriority;
                        if (_ApartmentState != ApartmentState.Unknown)
                        {
                            thread.SetApartmentState(_ApartmentState);
                        }
                        _DequeueThreads[i] = thread;
                        thread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Queues the item and wakes a dequeue thread.
        /// </summary>
        /// <param name="item">The item to queue</param>
        /// <param name="checkEnqueueingThread">Warn when the caller is on a dequeue thread, where
        /// waiting for the item would deadlock</param>
        public void Enqueue(object item, bool checkEnqueueingThread)
        {
            if (checkEnqueueingThread && OnDequeueThread)
            {
                Trace.TraceWarning("An item is queued from the dequeue thread of queue {0}; waiting for it there deadlocks.", _ThreadName);
            }
            lock (_Lock)
            {
                if (_Queue.Count >= _MaxCount)
                {
                    throw new InvalidOperationException("Queue full");
                }
                _Queue.Enqueue(item);
                // All are woken, since a replaced thread still waiting would take the pulse for
                // nothing.
                Monitor.PulseAll(_Lock);
            }
        }

        /// <summary>
        /// Runs on each dequeue thread until it is replaced; no exception may leave it.
        /// </summary>
        private void DequeueItems()
        {
            while (true)
            {
                try
                {
                    object item;
                    lock (_Lock)
                    {
                        while (OnDequeueThread && _Queue.Count == 0)
                        {
                            Monitor.Wait(_Lock);
                        }
                        if (!OnDequeueThread)
                        {
                            return;
                        }
                        item = _Queue.Dequeue();
                    }
                    ItemDequeuedEventHandler itemDequeued = ItemDequeued;
                    if (itemDequeued != null)
                    {
                        itemDequeued(this, new ItemDequeuedEventArgs(item));
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Interrupted on being replaced; the loop's check ends the thread.
                }
                catch (Exception ex)
                {
                    ExceptionManager.Publish(ex);
                }
            }
        }

        /// <summary>
        /// Stops the dequeue threads and drops the waiting items.
        /// </summary>
        public void Dispose()
        {
            Enabled = false;
            lock (_Lock)
            {
                _Queue.Clear();
            }
        }
    }
}
