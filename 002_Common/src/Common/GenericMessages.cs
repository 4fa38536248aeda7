/*
 * Defines the response envelope for API calls: a base with a success flag, status text and error
 * code, single-item and list variants, and a shortcut for failures.
 */
namespace Common
{
    public enum CommunicationError
    {
        /// <summary>
        /// Explicit values keep each numeric code fixed even if members are reordered.
        /// </summary>
        NoError = 0,
        AuthenticationFailed = 1,
        InvalidVersion = 2,
        MailAlreadyTaken = 3,
        UnknownError = 4,
        EmailSendingFailed = 5,
        UserNotFound = 6,
        ConnectionError = 7,
        Server = 8,
        SecurityCodeExpired = 9,
        WrongVerificationCode = 10
    }

    public abstract class CommunicationMessageBase
    {
        public const string CurrentApiVersion = "0.1";

        public bool Success { get; set; }
        public string StatusMessage { get; set; }
        public CommunicationError Error { get; set; }
    }

    /// <summary>Response with single item.</summary>
    public class CommunicationMessage<TType> : CommunicationMessageBase
    {
        public TType Item { get; set; }
    }

    /// <summary>Response with a list of items.</summary>
    public class CommunicationListMessage<TType> : CommunicationMessageBase
    {
        public System.Collections.Generic.List<TType> Item { get; set; }
        public bool HasMore { get; set; }
    }

    public class ErrorMessage : CommunicationMessageBase
    {
        /// <summary>
        /// Marks the response as failed with the given code; StatusMessage is left null.
        /// </summary>
        public ErrorMessage(CommunicationError error)
        {
            Success = false;
            Error = error;
        }
    }
}
