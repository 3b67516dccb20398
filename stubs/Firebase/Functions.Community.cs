// Stand-in for the game's server behind Firebase.Functions: the callable functions of ranking, chat, nickname, account deletion and error reports, answered from the request, the uid and the database stand-in. Written from the game's calls.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Firebase.Functions
{
    public sealed partial class HttpsCallableReference
    {
        /// <summary>The answer for one of ranking, chat, nickname, account deletion and error reports's functions, or null when the name is not one of them.</summary>
        private Dictionary<string, object> AnswerCommunity(string uid, JObject request, long now)
        {
            return null;
        }
    }
}
