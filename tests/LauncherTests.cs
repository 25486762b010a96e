/*
 * Runs the built launcher as a child Mono process with a command-line switch and checks its exit
 * code and the files it leaves, and calls ErrorDiagnostics.Write and LauncherState.Log directly.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using Xunit;
namespace LanvaVan.Tests {
    /// <summary>Main's switches, error reports and the launcher log.</summary>
    public class LauncherTests : IDisposable {
        public LauncherTests() { Kit.Reset(); }
        public void Dispose() { Kit.Reset(); }
        /// <summary>
        /// The switch follows the quoted launcher path; the child runs in the given folder and must
        /// exit within 60 seconds or the test fails.
        /// </summary>
        static int Launch(string folder, string argument) {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Kit.Root, "LanvaVan.exe") + "\" " + argument) { UseShellExecute = false, WorkingDirectory = folder };
            using (var p = Process.Start(start)) { Assert.True(p.WaitForExit(60000)); return p.ExitCode; }
        }
        /// <summary>
        /// The hosts file sits under the working folder as drivers/etc/hosts. A second run must
        /// leave one entry, not two; the backup in Root/.patch keeps the content from before the
        /// first run; and a line that maps the same name to another address makes the run exit 1
        /// and leave the file untouched.
        /// </summary>
        [Fact] public void PrepareLocalNameAddsTheEntryOnceKeepsTheFirstBackupAndRefusesAConflict() {
            string folder = Kit.Temp(), hosts = Path.Combine(folder, "drivers", "etc", "hosts"); Kit.Put(hosts, "127.0.0.1 localhost\r\n");
            Assert.Equal(0, Launch(folder, "--prepare-local-name")); Assert.Equal(0, Launch(folder, "--prepare-local-name"));
            Assert.Single(File.ReadAllLines(hosts), l => l == "127.0.0.1 192.168.2.localhost");
            Assert.Equal("127.0.0.1 localhost\r\n", File.ReadAllText(Path.Combine(Kit.Root, ".patch", "hosts.before-local-game")));
            Kit.Put(hosts, "10.0.0.5 192.168.2.localhost\n"); Assert.Equal(1, Launch(folder, "--prepare-local-name")); Assert.Equal("10.0.0.5 192.168.2.localhost\n", File.ReadAllText(hosts));
        }
        /// <summary>
        /// Builds the window once with the default channel and once after channel.txt selects the
        /// test channel.
        /// </summary>
        [Fact] public void UiConstructionTestBuildsTheWindowOfEitherChannel() {
            Assert.Equal(0, Launch(Kit.Root, "--ui-construction-test"));
            Kit.Put(Path.Combine(Kit.Root, "config", "channel.txt"), "test"); Assert.Equal(0, Launch(Kit.Root, "--ui-construction-test"));
        }
        /// <summary>
        /// The error report is written under root/logs and copied, with the same file name and
        /// text, into launcher/logs of the folder two levels above root.
        /// </summary>
        [Fact] public void ErrorReportIsWrittenUnderLogsAndMirroredToTheOwnerFolder() {
            string owner = Path.Combine(Kit.Temp(), "Sollelia-Thai-Server"), root = Path.Combine(owner, "game", "copy"); Directory.CreateDirectory(Path.Combine(owner, "launcher")); Directory.CreateDirectory(root);
            string path = ErrorDiagnostics.Write(root, "TEST_STAGE", new IOException("BROKEN")), text = File.ReadAllText(path);
            Assert.Equal(Path.Combine(root, "logs"), Path.GetDirectoryName(path)); Assert.Contains("STAGE=TEST_STAGE", text); Assert.Contains("EXCEPTION_MESSAGE=BROKEN", text);
            Assert.Equal(text, File.ReadAllText(Path.Combine(owner, "launcher", "logs", Path.GetFileName(path))));
        }
        /// <summary>
        /// 1048577 characters is one byte past 1 MiB, so the next Log call starts the file over and
        /// THIRD is its only line.
        /// </summary>
        [Fact] public void LogAppendsLinesAndStartsOverPastOneMiB() {
            string root = Kit.Temp(), log = Path.Combine(root, "logs", "launcher.log");
            LauncherState.Log(root, "FIRST"); LauncherState.Log(root, "SECOND"); Assert.EndsWith(" SECOND", File.ReadAllLines(log)[1]);
            File.AppendAllText(log, new string('x', 1048577)); LauncherState.Log(root, "THIRD"); Assert.EndsWith(" THIRD", File.ReadAllLines(log).Single());
        }
    }
}
