// Stand-in for the Google Sign-In Unity plugin: GoogleSignIn, GoogleSignInConfiguration, GoogleSignInUser (Google), written from the game's calls.
using System;
using System.Threading.Tasks;

namespace Google
{
    public class GoogleSignInConfiguration
    {
        public string WebClientId;
        public bool RequestIdToken;
    }

    public class GoogleSignInUser
    {
        public string IdToken { get; }
    }

    /// <summary>No Google sign-in service is here: SignIn returns a faulted task.</summary>
    public class GoogleSignIn
    {
        static GoogleSignIn instance;

        public static GoogleSignInConfiguration Configuration { get; set; }

        public static GoogleSignIn DefaultInstance => instance ?? (instance = new GoogleSignIn());

        public Task<GoogleSignInUser> SignIn() =>
            Task.FromException<GoogleSignInUser>(new InvalidOperationException("Google Sign-In is not available on this platform."));
    }
}
