using System;

namespace Torrimex.Toolkit.Collections
{
    /// <summary>
    /// Carries an item that a TsQueue dequeue thread has taken from the queue.
    /// </summary>
    public class ItemDequeuedEventArgs : EventArgs
    {
        private object _Item;
        private bool _HasItem;

        /// <param name="item">The item taken from the queue, which may be null</param>
        public ItemDequeuedEventArgs(object item)
        {
            _Item = item;
            _HasItem = true;
        }

        /// <summary>
        /// The dequeued item.
        /// </summary>
        public object Item
        {
            get { return _Item; }
        }

        /// <summary>
        /// True when the event carries an item taken from the queue.
        /// </summary>
        public bool HasItem
        {
            get { return _HasItem; }
        }
    }
}
