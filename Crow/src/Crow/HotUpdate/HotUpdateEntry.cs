/*
 * Entry points for hot-updated code: one forwards boot chart preparation, and the other touches
 * the main-thread dispatcher instance and logs the version.
 */
using System;
using System.Collections;
using UnityEngine.Scripting;

namespace Crow.HotUpdate
{
  public static class HotUpdateEntry
  {
    public const string Version = "0.0.1";

    [Preserve]
    public static IEnumerator PrepareChartsForBoot(Action<string, float> progress, Action<bool> complete)
    {
      return FirebaseChartManager.PrepareChartsForBoot(progress, complete);
    }

    public static void Main()
    {
      _ = UnityMainThreadDispatcher.Instance;
      UnityEngine.Debug.Log($"[Crow.HotUpdate] Entry reached. Version = {Version}");
    }
  }
}
