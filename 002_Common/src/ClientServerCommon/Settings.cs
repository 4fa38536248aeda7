/*
 * Holds fixed client credentials and a reassignable server base address as static members.
 */
namespace ClientServerCommon
{
    public static class Settings
    {
        public const string ClientId = "windows_client";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";

        public static string ServerAddress = "https://chat-server.example/";
    }
}
