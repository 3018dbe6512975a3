using System;

namespace Distropine.Layer3
{
    /// <summary>
    /// Thrown when the user's input, such as a nickname, is not acceptable.
    /// </summary>
    public class UserErrorException : Exception
    {
        public UserErrorException(string message) : base(message) { }
    }
}
