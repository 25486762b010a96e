/*
 * Runs the launcher's quick pre-play check and its supporting reads: a size-capped log, signed
 * startup metadata, the game-root setting and news. FastCheck verifies startup.json against its
 * detached signature with the supplied RSA key, then checks recovery markers, the test manifest's
 * hash, the recorded installed version and each critical file named in that metadata. Every
 * outcome is logged as a key=value block before FastCheck returns counts or throws a CheckFailure
 * whose state State reads back.
 */
namespace LanvaVan {
    using System;
    using System.IO;
    using System.Text;
    using System.Reflection;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Web.Script.Serialization;
    using System.Security.Cryptography;
    using System.Drawing;
    using System.Windows.Forms;
    public static class LauncherState {
        public static void Log(string root, string value) {
            try {
                string log = Path.Combine(root, "logs");
                PatchCore.NoLinks(log);
                Directory.CreateDirectory(log);
                string file = Path.Combine(log, "launcher.log");
                PatchCore.NoLinks(file);
                byte[] bytes = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o") + " " + value + Environment.NewLine);
                // The lock orders writers within this process only; FileShare.ReadWrite lets other
                // handles stay open on the file.
                lock (typeof(LauncherState)) {
                    using (var stream = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) {
                        // Past 1 MiB the log is emptied, not rotated, and the new line is then
                        // appended at the end.
                        if (stream.Length > 1048576) stream.SetLength(0);
                        stream.Seek(0, SeekOrigin.End); stream.Write(bytes, 0, bytes.Length); stream.Flush();
                    }
                }
            } catch (IOException error) { LogFallback(root, value, error); }
            catch (UnauthorizedAccessException error) { LogFallback(root, value, error); }
        }
        /// <summary>
        /// Only IO and access failures reach here; the event text is wrapped in an IOException for
        /// ErrorDiagnostics, and a failure there is swallowed too.
        /// </summary>
        private static void LogFallback(string root, string value, Exception error) {
            try { ErrorDiagnostics.Write(root, "LAUNCHER_LOG_FAILURE", new IOException("Event=" + value, error)); }
            catch (Exception) { }
        }
        public static string PublicKey() {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("trusted-public-key.xml"))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
        public static StartupManifest VerifyStartupBytes(byte[] bytes, byte[] sig, string key) {
            // Sizes are capped before any crypto, and the signature is checked over the raw bytes
            // before they are deserialized.
            if (bytes == null || sig == null || bytes.Length > 65536 || sig.Length > 4096) throw new InvalidDataException("STARTUP_METADATA_SIZE");
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key);
                if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidDataException("STARTUP_SIGNATURE_REJECTED");
            }
            StartupManifest m = new JavaScriptSerializer().Deserialize<StartupManifest>(Encoding.UTF8.GetString(bytes));
            // Accepted metadata must name the private-test channel and list at most 12 critical
            // files. The list must include the launcher and a Client/Client.exe entry carrying
            // exactly the hash written here.
            if (m == null || m.Channel != "private-test" || m.Critical == null || m.Critical.Length > 12 || !m.Critical.Any(e => e.Path == "Client/Client.exe" && e.SHA256 == "6B50D4DE5A9A2C50C62C3302F498FBC6306C018058E2420F5C7F7521F5504ACC") || !m.Critical.Any(e => e.Path == "LanvaVan.exe")) throw new InvalidDataException("STARTUP_METADATA_REJECTED");
            return m;
        }
        public static StartupManifest ReadStartup(string root, string key) {
            string file = Path.Combine(root, "config", "startup.json");
            PatchCore.NoLinks(file); PatchCore.NoLinks(file + ".sig");
            return VerifyStartupBytes(File.ReadAllBytes(file), File.ReadAllBytes(file + ".sig"), key);
        }
        public static string GameRoot(string root) {
            string file = Path.Combine(root, "config", "game-root.txt");
            PatchCore.NoLinks(file);
            // Without game-root.txt the launcher root is the game root; a present file must hold
            // an absolute path, trimmed of whitespace.
            if (!File.Exists(file)) return Path.GetFullPath(root);
            string r = File.ReadAllText(file).Trim();
            if (!Path.IsPathRooted(r)) throw new InvalidDataException("GAME_ROOT_NOT_ABSOLUTE");
            PatchCore.NoLinks(r);
            return Path.GetFullPath(r);
        }
        /// <summary>
        /// Any exception other than a CheckFailure maps to UPDATE_AVAILABLE.
        /// </summary>
        public static string State(Exception ex) { CheckFailure f = ex as CheckFailure; return f == null ? "UPDATE_AVAILABLE" : f.State; }
        public static FastResult FastCheck(string root, TestConfig c, string key) {
            var sw = Stopwatch.StartNew(); var reasons = new List<string>(); var failed = new List<string>(); string game = GameRoot(root); string manifestPath = Path.Combine(root, "manifest.test.json"); string installedPath = Path.Combine(game, ".patch", "installed-version.txt");
            string state = "READY_TO_PLAY"; string expected = "UNKNOWN"; string installed = File.Exists(installedPath) ? File.ReadAllText(installedPath).Trim() : "UNRECORDED"; StartupManifest startup = null; long bytes = 0; int verified = 0;
            // Metadata failure, missing game directory and recovery markers overwrite state in
            // that order, so a missing Client folder plus journal.json gives REPAIR_REQUIRED;
            // later checks only replace READY_TO_PLAY.
            try { TestChannel.ValidateConfig(c); startup = ReadStartup(root, key); expected = startup.Version; } catch (Exception error) { state = "UPDATE_AVAILABLE"; reasons.Add("STARTUP_METADATA: " + error.Message); }
            if (!Directory.Exists(Path.Combine(game, "Client"))) { state = "GAME_NOT_INSTALLED"; reasons.Add("GAME_DIRECTORY_MISSING"); }
            foreach (string marker in new[] { "journal.json", "test-metadata.json", "launcher-update.json" }) if (File.Exists(Path.Combine(game, ".patch", marker))) { state = "REPAIR_REQUIRED"; reasons.Add("RECOVERY_REQUIRED: " + marker); }
            if (startup != null) {
                PatchCore.NoLinks(manifestPath); PatchCore.NoLinks(installedPath);
                // The manifest passes only at 64 MiB or less with its hash matching both the
                // config's MANIFEST_SHA256 and the startup metadata.
                if (!File.Exists(manifestPath)) { reasons.Add("MANIFEST_MISSING"); if (state == "READY_TO_PLAY") state = "UPDATE_AVAILABLE"; }
                else if (new FileInfo(manifestPath).Length > 67108864L || startup.ManifestSHA256 != c.MANIFEST_SHA256 || PatchCore.Hash(manifestPath) != startup.ManifestSHA256) { reasons.Add("MANIFEST_IDENTITY_CHANGED"); if (state == "READY_TO_PLAY") state = "UPDATE_AVAILABLE"; }
                else { bytes += new FileInfo(manifestPath).Length; verified++; }
                if (installed != "UNRECORDED" && installed != expected) { reasons.Add("INSTALLED_VERSION_MISMATCH"); if (state == "READY_TO_PLAY") state = "UPDATE_AVAILABLE"; }
                // The launcher resolves under the launcher root, others under the game root via
                // SafePath. Size is compared before hashing, and verified and bytes count every
                // hashed file, matched or not. The first failure sets UPDATE_AVAILABLE for the
                // launcher, REPAIR_REQUIRED otherwise.
                foreach (CriticalFile f in startup.Critical) { string file = f.Path == "LanvaVan.exe" ? Path.Combine(root, f.Path) : PatchCore.SafePath(game, f.Path); PatchCore.NoLinks(file); bool ok = File.Exists(file) && new FileInfo(file).Length == f.Size; if (ok) { ok = PatchCore.Hash(file) == f.SHA256; verified++; bytes += f.Size; } if (!ok) { failed.Add(f.Path); reasons.Add("CRITICAL_FILE_MISSING_OR_CHANGED: " + f.Path); if (state == "READY_TO_PLAY") state = f.Path == "LanvaVan.exe" ? "UPDATE_AVAILABLE" : "REPAIR_REQUIRED"; } }
            }
            string packet = "LAUNCHER_PATH=" + Path.Combine(root, "LanvaVan.exe") + "\nGAME_ROOT=" + game + "\nCLIENT_EXE_PATH=" + Path.Combine(game, "Client", "Client.exe") + "\nMANIFEST_PATH=" + manifestPath + "\nINSTALLED_VERSION_PATH=" + installedPath + "\nEXPECTED_VERSION=" + expected + "\nINSTALLED_VERSION=" + installed + "\nFAST_CHECK_RESULT=" + state + "\nFAST_CHECK_FAILURE_REASON=" + string.Join("; ", reasons) + "\nFAILED_CRITICAL_FILES=" + string.Join(",", failed) + "\nCRITICAL_FILE_LIST=" + (startup == null ? "UNKNOWN" : string.Join(",", startup.Critical.Select(x=>x.Path))) + "\nFAST_CHECK_DURATION_MS=" + sw.ElapsedMilliseconds;
            // Logging precedes the throw so failed checks are recorded as well.
            Log(root, packet);
            if (reasons.Count > 0) throw new CheckFailure(state, string.Join("; ", reasons));
            return new FastResult { Manifest = startup, Milliseconds = sw.ElapsedMilliseconds, FilesHashed = verified, BytesHashed = bytes };
        }
        public static NewsItem[] News(string root) {
            string file = Path.Combine(root, "config", "news.json");
            PatchCore.NoLinks(file); if (!File.Exists(file)) return new NewsItem[0];
            if (new FileInfo(file).Length > 65536L) throw new InvalidDataException("NEWS_TOO_LARGE");
            // No file gives an empty array, over 64 KiB is rejected, a JSON null becomes empty,
            // and only the first 10 items are kept.
            return (new JavaScriptSerializer().Deserialize<NewsItem[]>(File.ReadAllText(file)) ?? new NewsItem[0]).Take(10).ToArray();
        }
    }
}
