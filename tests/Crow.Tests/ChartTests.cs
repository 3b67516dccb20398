/*
 * Tests the chart pack from its build through to its use at boot. BuildPack encodes the shipped
 * tables with one Const value changed, which gives each pack its own table hashes and generation.
 * ServeRemoteCurrent puts a pack's pointer and artifact into local folders and repoints the
 * chartdb and storage hosts there. ResolveAtBoot then runs the boot's chart step and reads by
 * reflection which generation it chose and from which source. The tests check the installed
 * current and rollback pointer files and restore hosts and static cache folders in finally blocks.
 * The last tests go directly to the codec: identity and hash checks, preparing a generation, and
 * per-table binary round trips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Crow.Tests
{
    /// <summary>The chart pack resolved, verified, installed and committed; the per-table binary codec.</summary>
    public class ChartTests
    {
        /// <summary>
        /// This project id goes into every pack built here and is passed to every load and decode,
        /// so identity checks pass only against it.
        /// </summary>
        const string Project = "your-firebase-project-id";
        static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        sealed class Pack
        {
            /// <summary>
            /// The encoded pack before compression; TryDecode is given these bytes.
            /// </summary>
            public byte[] Raw;
            /// <summary>
            /// The compressed bytes, which are what gets served and installed.
            /// </summary>
            public byte[] Artifact;
            public ChartPackLocalCache.Manifest Manifest;
        }

        sealed class Runner : MonoBehaviour
        {
        }

        /// <summary>
        /// Dots become underscores for use in paths, so an app version of "1.2.3" gives "1_2_3".
        /// </summary>
        static string VersionKey => Application.version.Replace('.', '_');

        /// <summary>
        /// Installs are split by env, platform, version key and schema fingerprint, so a schema
        /// change installs into a new folder.
        /// </summary>
        static string InstallDir => Path.Combine(Application.persistentDataPath, "ChartPack", "live", "ios", VersionKey,
            ChartBinaryCodec.SchemaFingerprint);

        /// <summary>The shipped pack's tables, decoded afresh (each call gives its own objects).</summary>
        static Dictionary<string, object> ShippedTables(out string generation)
        {
            string dir = Path.Combine(Application.streamingAssetsPath, "ChartPack", "live", "ios", VersionKey);
            // The load must match the shipped pack's env, project, platform, app version and
            // fingerprint, and a failure shows its error text.
            Assert.True(ChartPackLocalCache.TryLoadCurrent(dir, "live", Project, "ios", Application.version,
                ChartBinaryCodec.SchemaFingerprint, out var tables, out var metadata, out string error, null), error);
            generation = metadata.Generation;
            return tables;
        }

        /// <summary>The shipped tables with Const.TransactionTableLimitCount set, encoded as the ChartPack build step does.</summary>
        static Pack BuildPack(double transactionLimit, string appVersion = null)
        {
            // The tables are decoded afresh each time, so editing Const here leaves earlier packs'
            // tables untouched.
            var tables = ShippedTables(out _);
            ((Chart.ConstTable)tables["Const"]).rows.First(r => r.Const_Name == "TransactionTableLimitCount").Value = transactionLimit;
            appVersion = appVersion ?? Application.version;
            string fingerprint = ChartBinaryCodec.SchemaFingerprint;
            var tableMetadata = new Dictionary<string, ChartPackCodec.TableMetadata>(StringComparer.Ordinal);
            foreach (string name in ChartBinaryCodec.TableNames)
            {
                Assert.True(ChartBinaryCodec.TryEncodePayload(name, tables[name], out byte[] payload));
                // Each table's metadata carries the lowercase SHA-256 of its encoded payload.
                tableMetadata.Add(name, new ChartPackCodec.TableMetadata(Sha256Hex(payload), 0));
            }
            string generation = ChartPackCodec.ComputeGeneration("live", Project, "ios", appVersion, fingerprint, tableMetadata);
            var pack = new Pack();
            Assert.True(ChartPackCodec.TryEncode(tables,
                new ChartPackCodec.Metadata("live", Project, "ios", appVersion, fingerprint, generation, tableMetadata), out pack.Raw));
            Assert.True(ChartPackCodec.TryCompressDeterministic(pack.Raw, out pack.Artifact));
            // The manifest is what the remote pointer holds. The artifact name and storage path
            // come from the generation, and the size and sha256 are taken from the compressed
            // bytes.
            pack.Manifest = new ChartPackLocalCache.Manifest
            {
                env = "live", projectId = Project, platform = "ios", appVersion = appVersion, schemaFingerprint = fingerprint,
                generation = generation, artifact = generation + ".cpack.bytes", compressedSize = pack.Artifact.Length,
                sha256 = Sha256Hex(pack.Artifact),
                storagePath = "chart_pack/live/ios/" + VersionKey + "/" + fingerprint + "/" + generation + ".cpack.bytes",
            };
            return pack;
        }

        static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Serves the pack as the remote current release: the pointer on chartdb and the artifact in storage (bytes
        /// may differ from the pack's, to serve a damaged download). A null pack serves no pointer.
        /// </summary>
        static void ServeRemoteCurrent(string web, Pack pack, byte[] servedBytes = null)
        {
            // The pointer is deleted first so that a null pack leaves no pointer from an earlier
            // call.
            string pointer = Path.Combine(web, "db", "chartPack", "live", "releases", "ios", VersionKey, "current.json");
            Directory.CreateDirectory(Path.GetDirectoryName(pointer));
            File.Delete(pointer);
            // The hosts are repointed even for a null pack, so the boot looks in the test's
            // folders and finds nothing there.
            Settings.Hosts["chartdb.example"] = Path.Combine(web, "db");
            Settings.Hosts["firebasestorage.googleapis.com"] = Path.Combine(web, "storage");
            if (pack == null) return;
            File.WriteAllText(pointer, JsonConvert.SerializeObject(pack.Manifest));
            // The storage path is split on '/' and rebuilt under the bucket folder, so the served
            // file sits at the manifest's storagePath.
            string stored = Path.Combine(new[] { web, "storage", "your-storage-bucket" }.Concat(pack.Manifest.storagePath.Split('/')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(stored));
            // Substitute bytes are served under the manifest's good sha256, so the download fails
            // its check.
            File.WriteAllBytes(stored, servedBytes ?? pack.Artifact);
        }

        /// <summary>
        /// The chart manager keeps its cache folder in a static, made from the data folder of the first run in this
        /// process; it is cleared so each world installs into its own data folder, and cleared again afterwards.
        /// </summary>
        static void ForgetChartCacheFolder()
        {
            // Both static folder paths are set to null by reflection.
            typeof(FirebaseChartManager).GetField("chartPackCacheDirPath", Private).SetValue(null, null);
            typeof(FirebaseChartManager).GetField("cacheDirPath", Private).SetValue(null, null);
        }

        /// <summary>
        /// Hosts are removed first, so a host that had no mapping before the test is left without
        /// one.
        /// </summary>
        static void RestoreHosts(string chartdb, string storage)
        {
            Settings.Hosts.Remove("chartdb.example");
            Settings.Hosts.Remove("firebasestorage.googleapis.com");
            if (chartdb != null) Settings.Hosts["chartdb.example"] = chartdb;
            if (storage != null) Settings.Hosts["firebasestorage.googleapis.com"] = storage;
        }

        /// <summary>
        /// Gives null when the name has no mapping, and RestoreHosts takes that to mean the host
        /// should stay unmapped.
        /// </summary>
        static string Host(string name) => Settings.Hosts.TryGetValue(name, out string folder) ? folder : null;

        /// <summary>The boot's chart step (HotUpdateEntry.PrepareChartsForBoot); gives the generation it resolved and from where.</summary>
        static string ResolveAtBoot(out string source)
        {
            // This stays null until the boot step reports back, and the wait gives up after 30
            // seconds.
            bool? ok = null;
            var runner = new GameObject("runner").AddComponent<Runner>();
            runner.StartCoroutine(Crow.HotUpdate.HotUpdateEntry.PrepareChartsForBoot((phase, progress) => { }, result => ok = result));
            Game.RunUntil(() => ok.HasValue, 30);
            source = null;
            // On failure both the generation and the source come back null.
            if (ok != true) return null;
            // The private static bootChartPack holds what the boot chose. Its public fields source
            // and prepared are read by reflection.
            object result = typeof(FirebaseChartManager).GetField("bootChartPack", Private).GetValue(null);
            source = (string)result.GetType().GetField("source").GetValue(result);
            var prepared = (DataManager.PreparedChartGeneration)result.GetType().GetField("prepared").GetValue(result);
            return prepared.Generation;
        }

        static string InstalledGeneration(string pointerFile)
        {
            // Gives null when the pointer file, either current.manifest.json or
            // rollback.manifest.json, is missing from the install folder.
            string path = Path.Combine(InstallDir, pointerFile);
            return File.Exists(path) ? JsonConvert.DeserializeObject<ChartPackLocalCache.Manifest>(File.ReadAllText(path)).generation : null;
        }

        [Fact]
        public void Charts_ARemoteReleaseIsDownloadedVerifiedInstalledAndCommittedAtTheStart()
        {
            Game.NewWorld();
            string chartdb = Host("chartdb.example"), storage = Host("firebasestorage.googleapis.com");
            string web = Path.Combine(Path.GetTempPath(), "crow-tests", Guid.NewGuid().ToString("N"));
            try
            {
                // The pack is served before the start and the static cache folders are cleared, so
                // the start installs into this world's data folder.
                Pack remote = BuildPack(7);
                ServeRemoteCurrent(web, remote);
                ForgetChartCacheFolder();

                Game.StartToTitle();

                DataManager data = Singleton<DataManager>.Instance;
                Assert.Equal(remote.Manifest.generation, data.ActiveChartGeneration);
                // The value 7 in the served pack shows up both in DataManager and in
                // BackendManager.
                Assert.Equal(7, data.GetConstValue("TransactionTableLimitCount"));
                Assert.Equal(7, Singleton<BackendManager>.Instance.transactionTableLimitCount);
                Assert.Equal(remote.Manifest.generation, InstalledGeneration("current.manifest.json"));
                // The installed artifact must match the served compressed bytes byte for byte.
                Assert.Equal(remote.Artifact, File.ReadAllBytes(Path.Combine(InstallDir, remote.Manifest.artifact)));
            }
            finally
            {
                // Restoring in finally means a failed assertion does not leave the test folders
                // mapped for other tests.
                RestoreHosts(chartdb, storage);
                ForgetChartCacheFolder();
            }
        }

        [Fact]
        public void ChartPack_EachInstallKeepsThePreviousAsRollbackWhichServesWhenTheCurrentBreaks()
        {
            Game.NewWorld();
            string chartdb = Host("chartdb.example"), storage = Host("firebasestorage.googleapis.com");
            string web = Path.Combine(Path.GetTempPath(), "crow-tests", Guid.NewGuid().ToString("N"));
            try
            {
                ForgetChartCacheFolder();
                // The three limits give three distinct generations.
                Pack first = BuildPack(7), second = BuildPack(8), third = BuildPack(9);

                ServeRemoteCurrent(web, first);
                Assert.Equal(first.Manifest.generation, ResolveAtBoot(out string source));
                Assert.Equal("remote-current", source);
                ServeRemoteCurrent(web, second);
                Assert.Equal(second.Manifest.generation, ResolveAtBoot(out source));
                Assert.Equal(second.Manifest.generation, InstalledGeneration("current.manifest.json"));
                // Installing the second pack moves the first into rollback.
                Assert.Equal(first.Manifest.generation, InstalledGeneration("rollback.manifest.json"));

                // A release for another app version is refused at its pointer; the installed current serves.
                ServeRemoteCurrent(web, BuildPack(9, "1.0.1"));
                Assert.Equal(second.Manifest.generation, ResolveAtBoot(out source));
                Assert.Equal("last-known-good", source);

                // A release whose download has one flipped byte is refused, the damaged installed current too:
                // the rollback install is what the boot uses, and nothing new is installed.
                byte[] damaged = (byte[])third.Artifact.Clone();
                damaged[damaged.Length / 2] ^= 0x01;
                ServeRemoteCurrent(web, third, damaged);
                string installed = Path.Combine(InstallDir, second.Manifest.artifact);
                byte[] bytes = File.ReadAllBytes(installed);
                // The installed second artifact gets the same middle-byte flip as the served third
                // one.
                bytes[bytes.Length / 2] ^= 0x01;
                File.WriteAllBytes(installed, bytes);
                Assert.Equal(first.Manifest.generation, ResolveAtBoot(out source));
                Assert.Equal("rollback", source);
                Assert.Equal(second.Manifest.generation, InstalledGeneration("current.manifest.json"));
                // The current pointer still names the second pack, although its artifact is
                // damaged, and the refused download leaves no file in the install folder.
                Assert.False(File.Exists(Path.Combine(InstallDir, third.Manifest.artifact)));

                // With no pointer and no usable install, the shipped pack is used.
                ServeRemoteCurrent(web, null);
                // Both installs are deleted, and with no pointer served the boot has only the
                // shipped pack left.
                Directory.Delete(InstallDir, true);
                ShippedTables(out string shipped);
                Assert.Equal(shipped, ResolveAtBoot(out source));
                Assert.Equal("embedded-current", source);
            }
            finally
            {
                RestoreHosts(chartdb, storage);
                ForgetChartCacheFolder();
            }
        }

        [Fact]
        public void ChartPack_AFlippedByteOrAnotherIdentityIsRefused()
        {
            Game.NewWorld();
            Pack pack = BuildPack(7);
            string fp = ChartBinaryCodec.SchemaFingerprint, version = Application.version;
            Func<byte[], string, string, string, string, bool> decodes = (raw, env, project, platform, appVersion) =>
                ChartPackCodec.TryDecode(raw, env, project, platform, appVersion, fp, out _, out _);
            Assert.True(decodes(pack.Raw, "live", Project, "ios", version));
            Assert.False(decodes(pack.Raw, "dev", Project, "ios", version));
            Assert.False(decodes(pack.Raw, "live", "other-project", "ios", version));
            Assert.False(decodes(pack.Raw, "live", Project, "android", version));
            Assert.False(decodes(pack.Raw, "live", Project, "ios", "1.0.1"));
            // Only the schema fingerprint differs from the pack here, and that is enough to refuse
            // it.
            Assert.False(ChartPackCodec.TryDecode(pack.Raw, "live", Project, "ios", version, "v1-other", out _, out _));

            // A flipped payload byte fails the pack's trailing SHA-256, and with the trailer made to match, the table's own.
            byte[] flipped = (byte[])pack.Raw.Clone();
            flipped[flipped.Length / 2] ^= 0x01;
            Assert.False(decodes(flipped, "live", Project, "ios", version));
            using (var sha = SHA256.Create())
                Buffer.BlockCopy(sha.ComputeHash(flipped, 0, flipped.Length - 32), 0, flipped, flipped.Length - 32, 32);
            Assert.False(decodes(flipped, "live", Project, "ios", version));
        }

        [Fact]
        public void ChartGeneration_NeedsEveryTableUniqueKeysAndBothPassKinds()
        {
            Game.NewWorld();
            // The full shipped set prepares, and its table count equals the number of names in
            // TableNames.
            Assert.True(DataManager.TryPrepareChartGeneration(ShippedTables(out string generation), generation, out var prepared, out string error), error);
            Assert.Equal(ChartBinaryCodec.TableNames.Count, prepared.TableCount);

            var tables = ShippedTables(out _);
            tables.Remove("ForbiddenWord");
            Assert.False(DataManager.TryPrepareChartGeneration(tables, generation, out prepared, out error));
            // A set missing a table fails, and prepared comes back null.
            Assert.Null(prepared);

            tables = ShippedTables(out _);
            var stages = (Chart.StageTable)tables["Stage"];
            // The first row is appended again, so its Idx now occurs twice and the error names
            // "Stage.Idx".
            stages.rows = stages.rows.Concat(new[] { stages.rows[0] }).ToArray();
            Assert.False(DataManager.TryPrepareChartGeneration(tables, generation, out _, out error));
            Assert.Contains("Stage.Idx", error);

            tables = ShippedTables(out _);
            var pass = (Chart.PassTable)tables["Pass"];
            // All Monster pass rows are removed, which leaves only the other kind, and the error
            // asks for both Access and Monster.
            pass.rows = pass.rows.Where(r => r.Pass_Type != Chart.PassType.Monster).ToArray();
            Assert.False(DataManager.TryPrepareChartGeneration(tables, generation, out _, out error));
            Assert.Contains("Access and Monster", error);
        }

        [Fact]
        public void ChartBinary_EveryTableRoundTripsAndADamagedCacheFileIsRejected()
        {
            // NewWorld returns this world's data folder, which holds the cache file written below.
            string data = Game.NewWorld();
            var tables = ShippedTables(out _);
            foreach (string name in ChartBinaryCodec.TableNames)
            {
                Assert.True(ChartBinaryCodec.TryEncodePayload(name, tables[name], out byte[] payload), name);
                Assert.True(ChartBinaryCodec.TryDecodePayload(name, payload, out object decoded), name);
                Assert.True(ChartBinaryCodec.TryEncodePayload(name, decoded, out byte[] again), name);
                // Encoding, decoding and encoding again gives the same bytes, so no field is lost
                // or reordered.
                Assert.Equal(payload, again);
                // A single extra trailing byte is rejected, so a decode must use up the payload
                // exactly.
                Assert.False(ChartBinaryCodec.TryDecodePayload(name, payload.Concat(new byte[] { 0 }).ToArray(), out _), name);
            }
            // A name that is not a known table is refused, even with valid table data.
            Assert.False(ChartBinaryCodec.TryEncodePayload("NoSuchTable", tables["Const"], out _));

            string path = Path.Combine(data, "Const.bin");
            Assert.True(ChartBinaryCodec.TryWriteTable(path, "Const", "hash-1", tables["Const"]));
            Assert.True(ChartBinaryCodec.TryReadTable(path, "Const", "hash-1", out object read));
            Assert.Equal(((Chart.ConstTable)tables["Const"]).rows.Select(r => r.Value), ((Chart.ConstTable)read).rows.Select(r => r.Value));
            // The file is written under "hash-1", so reading it with any other hash fails.
            Assert.False(ChartBinaryCodec.TryReadTable(path, "Const", "hash-2", out _));
            byte[] file = File.ReadAllBytes(path);
            // Flipping one byte near the end of the file makes the read fail even with the right
            // hash.
            file[file.Length - 12] ^= 0x01;
            File.WriteAllBytes(path, file);
            Assert.False(ChartBinaryCodec.TryReadTable(path, "Const", "hash-1", out _));
        }
    }
}
