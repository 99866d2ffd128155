using System;
using System.Runtime.Serialization;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Thrown when a client attaches to the application service after its shutdown was requested.
    /// </summary>
    [Serializable]
    public class ShutdownRequestedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShutdownRequestedException"/> class.
        /// </summary>
        public ShutdownRequestedException()
            : base("Application service shutdown has been requested.")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShutdownRequestedException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The serialized object data.</param>
        /// <param name="context">The source or destination.</param>
        protected ShutdownRequestedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
