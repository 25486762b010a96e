/*
 * Helpers shared by every test class: unique temp folders, file writing, manifests built from byte
 * dictionaries, SHA-256 hex, signing with the test key kept beside the launcher, and driving a
 * window by pumping its messages until a condition holds. Release builds a release (manifest,
 * signed startup data, index) from a version and its files, then either serves it under Served
 * with Publish or lays down an install that agrees with it with InstallAt. All tests use the one
 * launcher folder Root and process-wide environment variables, so the assembly runs them one at a
 * time, and each test class calls Reset before and after every test.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Web.Script.Serialization; using System.Windows.Forms;
using LanvaVan; using Xunit;
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace LanvaVan.Tests {
    /// <summary>
    /// Shared helpers: the launcher folder (this test folder, which holds LanvaVan.exe), the stand-in
    /// update service's folder (tests/run starts it), signing with the test key and window driving.
    /// </summary>
    static class Kit {
        /// <summary>
        /// Every release's startup data and the production manifest give this as the hash of
        /// Client/Client.exe; InstallAt writes no such file, so readiness checks on those installs
        /// report that path.
        /// </summary>
        public const string Pin = "6B50D4DE5A9A2C50C62C3302F498FBC6306C018058E2420F5C7F7521F5504ACC";
        /// <summary>
        /// Served is null when UPDATE_SERVICE_DIR is unset, and then Path.Combine in Publish or
        /// ProductionTests.Serve throws ArgumentNullException before anything is written.
        /// </summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory, Served = Environment.GetEnvironmentVariable("UPDATE_SERVICE_DIR");
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// A GUID in "N" form is 32 hex digits with no dashes, so each call yields a new empty
        /// folder; nothing in these files deletes them afterwards.
        /// </summary>
        public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "lanvavan-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// Parent folders are created first, so deep blob paths such as launcher/patches/sha256
        /// need no setup; an existing file is overwritten.
        /// </summary>
        public static void Put(string path, byte[] data) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); }
        public static void Put(string path, string text) { Put(path, Encoding.UTF8.GetBytes(text)); }
        /// <summary>
        /// Each key becomes PATH with the hash and length of its bytes, and extra entries are
        /// appended exactly as given, so a test can list a file it writes itself; VERSION is left
        /// for the caller to set.
        /// </summary>
        public static Manifest Manifest(Dictionary<string, byte[]> files, params Entry[] extra) { return new Manifest { FILES = files.Select(f => new Entry { PATH = f.Key, SHA256 = Hex(f.Value), SIZE = f.Value.Length }).Concat(extra).ToArray() }; }
        /// <summary>
        /// BitConverter yields uppercase pairs joined by dashes, so removing the dashes leaves 64
        /// uppercase hex digits; blob file names need lowercase and callers apply ToLowerInvariant
        /// themselves.
        /// </summary>
        public static string Hex(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
        /// <summary>
        /// The key file may hold text before the &lt;RSAKeyValue&gt; element, so parsing starts at
        /// that element; without it IndexOf gives -1 and Substring throws. The signature is RSA
        /// PKCS#1 v1.5 over SHA-256, which the tests check with LauncherState.PublicKey.
        /// </summary>
        public static byte[] Sign(byte[] data) { string key = File.ReadAllText(Path.Combine(Root, "signing-key.xml")); using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>"))); return rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256")); } }
        /// <summary>Removes what a test left in the launcher folder.</summary>
        public static void Reset() { foreach (string d in new[] { "config", ".patch", "logs", "Client", "data" }) if (Directory.Exists(Path.Combine(Root, d))) Directory.Delete(Path.Combine(Root, d), true); File.Delete(Path.Combine(Root, "manifest.test.json")); }
        /// <summary>
        /// The WindowsFormsSynchronizationContext lets awaits in the form's handlers resume on this
        /// thread, which Until pumps; the wait ends once the check run from Shown has finished and
        /// filled Controls[2], the readiness label in TestLauncherForm.
        /// </summary>
        public static T Open<T>(T form) where T : Form { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); form.Show(); Until(() => Idle(form) && form.Controls[2].Text != ""); return form; }
        /// <summary>
        /// Each window must hold exactly one FlowLayoutPanel; Single throws if there are none or
        /// several.
        /// </summary>
        static Control Buttons(Form form) { return form.Controls.OfType<FlowLayoutPanel>().Single(); }
        /// <summary>
        /// Run enables the Cancel button only while an action is running, so a disabled Cancel
        /// button means nothing is in flight.
        /// </summary>
        static bool Idle(Form form) { return Buttons(form).Enabled && !Buttons(form).Controls.Cast<Control>().Any(c => c.Text == "ยกเลิก" && c.Enabled); }
        /// <summary>
        /// Matched by exact caption; Single throws when no button or more than one has that text.
        /// </summary>
        public static Button Button(Form form, string text) { return Buttons(form).Controls.OfType<Button>().Single(b => b.Text == text); }
        /// <summary>Clicks a button and waits until the window is idle again; returns the status line.</summary>
        public static string Click(Form form, string text) { Button(form, text).PerformClick(); Until(() => Idle(form)); return form.Controls[1].Text; }
        /// <summary>
        /// Polling every 10 ms with DoEvents lets posted continuations run on this thread; once the
        /// limit passes the condition is read one last time and asserted, so a timeout fails the
        /// test instead of hanging it.
        /// </summary>
        public static void Until(Func<bool> done, int seconds = 60) { var end = DateTime.UtcNow.AddSeconds(seconds); while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); } Assert.True(done()); }
    }
    /// <summary>
    /// A test channel release: a manifest of the given files, signed startup data that names it
    /// (with the Client/Client.exe pin and this folder's LanvaVan.exe) and a signed index.
    /// </summary>
    sealed class Release {
        /// <summary>
        /// Files maps each relative path to the UTF-8 bytes of its text; Manifest, Startup and
        /// Index hold the exact serialized bytes whose hashes tie them together.
        /// </summary>
        public readonly string Version; public readonly byte[] Manifest, Startup, Index; public readonly Dictionary<string, byte[]> Files;
        /// <summary>
        /// manifestVersion lets the manifest's VERSION differ from the version that startup data
        /// and index name; extra entries reach only the manifest, so neither Publish nor InstallAt
        /// writes them.
        /// </summary>
        public Release(string version, Dictionary<string, string> files, string manifestVersion = null, params Entry[] extra) {
            Version = version; Files = files.ToDictionary(f => f.Key, f => Encoding.UTF8.GetBytes(f.Value));
            var manifest = Kit.Manifest(Files, extra); manifest.VERSION = manifestVersion ?? version; Manifest = Encoding.UTF8.GetBytes(Kit.Json.Serialize(manifest));
            // The startup data pins the hash and size of the LanvaVan.exe that is in Root right
            // now.
            byte[] launcher = File.ReadAllBytes(Path.Combine(Kit.Root, "LanvaVan.exe"));
            // Index names the hashes of manifest and startup bytes, and startup names the manifest
            // hash, so changing one byte of the manifest changes all three documents.
            Startup = Encoding.UTF8.GetBytes(Kit.Json.Serialize(new StartupManifest { Channel = "private-test", Version = version, ManifestSHA256 = Kit.Hex(Manifest), PublicBaseUrl = "https://updates.test/", Critical = new[] { new CriticalFile { Path = "Client/Client.exe", SHA256 = Kit.Pin, Size = 1 }, new CriticalFile { Path = "LanvaVan.exe", SHA256 = Kit.Hex(launcher), Size = launcher.Length } } }));
            Index = Encoding.UTF8.GetBytes(Kit.Json.Serialize(new SignedIndex { Channel = "private-test", Version = version, ManifestSHA256 = Kit.Hex(Manifest), StartupSHA256 = Kit.Hex(Startup), MinimumLauncherVersion = "0.2.4" }));
        }
        public Release Publish() {
            // Index and startup data get .sig files; the manifest has no signature of its own and
            // is trusted only through the hash that both of them carry.
            string channel = Path.Combine(Kit.Served, "launcher", "private-test");
            Kit.Put(Path.Combine(channel, "index.json"), Index); Kit.Put(Path.Combine(channel, "index.json.sig"), Kit.Sign(Index)); Kit.Put(Path.Combine(channel, "manifest.test.json"), Manifest);
            Kit.Put(Path.Combine(channel, "startup.json"), Startup); Kit.Put(Path.Combine(channel, "startup.json.sig"), Kit.Sign(Startup));
            // Blobs are stored by lowercase content hash plus .bin, so files with equal content
            // share one blob.
            foreach (var f in Files.Values) Kit.Put(Path.Combine(Kit.Served, "launcher", "patches", "sha256", Kit.Hex(f).ToLowerInvariant() + ".bin"), f);
            return this;
        }
        /// <summary>A consistent install of this release: channel files under root, game files under game.</summary>
        public TestConfig InstallAt(string root, string game) {
            // MANIFEST_SHA256 is the hash of this release's manifest bytes, so TestChannel.Load
            // accepts the installed manifest; LOCAL_TEST with an https registration address passes
            // ValidateConfig while ALLOW_TEST_HTTP_REGISTRATION keeps its default false.
            var config = new TestConfig { MODE = "LOCAL_TEST", HOST = "127.0.0.1", LOGIN_PORT = 23100, GAME_PORT = 26102, REGISTRATION_URL = "https://updates.test/register", MANIFEST_SHA256 = Kit.Hex(Manifest) };
            Kit.Put(Path.Combine(root, "manifest.test.json"), Manifest); Kit.Put(Path.Combine(root, "config", "startup.json"), Startup); Kit.Put(Path.Combine(root, "config", "startup.json.sig"), Kit.Sign(Startup));
            // game-root.txt is written only when the game folder differs, so an install made with
            // one folder for both, as used for media, has none.
            Kit.Put(Path.Combine(root, "config", "test-config.json"), Kit.Json.Serialize(config)); if (root != game) Kit.Put(Path.Combine(root, "config", "game-root.txt"), game);
            foreach (var f in Files) Kit.Put(Path.Combine(game, f.Key), f.Value);
            // The Client folder is created empty, so Client/Client.exe is absent unless a test
            // copies the stub client in.
            Kit.Put(Path.Combine(game, ".patch", "installed-version.txt"), Version); Directory.CreateDirectory(Path.Combine(game, "Client"));
            return config;
        }
    }
}
