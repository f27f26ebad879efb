/*
 * Exception for a cancelled job, with the four usual constructors, including the protected one
 * that rebuilds the serializable type from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Ethernet.Offload
{
    [Serializable()]
    public class JobCanceledException : Exception
    {
        protected JobCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public JobCanceledException()
        {
        }

        public JobCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public JobCanceledException(string message)
            : base(message)
        {
        }
    }
}
