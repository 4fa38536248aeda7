/*
 * Defines request bodies for user info and login; the login model also carries a name and a
 * security code.
 */
namespace Common
{
    public class MyInfoCommunicationModel
    {
        public string Email { get; set; }
    }

    public class LoginCommunicationModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string SecurityCode { get; set; }
    }
}
