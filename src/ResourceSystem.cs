/*
 * Runs provider requests on one dedicated thread, with at most MaxRequestsCount active at a time.
 * Providers are registered by their runtime type. AddRequest enqueues a request and wakes the
 * thread, which dequeues it and calls ProcessRequest. Each request's Completed event frees a slot
 * and wakes the thread again. Dispose sets a flag and wakes the thread so the loop can end.
 */
using ZENRIVAN.ResourceSystem.Infrastructure;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using SystemThread = System.Threading.Thread;
using ResourceRequest = ZENRIVAN.ResourceSystem.Infrastructure.ResourceRequest;

namespace ZENRIVAN.ResourceSystem
{
    public class ResourceSystem : IDisposable
    {
        private readonly RequestQueue _requestQueue;
        private readonly object _lock = new object();
        /// <summary>
        /// Changed both by the worker and by completions, which may run on other threads, so
        /// updates go through Interlocked.
        /// </summary>
        private int _activeRequestsCount;

        private readonly SystemThread _workingThread;

        private bool _disposed;

        public uint MaxRequestsCount { get; set; }

        internal Dictionary<Type, ResourceProvider> ResourceProviders { get; private set; }

        public ResourceSystem(uint maxRequestsCount = 20)
        {
            MaxRequestsCount = maxRequestsCount;

            ResourceProviders = new Dictionary<Type, ResourceProvider>();

            _requestQueue = new RequestQueue();

            // Started in the constructor, so requests are served from construction on. Thread
            // defaults to foreground, so it keeps the process alive until Dispose.
            _workingThread = new SystemThread(RunWorkingThread);
            _workingThread.Start();
        }

        /// <summary>
        /// Binding a second provider of the same type replaces the first.
        /// </summary>
        public void Bind(ResourceProvider provider)
        {
            var providerType = provider.GetType();
            ResourceProviders[providerType] = provider;

            provider.Bind(this);
        }

        public TResourceProvider GetResourceProvider<TResourceProvider>() where TResourceProvider : ResourceProvider
        {
            var providerType = typeof(TResourceProvider);

            ResourceProvider provider = null;
            TResourceProvider result = default;
            if (ResourceProviders.TryGetValue(providerType, out provider))
                result = provider as TResourceProvider;

            // Reached both when nothing is bound under this type and when the stored provider is
            // not a TResourceProvider.
            if (result == null)
                throw new Exception($"'{providerType.Name}' not binded to resource system");

            return result;
        }

        internal void AddRequest(ResourceRequest resourceRequest)
        {
            _requestQueue.Enqueue(resourceRequest);

            NotifyWorkingThread();
        }

        private void RunWorkingThread()
        {
            Action onRequestCompleted = () =>
            {
                Interlocked.Decrement(ref _activeRequestsCount);
                NotifyWorkingThread();
            };

            var continueWorking = true;
            while (continueWorking)
            {
                // For example, with a limit of 20 and 20 requests active, this loop stops and the
                // thread waits until a completion pulses it.
                while (_requestQueue.Count > 0 && _activeRequestsCount < MaxRequestsCount)
                {
                    try
                    {
                        Interlocked.Increment(ref _activeRequestsCount);
                        var request = _requestQueue.Dequeue();
                        // A request cancelled after the count was read leaves nothing to dequeue,
                        // and its slot is given back.
                        if (request == null)
                        {
                            Interlocked.Decrement(ref _activeRequestsCount);
                            continue;
                        }

                        // Subscribed before ProcessRequest, so a request that completes
                        // synchronously still releases its slot.
                        request.Completed += onRequestCompleted;
                        try
                        {
                            request.ProcessRequest();
                        }
                        catch (Exception exception)
                        {
                            // A throwing request is completed with the exception rather than left
                            // active.
                            request.Complete(exception);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Other failures are logged, and the loop goes on with the next request.
                        Debug.LogException(exception);
                    }
                }

                lock (_lock)
                {
                    // The thread sleeps until AddRequest, a completion or Dispose pulses the lock,
                    // unless one of them came before the lock was taken.
                    if (!_disposed && !(_requestQueue.Count > 0 && _activeRequestsCount < MaxRequestsCount))
                        Monitor.Wait(_lock);
                }

                // Dispose is only noticed between passes, so the loop stops after its current pass
                // rather than at once.
                if (_disposed)
                    continueWorking = false;
            }
        }

        private void NotifyWorkingThread()
        {
            lock (_lock)
            {
                // Pulse wakes at most one waiter; the worker thread is the only one that waits on
                // this lock.
                Monitor.Pulse(_lock);
            }
        }

        public void Dispose()
        {
            _disposed = true;
            NotifyWorkingThread();
        }
    }
}
