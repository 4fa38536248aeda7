/*
 * Keeps one shared instance that reads the sender email out of a toast launch argument and stores
 * it. SetSenderEmail passes the argument to ResolveSenderEmail and always overwrites
 * PushActivationEmail with the result, even when that result is null.
 */
using Newtonsoft.Json;

namespace Common.Helper
{
    public class PushPlatform
    {
        public static PushPlatform Instance = new PushPlatform();

        public const string Windows = "wns";
        public const string Apple = "apns";
        public const string Google = "gcm";

        private PushPlatform()
        {
        }

        /// <summary>Email address of the sender of the push message, if the push message was a chat message.</summary>
        public string PushActivationEmail { get; set; }

        public void SetSenderEmail(string toastLaunchArgument)
        {
            PushActivationEmail = ResolveSenderEmail(toastLaunchArgument);
        }

        public string ResolveSenderEmail(string toastLaunchArgument)
        {
            if (!string.IsNullOrWhiteSpace(toastLaunchArgument))
            {
                // Parse throws on text that is not a JSON object, and nothing here catches it.
                dynamic dynamicPushData = Newtonsoft.Json.Linq.JObject.Parse(toastLaunchArgument);
                foreach (Newtonsoft.Json.Linq.JProperty jProperty in dynamicPushData)
                {
                    // Only top-level properties are checked, the match is case-sensitive, and the
                    // first match wins. An argument whose senderEmail is "x" returns "x"; without
                    // that property the method returns null.
                    if (jProperty.Name == "senderEmail")
                    {
                        return jProperty.Value.ToString();
                    }
                }
            }
            return null;
        }
    }
}
