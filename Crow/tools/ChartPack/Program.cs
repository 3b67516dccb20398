using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ChartPack
{
    /// <summary>
    /// Build step: ChartPack &lt;chartsDir&gt; &lt;outDir&gt;.
    /// Reads one JSON file per chart table (chartsDir/&lt;Table&gt;.json, rows of {"S": "..."} cells as
    /// DataManager.DeserializeChartData reads them), checks the set with DataManager.TryPrepareChartGeneration,
    /// encodes it with ChartPackCodec and writes the artifact and its manifest where the boot and the Title
    /// CHART step look for the embedded pack: &lt;streamingAssetsPath&gt;/ChartPack/live/ios/&lt;version key&gt;/.
    /// The app version and the StreamingAssets folder come from the player settings of outDir
    /// (outDir/unityplayer.json, defaults when absent), the same settings the player runs with.
    /// The written pack is then loaded back through ChartPackLocalCache and prepared again.
    /// </summary>
    internal static class Program
    {
        private const string Env = "live";
        private const string ProjectId = "your-firebase-project-id";
        private const string Platform = "ios";

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ChartPack <chartsDir> <outDir>");
                return 2;
            }
            try
            {
                return Run(Path.GetFullPath(args[0]), Path.GetFullPath(args[1]));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("ChartPack: " + exception.Message);
                return 1;
            }
        }

        private static int Run(string chartsDir, string outDir)
        {
            Environment.SetEnvironmentVariable("UNITY_PLAYER_SETTINGS", Path.Combine(outDir, "unityplayer.json"));
            string appVersion = Application.version;
            if (!ChartPackLocalCache.TryGetVersionKey(appVersion, out string versionKey))
                return Fail("app version " + appVersion + " has no version key");

            var tables = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (string name in ChartBinaryCodec.TableNames)
            {
                string json = File.ReadAllText(Path.Combine(chartsDir, name + ".json"));
                object table = DataManager.DeserializeChartData(name, json);
                CheckCells(name, table, json);
                tables.Add(name, table);
            }
            // Orders the progression rows in place, so the pack holds them as the game uses them.
            if (!DataManager.TryPrepareChartGeneration(tables, "build", out _, out string error))
                return Fail(error);

            var tableMetadata = new Dictionary<string, ChartPackCodec.TableMetadata>(StringComparer.Ordinal);
            int rowTotal = 0;
            foreach (string name in ChartBinaryCodec.TableNames)
            {
                if (!ChartBinaryCodec.TryEncodePayload(name, tables[name], out byte[] payload))
                    return Fail(name + " does not encode");
                int rowCount = Rows(tables[name]).Length;
                rowTotal += rowCount;
                tableMetadata.Add(name, new ChartPackCodec.TableMetadata(Sha256Hex(payload), rowCount));
            }
            string fingerprint = ChartBinaryCodec.SchemaFingerprint;
            string generation = ChartPackCodec.ComputeGeneration(Env, ProjectId, Platform, appVersion, fingerprint, tableMetadata);
            var metadata = new ChartPackCodec.Metadata(Env, ProjectId, Platform, appVersion, fingerprint, generation, tableMetadata);
            if (!ChartPackCodec.TryEncode(tables, metadata, out byte[] pack) ||
                !ChartPackCodec.TryCompressDeterministic(pack, out byte[] artifact))
                return Fail("pack does not encode");

            string dir = Path.Combine(Application.streamingAssetsPath, "ChartPack", Env, Platform, versionKey);
            Directory.CreateDirectory(dir);
            var manifest = new ChartPackLocalCache.Manifest
            {
                env = Env,
                projectId = ProjectId,
                platform = Platform,
                appVersion = appVersion,
                schemaFingerprint = fingerprint,
                generation = generation,
                artifact = generation + ChartPackLocalCache.ArtifactExtension,
                compressedSize = artifact.Length,
                sha256 = Sha256Hex(artifact),
                storagePath = "chart_pack/" + Env + "/" + Platform + "/" + versionKey + "/" + fingerprint + "/" +
                    generation + ChartPackLocalCache.ArtifactExtension
            };
            foreach (string old in Directory.GetFiles(dir, "*" + ChartPackLocalCache.ArtifactExtension))
                File.Delete(old);
            File.WriteAllBytes(Path.Combine(dir, manifest.artifact), artifact);
            File.WriteAllText(Path.Combine(dir, ChartPackLocalCache.CurrentManifestFileName),
                JsonConvert.SerializeObject(manifest, Formatting.Indented));

            // The same checks the game runs on an embedded or installed pack.
            if (!ChartPackLocalCache.TryLoadCurrent(dir, Env, ProjectId, Platform, appVersion, fingerprint,
                    out Dictionary<string, object> loaded, out ChartPackCodec.Metadata loadedMetadata, out error, null, generation) ||
                !DataManager.TryPrepareChartGeneration(loaded, loadedMetadata.Generation, out _, out error))
                return Fail("written pack does not load: " + error);

            Console.WriteLine("ChartPack: " + tables.Count + " tables, " + rowTotal + " rows, app " + appVersion +
                ", generation " + generation.Substring(0, 12) + ", " + artifact.Length + " bytes -> " + dir);
            return 0;
        }

        /// <summary>
        /// Json.NET skips unknown columns and the enum reader logs unknown names as the default value, so
        /// both are caught here: every column must be a field of the row type and every enum cell a name.
        /// </summary>
        private static void CheckCells(string name, object table, string json)
        {
            if (table == null)
                throw new InvalidDataException(name + " is not a chart table");
            Type rowType = Rows(table).GetType().GetElementType();
            foreach (JObject row in JObject.Parse(json)["rows"])
            {
                foreach (JProperty cell in row.Properties())
                {
                    FieldInfo field = rowType.GetField(cell.Name);
                    if (field == null)
                        throw new InvalidDataException(name + ": unknown column " + cell.Name);
                    Type enumType = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType;
                    string text = (string)cell.Value["S"];
                    if (!enumType.IsEnum || string.IsNullOrEmpty(text))
                        continue;
                    foreach (string value in text.Split(','))
                    {
                        if (Array.IndexOf(Enum.GetNames(enumType), value.Trim()) < 0)
                            throw new InvalidDataException(name + "." + cell.Name + ": " + value + " is not a " + enumType.Name);
                    }
                }
            }
        }

        private static Array Rows(object table)
        {
            return (Array)table.GetType().GetField("rows").GetValue(table);
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("ChartPack: " + message);
            return 1;
        }
    }
}
