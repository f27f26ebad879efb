using System;
using System.IO;
using System.Runtime.Serialization;

namespace Qualefen.Chp.CodePackage
{
    /// <summary>
    /// The exception that is thrown when an attempt is made to read an object state from 
    /// an untrusted source, if the persisted object's version is newer than the current 
    /// running assembly's version. 
    /// </summary>
    internal class PersistenceVersionTooNewException : IOException
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PersistenceVersionTooNewException()
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PersistenceVersionTooNewException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PersistenceVersionTooNewException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>
        /// Constructor
        /// </summary>
        protected PersistenceVersionTooNewException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
