using System;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Setups.DataSets
{
    /// <summary>
    /// This exception is thrown when an operation is attempted on a data set that not yet fixed length.
    /// </summary>
    /// <remarks>
    /// Data sets are not fixed length unless they are readonly. When a data set becomes readonly, it
    /// computes its compilation length making it fixed length. This exception is thrown when attempting
    /// to compile a data set that hasn't been computed (i.e. it is not readonly).
    /// </remarks>
    [Serializable]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class NotFixedLengthException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotFixedLengthException"/> class.
        /// </summary>
        public NotFixedLengthException()
            : this("This type does not have a fixed compilation length.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotFixedLengthException"/> class.
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        public NotFixedLengthException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotFixedLengthException"/> class.
        /// </summary>
        /// <param name="message">The message describing the error.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public NotFixedLengthException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotFixedLengthException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected NotFixedLengthException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
