// Stand-in for Firebase.Functions (Firebase Unity SDK callable functions): the game's server is not here; a plain local answer for the functions the start needs, every other name fails as a missing function. Written from the game's calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Database;
using Newtonsoft.Json.Linq;

namespace Firebase.Functions
{
    /// <summary>
    /// Only the codes the game checks are listed; the SDK's FunctionsErrorCode also has others,
    /// such as Internal and Unavailable.
    /// </summary>
    public enum FunctionsErrorCode
    {
        NotFound = 1,
        InvalidArgument = 2,
        FailedPrecondition = 3,
        PermissionDenied = 4,
        ResourceExhausted = 5,
        Aborted = 6,
        Unauthenticated = 7,
    }

    public sealed class FunctionsException : Exception
    {
        internal FunctionsException(FunctionsErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public FunctionsErrorCode ErrorCode { get; private set; }
    }

    public sealed class HttpsCallableResult
    {
        internal HttpsCallableResult(object data)
        {
            Data = data;
        }

        public object Data { get; private set; }
    }

    public sealed class FirebaseFunctions
    {
        private readonly FirebaseApp app;

        private FirebaseFunctions(FirebaseApp app)
        {
            this.app = app;
        }

        public static FirebaseFunctions GetInstance(FirebaseApp app, string region)
        {
            // The region is ignored and each call builds a new instance, whereas the SDK routes
            // calls to the given region and hands back one instance per app and region.
            return new FirebaseFunctions(app);
        }

        public HttpsCallableReference GetHttpsCallable(string name)
        {
            return new HttpsCallableReference(app, name);
        }
    }

    public sealed partial class HttpsCallableReference
    {
        private readonly FirebaseApp app;
        private readonly string name;

        internal HttpsCallableReference(FirebaseApp app, string name)
        {
            this.app = app;
            this.name = name;
        }

        public Task<HttpsCallableResult> CallAsync()
        {
            return CallAsync(null);
        }

        public Task<HttpsCallableResult> CallAsync(object data)
        {
            JObject request = data == null ? new JObject() : JToken.FromObject(data) as JObject ?? new JObject();
            // The caller's user is taken when the call is made, as a callable sends its token with the call.
            string uid = FirebaseAuth.GetAuth(app).CurrentUser?.UserId;
            // Nothing goes over the network: Answer runs on a thread-pool task in this process,
            // where the SDK sends the call to the deployed function and completes with its reply.
            return Task.Run(() =>
            {
                var result = new HttpsCallableResult(Answer(uid, request));
                Console.WriteLine("[Firebase.Functions] " + name + " answered");
                return result;
            });
        }

        /// <summary>The plainest answer each caller's parser accepts for a new player, from the request and the database stand-in.</summary>
        private Dictionary<string, object> Answer(string uid, JObject request)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            switch (name)
            {
                case "getServerTime":
                    return new Dictionary<string, object> { { "now", now } };
            }
            if (uid == null)
                throw new FunctionsException(FunctionsErrorCode.Unauthenticated, "The function must be called while signed in.");
            switch (name)
            {
                case "resolveCommunityServer":
                {
                    string group = (string)request["communityServer"];
                    if (group != "kr" && group != "jp") group = "global";
                    return new Dictionary<string, object> { { "communityServer", group } };
                }
                case "syncUserCountry":
                    return new Dictionary<string, object>
                    {
                        { "success", true }, { "countryCode", (string)request["countryCode"] }, { "updatedAt", now },
                    };
                case "beginSession":
                    return BeginSession(uid, (string)request["device"] ?? "", now);
                default:
                    return AnswerCommunity(uid, request, now) ?? AnswerGuild(uid, request, now) ?? AnswerArena(uid, request, now)
                        ?? throw new FunctionsException(FunctionsErrorCode.NotFound, "function not found: " + name);
            }
        }

        private Dictionary<string, object> BeginSession(string uid, string device, long now)
        {
            DatabaseReference root = FirebaseDatabase.GetInstance(app).RootReference;
            DataSnapshot ban = root.Child("bans").Child(uid).GetValueAsync().Result;
            if (ban.Exists)
                return new Dictionary<string, object> { { "banned", true }, { "reason", ban.Child("reason").Value?.ToString() ?? "" } };
            // The session is written in the same shape the game writes it to sessions/<uid>.
            string sessionId = Guid.NewGuid().ToString();
            root.Child("sessions").Child(uid).SetValueAsync(new Dictionary<string, object>
            {
                { "sessionId", sessionId }, { "device", device }, { "loginAt", now },
            }).Wait();
            return new Dictionary<string, object> { { "banned", false }, { "sessionId", sessionId } };
        }
    }
}
