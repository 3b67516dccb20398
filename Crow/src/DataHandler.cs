using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Small text records kept on the device, one file per key: persistentDataPath/&lt;key&gt;.txt.
/// </summary>
public static class DataHandler
{
    public static bool HasData(string key)
    {
        return File.Exists(GetPath(key));
    }

    /// <summary>
    /// Replaces the record. The text goes to a temporary file first, so a crash mid-write never
    /// leaves a half-written record.
    /// </summary>
    public static void SaveData(string content, string key)
    {
        string path = GetPath(key);
        string temp = path + ".tmp";
        File.WriteAllText(temp, content ?? string.Empty);
        if (File.Exists(path))
            File.Replace(temp, path, null);
        else
            File.Move(temp, path);
    }

    /// <summary>
    /// Reads the record off the main thread and hands it to onLoaded on the main thread. A
    /// missing or unreadable record gives an empty string.
    /// </summary>
    public static IEnumerator LoadData(string key, Action<string> onLoaded)
    {
        // persistentDataPath may only be read on the main thread, so the path is built here.
        string path = GetPath(key);
        Task<string> read = Task.Run(() => File.Exists(path) ? File.ReadAllText(path) : string.Empty);
        yield return new WaitUntil(() => read.IsCompleted);
        onLoaded?.Invoke(read.Status == TaskStatus.RanToCompletion ? read.Result : string.Empty);
    }

    private static string GetPath(string key)
    {
        return Path.Combine(Application.persistentDataPath, key + ".txt");
    }
}
