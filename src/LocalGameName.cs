/*
 * Makes LocalGameName.Name resolve to IPv4 loopback through a hosts-file line, and checks whether
 * it does. Ready asks DNS. PrepareFile appends the entry unless the name is already mapped, and
 * RunSetup applies it to the system hosts file when running as administrator.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanvaVan {
    public static class LocalGameName {
        public const string Name = "192.168.2.localhost";
        /// <summary>
        /// A resolver failure counts as not ready, and so does a name with only IPv6 answers. Every
        /// IPv4 answer must be loopback.
        /// </summary>
        public static bool Ready() { try { var addresses = Dns.GetHostAddresses(Name).Where(p => p.AddressFamily == AddressFamily.InterNetwork).ToArray(); return addresses.Length > 0 && addresses.All(p => p.Equals(IPAddress.Loopback)); } catch (SocketException) { return false; } }
        internal static bool PrepareFile(string path, string backup) {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > 4194304) throw new InvalidDataException("HOSTS_FILE_TOO_LARGE");
            // A UTF-16 byte order mark picks that encoding so the appended line matches the file;
            // anything else is treated as UTF-8.
            bool little=bytes.Length>=2&&bytes[0]==0xFF&&bytes[1]==0xFE, big=bytes.Length>=2&&bytes[0]==0xFE&&bytes[1]==0xFF;
            var encoding=little?Encoding.Unicode:big?Encoding.BigEndianUnicode:Encoding.UTF8;
            bool installed=false; var text=encoding.GetString(bytes);
            foreach (var raw in text.Split('\n')) {
                var data=raw.Split('#')[0].Trim().TrimStart('\uFEFF').Split(null as char[],StringSplitOptions.RemoveEmptyEntries);
                if (data.Skip(1).Any(x=>x.Equals(Name,StringComparison.OrdinalIgnoreCase))) { if (data[0] != "127.0.0.1") throw new InvalidDataException("EXISTING_GAME_NAME_CONFLICT"); installed=true; }
            }
            if (installed) return false;
            // An existing backup is never overwritten, so it keeps the copy taken before the first
            // change.
            PatchCore.NoLinks(path); PatchCore.NoLinks(backup); Directory.CreateDirectory(Path.GetDirectoryName(backup)); if (!File.Exists(backup)) File.WriteAllBytes(backup,bytes);
            // The reopen denies other writers and must read back the same bytes, so an edit in
            // between aborts. The read leaves the position at the end for the append, and a failed
            // write truncates back.
            using (var stream=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read)) { if (stream.Length!=bytes.Length) throw new IOException("HOSTS_CHANGED"); var current=new byte[bytes.Length]; if (stream.Read(current,0,current.Length)!=current.Length || !bytes.SequenceEqual(current)) throw new IOException("HOSTS_CHANGED"); var add=encoding.GetBytes("\r\n# Sollelia local game connection\r\n127.0.0.1 "+Name+"\r\n"); try { stream.Write(add,0,add.Length); stream.Flush(true); } catch { stream.SetLength(bytes.Length); throw; } }
            return true;
        }
        // Elevated setup entry point for one absent hosts entry.
        public static int RunSetup(string root) { try { if (!new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)) return 5; string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"drivers","etc","hosts"); PrepareFile(path,Path.Combine(root,".patch","hosts.before-local-game")); return 0; } catch { return 1; } }
    }
}
