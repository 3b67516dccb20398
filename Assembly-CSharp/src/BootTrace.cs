/*
 * Records a timestamped boot timeline, per-bucket cost totals and frame hitch statistics, then
 * prints and saves a text report. Unity calls OnSubsystemRegistration first to reset state and
 * start the clock, then OnBeforeSceneLoad to bump the persisted launch count, hook scene loads and
 * spawn a hidden BootTraceMonitor. Each frame the monitor drains lines queued by other threads and
 * feeds the frame time to RecordFrame, which tags hitches with the phase most recently set by
 * Phase. ReportInteractive, Report and Finish build a report from a locked snapshot, print it line
 * by line and write it to files. After Finish, or 300 seconds of engine uptime, recording stops
 * and the monitor destroys itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

/// <summary>
/// Cold-start profiler. Records a timestamped timeline of everything between
/// the engine starting and the game becoming interactive, then
/// writes the report to the log, to <c>persistentDataPath/boot_trace/last.txt</c>
/// (and to <c>first_launch.txt</c> when <see cref="IsFirstLaunch"/>), so it can
/// be pulled off a phone after a run.
///
/// All reporting goes through <c>Console.WriteLine</c> instead of
/// <see cref="Debug.Log"/>.
/// </summary>
public static class BootTrace
{
    private const string Tag = "BootTrace";
    private const string LaunchCountKey = "boot_trace_launch_count";
    private const string TraceDir = "boot_trace";
    /// <summary>
    /// A frame counts as a hitch at 100 ms or more, because RecordFrame only returns early for
    /// frameMs below this value.
    /// </summary>
    private const double HitchThresholdMs = 100d;
    /// <summary>
    /// Only the first 60 hitches are printed individually; later ones are still counted, summed and
    /// bucketed.
    /// </summary>
    private const int MaxHitchLogs = 60;
    /// <summary>
    /// Compared with Time.realtimeSinceStartup, so this means 300 seconds of engine uptime, not
    /// time since runtime_init.
    /// </summary>
    private const float AutoFinishSeconds = 300f;

    /// <summary>
    /// Guards Entries, Buckets and lastMarkMs; BuildReport copies the collections under it so
    /// formatting happens outside the lock.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Restarted in OnSubsystemRegistration; its elapsed time plus clockOffsetMs gives
    /// engine-relative timestamps.
    /// </summary>
    private static readonly Stopwatch Clock = new Stopwatch();
    private static readonly List<Entry> Entries = new List<Entry>(256);
    private static readonly Dictionary<string, Bucket> Buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);

    /// <summary>
    /// Engine uptime captured when Clock restarts. Example: uptime 850 ms at init and Clock at 150
    /// ms gives NowMs = 1000.
    /// </summary>
    private static double clockOffsetMs;
    /// <summary>
    /// Time of the previous mark, used for each entry's delta; starts equal to clockOffsetMs so the
    /// runtime_init delta is about zero.
    /// </summary>
    private static double lastMarkMs;
    private static string currentPhase = "pre_boot";
    private static int mainThreadId;
    private static bool finished;
    private static bool reportedInteractive;
    /// <summary>
    /// Stays 0 when PlayerPrefs throws, which still makes IsFirstLaunch true.
    /// </summary>
    private static int launchCount;
    private static int hitchCount;
    private static double hitchTotalMs;
    private static double worstHitchMs;
    /// <summary>
    /// Null until the first hitch; the report prints "-" in that case.
    /// </summary>
    private static string worstHitchPhase;

    // Off-thread lines are queued and drained by BootTraceMonitor.
    private static readonly ConcurrentQueue<string> PendingLines = new ConcurrentQueue<string>();

    /// <summary>
    /// Polled by BootTraceMonitor each frame to decide when to destroy itself.
    /// </summary>
    public static bool IsFinished => finished;

    /// <summary>True only for the very first launch after installing the build.</summary>
    public static bool IsFirstLaunch => launchCount <= 1;

    /// <summary>Milliseconds since the engine started.</summary>
    public static double NowMs => clockOffsetMs + Clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// SubsystemRegistration runs before BeforeSceneLoad, so the reset and clock start always
    /// precede the launch count and monitor setup.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void OnSubsystemRegistration()
    {
        lock (Gate)
        {
            Entries.Clear();
            Buckets.Clear();
        }

        // launchCount is not reset here because OnBeforeSceneLoad recomputes it.
        finished = false;
        reportedInteractive = false;
        currentPhase = "pre_boot";
        hitchCount = 0;
        hitchTotalMs = 0d;
        worstHitchMs = 0d;
        worstHitchPhase = null;

        // A previous domain reload (editor play mode) may have left a callback
        // behind; drop it before installing a new one.
        SceneManager.sceneLoaded -= OnSceneLoaded;

        // Captured here so IsMainThread can later tell the thread that ran initialization apart
        // from worker threads.
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
        // Unity's own clock gives the engine uptime at this point.
        clockOffsetMs = Time.realtimeSinceStartupAsDouble * 1000d;
        // The restart right after reading the uptime keeps NowMs continuous with engine time; the
        // gap between the two reads is not counted.
        Clock.Restart();
        lastMarkMs = clockOffsetMs;
        Mark("runtime_init", $"engine_uptime={clockOffsetMs:F0}ms");
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void OnBeforeSceneLoad()
    {
        try
        {
            // Read, increment and save immediately, so the count persists even if the app dies
            // later; an install's first launch gets 1.
            launchCount = PlayerPrefs.GetInt(LaunchCountKey, 0) + 1;
            PlayerPrefs.SetInt(LaunchCountKey, launchCount);
            PlayerPrefs.Save();
        }
        catch (Exception)
        {
            launchCount = 0;
        }

        // Single mark carrying launch number, device, OS, memory, CPU count, app version and
        // process age, so every report identifies its run.
        Mark("before_first_scene", $"launch#{launchCount} first={IsFirstLaunch} " +
            $"device={SystemInfo.deviceModel} os={SystemInfo.operatingSystem} " +
            $"mem={SystemInfo.systemMemorySize}MB cpu={SystemInfo.processorCount}x " +
            $"app={Application.version} {ProcessAgeDetail()}");

        // Registered after the mark; from here each scene load adds a mark and switches the hitch
        // phase.
        SceneManager.sceneLoaded += OnSceneLoaded;

        // Hidden, not saved and kept across scene loads, so the monitor keeps ticking through
        // every scene change until Finish.
        var go = new GameObject("[BootTrace]");
        go.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<BootTraceMonitor>();
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The mark comes first; the new phase only affects hitches measured from the next frame
        // on.
        Mark($"scene_loaded:{scene.name}");
        Phase($"scene:{scene.name}");
    }

    /// <summary>Tags every hitch measured after this point with the current area.</summary>
    public static void Phase(string phase)
    {
        // Null or empty names are ignored and the previous phase stays in force.
        if (finished || string.IsNullOrEmpty(phase))
            return;

        currentPhase = phase;
    }

    /// <summary>Records a point on the timeline. Safe to call from any thread.</summary>
    public static void Mark(string name, string detail = null)
    {
        if (finished)
            return;

        var at = NowMs;
        // Time.frameCount is read only on the main thread; other threads record frame -1.
        var frame = IsMainThread() ? Time.frameCount : -1;
        var text = string.IsNullOrEmpty(detail) ? name : $"{name} | {detail}";

        double delta;
        lock (Gate)
        {
            // Delta and the entry are computed in the same locked step so lastMarkMs and Entries
            // change together.
            delta = at - lastMarkMs;
            lastMarkMs = at;
            Entries.Add(new Entry { AtMs = at, DeltaMs = delta, Frame = frame, Text = text });
        }

        // Example: at = 1234.4 and delta = 56.2 print as "+    1234ms (Δ     56) f" followed by
        // the frame padded to five characters and the text.
        Emit($"+{at,8:F0}ms (Δ{delta,7:F0}) f{frame,-5} {text}");
    }

    /// <summary>Times a block of synchronous work. Dispose the return value to end it.</summary>
    public static Scope Measure(string name, string detail = null)
    {
        // The start time is taken in the Scope constructor; disposing it, for example at the end
        // of a using block, adds the mark.
        return new Scope(name, detail);
    }

    /// <summary>Times a section that may span several frames / async callbacks.</summary>
    public static Timer Begin(string name)
    {
        // Returns a value that only remembers the start; nothing is recorded until Stop is called.
        return new Timer(name, NowMs);
    }

    /// <summary>Accumulates a cost under a bucket.</summary>
    public static void Add(string bucket, double ms, string label = null)
    {
        if (finished)
            return;

        lock (Gate)
        {
            // The first call for a bucket name creates its accumulator; later calls mutate the
            // same reference in place.
            if (!Buckets.TryGetValue(bucket, out var sum))
            {
                sum = new Bucket();
                Buckets[bucket] = sum;
            }

            sum.Count++;
            sum.TotalMs += ms;
            // Only a strictly larger cost replaces the label. Example: adds of 5 "a", 8 "b", 8 "c"
            // give n=3 total=21 max=8 (b).
            if (ms > sum.MaxMs)
            {
                sum.MaxMs = ms;
                sum.MaxLabel = label;
            }
        }
    }

    /// <summary>
    /// The game is on screen and tappable. Reports once.
    /// </summary>
    public static void ReportInteractive(string reason)
    {
        if (finished || reportedInteractive)
            return;

        // The flag is set before Mark and Report so a repeat call during reporting cannot produce
        // a second interactive report.
        reportedInteractive = true;
        Mark($"INTERACTIVE:{reason}");
        Report($"interactive:{reason}");
    }

    /// <summary>
    /// Publishes a snapshot without stopping.
    /// </summary>
    public static void Report(string reason)
    {
        // Not gated by finished, so a snapshot can still be produced after recording stops.
        var report = BuildReport(reason);
        foreach (var line in report.Split('\n'))
            Emit(line);

        // Each report overwrites last.txt, so the file holds the latest snapshot.
        WriteFile(report);
    }

    /// <summary>Stops recording and leaves a final report behind.</summary>
    public static void Finish(string reason)
    {
        if (finished)
            return;

        // The FINISH mark is added while finished is still false so it appears in the final
        // report.
        Mark($"FINISH:{reason}");
        // Flush anything queued off the main thread before the final report.
        if (IsMainThread())
            FlushPending();
        // finished is set only after the report, since Mark and Add drop everything once it is
        // true.
        Report($"finish:{reason}");
        finished = true;
        // Unhooks scene loads so no further scene marks or phase changes arrive.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    internal static void RecordFrame(double frameMs)
    {
        if (finished)
            return;

        // Checked before the hitch threshold, so the timeout fires even when every frame is fast.
        if (Time.realtimeSinceStartup > AutoFinishSeconds)
        {
            Finish("auto_timeout");
            return;
        }

        // Example: a 99.9 ms frame returns here; a 100 ms frame is counted.
        if (frameMs < HitchThresholdMs)
            return;

        hitchCount++;
        hitchTotalMs += frameMs;
        if (frameMs > worstHitchMs)
        {
            worstHitchMs = frameMs;
            worstHitchPhase = currentPhase;
        }

        // Each phase gets its own hitch bucket, so the aggregates show which area produced the
        // most hitch time.
        Add($"hitch@{currentPhase}", frameMs);
        if (hitchCount <= MaxHitchLogs)
            Emit($"HITCH {frameMs:F0}ms frame={Time.frameCount} phase={currentPhase}");
    }

    private static bool IsMainThread()
    {
        return Thread.CurrentThread.ManagedThreadId == mainThreadId;
    }

    private static string BuildReport(string reason)
    {
        // Header example: "===== BootTrace report (finish:auto_timeout) at 300012ms, launch#1
        // FIRST LAUNCH =====".
        var sb = new System.Text.StringBuilder(4096);
        var now = NowMs;
        sb.Append($"===== BootTrace report ({reason}) at {now:F0}ms, launch#{launchCount}")
          .Append(IsFirstLaunch ? " FIRST LAUNCH" : string.Empty)
          .Append(" =====\n");

        List<Entry> entries;
        List<KeyValuePair<string, Bucket>> buckets;
        lock (Gate)
        {
            // Copies the lists so sorting and formatting run without holding Gate; the Bucket
            // objects themselves are still shared references.
            entries = new List<Entry>(Entries);
            buckets = new List<KeyValuePair<string, Bucket>>(Buckets);
        }

        foreach (var entry in entries)
            sb.Append('+').Append(entry.AtMs.ToString("F0").PadLeft(8)).Append("ms (Δ")
              .Append(entry.DeltaMs.ToString("F0").PadLeft(7)).Append(") f")
              .Append(entry.Frame.ToString().PadRight(5)).Append(' ').Append(entry.Text).Append('\n');

        sb.Append("----- Largest gaps between marks (time spent BEFORE the mark) -----\n");
        // Sorted descending by delta and cut to the top 12; each delta is the time elapsed before
        // that mark, not after.
        var topGaps = new List<Entry>(entries);
        topGaps.Sort((a, b) => b.DeltaMs.CompareTo(a.DeltaMs));
        for (var i = 0; i < topGaps.Count && i < 12; i++)
            sb.Append(topGaps[i].DeltaMs.ToString("F0").PadLeft(7)).Append("ms before ")
              .Append(topGaps[i].Text).Append('\n');

        if (buckets.Count > 0)
        {
            sb.Append("----- Aggregates (count / total / max) -----\n");
            // Buckets are listed by total time, largest first.
            buckets.Sort((a, b) => b.Value.TotalMs.CompareTo(a.Value.TotalMs));
            foreach (var pair in buckets)
            {
                sb.Append(pair.Key).Append(": n=").Append(pair.Value.Count)
                  .Append(" total=").Append(pair.Value.TotalMs.ToString("F0"))
                  .Append(" max=").Append(pair.Value.MaxMs.ToString("F0"));
                if (!string.IsNullOrEmpty(pair.Value.MaxLabel))
                    sb.Append(" (").Append(pair.Value.MaxLabel).Append(')');
                sb.Append('\n');
            }
        }

        // Summary line of all hitches, including those beyond the 60 printed individually.
        sb.Append("----- Hitches (>").Append(HitchThresholdMs.ToString("F0")).Append("ms frames) -----\n")
          .Append("count=").Append(hitchCount).Append(" total=").Append(hitchTotalMs.ToString("F0"))
          .Append("ms").Append(" worst=").Append(worstHitchMs.ToString("F0")).Append("ms@")
          .Append(worstHitchPhase ?? "-").Append('\n');

        sb.Append("===== end BootTrace =====");
        return sb.ToString();
    }

    private static void WriteFile(string text)
    {
        try
        {
            var dir = Path.Combine(Application.persistentDataPath, TraceDir);
            // Creates the folder on demand under persistentDataPath.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "last.txt"), text);
            // On a first launch every report also overwrites first_launch.txt, so it ends with the
            // last report of that launch.
            if (IsFirstLaunch)
                File.WriteAllText(Path.Combine(dir, "first_launch.txt"), text);
        }
        catch (Exception e)
        {
            // Write failures are only logged; the report was already printed line by line.
            Emit($"report write failed: {e.Message}");
        }
    }

    /// <summary>
    /// How old the process is at this point, i.e. the native boot cost
    /// before the first scene.
    /// </summary>
    private static string ProcessAgeDetail()
    {
        try
        {
            // Wall-clock now minus the process start time; any exception, such as an unsupported
            // platform API, yields "n/a".
            var age = DateTime.Now - Process.GetCurrentProcess().StartTime;
            return $"process_age={age.TotalMilliseconds:F0}ms";
        }
        catch (Exception)
        {
            return "process_age=n/a";
        }
    }

    internal static void FlushPending()
    {
        // Runs on the caller's thread; it is called from the monitor's Update and from Finish on
        // the main thread.
        while (PendingLines.TryDequeue(out var line))
            EmitNow(line);
    }

    private static void Emit(string message)
    {
        // Off-main lines get an "(off-main)" suffix and wait in the queue until the next flush.
        if (!IsMainThread())
        {
            // Queue off-thread lines for the main-thread monitor.
            PendingLines.Enqueue(message + " (off-main)");
            return;
        }

        EmitNow(message);
    }

    private static void EmitNow(string message)
    {
        Console.WriteLine($"[{Tag}] {message}");
    }

    /// <summary>
    /// A class rather than a struct so the instance fetched by TryGetValue in Add can be updated
    /// without writing it back.
    /// </summary>
    private class Bucket
    {
        public int Count;
        public double TotalMs;
        public double MaxMs;
        public string MaxLabel;
    }

    /// <summary>
    /// Disposing it twice adds two marks, both measured from the same start.
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        private readonly string name;
        private readonly string detail;
        private readonly double startMs;

        public Scope(string name, string detail)
        {
            this.name = name;
            this.detail = detail;
            startMs = NowMs;
        }

        public void Dispose()
        {
            var took = NowMs - startMs;
            Mark(name, string.IsNullOrEmpty(detail) ? $"took={took:F0}ms" : $"took={took:F0}ms {detail}");
        }
    }

    /// <summary>
    /// Stop can be called repeatedly; each call adds a mark and returns time since the same start.
    /// ElapsedMs reads the time without marking.
    /// </summary>
    public readonly struct Timer
    {
        private readonly string name;
        private readonly double startMs;

        public Timer(string name, double startMs)
        {
            this.name = name;
            this.startMs = startMs;
        }

        public double ElapsedMs => NowMs - startMs;

        public double Stop(string detail = null)
        {
            var took = NowMs - startMs;
            Mark(name, string.IsNullOrEmpty(detail) ? $"took={took:F0}ms" : $"took={took:F0}ms {detail}");
            return took;
        }
    }

    private struct Entry
    {
        public double AtMs;
        public double DeltaMs;
        public int Frame;
        public string Text;
    }
}

/// <summary>Main-thread tick that drains cross-thread logs and records hitches.</summary>
public sealed class BootTraceMonitor : MonoBehaviour
{
    /// <summary>
    /// Measures wall time between consecutive Update calls, which is the frame time passed to
    /// RecordFrame.
    /// </summary>
    private readonly Stopwatch frameClock = new Stopwatch();

    private void Start()
    {
        frameClock.Restart();
    }

    private void Update()
    {
        // Read then restart, so each value covers exactly one frame; the first Update measures
        // from Start.
        var frameMs = frameClock.Elapsed.TotalMilliseconds;
        frameClock.Restart();

        // Flushing first prints lines queued by an off-thread Finish before the monitor destroys
        // itself below.
        BootTrace.FlushPending();
        BootTrace.RecordFrame(frameMs);

        if (BootTrace.IsFinished)
            Destroy(gameObject);
    }
}
