/*
 * Serializable exception type with the standard constructors, carrying only a message and an
 * optional inner exception.
 */
using System;

namespace PelveRix
{
    [Serializable]
    public class RetryException :Exception
    {
            
        public RetryException ()
        {
        }

        public RetryException (string message) : base (message)
        {
        }

        public RetryException (string message, Exception innerException)
            : base (message, innerException)
        {
        }

        /// <summary>
        /// Used by runtime serialization to rebuild the exception from stored data.
        /// </summary>
        protected RetryException (System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base (info, context)
        {
        }
    }
}
