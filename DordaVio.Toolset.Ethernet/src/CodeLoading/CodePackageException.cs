using System;
using System.Runtime.Serialization;

namespace DordaVio.Toolset.Ethernet.CodeLoading
{
    /// <summary>
    /// The exception raised for code package errors.
    /// </summary>
    [Serializable()]
    public class CodePackageException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="T:CodePackageException"/> class.
        /// </summary>
        public CodePackageException()
            : base() 
        {
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="T:CodePackageException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public CodePackageException(
            string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="T:CodePackageException"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <param name="inner">Inner exception.</param>
        public CodePackageException(
            string message, System.Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the
        /// <see cref="T:CodePackageException"/> class.
        /// </summary>
        /// <param name="info">Info.</param>
        /// <param name="context">Context.</param>
        protected CodePackageException(
            SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
