namespace Common.Models
{
    public class Account
    {
        /// <summary>
        /// Null when no one is signed in.
        /// </summary>
        public string Username { get; set; }
    }
}
