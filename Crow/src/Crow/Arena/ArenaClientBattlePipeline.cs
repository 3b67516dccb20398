/*
 * Routes arena account requests to client endpoints and, for client-calculated battles, runs a
 * reserve, calculate-locally and submit sequence. Request chooses the route from the endpoint, the
 * operation and the commandId. For a client battle it sends the start or get call, checks the
 * reserved response and its ticket, and hands the ticket to the calculate delegate. It then
 * validates the returned replay and submits it. Every callback shares one completed flag and the
 * current() check, so each request reports at most one outcome.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Crow.Arena
{
    public sealed class ArenaClientBattlePipeline
    {
        public delegate void Send(string endpoint, Dictionary<string, object> payload, string operation, Action<ArenaAccountBattleResponse> success, Action<string> failure);
        private readonly Send send;
        private readonly Action<ArenaClientBattleTicket, Action<JObject>, Action<string>> calculate;
        /// <summary>
        /// Polled before each step and inside each callback; once it returns false the request ends
        /// with Account/Changed.
        /// </summary>
        private readonly Func<bool> current;
        private readonly string uid;

        public ArenaClientBattlePipeline(string uid, Func<bool> current,
            Send send, Action<ArenaClientBattleTicket, Action<JObject>, Action<string>> calculate)
        { this.uid = uid; this.current = current; this.send = send; this.calculate = calculate; }

        public void Request(string endpoint, Dictionary<string, object> payload, string operation,
            Action<ArenaAccountBattleResponse> success, Action<string> failure)
        {
            // completed is shared by fail, check and done, so after the first outcome any later
            // success or failure from any callback is dropped.
            var completed = false;
            Action<string> fail = message => {
                if (completed) return;
                completed = true; failure(message); };
            Func<bool> check = () => {
                if (completed) return false;
                if (current()) return true;
                fail(ArenaText.Get("Account/Changed"));
                return false; };
            Action<ArenaAccountBattleResponse> done = result => { if (check()) { completed = true; success(result); } };
            if (!check()) return;
            // Only three non-battle routes exist: state and candidates go to the client endpoints,
            // and reset keeps its endpoint. Candidates requests also carry the clientRules list.
            if (endpoint == "getArenaDevState" && operation == "state") { send("getArenaClientState", payload, operation, done, fail); return; }
            if (endpoint == "useArenaResetTicket" && operation == "reset") { send(endpoint, payload, operation, done, fail); return; }
            if (endpoint == "getArenaDevCandidates" && operation == "candidates")
            { send("getArenaClientCandidates", WithRules(payload), operation, done, fail); return; }
            string command;
            // Anything else must be a battle operation on one of the two dev battle endpoints with
            // a string commandId; a missing or numeric commandId fails with Api/InvalidRequest.
            if (operation != "battle" || (endpoint != "startArenaDevBattle" && endpoint != "getArenaDevBattle") ||
                !payload.TryGetValue("commandId", out var raw) || (command = raw as string) == null)
            { fail(ArenaText.Get("Api/InvalidRequest")); return; }
            // Commands not in the client-plus-32-hex form go to the dev endpoint unchanged and
            // skip local calculation.
            if (!ArenaClientBattleTicket.IsClientCommand(command))
            { send(endpoint, payload, operation, done, fail); return; }
            var client = endpoint == "startArenaDevBattle" ? "startArenaClientBattle" : "getArenaClientBattle";
            // Once calculation has begun, calculating makes any further delivery of the
            // reservation response ignored.
            var calculating = false;
            send(client, client == "startArenaClientBattle" ? WithRules(payload) : payload, operation, response => {
                object expected;
                if (!check() || calculating) return;
                // seasonId is compared only when the caller's payload contained one.
                if (response.CommandId != command || (payload.TryGetValue("seasonId", out expected) && !Equals(expected, response.SeasonId))) { fail(ArenaText.Get("Account/ResponseMismatch")); return; }
                // Any status other than RESERVED is returned to the caller as the final answer.
                if (response.Status != "RESERVED") { done(response); return; }
                var ticket = response.ClientTicket;
                // The ticket must be present, and its Attacker uid must equal the uid given to the
                // constructor.
                if (ticket == null || (string)ticket.Attacker["uid"] != uid) { fail(ArenaText.Get("Account/ResponseMismatch")); return; }
                // calculated guards the replay callback in the same way, so a second replay is
                // never submitted.
                calculating = true; var calculated = false;
                try { calculate(ticket, replay => {
                    if (!check() || calculated) return;
                    calculated = true;
                    // The replay must echo the ticket's battleId and CalculationVersion and carry
                    // the mode dev-client-loadout.
                    if (replay == null || (string)replay["battleId"] != ticket.BattleId ||
                        (string)replay["rulesVersion"] != ticket.CalculationVersion ||
                        (string)replay["mode"] != "dev-client-loadout") { fail(ArenaText.Get("Account/ResponseMismatch")); return; }
                    // An exception thrown synchronously by send or calculate becomes
                    // Account/RequestFailed, which fail drops if the request has already finished.
                    try { send("submitArenaClientBattle", new Dictionary<string, object> { ["seasonId"] = response.SeasonId, ["commandId"] = command, ["replay"] = ToWire(replay) }, "battle", finalized => {
                        if (!check()) return;
                        // A FINALIZED answer must also carry a replay with the ticket's battleId;
                        // other statuses are passed on after the command and season checks.
                        if (finalized.CommandId != command || finalized.SeasonId != response.SeasonId || (finalized.Status == "FINALIZED" && finalized.Replay?.battleId != ticket.BattleId)) { fail(ArenaText.Get("Account/ResponseMismatch")); return; }
                        // PracticeMode set on the reservation stays set on the final result.
                        finalized.PracticeMode |= response.PracticeMode;
                        done(finalized); }, fail); }
                    catch (Exception) { fail(ArenaText.Get("Account/RequestFailed")); }
                }, fail); } catch (Exception) { fail(ArenaText.Get("Account/RequestFailed")); }
            }, fail);
        }

        /// <summary>
        /// Adds clientRules to a copy, so the caller's dictionary is left unchanged and any
        /// clientRules entry already in it is replaced only in the copy.
        /// </summary>
        private static Dictionary<string, object> WithRules(Dictionary<string, object> payload)
        {
            var request = new Dictionary<string, object>(payload);
            request["clientRules"] = new List<object>(ArenaClientBattleTicket.SupportedVersions);
            return request;
        }

        /// <summary>
        /// Turns a JSON token into nested Dictionary, List and plain values for the Send payload;
        /// {"a":[1]} becomes a dictionary mapping a to a list holding 1. Tokens that are neither an
        /// object, an array nor a value become null.
        /// </summary>
        private static object ToWire(JToken token)
        {
            if (token is JObject o)
            {
                var result = new Dictionary<string, object>();
                foreach (var p in o) result[p.Key] = ToWire(p.Value);
                return result;
            }
            if (token is JArray a)
            {
                var result = new List<object>();
                foreach (var item in a) result.Add(ToWire(item));
                return result;
            }
            return (token as JValue)?.Value;
        }
    }
}
