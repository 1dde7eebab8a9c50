/*
 * Exception that carries an optional ErrorType string alongside the usual message and inner
 * exception; ToString renders the type and message as one line.
 */
using System;
using System.Globalization;

namespace SharpDropBoxClient
{
    public class DropBoxApiException : Exception
    {
        public DropBoxApiException()
        {
        }

        public DropBoxApiException(string message) : base(message)
        {
        }

        public DropBoxApiException(string message, string errorType) : base(message)
        {
            ErrorType = errorType;
        }

        public DropBoxApiException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public DropBoxApiException(string message, string errorType, Exception innerException) : base(message, innerException)
        {
            ErrorType = errorType;
        }

        public string ErrorType { get; set; }

        public override string Message
        {
            get
            {
                return base.Message;
            }
        }

        public override string ToString()
        {
            // A null ErrorType prints as "Unknown", so message "Not found" gives "(Unknown) Not
            // found". Unlike the base ToString, the result has no type name, stack trace or inner
            // exception.
            return String.Format(CultureInfo.InvariantCulture, "({0}) {1}", ErrorType ?? "Unknown", Message);
        }
    }
}
