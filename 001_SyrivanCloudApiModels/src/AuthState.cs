/*
 * Settable record of an identifier, a username and two separate sign-in flags.
 */
namespace Syrivan.Cloud.Api.Models
{
    public class AuthState
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public bool SignInAsGoogle { get; set; }
        public bool SignInAsMicrosoft { get; set; }
    }
}
