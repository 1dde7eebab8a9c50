using System;

namespace SharpDropBoxClient
{
    /// <summary>
    /// OAuth generic exception for 401 responses
    /// </summary>
    public class OAuthException : DropBoxApiException
    {
        /// <summary>
        /// Default constructor for an OAuth exception
        /// </summary>
        public OAuthException()
        {
        }

        /// <summary>
        /// Constructor for an OAuth exception, specifying a message
        /// </summary>
        /// <param name="message">The more detailed description of the exception</param>
        public OAuthException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor for an OAuth exception, specifying a message and type
        /// </summary>
        /// <param name="message">The more detailed description of the exception</param>
        /// <param name="errorType">The name of the error type</param>
        public OAuthException(string message, string errorType) : this(message, errorType, null)
        {
        }

        /// <summary>
        /// Constructor for an OAuth exception, specifying a message and a nested exception
        /// </summary>
        /// <param name="message">The more detailed description of the exception</param>
        /// <param name="innerException">The inner exception describing the cause of this exception</param>
        public OAuthException(string message, Exception innerException)
            : this(message, null, innerException)
        {
        }

        /// <summary>
        /// Constructor for an OAuth exception, explicitly specifying an error type and an inner exception
        /// </summary>
        /// <param name="message">The more detailed description of the exception</param>
        /// <param name="errorType">The name of the error type</param>
        /// <param name="innerException">The inner exception describing the cause of this exception</param>
        public OAuthException(string message, string errorType, Exception innerException)
            : base(
                string.Format(
                    "({0}) {1}",
                    errorType ?? "Unknown",
                    message), 
                innerException)
        {
            // ErrorType keeps the raw value, null included, while the message gets a prefix:
            // ("Token expired", null) gives "(Unknown) Token expired". The zero- and one-argument
            // constructors bypass this one, so their messages have no prefix and ErrorType is not
            // set by them.
            this.ErrorType = errorType;
        }
    }
}
