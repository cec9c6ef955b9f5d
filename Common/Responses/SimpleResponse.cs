using System;

namespace ZENRIVAN.Common.Responses
{
    /// <summary>
    /// The outcome of an operation: a success, or the error that failed it.
    /// </summary>
    public class SimpleResponse
    {
        public Exception Error { get; private set; }

        public bool HasErrors
        {
            get { return Error != null; }
        }

        public bool Success
        {
            get { return Error == null; }
        }

        public SimpleResponse()
        {
        }

        public SimpleResponse(Exception error)
        {
            Error = error;
        }
    }
}
