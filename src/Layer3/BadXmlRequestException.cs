using System;

namespace Distropine.Layer3
{
    /// <summary>
    /// Thrown when a request from the client is not in the expected XML form; HttpServer answers
    /// it with 400 Bad Request.
    /// </summary>
    public class BadXmlRequestException : Exception
    {
        public BadXmlRequestException(string message) : base(message) { }

        public BadXmlRequestException(string message, Exception inner) : base(message, inner) { }
    }
}
