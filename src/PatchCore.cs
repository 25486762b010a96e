using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text.RegularExpressions; using System.Web.Script.Serialization;
namespace LanvaVan {
    public sealed class CheckFailure : IOException { public readonly string State; public CheckFailure(string state,string detail):base(detail){State=state;} }
    public sealed class CriticalFile { public string Path, SHA256; public long Size; }
    public sealed class StartupManifest { public string Channel, Version, ManifestSHA256, PublicBaseUrl; public CriticalFile[] Critical; }
    public sealed class FastResult { public StartupManifest Manifest; public long Milliseconds; public int FilesHashed; public long BytesHashed; }
    public sealed class NewsItem { public string Title,Date,Body,Image,Link; }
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
            if (internet) { candidate.MODE="INTERNET_TEST"; candidate.HOST="203.0.113.10"; candidate.LOGIN_PORT=23100; candidate.GAME_PORT=26102; candidate.ALLOW_TEST_HTTP_REGISTRATION=false; }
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
