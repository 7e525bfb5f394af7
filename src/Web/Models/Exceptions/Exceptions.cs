/*
 * Models the error payload the web API returns and turns it into .NET exceptions. ErrorModel and
 * ApiException mirror the server's error response, and ApiInnerException nests further causes
 * through InnerError. ClientException is built either from such a payload or from a plain message
 * and status code. It copies the message, stack trace and nested errors into its own getter-only
 * properties. ServiceConnectionException is raised by the connection check in WebUtils when the
 * ping does not succeed.
 */
namespace rensaRen.Web.Models.Exceptions
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Web api response error
    /// </summary>
    public class ApiException
    {
        /// <summary>
        /// Gets or sets the status code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the error message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the stack trace
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Gets or sets the target
        /// </summary>
        public string Target { get; set; }

        /// <summary>
        /// Gets or sets the details
        /// </summary>
        public IEnumerable<Exception> Details { get; set; }

        /// <summary>
        /// Gets or sets the inner error
        /// </summary>
        public ApiInnerException InnerError { get; set; }
    }

    /// <summary>
    /// Web api response inner error
    /// </summary>
    public class ApiInnerException
    {
        /// <summary>
        /// Gets or sets the status code
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Gets or sets the error message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the stack trace
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Gets or sets the inner error
        /// </summary>
        public ApiInnerException InnerError { get; set; }
    }

    /// <summary>
    /// Client exceptions
    /// </summary>
    public class ClientException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientException"/> class
        /// </summary>
        /// <param name="exception">Exception recived from the server</param>
        /// <param name="statusCode">Status code (See <see cref="Resources.ErrorCodes"/> for all application error codes)</param>
        /// <param name="httpStatusCode">HTTP status code</param>
        public ClientException(ApiException exception, string statusCode = null, int httpStatusCode = 0)
        {
            // exception must not be null. Message and StackTrace come from the server payload, so
            // the stack trace describes the server side, not the place where this exception is
            // thrown.
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            StatusCode = statusCode;
            HttpStatusCode = httpStatusCode;
            // Nested server errors become a chain of ClientException objects, one per InnerError
            // level; a payload with two nested levels yields two inner ClientExceptions.
            if (exception.InnerError != null)
            {
                // Inner exceptions get the HTTP status code but no application StatusCode, because
                // the ApiInnerException overload has no such parameter. The chain is stored in the
                // InnerException property declared here, which hides Exception.InnerException; the
                // base constructor is never given it.
                InnerException = new ClientException(exception.InnerError, httpStatusCode);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientException"/> class
        /// </summary>
        /// <param name="exception">Exception recived from the server</param>
        /// <param name="httpStatusCode">HTTP status code</param>
        public ClientException(ApiInnerException exception, int httpStatusCode = 0)
        {
            // Builds the nested levels; recursion stops at the first level whose InnerError is
            // null.
            Message = exception.Message;
            StackTrace = exception.StackTrace;
            HttpStatusCode = httpStatusCode;
            if (exception.InnerError != null)
            {
                InnerException = new ClientException(exception.InnerError, httpStatusCode);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientException"/> class
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="statusCode">Status code (See <see cref="Resources.ErrorCodes"/> for all application error codes)</param>
        /// <param name="httpStatusCode">HTTP status code</param>
        /// <param name="isHtmlResponse">Is HTML response</param>
        public ClientException(
            string message,
            string statusCode,
            int httpStatusCode = 0,
            bool isHtmlResponse = false)
        {
            // This path has no stack trace source, so the overridden StackTrace stays null even
            // after the exception is thrown, and InnerException stays null as well.
            Message = message;
            StatusCode = statusCode;
            HttpStatusCode = httpStatusCode;
            // Only this constructor sets IsHtmlResponse; the payload-based constructors leave it
            // false.
            IsHtmlResponse = isHtmlResponse;
        }

        /// <summary>
        /// Gets the error message
        /// </summary>
        public override string Message { get; }

        /// <summary>
        /// Gets the stack trace
        /// </summary>
        public override string StackTrace { get; }

        /// <summary>
        /// Status code (See <see cref="Resources.ErrorCodes"/> for all application error codes)
        /// </summary>
        public string StatusCode { get; }

        /// <summary>
        /// HTTP status code
        /// </summary>
        public int HttpStatusCode { get; }

        /// <summary>
        /// Gets the inner exception
        /// </summary>
        public ClientException InnerException { get; }

        /// <summary>
        /// Gets a value that defines that response is html
        /// </summary>
        public bool IsHtmlResponse { get; }
    }

    /// <summary>
    /// Server response error model
    /// </summary>
    public class ErrorModel
    {
        /// <summary>
        /// Gets or sets the details
        /// </summary>
        public ApiException Error { get; set; }

        /// <summary>
        /// Http status code
        /// </summary>
        public int StatusCode { get; set; }
    }

    /// <summary>
    /// Exception when check connection to LanleTro web services. This does not mean that the LanleTro site is inaccessible
    /// </summary>
    public class ServiceConnectionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceConnectionException"/>
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="innerException">Inner exception</param>
        public ServiceConnectionException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
