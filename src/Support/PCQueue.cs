using System;
using System.Collections.Concurrent;
using System.Threading;

using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{

    /// <summary>
    /// Producer-consumer queue backed by a BlockingCollection.
    /// 
    /// A background thread started by the constructor dequeues items as soon as they arrive
    /// and hands each one to the onDequeued callback.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        private string queueName;
        private Thread queueThread;


        /// <summary>
        /// Callback invoked on each dequeued item.
        /// </summary>
        public Action<T> onDequeued;

        /// <summary>
        /// Diagnostic console callback.
        /// </summary>
        public Action<string> onConsole;

        /// <summary>
        /// Exception callback.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Backing blocking collection.
        /// </summary>
        private BlockingCollection<T> collection;

        public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100)
        {
            Name = name;
            // Bounded capacity; Enqueue blocks when max items are pending, TryEnqueue returns
            // false.
            Collection = new BlockingCollection<T>(max);
            Thread = new Thread(ProcessLoop)
            {
                IsBackground = true,
                Priority = priority
            };

            Thread.Start();
        }

        private string Name
        {
            get { return queueName; }
            set { queueName = value; }
        }

        private Thread Thread
        {
            get { return queueThread; }
            set { queueThread = value; }
        }

        private BlockingCollection<T> Collection
        {
            get { return collection; }
            set { collection = value; }
        }

        /// <summary>
        /// Stops the background thread. After this call, <see cref="Enqueue"/> will silently discard new items.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Repeat calls return early; CompleteAdding lets the loop drain what remains and
                // exit.
                if (Collection.IsAddingCompleted) return;

                Collection.CompleteAdding();
                // Joining from the queue's own thread would wait on itself, so callbacks that call
                // Stop skip the join.
                if (Thread.CurrentThread != Thread)
                {
                    // Waits at most one second; items still being processed may run after Stop
                    // returns.
                    Thread?.Join(1000);
                }
            }
            catch (Exception)
            {
                // Queue may already be stopped
            }
        }

        /// <summary>
        /// Removes all pending items from the queue without processing them.
        /// </summary>
        public void Clear()
        {
            try
            {
                T item;
                while (Collection.TryTake(out item, 0)) ;
            }
            catch (Exception ex)
            {
                onException?.Invoke("Error queue [ " + Name + " ] - Clear failed:", ex);
            }
        }

        /// <summary>
        /// Adds an item to the queue.
        /// 
        /// If the queue has been stopped, the item is silently discarded.
        /// </summary>
        public void Enqueue(T item)
        {
            try
            {
                onConsole?.Invoke(string.Format("Error queue [ {0} ] - Enqueing item : {1}", Name, item));
                // Blocks the caller while the queue is full.
                Collection.Add(item);
            }
            catch (InvalidOperationException)
            {
                // Queue has been stopped; item intentionally discarded
            }
            catch (Exception ex)
            {
                onException?.Invoke("Error queue [ " + Name + " ] - Adding to queue failed:", ex);
            }
        }

        /// <summary>
        /// Attempts to add an item without blocking. Returns <c>false</c> when the collection is at capacity or stopped,
        /// so the caller can decide whether to drop or retry.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                if (!Collection.TryAdd(item, 0))
                {
                    return false;
                }

                onConsole?.Invoke(string.Format("Error queue [ {0} ] - Enqueing item : {1}", Name, item));
                return true;
            }
            catch (InvalidOperationException)
            {
                return false; // stopped
            }
            catch (Exception ex)
            {
                onException?.Invoke("Error queue [ " + Name + " ] - Trying to add to queue failed:", ex);
                return false;
            }
        }

        /// <summary>
        /// Background thread: blocks on the collection, dequeues items, and invokes
        /// <see cref="onDequeued"/> for each.
        /// </summary>
        private void ProcessLoop()
        {
            onConsole?.Invoke("Error queue [ " + Name + " ] - Loop running...");

            try
            {
                // Ends only after CompleteAdding and all pending items are consumed.
                foreach (var item in Collection.GetConsumingEnumerable())
                {
                    try
                    {
                        // Items dequeued while onDequeued is null are consumed and lost.
                        onDequeued?.Invoke(item);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke("Error queue [ " + Name + " ] - Exception item: ", ex);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Normal when queue is disposed externally
            }
            catch (Exception ex)
            {
                onException?.Invoke("Error queue [ " + Name + " ] - Exception", ex);
            }

            onConsole?.Invoke("Error queue [ " + Name + " ] - Thread exiting.");
        }

        public void Dispose()
        {
            try
            {
                Stop();
                // Disposing after a timed-out join can make the loop end with
                // ObjectDisposedException.
                Collection.Dispose();
            }
            catch (Exception)
            {
                // Already disposed or not initialized
            }
        }

    }
}
