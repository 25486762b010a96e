using System; using System.Diagnostics; using System.IO; using System.Net; using System.Text; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
namespace LanvaVan {
    public sealed class TestConfig { public string MODE, HOST, REGISTRATION_URL, MANIFEST_SHA256; public int LOGIN_PORT, GAME_PORT; public bool ALLOW_TEST_HTTP_REGISTRATION; }
    /// <summary>
    /// The test channel: its config (config/test-config.json), its manifest (manifest.test.json),
    /// the install of a verified release and the client's launch.
    /// </summary>
    public static class TestChannel {
        public const string ConfigFile = "test-config.json";
        /// <summary>
        /// INTERNET_TEST_HOST, when set, replaces the internet test address, so that a run or a test
        /// points the reachability check and the relay at this machine.
        /// </summary>
        public static string InternetHost(string address) { string value = Environment.GetEnvironmentVariable("INTERNET_TEST_HOST"); return string.IsNullOrEmpty(value) ? address : value; }
        public static TestConfig Config(string root) { string file = Path.Combine(root, "config", ConfigFile); PatchCore.NoLinks(file); return ValidateConfig(new JavaScriptSerializer().Deserialize<TestConfig>(File.ReadAllText(file))); }
        public static TestConfig ValidateConfig(TestConfig c) {
            IPAddress host; Uri registration;
            // HOST must be an IPv4 address in dotted form, since the relay dials IPv4 only.
            if (c == null || (c.MODE != "LOCAL_TEST" && c.MODE != "INTERNET_TEST") || !Regex.IsMatch(c.HOST ?? "", "\\A\\d{1,3}(\\.\\d{1,3}){3}\\z") || !IPAddress.TryParse(c.HOST, out host)) throw new InvalidDataException("TEST_CONFIG_REJECTED");
            if (c.LOGIN_PORT < 1 || c.LOGIN_PORT > 65535 || c.GAME_PORT < 1 || c.GAME_PORT > 65535) throw new InvalidDataException("TEST_PORT_REJECTED");
            if (!Regex.IsMatch(c.MANIFEST_SHA256 ?? "", "\\A[A-Fa-f0-9]{64}\\z")) throw new InvalidDataException("TEST_MANIFEST_HASH_REJECTED");
            // Plain http is accepted only where the config allows it for a test registration page.
            if (!Uri.TryCreate(c.REGISTRATION_URL, UriKind.Absolute, out registration) || (registration.Scheme != "https" && (registration.Scheme != "http" || !c.ALLOW_TEST_HTTP_REGISTRATION))) throw new InvalidDataException("REGISTRATION_URL_REJECTED");
            return c;
        }
        public static Manifest Load(string root, TestConfig config) {
            string file = Path.Combine(root, "manifest.test.json"); PatchCore.NoLinks(file); byte[] raw = File.ReadAllBytes(file);
            if (!OnlinePatch.SHA(raw).Equals(config.MANIFEST_SHA256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("TEST_MANIFEST_REJECTED");
            return PatchCore.Read(raw);
        }
        /// <summary>
        /// Applies a release whose signed startup data names the manifest's hash and version, then
        /// replaces the channel's files. test-metadata.json stands while they are written, so a stop
        /// half way shows in FastCheck as RECOVERY_REQUIRED.
        /// </summary>
        public static int InstallRemoteVerified(string root, string gameRoot, TestConfig current, byte[] manifest, byte[] startup, byte[] startupSignature, Action<Entry, string> download, Func<bool> clientRunning, Action<int, int> progress) {
            StartupManifest offered = LauncherState.VerifyStartupBytes(startup, startupSignature, LauncherState.PublicKey());
            if (manifest == null || !OnlinePatch.SHA(manifest).Equals(offered.ManifestSHA256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("TEST_MANIFEST_REJECTED");
            Manifest m = PatchCore.Read(manifest); if (m.VERSION != offered.Version) throw new InvalidDataException("TEST_VERSION_REJECTED");
            int done = PatchCore.ApplyValidated(gameRoot, m, download, clientRunning, progress, null);
            var json = new JavaScriptSerializer(); var next = json.Deserialize<TestConfig>(json.Serialize(current)); next.MANIFEST_SHA256 = offered.ManifestSHA256;
            string marker = Path.Combine(gameRoot, ".patch", "test-metadata.json"); Write(marker, Encoding.UTF8.GetBytes(json.Serialize(offered)));
            Write(Path.Combine(root, "manifest.test.json"), manifest); Write(Path.Combine(root, "config", "startup.json"), startup); Write(Path.Combine(root, "config", "startup.json.sig"), startupSignature);
            Write(Path.Combine(root, "config", ConfigFile), Encoding.UTF8.GetBytes(json.Serialize(next))); Write(Path.Combine(gameRoot, ".patch", "installed-version.txt"), Encoding.UTF8.GetBytes(offered.Version));
            File.Delete(marker); return done;
        }
        static void Write(string path, byte[] data) { PatchCore.NoLinks(path); File.WriteAllBytes(path, data); }
        /// <summary>
        /// The client takes the login host and port. In INTERNET_TEST it dials the local relay,
        /// whose handoff rewrite sends it on to PlayerRelay.LocalGame.
        /// </summary>
        public static ProcessStartInfo LaunchContract(string root, TestConfig config) { return PatchCore.Client(root, config.MODE == "INTERNET_TEST" ? LocalGameName.Name + " " + PlayerRelay.LocalLogin : config.HOST + " " + config.LOGIN_PORT); }
    }
}
