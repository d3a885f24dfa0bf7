using SolreTor.Model;

namespace SolreTor.Data
{
    /// <summary>
    /// The reply to a log-in. It sits in SolreTor.Data so that RestService's name binds to it rather
    /// than to System.Net.Authorization.
    /// </summary>
    public class Authorization
    {
        public AuthenticateResult Result { get; set; }
        public bool Success { get; set; }
        public ApiError Error { get; set; }

        public static string GetauthUrl() => ApiLinks.Api + "/api/TokenAuth/Authenticate";

        public class AuthenticateResult
        {
            public string AccessToken { get; set; }
            public int ExpireInSeconds { get; set; }
            public long UserId { get; set; }
        }
    }
}
