/*
 * Exceptions that carry an HTTP status code. The handlers catch HttpErrorException and copy its
 * Code and Message into the response status line, and BadRequestException fixes the code to 400.
 */
using Ceen;
using System;

namespace GameplayServerMetrics
{
    public class HttpErrorException : Exception
    {
        public HttpStatusCode Code { get; }

        public HttpErrorException(HttpStatusCode code)
        {
            Code = code;
        }

        public HttpErrorException(HttpStatusCode code, string message) : base(message)
        {
            Code = code;
        }
    }

    public class BadRequestException : HttpErrorException
    {
        public BadRequestException() : base(HttpStatusCode.BadRequest)
        {
        }

        public BadRequestException(string message) : base(HttpStatusCode.BadRequest, message)
        {
        }
    }
}
