/*
 * Relays a game client's TCP traffic from two loopback listeners to a remote server, rewriting the
 * login handoff so the client's follow-up game connection also comes through the relay. Internet
 * first requires LocalGameName.Name to resolve only to IPv4 loopback, then takes the ownership
 * marker, binds both listeners and marks the marker started. Each accepted socket becomes a Link
 * that connects upstream and copies bytes both ways until a side closes or it idles out.
 * RelayOwnership holds logs/relay-owner.json open for the relay's lifetime and, with the system
 * TCP table, tells a compatible running copy from a foreign process on the ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Linq;

namespace LanvaVan {
    public sealed class PlayerRelay : IDisposable {
        public const int LocalLogin = 33100;
        /// <summary>
        /// LoginHandoff writes this port into the handoff, so the client's game connection reaches
        /// this relay's game listener.
        /// </summary>
        public const int LocalGame = 36102;
        public int LoginPort { get; private set; }
        public int GamePort { get; private set; }

        public static PlayerRelay Internet(string root) {
            // Require the name to be loopback before taking either listener.
            bool ipv4 = false;
            // At least one IPv4 answer must exist and every one must be loopback; IPv6 answers are
            // ignored.
            foreach (var address in Dns.GetHostAddresses(LocalGameName.Name)) {
                if (address.AddressFamily == AddressFamily.InterNetwork) { if (!address.Equals(IPAddress.Loopback)) throw new IOException("LOCAL_GAME_NAME_NOT_LOOPBACK"); ipv4 = true; }
            }
            if (!ipv4) throw new IOException("LOCAL_GAME_NAME_NO_IPV4");
            var logDir = Path.Combine(root, "logs"); PatchCore.NoLinks(logDir); Directory.CreateDirectory(logDir);
            var log = Path.Combine(logDir, "player-relay.log"); PatchCore.NoLinks(log);
            // Acquire throws if either fixed port already has a listener, reporting whether it is
            // a compatible relay or a foreign process.
            var ownership = RelayOwnership.Acquire(root);
            PlayerRelay relay = null;
            try {
                // Bind the loopback listeners before reporting a first start.
                relay = new PlayerRelay(LocalLogin, LocalGame, IPAddress.Parse(TestChannel.InternetHost("203.0.113.10")), 23100, 26102, 300, log, true);
                // Ownership is attached before Started so that any later failure, handled by
                // disposing the relay, also writes STOPPED and closes the marker.
                relay.ownership = ownership; ownership.Started(); relay.Record("RELAY_STARTED");
                return relay;
            } catch (SocketException) { if (relay != null) relay.Dispose(); else ownership.Dispose(); throw new RelayStatusException("RELAY_PORT_OCCUPIED_BY_FOREIGN_PROCESS"); }
            catch { if (relay != null) relay.Dispose(); else ownership.Dispose(); throw new RelayStatusException("RELAY_START_FAILED"); }
        }
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        /// <summary>
        /// Guarded by gate together with stopped, so no link is added after Dispose has taken its
        /// snapshot.
        /// </summary>
        private readonly HashSet<Link> links = new HashSet<Link>();
        private readonly object gate = new object(), logGate = new object();
        private readonly string log;
        private readonly int idleSeconds;
        /// <summary>
        /// When true, the login stage's downstream is parsed frame by frame instead of copied raw.
        /// </summary>
        private readonly bool translate;
        private RelayOwnership ownership;
        private bool stopped;

        /// <summary>
        /// Only IPv4 remotes are accepted because each Link's upstream socket is IPv4. A bind
        /// failure disposes listeners already started before rethrowing.
        /// </summary>
        internal PlayerRelay(int localLogin, int localGame, IPAddress remote, int remoteLogin, int remoteGame, int idle, string path, bool rewrite = false) {
            if (remote.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("IPV4_REQUIRED");
            idleSeconds = idle; log = path; translate = rewrite;
            try {
                LoginPort = Listen(localLogin, remote, remoteLogin, "LOGIN");
                GamePort = Listen(localGame, remote, remoteGame, "GAME");
                Record("READY login=" + LoginPort + " game=" + GamePort);
            } catch { Dispose(); throw; }
        }

        private int Listen(int port, IPAddress remote, int destination, string stage) {
            var listener = new TcpListener(IPAddress.Loopback, port);
            // Set before Start, so no other socket can bind the same port while this listener
            // holds it.
            listener.Server.ExclusiveAddressUse = true;
            listener.Start(16); listeners.Add(listener);
            ThreadPool.QueueUserWorkItem(_ => {
                while (true) {
                    Socket client;
                    // Stop in Dispose makes AcceptSocket throw, which ends this loop.
                    try { client = listener.AcceptSocket(); } catch (SocketException) { return; } catch (ObjectDisposedException) { return; } catch (InvalidOperationException) { return; }
                    Link link;
                    lock (gate) {
                        // At most 16 links at once; surplus or post-stop connections are closed
                        // and accepting continues.
                        if (stopped || links.Count >= 16) { client.Close(); continue; }
                        link = new Link(this, client, stage); links.Add(link);
                    }
                    // link is declared inside the loop, so each queued closure runs its own Link.
                    ThreadPool.QueueUserWorkItem(state => link.Run(remote, destination));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private sealed class Link {
            private readonly PlayerRelay owner; private readonly Socket client; private readonly Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            /// <summary>
            /// up counts client-to-server bytes and down server-to-client; last is the tick of the
            /// latest traffic, read by the idle timer; closed lets Close act once.
            /// </summary>
            private readonly string stage; private long up, down; private int closed; private long last = DateTime.UtcNow.Ticks;
            public Link(PlayerRelay owner, Socket client, string stage) { this.owner = owner; this.client = client; this.stage = stage; }
            public void Close() { if (Interlocked.Exchange(ref closed, 1) == 0) { client.Close(); server.Close(); } }
            public void Run(IPAddress remote, int port) {
                Timer timer = null;
                try {
                    var connect = server.BeginConnect(remote, port, null, null);
                    // The upstream connect waits at most 5 seconds; a timeout is reported as an
                    // IOException.
                    using (connect.AsyncWaitHandle) { if (!connect.AsyncWaitHandle.WaitOne(5000)) throw new IOException("CONNECT_TIMEOUT"); }
                    server.EndConnect(connect); client.NoDelay = server.NoDelay = true; owner.Record(stage + " CONNECTED");
                    // Checks every second. With idleSeconds 300, a link with no traffic for over
                    // 300 s is closed, which makes both pumps fail out.
                    timer = new Timer(_ => { if (DateTime.UtcNow.Ticks - Interlocked.Read(ref last) > TimeSpan.FromSeconds(owner.idleSeconds).Ticks) Close(); }, null, 1000, 1000);
                    using (var done = new ManualResetEvent(false)) {
                        // Upload runs on another pool thread while this one carries the download;
                        // done holds cleanup until the upload has finished.
                        ThreadPool.QueueUserWorkItem(_ => { try { Pump(client, server, true); } finally { done.Set(); } });
                        if (owner.translate && stage == "LOGIN") PumpLogin(); else Pump(server, client, false);
                        done.WaitOne();
                    }
                } catch (SocketException) { owner.Record(stage + " CONNECTION_ERROR"); }
                catch (IOException) { owner.Record(stage + " CONNECT_TIMEOUT_OR_IO_ERROR"); }
                catch (ObjectDisposedException) {}
                finally { if (timer != null) timer.Dispose(); Close(); lock (owner.gate) owner.links.Remove(this); owner.Record(stage + " CLOSED tx=" + Interlocked.Read(ref up) + " rx=" + Interlocked.Read(ref down)); }
            }
            /// <summary>
            /// With eof set, a close before the first byte returns null, meaning a clean end
            /// between frames; a close partway through throws.
            /// </summary>
            private byte[] Exact(int length, bool eof = false) { var data = new byte[length]; int offset = 0; while (offset < length) { int r = server.Receive(data, offset, length - offset, SocketFlags.None); if (r == 0) { if (eof && offset == 0) return null; throw new IOException("TRUNCATED_LOBBY_FRAME"); } offset += r; Interlocked.Exchange(ref last, DateTime.UtcNow.Ticks); } return data; }
            private void Send(byte[] b) { int offset = 0; while (offset < b.Length) { int r = client.Send(b, offset, b.Length - offset, SocketFlags.None); if (r == 0) throw new IOException("SEND_CLOSED"); offset += r; } Interlocked.Add(ref down, b.Length); }
            private void PumpLogin() {
                try {
                    while (true) {
                        var header = Exact(4, true);
                        if (header == null) { client.Shutdown(SocketShutdown.Send); return; }
                        // Header bytes 64 80 0A 00 give opcode 0x8064 (32868) and declared length
                        // 10, so 10 payload bytes are read and passed to LoginHandoff.Rewrite.
                        int opcode = header[0] | (header[1] << 8), declared = header[2] | (header[3] << 8);
                        byte[] payload = Exact(LoginHandoff.PhysicalLength(opcode, declared));
                        // Rewrite changes only the two port bytes, so the header is forwarded
                        // unchanged.
                        if (opcode == 32868) { LoginHandoff.Rewrite(payload); owner.Record("HANDOFF_PORT_REWRITTEN"); }
                        Send(header); Send(payload);
                        // For opcode 32769 with at least 9 payload bytes starting with two zero
                        // bytes, one more byte follows the frame and is forwarded as is.
                        if (opcode == 32769 && payload.Length >= 9 && payload[0] == 0 && payload[1] == 0) Send(Exact(1));
                    }
                } catch (SocketException) { Close(); }
                catch (IOException) { owner.Record("LOBBY_FRAME_REJECTED_OR_IO_ERROR"); Close(); }
                catch (ObjectDisposedException) { Close(); }
            }
            /// <summary>
            /// Partial sends are finished before the next receive. When input ends, only output's
            /// send side is shut, so the other direction keeps running.
            /// </summary>
            private void Pump(Socket input, Socket output, bool upload) {
                try {
                    var buffer = new byte[32768]; int count;
                    while ((count = input.Receive(buffer)) > 0) {
                        int offset = 0;
                        while (offset < count) { int sent = output.Send(buffer, offset, count - offset, SocketFlags.None); if (sent == 0) throw new IOException(); offset += sent; }
                        // Refreshing last after each forwarded chunk keeps the idle timer from
                        // closing an active link.
                        Interlocked.Exchange(ref last, DateTime.UtcNow.Ticks);
                        if (upload) Interlocked.Add(ref up, count); else Interlocked.Add(ref down, count);
                    }
                    output.Shutdown(SocketShutdown.Send);
                } catch (SocketException) { Close(); } catch (ObjectDisposedException) { Close(); } catch (IOException) { Close(); }
            }
        }

        /// <summary>
        /// Past 1 MiB the log is emptied before the next line, and each line starts with a UTC ISO
        /// 8601 timestamp. IO and access errors are swallowed.
        /// </summary>
        private void Record(string text) {
            if (log == null) return;
            lock (logGate) try { if (File.Exists(log) && new FileInfo(log).Length > 1048576) File.WriteAllText(log, ""); File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Only the first call acts. Links are closed outside gate because each closing link's Run
        /// takes gate to remove itself; stopping listeners ends their accept loops.
        /// </summary>
        public void Dispose() {
            Link[] active;
            lock (gate) { if (stopped) return; stopped = true; active = links.ToArray(); }
            foreach (var listener in listeners) listener.Stop();
            foreach (var link in active) link.Close();
            if (ownership != null) { ownership.Dispose(); ownership = null; }
            Record("STOPPED");
        }
    }
    public sealed class RelayStatusException : IOException { public readonly string Status; public readonly int OwnerPid; public RelayStatusException(string status, int pid = 0) : base(status) { Status = status; OwnerPid = pid; } }
    public sealed class RelayOwnerRecord { public int PID; public long StartTicks; public string Executable, SHA256, Protocol, State; }
    public sealed class RelayOwnership : IDisposable {
        /// <summary>
        /// Compatible compares this value too, so a relay built with another value is never treated
        /// as compatible.
        /// </summary>
        public const string Protocol = "SOLLELIA-INTERNET-33100-36102-VPS23100-26102-HANDOFF-v1";
        /// <summary>
        /// Held open from Acquire to Dispose, sharing only reads: another Acquire's open fails, and
        /// so does CleanupStale's lock.
        /// </summary>
        private FileStream file;
        private RelayOwnerRecord record;
        [DllImport("iphlpapi.dll", SetLastError=true)]
        private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);
        public static int PortOwner(int port) {
            // The first call only learns the buffer size; a failure on the second call throws.
            int size = 0; GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0); IntPtr buffer = Marshal.AllocHGlobal(size);
            // Walks the 24-byte rows after the 4-byte count, taking the local port from bytes 8
            // and 9 high byte first. It returns the PID at offset 20 of the first row with that
            // port and local address 0 or 0x0100007F, else 0.
            try { if (GetExtendedTcpTable(buffer, ref size, false, 2, 3, 0) != 0) throw new IOException("TCP_OWNER_QUERY_FAILED"); int count = Marshal.ReadInt32(buffer); for (int i = 0; i < count; i++) { IntPtr row = IntPtr.Add(buffer, 4 + i * 24); int lp = (Marshal.ReadByte(row, 8) << 8) | Marshal.ReadByte(row, 9); uint la = (uint)Marshal.ReadInt32(row, 4); if (lp == port && (la == 0 || la == 0x0100007F)) return Marshal.ReadInt32(row, 20); } return 0; } finally { Marshal.FreeHGlobal(buffer); }
        }
        private static string Marker(string root) { var dir = Path.Combine(root, "logs"); PatchCore.NoLinks(dir); Directory.CreateDirectory(dir); var result = Path.Combine(dir, "relay-owner.json"); PatchCore.NoLinks(result); return result; }
        /// <summary>
        /// The marker must be at most 8192 bytes and say RELAY_STARTED. The PID, start time (which
        /// catches a reused PID), protocol, path and hash must all match. That hash must equal this
        /// process's own, and the PID must hold both ports. Any exception gives false.
        /// </summary>
        private static bool Compatible(string path, int pid) { try { RelayOwnerRecord r; using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) using (var reader = new StreamReader(stream)) { if (stream.Length > 8192) return false; r = new JavaScriptSerializer().Deserialize<RelayOwnerRecord>(reader.ReadToEnd()); } using (var process = Process.GetProcessById(pid)) { string executable = process.MainModule.FileName; return r != null && r.State == "RELAY_STARTED" && r.PID == pid && r.StartTicks == process.StartTime.ToUniversalTime().Ticks && r.Protocol == Protocol && string.Equals(executable, r.Executable, StringComparison.OrdinalIgnoreCase) && r.SHA256 == PatchCore.Hash(executable) && r.SHA256 == PatchCore.Hash(Process.GetCurrentProcess().MainModule.FileName) && PortOwner(PlayerRelay.LocalLogin) == pid && PortOwner(PlayerRelay.LocalGame) == pid; } } catch { return false; } }
        /// <summary>
        /// Always throws, looking for the marker beside the port owner's executable and reporting
        /// its PID either way.
        /// </summary>
        private static void Occupied(int pid) { bool compatible = false; try { using (var process = Process.GetProcessById(pid)) compatible = Compatible(Path.Combine(Path.GetDirectoryName(process.MainModule.FileName), "logs", "relay-owner.json"), pid); } catch {} throw new RelayStatusException(compatible ? "RELAY_ALREADY_RUNNING_COMPATIBLE" : "RELAY_PORT_OCCUPIED_BY_FOREIGN_PROCESS", pid); }
        // Remove our own stale marker without racing a compatible replacement start.
        public static void CleanupStale(string root) {
            string path = Marker(root);
            if (!File.Exists(path)) return;
            // The FileShare.None lock fails while a relay holds the marker, and the IOException
            // ends cleanup. Otherwise the marker is emptied only when neither port has a listener
            // and it is not already empty.
            try { using (var exclusive = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                if (PortOwner(PlayerRelay.LocalLogin) != 0 || PortOwner(PlayerRelay.LocalGame) != 0) return;
                if (exclusive.Length == 0) return; exclusive.SetLength(0); exclusive.Flush(true);
            } } catch (IOException) {}
        }
        public static RelayOwnership Acquire(string root) {
            string path = Marker(root); var result = new RelayOwnership();
            // If the marker cannot be opened, another holder has it, so the login port's owner is
            // checked for a compatible relay; otherwise start failed.
            try { result.file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read); }
            catch (IOException) { int owner = PortOwner(PlayerRelay.LocalLogin); if (owner != 0 && Compatible(path, owner)) throw new RelayStatusException("RELAY_ALREADY_RUNNING_COMPATIBLE", owner); throw new RelayStatusException("RELAY_START_FAILED"); }
            try {
                foreach (int port in new[] { PlayerRelay.LocalLogin, PlayerRelay.LocalGame }) { int owner = PortOwner(port); if (owner != 0) Occupied(owner); }
                // StartTicks and the executable hash are what Compatible later checks against the
                // live process.
                using (var process = Process.GetCurrentProcess()) result.record = new RelayOwnerRecord { PID = process.Id, StartTicks = process.StartTime.ToUniversalTime().Ticks, Executable = process.MainModule.FileName, SHA256 = PatchCore.Hash(process.MainModule.FileName), Protocol = Protocol, State = "STARTING" };
                // Any failure disposes the partial ownership, writing STOPPED if a record exists
                // and closing the marker.
                result.Write(); return result;
            } catch { result.Dispose(); throw; }
        }
        /// <summary>
        /// Truncating before writing leaves no old bytes after a shorter record; Flush(true) pushes
        /// it to disk.
        /// </summary>
        private void Write() { byte[] data = System.Text.Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(record)); file.Position=0; file.SetLength(0); file.Write(data,0,data.Length); file.Flush(true); }
        /// <summary>
        /// Compatible accepts only this state, so a copy still starting is never reported as a
        /// compatible running relay.
        /// </summary>
        public void Started() { record.State = "RELAY_STARTED"; Write(); }
        /// <summary>
        /// A second call does nothing. The first writes STOPPED when a record exists and closes the
        /// file even if that write fails.
        /// </summary>
        public void Dispose() { if (file == null) return; try { if (record != null) { record.State = "STOPPED"; Write(); } } finally { file.Dispose(); file = null; } }
    }
}
