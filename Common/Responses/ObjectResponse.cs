using System;

namespace ZENRIVAN.Common.Responses
{
    /// <summary>
    /// A response that carries the object an operation made.
    /// </summary>
    public class ObjectResponse<TObject> : SimpleResponse
    {
        public TObject Object { get; private set; }

        public ObjectResponse(TObject obj)
        {
            Object = obj;
        }

        public ObjectResponse(Exception error) : base(error)
        {
        }
    }
}
