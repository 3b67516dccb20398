/*
 * Runs guild commands one at a time, so at most one is outstanding. Sync records the server's last
 * sequence, membership epoch and storage generation. Begin creates a Pending command numbered one
 * past the last sequence, and Complete, Abandon or Unresolved settle it. While a command is
 * pending, Sync is ignored and Begin accepts only the same endpoint and payload, so a retry reuses
 * the same command id and sequence. RestorePending reinstates a saved command, and Reset returns
 * the ledger to an unsynced state.
 */
using System;
using System.Collections.Generic;

namespace Crow.Guild
{
    public sealed class GuildCommandLedger
    {
        private readonly Func<string> newCommandId;
        /// <summary>
        /// The default command id is a new GUID in the 32-hex-digit "N" format.
        /// </summary>
        public GuildCommandLedger(Func<string> newCommandId = null) { this.newCommandId = newCommandId ?? (() => Guid.NewGuid().ToString("N")); }
        public long LastCommandSeq { get; private set; }
        public long MembershipEpoch { get; private set; }
        public string StorageGeneration { get; private set; }
        public bool AdmissionReady { get; private set; }
        public bool Synced { get; private set; }
        public Command Pending { get; private set; }
        public bool InFlight { get; private set; }
        /// <summary>
        /// This overload keeps the current storage generation.
        /// </summary>
        public void Sync(long lastCommandSeq, long membershipEpoch) { Sync(lastCommandSeq, membershipEpoch, StorageGeneration); }
        public void Sync(long lastCommandSeq, long membershipEpoch, string storageGeneration, bool ready = true)
        {
            // A pending command blocks Sync, so the sequence and epoch it was built with stay
            // consistent with the ledger.
            if (Pending != null) return;
            LastCommandSeq = lastCommandSeq; MembershipEpoch = membershipEpoch; StorageGeneration = storageGeneration; AdmissionReady = ready; Synced = true;
        }
        public bool IsPendingIntent(string endpoint, Dictionary<string, object> payload)
        {
            // A null payload is compared as an empty dictionary.
            return Pending != null && Pending.Endpoint == endpoint && SamePayload(Pending.Payload, payload ?? new Dictionary<string, object>());
        }
        private static bool SamePayload(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            return GuildCommandPayload.Equal(a, b);
        }
        private static object Normalize(object value)
        {
            return value is int ? (long)(int)value : value;
        }
        public Command Begin(string endpoint, Dictionary<string, object> payload)
        {
            if (InFlight) return null;
            // Retrying the same intent after Unresolved returns the existing Command and marks it
            // in flight again. A different intent gets null.
            if (Pending != null) { if (!IsPendingIntent(endpoint, payload)) return null; InFlight = true; return Pending; }
            if (!Synced || !AdmissionReady) return null;
            InFlight = true;
            // The payload is copied, so later changes by the caller do not alter the command.
            // Example: LastCommandSeq 7 gives CommandSeq 8.
            Pending = new Command{Endpoint=endpoint,CommandId=newCommandId(),CommandSeq=LastCommandSeq+1,ExpectedEpoch=MembershipEpoch,StorageGeneration=StorageGeneration,Payload=GuildCommandPayload.Copy(payload ?? new Dictionary<string,object>())};
            return Pending;
        }
        public Command ResumePending()
        {
            if (Pending == null || InFlight) return null;
            InFlight = true;
            return Pending;
        }
        public bool RestorePending(Command command)
        {
            if (Pending != null || InFlight || command == null || command.CommandSeq < 1 || command.ExpectedEpoch < 0) return false;
            // LastCommandSeq is set one below the command's sequence, matching what Begin would
            // have left: sequence 8 gives 7.
            Pending = command; LastCommandSeq = command.CommandSeq - 1; MembershipEpoch = command.ExpectedEpoch; StorageGeneration = command.StorageGeneration; Synced = true; AdmissionReady = true;
            return true;
        }
        public bool Complete(Command sent, GuildCommandResult result)
        {
            if (sent == null || !object.ReferenceEquals(sent, Pending)) return false;
            // A missing or non-terminal result keeps the command pending for a retry and only
            // clears InFlight.
            if (result == null || !result.Terminal) { InFlight = false; return false; }
            Pending = null; InFlight = false;
            // The sequence never moves backwards. The epoch is taken from the result whenever a
            // sequence is reported.
            if (result.LastCommandSeq.HasValue) { LastCommandSeq = Math.Max(LastCommandSeq, result.LastCommandSeq.Value); MembershipEpoch = result.MembershipEpoch; }
            // Some failure codes mark the ledger unsynced, which blocks Begin until the next Sync.
            if (!result.Ok && GuildCodes.RequiresResync(result.Code)) Synced = false;
            return true;
        }
        public void Abandon(Command sent)
        {
            if (sent == null || !object.ReferenceEquals(sent, Pending)) return;
            Pending = null; InFlight = false;
        }
        public void Unresolved(Command sent)
        {
            // The command stays pending, so ResumePending or a matching Begin can send it again.
            if (sent != null && object.ReferenceEquals(sent, Pending)) InFlight = false;
        }
        public void Reset() { Pending = null; InFlight = false; LastCommandSeq = 0; MembershipEpoch = 0; StorageGeneration = null; AdmissionReady = false; Synced = false; }
        public sealed class Command
        {
            public string Endpoint; public string CommandId; public long CommandSeq; public long ExpectedEpoch; public string StorageGeneration; public Dictionary<string,object> Payload;
            public Dictionary<string,object> ToRequest()
            {
                var payload = GuildCommandPayload.Copy(Payload);
                // These contract fields are added to a copy and overwrite any payload keys of the
                // same name.
                payload["contractVersion"]=1; payload["commandId"]=CommandId; payload["commandSeq"]=CommandSeq; payload["expectedMembershipEpoch"]=ExpectedEpoch;
                if (StorageGeneration != null) payload["storageGeneration"]=StorageGeneration;
                return payload;
            }
        }
    }
}
