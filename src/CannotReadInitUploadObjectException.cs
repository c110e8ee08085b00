/*
 * Exception for a failed init-upload call, carrying either the HTTP status with the response body
 * as message, or a message alone with Status left at its default.
 */
using System;
using System.Net;

namespace BeltaVo
{
    class CannotReadInitUploadObjectException : Exception
    {
        public HttpStatusCode Status { get; }

        public CannotReadInitUploadObjectException(HttpStatusCode status, string answer) : base(answer)
        {
            Status = status;
        }
        public CannotReadInitUploadObjectException(string message) : base(message)
        {
        }
    }
}
