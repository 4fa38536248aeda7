using System;

namespace Common.Model
{
    /// <summary>
    /// Thrown when the server refuses a token request.
    /// </summary>
    public class OAuthException : Exception
    {
        public OAuthException(string message) : base(message)
        {
        }
    }
}
