using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
using System.Text; using System.Threading;
namespace LanvaVan {
    public sealed class CheckFailure : IOException { public readonly string State; public CheckFailure(string state,string detail):base(detail){State=state;} }
    public sealed class CriticalFile { public string Path, SHA256; public long Size; }
    public sealed class StartupManifest { public string Channel, Version, ManifestSHA256, PublicBaseUrl; public CriticalFile[] Critical; }
    public sealed class FastResult { public StartupManifest Manifest; public long Milliseconds; public int FilesHashed; public long BytesHashed; }
    public sealed class NewsItem { public string Title,Date,Body,Image,Link; }
    public sealed class Manifest { public string VERSION, NOTES; public Entry[] FILES; }
    /// <summary>
    /// One manifest file: its path under the root, upper- or lower-case hex SHA-256, exact size and,
    /// for the production download, its https address.
    /// </summary>
    public sealed class Entry { public string PATH, SHA256, URL; public long SIZE; }
    /// <summary>
    /// Path rules, hashing, signed manifests and the journaled replacement of game files shared by
    /// both channels.
    /// </summary>
    public static class PatchCore {
        /// <summary>
        /// Refuses a path that is a link or lies under one. A path that does not exist is no error.
        /// </summary>
        public static void NoLinks(string path) { for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("LINK_REJECTED"); }
        public static string SafePath(string root, string relative) {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) throw new InvalidDataException("UNSAFE_PATH");
            string top = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, full = Path.GetFullPath(Path.Combine(top, relative));
            if (!full.StartsWith(top, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("UNSAFE_PATH");
            NoLinks(full); return full;
        }
        public static string Hash(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
        public static bool Matches(string root, Entry entry) { string path = SafePath(root, entry.PATH); return File.Exists(path) && new FileInfo(path).Length == entry.SIZE && Hash(path).Equals(entry.SHA256, StringComparison.OrdinalIgnoreCase); }
        public static bool ClientRunning() { var found = Process.GetProcessesByName("Client"); foreach (var p in found) p.Dispose(); return found.Length > 0; }
        /// <summary>
        /// The signature covers the raw bytes and is checked before any parsing.
        /// </summary>
        public static Manifest Verify(byte[] raw, byte[] signature, string publicKeyXml) {
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKeyXml); if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("MANIFEST_SIGNATURE_REJECTED"); }
            return Read(raw);
        }
        internal static Manifest Read(byte[] raw) { var m = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Manifest>(Encoding.UTF8.GetString(raw)); if (m == null || m.FILES == null) throw new InvalidDataException("MANIFEST_REJECTED"); return m; }
        /// <summary>
        /// SIZE is the exact size, so HttpsPatchTransport refuses a short or a long download.
        /// </summary>
        public static void Download(Entry entry, string stagePath) { new HttpsPatchTransport().Save(new Uri(entry.URL), stagePath, entry.SIZE, CancellationToken.None); }
        public static int Apply(string root, Manifest manifest, Action<Entry, string> download, Func<bool> clientRunning, Action<int, int> progress, Action<int> commit) {
            // Every entry is checked before anything is fetched: a safe path listed once, a SHA-256
            // of 64 hex digits and a size that is not negative.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in manifest.FILES) if (e == null || !Regex.IsMatch(e.SHA256 ?? "", "\\A[A-Fa-f0-9]{64}\\z") || e.SIZE < 0 || !seen.Add(SafePath(root, e.PATH))) throw new InvalidDataException("MANIFEST_ENTRY_REJECTED");
            return ApplyValidated(root, manifest, download, clientRunning, progress, commit);
        }
        /// <summary>
        /// Stages every file that does not match under root/.patch and checks it, then writes the
        /// journal and moves the staged files into place, keeping the old ones until all are in.
        /// A failure while staging leaves the install as it was; a failure after the journal is
        /// written leaves it for Recover. Returns how many files were replaced.
        /// </summary>
        public static int ApplyValidated(string root, Manifest manifest, Action<Entry, string> download, Func<bool> clientRunning, Action<int, int> progress, Action<int> commit) {
            if (clientRunning()) throw new InvalidOperationException("CLIENT_RUNNING");
            Recover(root, clientRunning);
            string patch = Path.Combine(root, ".patch"), journal = Path.Combine(patch, "journal.json"); NoLinks(patch); Directory.CreateDirectory(patch);
            // Stage files and old copies that no journal names are left from an earlier run.
            foreach (string stale in Directory.GetFiles(patch, "*.stage").Concat(Directory.GetFiles(patch, "*.old"))) File.Delete(stale);
            var work = new List<Entry>(); int finished = 0;
            try {
                foreach (var e in manifest.FILES) {
                    if (!Matches(root, e)) { string stage = Path.Combine(patch, work.Count + ".stage"); work.Add(e); download(e, stage); if (new FileInfo(stage).Length != e.SIZE || !Hash(stage).Equals(e.SHA256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PATCH_HASH_REJECTED"); }
                    progress(++finished, manifest.FILES.Length);
                }
                if (clientRunning()) throw new InvalidOperationException("CLIENT_RUNNING");
            } catch { for (int i = 0; i < work.Count; i++) File.Delete(Path.Combine(patch, i + ".stage")); throw; }
            File.WriteAllText(journal, new JavaScriptSerializer().Serialize(work));
            for (int i = 0; i < work.Count; i++) {
                if (commit != null) commit(i);
                string target = SafePath(root, work[i].PATH), old = Path.Combine(patch, i + ".old"); Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target)) File.Move(target, old);
                File.Move(Path.Combine(patch, i + ".stage"), target);
            }
            File.Delete(journal);
            for (int i = 0; i < work.Count; i++) File.Delete(Path.Combine(patch, i + ".old"));
            return work.Count;
        }
        /// <summary>
        /// Puts back what an unfinished ApplyValidated replaced. Each journal entry is still staged
        /// (nothing to undo), moved aside (its old copy goes back) or placed with no old copy (it
        /// was new, so it is removed).
        /// </summary>
        public static void Recover(string root, Func<bool> clientRunning) {
            string patch = Path.Combine(root, ".patch"), journal = Path.Combine(patch, "journal.json"); NoLinks(journal);
            if (!File.Exists(journal) || clientRunning()) return;
            var work = new JavaScriptSerializer().Deserialize<Entry[]>(File.ReadAllText(journal)) ?? new Entry[0];
            for (int i = 0; i < work.Length; i++) {
                string target = SafePath(root, work[i].PATH), old = Path.Combine(patch, i + ".old"), stage = Path.Combine(patch, i + ".stage");
                if (File.Exists(old)) { File.Delete(target); File.Move(old, target); } else if (!File.Exists(stage) && File.Exists(target)) File.Delete(target);
                File.Delete(stage);
            }
            File.Delete(journal);
        }
        public static ProcessStartInfo LaunchContract(string root, Manifest manifest) { if (!manifest.FILES.Any(e => e.PATH == "Client/Client.exe")) throw new InvalidDataException("CLIENT_MANIFEST_ENTRY_REQUIRED"); return Client(root, ""); }
        internal static ProcessStartInfo Client(string root, string arguments) { string exe = SafePath(root, "Client/Client.exe"); return new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) }; }
    }
    public sealed class RuntimeProfile {
        private readonly TestConfig config;
        public string Mode { get { return config.MODE; } }
        public string Host { get { return config.HOST; } }
        public int LoginPort { get { return config.LOGIN_PORT; } }
        public int GamePort { get { return config.GAME_PORT; } }
        public string Registration { get { return config.REGISTRATION_URL; } }
        public TestConfig Snapshot() { return new JavaScriptSerializer().Deserialize<TestConfig>(new JavaScriptSerializer().Serialize(config)); }
        public static RuntimeProfile Resolve(TestConfig installed, bool internet) {
            // The config is deep-copied through a serialization round-trip, so internet overrides
            // never change the installed config.
            var candidate=new JavaScriptSerializer().Deserialize<TestConfig>(new JavaScriptSerializer().Serialize(installed));
            if (internet) { candidate.MODE="INTERNET_TEST"; candidate.HOST=TestChannel.InternetHost("203.0.113.10"); candidate.LOGIN_PORT=23100; candidate.GAME_PORT=26102; candidate.ALLOW_TEST_HTTP_REGISTRATION=false; }
            if (candidate.MODE=="INTERNET_TEST") candidate.REGISTRATION_URL="https://registration.example/register";
            TestChannel.ValidateConfig(candidate);
            return new RuntimeProfile(candidate);
        }
        private RuntimeProfile(TestConfig c){config=c;}
        public ProcessStartInfo Command(string root) { return TestChannel.LaunchContract(root, Snapshot()); }
        public bool Reachable() { return PortOpen(Host, LoginPort) && PortOpen(Host, GamePort); }
        public static bool PortOpen(string host,int port) { using (var client=new System.Net.Sockets.TcpClient()) { try { var result=client.BeginConnect(host,port,null,null); using(result.AsyncWaitHandle) { if (!result.AsyncWaitHandle.WaitOne(3000)) return false; } client.EndConnect(result); return true; } catch (System.Net.Sockets.SocketException) { return false; } } }
        /// <summary>
        /// Both the remote ports and the local listeners are checked, and every failure is turned
        /// into a RelayStatusException so that callers see only status codes.
        /// </summary>
        public PlayerRelay PrepareRelay(string root) { if (Mode != "INTERNET_TEST") return null; try { if (!Reachable()) throw new RelayStatusException("RELAY_START_FAILED"); var relay=PlayerRelay.Internet(root); try { if (!PortOpen("127.0.0.1",relay.LoginPort) || !PortOpen("127.0.0.1",relay.GamePort)) throw new RelayStatusException("RELAY_START_FAILED"); return relay; } catch { relay.Dispose(); throw; } } catch (RelayStatusException) { throw; } catch { throw new RelayStatusException("RELAY_START_FAILED"); } }
    }
}
