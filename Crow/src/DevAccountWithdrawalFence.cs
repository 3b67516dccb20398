/*
 * Gates a developer account withdrawal on a per-owner marker read and written through
 * caller-supplied delegates: 0 means none, 1 means sealed (writes blocked), and 2 means withdrawn.
 * One attempt can be active at a time. Begin opens it, Seal persists marker 1 once the caller
 * confirms its write lane and every tracked write for the owner has settled, and Complete ends it
 * and records 2 on success. Track and HasUnsettledWrites keep the list of queued backend writes
 * that Seal checks. Attempt, owner and generation must all match, so a stale caller cannot seal or
 * complete a newer attempt.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// 개발자 계정 탈퇴의 단일 백엔드 경로 가드. 마커가 있는 계정의 쓰기를 거부하고, 활성 시도 중에는
/// 같은 소유자의 새 요청도 막는다.
/// </summary>
public sealed class DevAccountWithdrawalFence
{
    readonly Func<string, int> readMarker;
    readonly Action<string, int> persistMarker;
    readonly List<Write> writes = new List<Write>();

    public sealed class Write
    {
        public readonly string Owner;
        public readonly Task Task;
        public bool Settled;

        internal Write(string owner, Task task)
        {
            Owner = owner;
            Task = task;
        }
    }

    public DevAccountWithdrawalFence(Func<string, int> readMarker, Action<string, int> persistMarker)
    {
        this.readMarker = readMarker ?? throw new ArgumentNullException(nameof(readMarker));
        this.persistMarker = persistMarker ?? throw new ArgumentNullException(nameof(persistMarker));
    }

    public int Marker(string owner)
    {
        // A null or empty owner reads as marker 0 without calling the delegate.
        return string.IsNullOrEmpty(owner) ? 0 : readMarker(owner);
    }

    public bool AdmissionClosed(string owner)
    {
        return Marker(owner) != 0
            || (Active && string.Equals(Owner, owner, StringComparison.Ordinal));
    }

    /// <summary>
    /// 마커가 게시된 계정의 백엔드 쓰기를 즉시 멈춘다.
    /// </summary>
    public bool WritesBlocked(string owner)
    {
        return Marker(owner) != 0;
    }

    /// <summary>
    /// 큐에 들어간 쓰기를 추적한다. 완료되고 정산된 항목은 새 항목을 추가하기 전에 정리한다.
    /// </summary>
    public Write Track(string owner, Task task)
    {
        if (string.IsNullOrEmpty(owner) || task == null)
        {
            throw new ArgumentException("A write requires owner and task.");
        }
        // Entries are removed only when the task has completed and the caller has set Settled;
        // either alone keeps the entry.
        writes.RemoveAll(item => item.Task.IsCompleted && item.Settled);
        var write = new Write(owner, task);
        writes.Add(write);
        return write;
    }

    public bool HasUnsettledWrites(string owner)
    {
        writes.RemoveAll(item => item.Task.IsCompleted && item.Settled);
        // Any remaining entry for the owner counts, including one that has finished but is not yet
        // marked Settled.
        return writes.Exists(item => string.Equals(item.Owner, owner, StringComparison.Ordinal));
    }

    public bool Begin(string owner, int generation, out int attempt)
    {
        attempt = 0;
        // Marker 2 means already withdrawn, so no new attempt starts.
        if (Active || string.IsNullOrEmpty(owner) || Marker(owner) == 2) return false;
        Owner = owner;
        Generation = generation;
        Active = true;
        // Draining is set only when no marker exists yet; an owner already at marker 1 skips the
        // Seal step, and Complete accepts it right away.
        Draining = Marker(owner) == 0;
        attempt = ++Attempt;
        return true;
    }

    public int Attempt { get; private set; }
    public bool Active { get; private set; }
    public bool Draining { get; private set; }
    public string Owner { get; private set; }
    public int Generation { get; private set; }
    public bool Matches(int attempt, string owner, int generation)
    {
        return Active && Attempt == attempt && Generation == generation
            && string.Equals(Owner, owner, StringComparison.Ordinal);
    }

    public bool Seal(int attempt, string owner, int generation, bool laneAcknowledged)
    {
        if (!Matches(attempt, owner, generation) || !laneAcknowledged || HasUnsettledWrites(owner))
        {
            return false;
        }
        // Captured so a failed persist can restore the previous marker.
        var previous = Marker(owner);
        try
        {
            persistMarker(owner, 1);
        }
        catch
        {
            // Restores the earlier marker on a failed write and rethrows; Active and Draining stay
            // set, so the same attempt can retry Seal.
            try { persistMarker(owner, previous); }
            catch { }
            throw;
        }
        Draining = false;
        return true;
    }

    public void AbortBeforeDispatch(int attempt)
    {
        // Clears the attempt without touching the persisted marker.
        if (!Active || Attempt != attempt) return;
        Active = false;
        Draining = false;
    }

    public bool Complete(int attempt, string owner, bool success)
    {
        if (!Active || Attempt != attempt
            || !string.Equals(Owner, owner, StringComparison.Ordinal)
            || Draining)
        {
            return false;
        }
        Active = false;
        if (success)
        {
            // A failed write of marker 2 is swallowed, so the attempt still reports completed
            // while the marker stays at its earlier value.
            try { persistMarker(owner, 2); }
            catch (Exception) { }
        }
        return true;
    }
}
