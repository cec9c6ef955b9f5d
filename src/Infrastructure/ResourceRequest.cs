/*
 * Base request life cycle: ProcessRequest runs the provider-assigned ProcessAction, then Complete
 * or Cancel records the outcome and raises events. The queue listens to Canceled and
 * PriorityChanged, and Success needs both IsFinished and no Error.
 */
using System;
using UnityEngine;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public abstract class ResourceRequest
    {
        private RequestPriority _priority;
        
        public virtual OnProgress OnProgress { get; set; }
        public virtual Exception Error { get; private set; }

        public virtual event Action Completed;
        public virtual event Action Canceled;
        public virtual event Action<RequestPriority> PriorityChanged;

        public virtual RequestPriority Priority
        {
            get { return _priority; }
            set
            {
                // Assigning the same priority raises nothing, so the queue is not marked for
                // re-sorting needlessly.
                if (Priority == value)
                {
                    return;
                }
                _priority = value;
                OnPriorityChanged(_priority);
            }
        }
        
        public virtual bool IsCanceled { get; private set; }
        
        public virtual bool IsInProgress { get; protected set; }

        public virtual bool IsFinished { get; protected set; }

        public virtual bool Success
        {
            get { return IsFinished && Error == null; }
        }

        public virtual bool HasErrors
        {
            get { return Error != null; }
        }

        internal Action ProcessAction { get; set; }

        protected ResourceRequest(OnProgress onProgress, RequestPriority priority) 
        {
            _priority = priority;
            OnProgress = onProgress;
        }

        public virtual void ProcessRequest()
        {
            IsInProgress = true;
            // ProcessAction must be assigned before this runs; the providers set it before handing
            // the request to ResourceSystem.
            ProcessAction();
        }
        
        public virtual void Cancel()
        {
            IsInProgress = false;
            IsCanceled = true;
            OnCancel();
        }
        
        internal virtual void Complete()
        {
            IsInProgress = false;
            IsFinished = true;
            OnComplete();
        }

        internal virtual void Complete(Exception error)
        {
            // Error is stored before Complete runs, so handlers already see HasErrors and Success
            // in their final state; passing null records success.
            Error = error;
            Complete();
        }
        
        protected virtual void OnComplete()
        {
            var completedHandlers = Completed;
            if (completedHandlers == null)
            {
                return;
            }
            // Each handler is invoked separately, so a throwing handler is logged and the
            // remaining handlers still run.
            foreach (Action completedHandler in completedHandlers.GetInvocationList())
            {
                try
                {
                    completedHandler();
                }
                catch (Exception ex) 
                {
                    Debug.LogError($"Error in handler '{completedHandler.Method.Name}' : {ex.Message}\n{ex.StackTrace}");
                }
            }
        }

        protected virtual void OnCancel()
        {
            // Unlike OnComplete, the handlers run as one multicast call, so an exception from one
            // stops the later ones and reaches the caller of Cancel.
            var canceledHandlers = Canceled;
            if (canceledHandlers != null)
            {
                canceledHandlers();
            }
        }
        
        protected virtual void OnPriorityChanged(RequestPriority priority)
        {
            var priorityChangedHandlers = PriorityChanged;
            if (priorityChangedHandlers != null)
            {
                priorityChangedHandlers(priority);
            }
        }
    }
}
