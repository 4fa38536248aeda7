namespace Common.Model
{
    /// <summary>
    /// The OAuth token response; the property names are its JSON field names.
    /// </summary>
    public class OAuthToken
    {
        public string access_token { get; set; }

        public string token_type { get; set; }

        public string refresh_token { get; set; }

        public long expires_in { get; set; }
    }
}
