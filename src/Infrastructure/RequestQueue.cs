/*
 * Thread-safe priority queue of pending requests guarded by a single lock. Enqueue stamps each
 * item with a rising sequence number and hooks the request's Canceled and PriorityChanged events.
 * Cancellation removes the item at once, while a priority change only marks the list for
 * re-sorting. Dequeue sorts lazily, takes the head and unhooks its listeners.
 */
using System;
using System.Collections.Generic;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    internal class RequestQueue
    {
        private readonly List<QueueItem> _queue = new List<QueueItem>();
        private readonly object _lock = new object();

        /// <summary>
        /// Incremented before use, so the first item gets 1; it breaks ties between equal
        /// priorities in arrival order.
        /// </summary>
        private ulong _requestsCounter;
        /// <summary>
        /// Set on every add or priority change; sorting waits until the next Dequeue, so a burst of
        /// changes costs one sort.
        /// </summary>
        private bool _requireSort;

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _queue.Count;
                }
            }
        }
        
        public void Enqueue(ResourceRequest resourceRequest)
        {
            lock (_lock)
            {
                var queueItem = new QueueItem(resourceRequest, ++_requestsCounter);
                // The cancel handler removes and unhooks the item under the same lock, so a
                // request canceled while waiting is not handed out by Dequeue.
                queueItem.SubscribeListeners(OnPriorityChanged, () =>
                {
                    lock (_lock)
                    {
                        _queue.Remove(queueItem);
                        queueItem.UnsubscribeListeners();
                    }
                });
                _queue.Add(queueItem);
                _requireSort = true;
            }
        }

        public ResourceRequest Dequeue()
        {
            lock (_lock)
            {
                // Count takes the lock again; this works because a C# lock can be re-entered by
                // the thread that holds it.
                if (Count == 0)
                {
                    return null;
                }
                if (_requireSort)
                {
                    _queue.Sort();
                    _requireSort = false;
                }
                QueueItem queueItem = _queue[0];
                _queue.RemoveAt(0);
                queueItem.UnsubscribeListeners();
                return queueItem.Request;
            }
        }

        private void OnPriorityChanged(RequestPriority priority)
        {
            lock (_lock)
            {
                _requireSort = true;
            }
        }

        private class QueueItem : IComparable<QueueItem>
        {
            private readonly ulong _order;
            public ResourceRequest Request { get; private set; }

            private Action<RequestPriority> _onPriorityChanged;
            private Action _onRequestCanceled;
            
            public QueueItem(ResourceRequest request, ulong order) 
            {
                Request = request;
                _order = order;
            }
            
            public void SubscribeListeners(Action<RequestPriority> onPriorityChanged,
                                           Action onRequestCanceled) 
            {
                _onPriorityChanged = onPriorityChanged;
                _onRequestCanceled = onRequestCanceled;

                Request.Canceled += onRequestCanceled;
                Request.PriorityChanged += onPriorityChanged;
            }

            public void UnsubscribeListeners()
            {
                Request.Canceled -= _onRequestCanceled;
                Request.PriorityChanged -= _onPriorityChanged;
            }
            
            /// <summary>
            /// The reversed comparison puts the greater priority value first; with equal priorities
            /// the lower sequence number wins, e.g. orders 3 and 5 give 3 first.
            /// </summary>
            public int CompareTo(QueueItem queueItem)
            {
                if (Request.Priority != queueItem.Request.Priority)
                {
                    return queueItem.Request.Priority.CompareTo(Request.Priority);
                }
                return _order.CompareTo(queueItem._order);
            }
        }
    }
}
