/*
 * Two concrete request types: an untyped one that answers with a plain success or error response,
 * and a typed one that also stores the created resource. Both update status through the base class
 * before calling their response callback.
 */
using System;
using ZENRIVAN.Common.Responses;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public class SimpleRequest : ResourceRequest
    {
        public OnResponse Response { get; set; }

        public SimpleRequest(OnResponse onResponse,
                             OnProgress onProgress,
                             RequestPriority priority) : base(onProgress, priority)
        {
            Response = onResponse;
        }
        
        internal override void Complete() 
        {
            base.Complete();
            // Status is updated before the handler runs, so the handler sees IsFinished as true. A
            // failed request answers once, from Complete(Exception).
            if (!HasErrors)
                Response.Call();
        }

        internal override void Complete(Exception error)
        {
            base.Complete(error);
            Response.Call(error);
        }
    }

    public class ResourceRequest<TResourceType> : ResourceRequest
    {
        public OnResponse<TResourceType> Response { get; set; }
        public TResourceType Resource { get; private set; }
        
        public Type ResourceType { get; private set; }
        
        public ResourceRequest(OnResponse<TResourceType> onResponse,
                               OnProgress onProgress, 
                               RequestPriority priority) : base(onProgress, priority)
        {
            Response = onResponse;
            // ResourceType is the exact generic argument; ExternalResourceProvider looks up its
            // creator by this type.
            ResourceType = typeof(TResourceType);
        }
        
        /// <summary>
        /// Resource is stored, and base.Complete(null) clears Error before the callback, so Success
        /// is true when Response runs.
        /// </summary>
        internal virtual void Complete(TResourceType resource)
        {
            Resource = resource;
            base.Complete(null);
            Response.Call(resource);
        }
        
        internal override void Complete(Exception error)
        {
            // Status is final, with Error set, before the callback receives the exception
            // response.
            base.Complete(error);
            Response.Call(error);
        }
    }
}
