/*
 * Carries the token and a user object returned together from a login.
 */
namespace DataLayer.ApiDataResponseModels
{
    public class LoginResponse
    {
        public string Token { get; set; }
        public object User { get; set; }
    }
}
