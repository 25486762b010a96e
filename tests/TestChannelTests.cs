/*
 * Covers the test channel from its window down to TestChannel, OnlinePatch, RepairScan,
 * RuntimeProfile and PlayerRelay. Releases are built with Release; Publish serves them for update
 * and repair, and InstallAt lays down installs that agree with them, either in the launcher folder
 * that the window reads or in temp folders for direct calls. Every install here lacks the pinned
 * client, so the window's readiness state is OnlyThePin rather than READY_TO_PLAY. The constructor
 * selects the test channel for the launcher folder.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Text; using System.Threading; using Xunit;
namespace LanvaVan.Tests {
    /// <summary>The test channel's window, its update, repairs and Play, and the rules under them.</summary>
    public class TestChannelTests : IDisposable {
        public TestChannelTests() { Kit.Reset(); Kit.Put(Path.Combine(Kit.Root, "config", "channel.txt"), "test"); }
        public void Dispose() { Kit.Reset(); }
        /// <summary>
        /// Going from A to B, data/a.txt changes, data/b.txt stays the same and data/c.txt is new,
        /// so an update places 2 files.
        /// </summary>
        static readonly Dictionary<string, string> A = new Dictionary<string, string> { { "data/a.txt", "a1" }, { "data/b.txt", "b1" } }, B = new Dictionary<string, string> { { "data/a.txt", "a2" }, { "data/b.txt", "b1" }, { "data/c.txt", "c2" } };
        /// <summary>
        /// This is the readiness text when everything checks out except the pinned client, which
        /// InstallAt never writes.
        /// </summary>
        static readonly string OnlyThePin = "REPAIR_REQUIRED" + Environment.NewLine + "CRITICAL_FILE_MISSING_OR_CHANGED: Client/Client.exe";
        static string Read(string game, string path) { return File.ReadAllText(Path.Combine(game, path)); }
        [Fact] public void WindowShowsTheNewsAndTheReadinessStateAndKeepsPlayDisabledWhileTheCheckFails() {
            // Each news item shows as title, three spaces, date, then the body on the next line.
            new Release("1.0.0-test", A).InstallAt(Kit.Root, Kit.Temp()); Kit.Put(Path.Combine(Kit.Root, "config", "news.json"), "[{\"Title\":\"เปิดทดสอบ\",\"Date\":\"2026-12-14\",\"Body\":\"ยินดีต้อนรับ\"}]");
            using (var form = Kit.Open(new TestLauncherForm(false))) {
                // Play stays disabled because the readiness check fails on the pinned client.
                Assert.Equal(OnlyThePin, form.Controls[2].Text); Assert.Equal("เปิดทดสอบ   2026-12-14" + Environment.NewLine + "ยินดีต้อนรับ", form.Controls[0].Text);
                Assert.False(Kit.Button(form, "เข้าเกม").Enabled);
            }
        }
        [Fact] public void RegisterHandsTheConfigsAddressAndInInternetTestTheInternetAddressToTheBrowser() {
            new Release("1.0.0-test", A).InstallAt(Kit.Root, Kit.Temp()); string record = Path.Combine(Path.GetTempPath(), "xdg-open.txt"); File.Delete(record);
            var expected = new[] { "https://updates.test/register", "https://registration.example/register" };
            // Each click must add one line to xdg-open.txt in the temp folder. The second window
            // runs in INTERNET_TEST, where RuntimeProfile supplies its own registration address
            // instead of the config's.
            for (int i = 0; i < 2; i++) { using (var form = Kit.Open(new TestLauncherForm(i == 1))) Kit.Click(form, "สมัครสมาชิก"); Kit.Until(() => File.Exists(record) && File.ReadAllLines(record).Length == i + 1, 10); }
            Assert.Equal(expected, File.ReadAllLines(record));
        }
        [Fact] public void UpdateInstallsTheNewerSignedReleaseAndTheCheckFindsItConsistent() {
            string game = Kit.Temp(); new Release("1.0.0-test", A).InstallAt(Kit.Root, game); new Release("1.1.0-test", B).Publish();
            using (var form = Kit.Open(new TestLauncherForm(false))) {
                // After the update the state is still OnlyThePin; the release was installed, but
                // the pinned client was never among its files.
                Assert.Equal("อัปเดตเป็น 1.1.0-test สำเร็จ 2 ไฟล์", Kit.Click(form, "อัปเดต")); Assert.Equal(OnlyThePin, form.Controls[2].Text);
                Assert.Equal("เป็นเวอร์ชันล่าสุดแล้ว 1.1.0-test", Kit.Click(form, "อัปเดต"));
            }
            Assert.Equal("c2", Read(game, "data/c.txt")); Assert.Equal("1.1.0-test", Read(game, ".patch/installed-version.txt"));
        }
        /// <summary>
        /// Three refusals in order: the installed version with different content, a lower version,
        /// and a newer release whose data/c.txt blob is replaced by "XX" after publishing. Check
        /// accepts the last one; only Install hashes the blob and refuses it.
        /// </summary>
        [Fact] public void UpdateRefusesAReusedVersionADowngradeAndABlobThatDoesNotHashAndChangesNothing() {
            string root = Kit.Temp(), game = Kit.Temp(); var installed = new Release("1.1.0-test", A); var config = installed.InstallAt(root, game); var transport = new HttpsPatchTransport();
            new Release("1.1.0-test", B).Publish(); Assert.Equal("PATCH_VERSION_REUSED_WITH_DIFFERENT_CONTENT", Assert.Throws<InvalidDataException>(() => OnlinePatch.Check(root, transport)).Message);
            new Release("1.0.0-test", B).Publish(); Assert.Equal("PATCH_DOWNGRADE_REJECTED", Assert.Throws<InvalidDataException>(() => OnlinePatch.Check(root, transport)).Message);
            var next = new Release("1.2.0-test", B).Publish(); Kit.Put(Path.Combine(Kit.Served, "launcher", "patches", "sha256", Kit.Hex(next.Files["data/c.txt"]).ToLowerInvariant() + ".bin"), "XX");
            var offer = OnlinePatch.Check(root, transport);
            Assert.Equal("PATCH_HASH_REJECTED", Assert.Throws<InvalidDataException>(() => OnlinePatch.Install(root, game, config, offer, transport, CancellationToken.None, (a, b) => { })).Message);
            // The refused install keeps the old manifest, the old data/a.txt and no data/c.txt.
            Assert.Equal(installed.Manifest, File.ReadAllBytes(Path.Combine(root, "manifest.test.json"))); Assert.Equal("a1", Read(game, "data/a.txt")); Assert.False(File.Exists(Path.Combine(game, "data", "c.txt")));
        }
        [Fact] public void RepairRestoresADamagedFileFromTheService() {
            string game = Kit.Temp(); new Release("1.0.0-test", A).Publish().InstallAt(Kit.Root, game); File.WriteAllText(Path.Combine(game, "data", "a.txt"), "XX");
            // The first repair downloads only the damaged data/a.txt; the second scan finds
            // nothing to do.
            using (var form = Kit.Open(new TestLauncherForm(false))) { Assert.Equal("ซ่อมไฟล์สำเร็จ 1 ไฟล์", Kit.Click(form, "ซ่อมไฟล์")); Assert.Equal("ไฟล์เกมครบถ้วน ไม่ต้องซ่อม", Kit.Click(form, "ซ่อมไฟล์")); }
            Assert.Equal("a1", Read(game, "data/a.txt"));
        }
        [Fact] public void RepairFromMediaRestoresOnlyFromMediaOfTheSameRelease() {
            // media and old each hold a single-folder install. old has the same files as the
            // release but an older version.
            string root = Kit.Temp(), game = Kit.Temp(), media = Kit.Temp(), old = Kit.Temp(); var release = new Release("1.0.0-test", A); var config = release.InstallAt(root, game); release.InstallAt(media, media); new Release("0.9.0-test", A).InstallAt(old, old);
            File.Delete(Path.Combine(game, "data", "b.txt")); var manifest = TestChannel.Load(root, config);
            var bad = RepairScan.Scan(game, manifest, CancellationToken.None, p => { }); Assert.Equal("data/b.txt", bad.Single().PATH);
            // The media's version decides, not the content: old holds identical bytes for
            // data/b.txt and is still refused.
            Assert.Equal("REPAIR_MEDIA_VERSION_MISMATCH", Assert.Throws<InvalidDataException>(() => RepairScan.Fix(game, old, manifest, bad, CancellationToken.None, p => { })).Message);
            Assert.Equal(1, RepairScan.Fix(game, media, manifest, bad, CancellationToken.None, p => { })); Assert.Equal("b1", Read(game, "data/b.txt"));
        }
        [Fact] public void CancelStopsALongScan() {
            // The extra entry declares big.bin as 1 GiB (1L << 30 = 1073741824 bytes) with the
            // pinned hash; InstallAt skips extras, so the file is made here with SetLength.
            string game = Kit.Temp(); new Release("1.0.0-test", A, null, new Entry { PATH = "big.bin", SHA256 = Kit.Pin, SIZE = 1L << 30 }).InstallAt(Kit.Root, game);
            using (var big = File.Create(Path.Combine(game, "big.bin"))) big.SetLength(1L << 30);
            // Hashing a gigabyte keeps the scan running long enough for Cancel to be clicked while
            // it is still going.
            using (var form = Kit.Open(new TestLauncherForm(false))) { Kit.Button(form, "ซ่อมไฟล์").PerformClick(); Assert.Equal("ยกเลิกแล้ว", Kit.Click(form, "ยกเลิก")); }
        }
        [Fact] public void PlayPastTheCheckRunsTheClientThroughTheRelayAndStopsTheRelayAfter() {
            string root = Kit.Temp(), game = Kit.Temp(); var config = new Release("1.0.0-test", A).InstallAt(root, game); File.Copy(Path.Combine(Kit.Root, "stubs", "Client.exe"), Path.Combine(game, "Client", "Client.exe"));
            // Outside INTERNET_TEST the client receives the config's host and login port. In
            // INTERNET_TEST the host is the internet test address, not the config's HOST.
            Assert.Equal("127.0.0.1 23100", RuntimeProfile.Resolve(config, false).Command(game).Arguments); Assert.Equal("203.0.113.10", RuntimeProfile.Resolve(config, true).Host);
            // The override points the relay at this machine. The finally block clears it so that
            // later tests see the default internet address again.
            Environment.SetEnvironmentVariable("INTERNET_TEST_HOST", "127.0.0.1");
            try {
                var profile = RuntimeProfile.Resolve(config, true); Assert.True(LocalGameName.Ready()); RelayOwnership.CleanupStale(root);
                using (var relay = profile.PrepareRelay(root)) {
                    // While one relay holds the local ports, starting another is refused.
                    Assert.Throws<RelayStatusException>(() => PlayerRelay.Internet(root));
                    // The client dials the local game name on the relay's local login port, not
                    // the internet host.
                    var start = profile.Command(game); Assert.Equal("192.168.2.localhost 33100", start.Arguments);
                    using (var lifetime = new ClientLifetime(Process.Start(start), start.FileName)) Kit.Until(() => lifetime.Poll().State == "CLIENT_EXITED_NORMALLY");
                }
                Assert.Contains("HANDOFF_PORT_REWRITTEN", File.ReadAllText(Path.Combine(root, "logs", "player-relay.log")));
                // Disposing the relay must close both local ports.
                Assert.False(RuntimeProfile.PortOpen("127.0.0.1", PlayerRelay.LocalLogin) || RuntimeProfile.PortOpen("127.0.0.1", PlayerRelay.LocalGame));
                // Stopped while the accept loop holds a client that it then refuses, so its next accept meets a stopped listener. The test
                // host swallows what a pool thread throws, so this runs in a plain Mono process (csharp), where it would end the process.
                string script = Path.Combine(Kit.Temp(), "stop.cs"); File.WriteAllText(script, "LoadAssembly(\"System.Web.Extensions\"); LoadAssembly(@\"" + typeof(PlayerRelay).Assembly.Location + "\");\nusing System.Net.Sockets; using System.Reflection; using System.Threading;\n"
                    + "var relay = LanvaVan.PlayerRelay.Internet(@\"" + Kit.Temp() + "\"); lock (typeof(LanvaVan.PlayerRelay).GetField(\"gate\", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(relay)) using (var late = new TcpClient()) { late.Connect(\"127.0.0.1\", " + PlayerRelay.LocalLogin + "); Thread.Sleep(300); relay.Dispose(); }\n"
                    + "Thread.Sleep(1000); System.Console.Write(\"STILL_RUNNING\");");
                // STILL_RUNNING is printed only if the child process outlives the relay's Dispose;
                // ReadToEnd waits until the child has exited.
                using (var child = Process.Start(new ProcessStartInfo("csharp", "\"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) Assert.Equal("STILL_RUNNING", child.StandardOutput.ReadToEnd());
            } finally { Environment.SetEnvironmentVariable("INTERNET_TEST_HOST", null); }
        }
        [Fact] public void ConfigIsRefusedForEachBrokenRule() {
            // Each case starts from a fresh valid config and breaks exactly one rule.
            Func<Action<TestConfig>, string> refuse = change => { var c = new Release("1.0.0-test", A).InstallAt(Kit.Temp(), Kit.Temp()); change(c); return Assert.Throws<InvalidDataException>(() => TestChannel.ValidateConfig(c)).Message; };
            // "1" alone would pass IPAddress.TryParse, so the dotted-quad pattern is what refuses
            // it; IPv6 and host names fail that pattern too.
            foreach (var broken in new Action<TestConfig>[] { c => c.MODE = "PRODUCTION", c => c.HOST = "::1", c => c.HOST = "game.example", c => c.HOST = "1" }) Assert.Equal("TEST_CONFIG_REJECTED", refuse(broken));
            // Ports must lie in 1 to 65535, so 0 and 65536 both fail.
            Assert.Equal("TEST_PORT_REJECTED", refuse(c => c.LOGIN_PORT = 0)); Assert.Equal("TEST_PORT_REJECTED", refuse(c => c.GAME_PORT = 65536));
            // Plain http is refused while ALLOW_TEST_HTTP_REGISTRATION is false.
            Assert.Equal("TEST_MANIFEST_HASH_REJECTED", refuse(c => c.MANIFEST_SHA256 = "12")); Assert.Equal("REGISTRATION_URL_REJECTED", refuse(c => c.REGISTRATION_URL = "http://127.0.0.1/register"));
            Assert.Throws<InvalidDataException>(() => TestChannel.ValidateConfig(null));
            var http = new Release("1.0.0-test", A).InstallAt(Kit.Temp(), Kit.Temp()); http.REGISTRATION_URL = "http://127.0.0.1/register"; http.ALLOW_TEST_HTTP_REGISTRATION = true; TestChannel.ValidateConfig(http);
            // Even with the flag set, INTERNET_TEST registers at RuntimeProfile's own address,
            // while the local mode uses the config's http address.
            Assert.Equal("https://registration.example/register", RuntimeProfile.Resolve(http, true).Registration); Assert.Equal("http://127.0.0.1/register", RuntimeProfile.Resolve(http, false).Registration);
        }
        [Fact] public void ChannelFilesThatDoNotAgreeAreRefused() {
            string root = Kit.Temp(), game = Kit.Temp(); var release = new Release("1.0.0-test", A); var config = release.InstallAt(root, game);
            // misnamed keeps the startup version 1.1.0-test but writes 1.0.0-test into its
            // manifest.
            var other = new Release("1.1.0-test", B); var misnamed = new Release("1.1.0-test", B, "1.0.0-test");
            Func<Release, byte[], string> install = (r, manifest) => Assert.Throws<InvalidDataException>(() => TestChannel.InstallRemoteVerified(root, game, config, manifest, r.Startup, Kit.Sign(r.Startup), (e, p) => { }, () => false, (a, b) => { })).Message;
            // Passing the installed manifest with other's startup data fails on the hash; misnamed
            // fails on the version.
            Assert.Equal("TEST_MANIFEST_REJECTED", install(other, release.Manifest)); Assert.Equal("TEST_VERSION_REJECTED", install(misnamed, misnamed.Manifest));
            // The signature is made over different startup bytes, so verification fails before any
            // manifest check.
            Assert.Equal("STARTUP_SIGNATURE_REJECTED", Assert.Throws<InvalidDataException>(() => TestChannel.InstallRemoteVerified(root, game, config, other.Manifest, other.Startup, Kit.Sign(release.Startup), (e, p) => { }, () => false, (a, b) => { })).Message);
            // manifest.test.json no longer matches the hash in the config, so Load refuses it.
            Kit.Put(Path.Combine(root, "manifest.test.json"), other.Manifest); Assert.Equal("TEST_MANIFEST_REJECTED", Assert.Throws<InvalidDataException>(() => TestChannel.Load(root, config)).Message);
            Kit.Put(Path.Combine(game, ".patch", "test-metadata.json"), "{}");
            // A leftover marker makes FastCheck report RECOVERY_REQUIRED, and the replaced
            // manifest adds MANIFEST_IDENTITY_CHANGED to the same failure.
            var failure = Assert.Throws<CheckFailure>(() => LauncherState.FastCheck(root, config, LauncherState.PublicKey())); Assert.Equal("REPAIR_REQUIRED", failure.State); Assert.Contains("RECOVERY_REQUIRED: test-metadata.json", failure.Message); Assert.Contains("MANIFEST_IDENTITY_CHANGED", failure.Message);
        }
    }
}
