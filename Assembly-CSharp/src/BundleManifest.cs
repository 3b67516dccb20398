/*
 * A serializable model of a bundle manifest: build metadata plus named bundle entries with a hash
 * and size.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Bundle 清单的反序列化模型。
/// </summary>
[Serializable]
public class BundleManifest
{
    public long buildTime;
    public string env;
    public string platform;
    public string targetAppVersion;
    public string minAppVersion;
    public List<BundleEntry> bundles = new List<BundleEntry>();

    [Serializable]
    public class BundleEntry
    {
        public string name;
        public string hash;
        public long size;
    }

    /// <summary>
    /// Linear, case-sensitive search by name. It returns the first match, or null when none
    /// matches.
    /// </summary>
    public BundleEntry Find(string bundleName)
    {
        for (int i = 0; i < bundles.Count; i++)
        {
            if (bundles[i].name == bundleName) return bundles[i];
        }
        return null;
    }
}
