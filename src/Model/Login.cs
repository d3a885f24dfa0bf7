/*
 * The user name or email and the password sent to log in.
 */
namespace SolreTor.Model
{
    public class Login
    {
        public string userNameOrEmailAddress { get; set; }
        public string password { get; set; }
    }
}
