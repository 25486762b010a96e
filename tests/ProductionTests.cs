/*
 * Drives LauncherForm against a production manifest served under Served/production and checks its
 * status and labels, then calls PatchCore directly for the rules under those buttons: placing
 * files, journal recovery, entry checks, path checks and the client launch. The constructor points
 * config/update-url.txt at the served manifest, and Reset clears the launcher folder around each
 * test.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Text; using Xunit;
namespace LanvaVan.Tests {
    /// <summary>The production window's buttons and the PatchCore rules under them.</summary>
    public class ProductionTests : IDisposable {
        public ProductionTests() { Kit.Reset(); Kit.Put(Path.Combine(Kit.Root, "config", "update-url.txt"), "https://updates.test/production/manifest.json"); }
        public void Dispose() { Kit.Reset(); }
        /// <summary>
        /// Client does not hash to Kit.Pin, so the Client/Client.exe entry can never verify after
        /// download and every update run against Serve must fail.
        /// </summary>
        static readonly byte[] NewA = Encoding.UTF8.GetBytes("new a"), Client = Encoding.UTF8.GetBytes("not the pinned client");
        /// <summary>Serves a signed manifest of data/a.txt and the pinned Client/Client.exe, with their blobs.</summary>
        static void Serve(string version, bool signed = true) {
            string dir = Path.Combine(Kit.Served, "production"), url = "https://updates.test/production/";
            var files = new[] { new Entry { PATH = "data/a.txt", SHA256 = Kit.Hex(NewA), SIZE = NewA.Length, URL = url + "a.bin" }, new Entry { PATH = "Client/Client.exe", SHA256 = Kit.Pin, SIZE = Client.Length, URL = url + "client.bin" } };
            byte[] raw = Encoding.UTF8.GetBytes(Kit.Json.Serialize(new Manifest { VERSION = version, NOTES = "บันทึกรุ่น " + version, FILES = files }));
            // With signed false the signature is made over NewA instead of the manifest bytes, so
            // verification must fail.
            Kit.Put(Path.Combine(dir, "manifest.json"), raw); Kit.Put(Path.Combine(dir, "manifest.json.sig"), Kit.Sign(signed ? raw : NewA)); Kit.Put(Path.Combine(dir, "a.bin"), NewA); Kit.Put(Path.Combine(dir, "client.bin"), Client);
        }
        /// <summary>
        /// Two files differ: data/a.txt and Client/Client.exe are both absent. With no
        /// installed-version.txt the installed version shows as unconfirmed.
        /// </summary>
        [Fact] public void CheckShowsTheSignedVersionNotesAndHowManyFilesDiffer() {
            Serve("1.2.0");
            using (var form = Kit.Open(new LauncherForm())) {
                Assert.Equal("ต้องอัปเดต/ซ่อม 2 ไฟล์", Kit.Click(form, "ตรวจสอบอัปเดต"));
                Assert.Equal("เวอร์ชันที่ติดตั้ง: ยังไม่ได้ยืนยัน   ล่าสุด: 1.2.0", form.Controls[2].Text); Assert.Equal("บันทึกรุ่น 1.2.0", form.Controls[0].Text);
            }
        }
        /// <summary>
        /// The installed 1.10.0-beta must count as newer than 1.2.0, since 10 exceeds 2 when
        /// compared as numbers, although "1.10" sorts before "1.2" as text; this is why
        /// DOWNGRADE_REJECTED is expected.
        /// </summary>
        [Fact] public void CheckShowsABadSignatureADowngradeAndAMissingServiceAsStatus() {
            using (var form = Kit.Open(new LauncherForm())) {
                Serve("1.2.0", signed: false); Assert.Equal("ยังดำเนินการไม่ได้: MANIFEST_SIGNATURE_REJECTED", Kit.Click(form, "ตรวจสอบไฟล์"));
                Serve("1.2.0"); Kit.Put(Path.Combine(Kit.Root, ".patch", "installed-version.txt"), "1.10.0-beta"); Assert.Equal("ยังดำเนินการไม่ได้: DOWNGRADE_REJECTED", Kit.Click(form, "ตรวจสอบไฟล์"));
                File.Delete(Path.Combine(Kit.Root, "config", "update-url.txt")); Assert.Equal("ยังดำเนินการไม่ได้: ยังไม่ได้กำหนดบริการอัปเดต", Kit.Click(form, "ตรวจสอบไฟล์"));
            }
        }
        /// <summary>
        /// data/a.txt verifies, but client.bin does not, so the run stops and neither the old file
        /// nor .patch may show a change.
        /// </summary>
        [Fact] public void UpdateStopsAtAFileThatDoesNotVerifyAndLeavesTheInstallAsItWas() {
            Serve("1.2.0"); Kit.Put(Path.Combine(Kit.Root, "data", "a.txt"), "old a");
            using (var form = Kit.Open(new LauncherForm())) Assert.Equal("ยังดำเนินการไม่ได้: PATCH_HASH_REJECTED", Kit.Click(form, "อัปเดตเกม"));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(Kit.Root, "data", "a.txt"))); Assert.Empty(Directory.GetFiles(Path.Combine(Kit.Root, ".patch")));
        }
        [Fact] public void AJournalLeftBehindBlocksPlayAndRepairPutsTheOldFilesBack() {
            Serve("1.2.0"); Kit.Put(Path.Combine(Kit.Root, "data", "a.txt"), "old a");
            var files = new Dictionary<string, byte[]> { { "data/a.txt", Encoding.UTF8.GetBytes("half a") }, { "data/b.txt", Encoding.UTF8.GetBytes("b") }, { "data/c.txt", Encoding.UTF8.GetBytes("c") } };
            // Stops before the third replacement: data/a.txt is replaced (old copy kept), data/b.txt is new.
            Assert.Throws<IOException>(() => PatchCore.ApplyValidated(Kit.Root, Kit.Manifest(files), (e, p) => File.WriteAllBytes(p, files[e.PATH]), () => false, (a, b) => { }, i => { if (i == 2) throw new IOException("STOPPED"); }));
            // The failed call itself rolls nothing back; the new content stays until a repair puts
            // the old one back.
            Assert.Equal("half a", File.ReadAllText(Path.Combine(Kit.Root, "data", "a.txt")));
            using (var form = Kit.Open(new LauncherForm())) {
                Assert.Equal("ยังดำเนินการไม่ได้: กรุณาซ่อมไฟล์เพื่อกู้คืนการอัปเดตที่ค้างอยู่", Kit.Click(form, "เข้าเกม"));
                Kit.Click(form, "ซ่อมไฟล์");
            }
            // Repair must put back the old data/a.txt, delete the data/b.txt that the interrupted
            // update added, and leave .patch empty.
            Assert.Equal("old a", File.ReadAllText(Path.Combine(Kit.Root, "data", "a.txt"))); Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Path.Combine(Kit.Root, "data")).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFiles(Path.Combine(Kit.Root, ".patch")));
        }
        [Fact] public void ApplyWithDownloadFetchesVerifiesAndPlacesTheFilesOfASignedManifest() {
            string game = Kit.Temp(); var blobs = new Dictionary<string, byte[]> { { "a.txt", Encoding.UTF8.GetBytes("alpha") }, { "sub/b.txt", Encoding.UTF8.GetBytes("beta") } };
            var unsigned = Kit.Manifest(blobs); foreach (var e in unsigned.FILES) { e.URL = "https://updates.test/blobs/" + e.SHA256; Kit.Put(Path.Combine(Kit.Served, "blobs", e.SHA256), blobs[e.PATH]); }
            byte[] raw = Encoding.UTF8.GetBytes(Kit.Json.Serialize(unsigned)); var manifest = PatchCore.Verify(raw, Kit.Sign(raw), LauncherState.PublicKey()); var seen = new List<int>();
            // Progress is done*100/total: with two files this gives 1*100/2 = 50, then 100.
            Assert.Equal(2, PatchCore.Apply(game, manifest, PatchCore.Download, PatchCore.ClientRunning, (done, total) => seen.Add(done * 100 / total), null));
            Assert.Equal(new[] { 50, 100 }, seen); Assert.Equal("beta", File.ReadAllText(Path.Combine(game, "sub", "b.txt")));
            // A second Apply finds every file already matching and places none.
            Assert.Equal(0, PatchCore.Apply(game, manifest, PatchCore.Download, PatchCore.ClientRunning, (done, total) => { }, null));
        }
        [Fact] public void ApplyRefusesUnsafeOrMalformedEntriesAndARunningClientBeforeFetchingAnything() {
            string root = Kit.Temp(); var good = Kit.Manifest(new Dictionary<string, byte[]> { { "a.txt", new byte[1] } }).FILES[0];
            // Refused entries: a path that leaves the root, a hash that is not 64 hex digits, a
            // negative size, and A.TXT, which differs from a.txt only by case.
            foreach (var bad in new[] { new Entry { PATH = "../a.txt", SHA256 = good.SHA256 }, new Entry { PATH = "b.txt", SHA256 = "ABC" }, new Entry { PATH = "c.txt", SHA256 = good.SHA256, SIZE = -1 }, new Entry { PATH = "A.TXT", SHA256 = good.SHA256 } })
                Assert.Throws<InvalidDataException>(() => PatchCore.Apply(root, new Manifest { FILES = new[] { good, bad } }, (e, p) => Assert.True(false), () => false, (a, b) => { }, null));
            Assert.Equal("CLIENT_RUNNING", Assert.Throws<InvalidOperationException>(() => PatchCore.Apply(root, new Manifest { FILES = new[] { good } }, (e, p) => Assert.True(false), () => true, (a, b) => { }, null)).Message);
        }
        [Fact] public void PathsThatLeaveTheRootOrPassThroughALinkAreRefused() {
            // A path that does not exist yet passes NoLinks.
            string root = Kit.Temp(); PatchCore.NoLinks(Path.Combine(root, "missing", "file"));
            Assert.Equal(Path.Combine(root, "a", "b.txt"), PatchCore.SafePath(root, "a/b.txt"));
            // An empty path, an absolute path and paths whose ".." climbs above the root are all
            // refused.
            foreach (string bad in new[] { "../x", "a/../../x", "/etc/hosts", "" }) Assert.Throws<InvalidDataException>(() => PatchCore.SafePath(root, bad));
            // ln -s makes a symbolic link to another folder; both the link itself and any path
            // through it must be refused.
            Process.Start("ln", "-s \"" + Kit.Temp() + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
            Assert.Throws<InvalidDataException>(() => PatchCore.NoLinks(Path.Combine(root, "link"))); Assert.Throws<InvalidDataException>(() => PatchCore.SafePath(root, "link/x"));
        }
        [Fact] public void LaunchContractStartsTheClientThatTheManifestLists() {
            string game = Kit.Temp(), exe = Path.Combine(game, "Client", "Client.exe"); Directory.CreateDirectory(Path.GetDirectoryName(exe)); File.Copy(Path.Combine(Kit.Root, "stubs", "Client.exe"), exe);
            // The launch refuses a manifest that does not list Client/Client.exe.
            Assert.Equal("CLIENT_MANIFEST_ENTRY_REQUIRED", Assert.Throws<InvalidDataException>(() => PatchCore.LaunchContract(game, new Manifest { FILES = new Entry[0] })).Message);
            var start = PatchCore.LaunchContract(game, new Manifest { FILES = new[] { new Entry { PATH = "Client/Client.exe" } } });
            Assert.Equal(Path.GetDirectoryName(exe), start.WorkingDirectory);
            // ClientRunning reports true while the stub client runs, and the stub must exit with 0
            // within 20 seconds.
            using (var client = Process.Start(start)) { Assert.True(PatchCore.ClientRunning()); Assert.True(client.WaitForExit(20000)); Assert.Equal(0, client.ExitCode); }
        }
    }
}
