/*
 * Extension helpers that wrap a resource, an exception or nothing in a response object and invoke
 * the callback, so request code can answer in one call.
 */
using System;
using ZENRIVAN.Common.Responses;

namespace ZENRIVAN.ResourceSystem.Infrastructure
{
    public static class RequestExtensions
    {
        public static void Call<TResourceType>(this OnResponse<TResourceType> response, TResourceType resource)
        {
            response(new ObjectResponse<TResourceType>(resource));
        }

        public static void Call<TResourceType>(this OnResponse<TResourceType> response, Exception exception)
        {
            response(new ObjectResponse<TResourceType>(exception));
        }
        
        /// <summary>
        /// The parameterless form builds a SimpleResponse with no exception, which SimpleRequest
        /// uses for its success answer.
        /// </summary>
        public static void Call(this OnResponse response)
        {
            response(new SimpleResponse());
        }

        public static void Call(this OnResponse response, Exception exception)
        {
            response(new SimpleResponse(exception));
        }
    }
}
