/*
 * Fetches, verifies and installs signed patch releases over HTTPS. Check takes the server base
 * from the locally verified startup settings, downloads an RSA-signed index and checks its fields
 * and version against the installed ones. When the index is newer, Check downloads the startup
 * file, its signature and the manifest and matches them to the index hashes. Install rechecks the
 * origin and passes the offer to TestChannel with a callback that streams each file, named by its
 * SHA-256, through the transport. RepairRemote does the same for broken entries that must match
 * the installed manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace LanvaVan {
public sealed class SignedIndex { public string Channel,Version,ManifestSHA256,StartupSHA256,MinimumLauncherVersion; public bool Mandatory; }
public sealed class UpdateOffer { public SignedIndex Index; public byte[] Manifest,Startup,StartupSignature; public string BaseUrl; public bool UpdateAvailable; }

public interface IPatchTransport {
    byte[] Get(Uri uri,int maximum);
    void Save(Uri uri,string path,long maximum,CancellationToken cancel);
}

public sealed class HttpsPatchTransport : IPatchTransport {
    static HttpWebRequest Request(Uri uri){
	        // Only https on port 443 with no user info and a non-loopback host is accepted, and
	        // redirects are off, so a response cannot move the request to another origin.
	        if(uri.Scheme!="https" || uri.Port!=443 || !String.IsNullOrEmpty(uri.UserInfo) || uri.IsLoopback) throw new InvalidDataException("HTTPS_REQUIRED");
	        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(uri); r.AllowAutoRedirect=false; r.Timeout=10000; r.ReadWriteTimeout=10000; r.Method="GET"; return r;
    }
    public byte[] Get(Uri uri,int maximum){
        using(HttpWebResponse response=(HttpWebResponse)Request(uri).GetResponse())
        using(Stream input=response.GetResponseStream())
        using(MemoryStream output=new MemoryStream()){
            // The declared length is checked first, but the loop also counts bytes, because a
            // response can omit or understate its length.
            if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>maximum) throw new IOException("PATCH_HTTP_REJECTED");
            var b=new byte[65536]; int n; while((n=input.Read(b,0,b.Length))>0){ if(output.Length+n>maximum) throw new IOException("PATCH_SIZE_REJECTED"); output.Write(b,0,n); }
            return output.ToArray();
        }
    }
    /// <summary>
    /// Here maximum is the exact expected size: the body may neither exceed it nor fall short of
    /// it. CreateNew makes the call fail if the staging path already exists.
    /// </summary>
    public void Save(Uri uri,string path,long maximum,CancellationToken cancel){
        using(HttpWebResponse response=(HttpWebResponse)Request(uri).GetResponse())
        using(Stream input=response.GetResponseStream())
        using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
            if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>maximum) throw new IOException("PATCH_HTTP_REJECTED"); var b=new byte[65536]; int n; long total=0;
            while((n=input.Read(b,0,b.Length))>0){ cancel.ThrowIfCancellationRequested(); total+=n; if(total>maximum) throw new IOException("PATCH_SIZE_REJECTED"); output.Write(b,0,n); }
            // Flush(true) writes the data through to disk before the length check.
            output.Flush(true); if(total!=maximum) throw new IOException("PATCH_LENGTH_REJECTED");
        }
    }
}
public static class OnlinePatch {
    public const string IndexPath="launcher/private-test/index.json",SignaturePath="launcher/private-test/index.json.sig",ManifestPath="launcher/private-test/manifest.test.json",StartupPath="launcher/private-test/startup.json",StartupSignaturePath="launcher/private-test/startup.json.sig";
    public static string ValidateBase(string value){
        Uri u; if(!Uri.TryCreate(value,UriKind.Absolute,out u) || u.Scheme!="https" || u.Port!=443 || u.IsLoopback || !String.IsNullOrEmpty(u.UserInfo) || u.Query.Length>0 || u.Fragment.Length>0 || Uri.CheckHostName(u.Host)!=UriHostNameType.Dns) throw new InvalidDataException("TRUSTED_HTTPS_BASE_REQUIRED");
        // Only the scheme and host are kept, so a value with a path still maps to the server root
        // with a trailing slash. The default port 443 is not written.
        return u.GetLeftPart(UriPartial.Authority)+"/";
    }
    static Uri Address(string baseUrl,string path){ return new Uri(baseUrl+path); }
    internal static string SHA(byte[] b){ using(SHA256 a=SHA256.Create()) return BitConverter.ToString(a.ComputeHash(b)).Replace("-",""); }
    public static UpdateOffer Check(string root,IPatchTransport transport){
        StartupManifest config=LauncherState.ReadStartup(root,LauncherState.PublicKey()); if(String.IsNullOrEmpty(config.PublicBaseUrl)) throw new InvalidOperationException("HTTPS_NOT_CONFIGURED"); string baseUrl=ValidateBase(config.PublicBaseUrl);
        byte[] indexBytes=transport.Get(Address(baseUrl,IndexPath),65536), sig=transport.Get(Address(baseUrl,SignaturePath),4096);
        // The index is used only after its signature verifies against the embedded public key, and
        // that key is not persisted in the key store.
        using(RSACryptoServiceProvider r=new RSACryptoServiceProvider()){ r.PersistKeyInCsp=false; r.FromXmlString(LauncherState.PublicKey()); if(!r.VerifyData(indexBytes,CryptoConfig.MapNameToOID("SHA256"),sig)) throw new InvalidDataException("PATCH_INDEX_SIGNATURE_REJECTED"); }
        SignedIndex index=new JavaScriptSerializer().Deserialize<SignedIndex>(Encoding.UTF8.GetString(indexBytes));
        if(index==null || index.Channel!="private-test" || !Regex.IsMatch(index.Version??"","\\A\\d+\\.\\d+\\.\\d+-test\\z") || !Regex.IsMatch(index.ManifestSHA256??"","\\A[A-Fa-f0-9]{64}\\z") || !Regex.IsMatch(index.StartupSHA256??"","\\A[A-Fa-f0-9]{64}\\z")) throw new InvalidDataException("PATCH_INDEX_REJECTED");
        // A release that needs a launcher newer than 0.2.4, or that gives no parsable minimum, is
        // refused.
        Version minimum; if(!Version.TryParse(index.MinimumLauncherVersion,out minimum) || minimum>new Version("0.2.4")) throw new InvalidDataException("LAUNCHER_SELF_UPDATE_REQUIRED");
        // The -test suffix is dropped before comparing, so an index at 0.3.1-test against an
        // installed 0.3.0-test is an update, while equal numbers must carry the same manifest
        // hash.
        Version current=new Version(config.Version.Split('-')[0]), target=new Version(index.Version.Split('-')[0]);
        if(target<current) throw new InvalidDataException("PATCH_DOWNGRADE_REJECTED");
        if(target==current) {
            if(!index.ManifestSHA256.Equals(config.ManifestSHA256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PATCH_VERSION_REUSED_WITH_DIFFERENT_CONTENT");
            return new UpdateOffer{Index=index,BaseUrl=baseUrl,UpdateAvailable=false};
        }
        // The manifest is allowed up to 64 MiB, and the hashes are compared only after all three
        // downloads finish.
        byte[] startup=transport.Get(Address(baseUrl,StartupPath),65536), startupSig=transport.Get(Address(baseUrl,StartupSignaturePath),4096), manifest=transport.Get(Address(baseUrl,ManifestPath),64*1024*1024);
        if(!SHA(startup).Equals(index.StartupSHA256,StringComparison.OrdinalIgnoreCase) || !SHA(manifest).Equals(index.ManifestSHA256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PATCH_HASH_REJECTED");
        // The signed startup file must name the same version, manifest hash and server base as the
        // index, which binds the two signed documents together.
        StartupManifest offered=LauncherState.VerifyStartupBytes(startup,startupSig,LauncherState.PublicKey()); if(offered.Version!=index.Version || !offered.ManifestSHA256.Equals(index.ManifestSHA256,StringComparison.OrdinalIgnoreCase) || ValidateBase(offered.PublicBaseUrl)!=baseUrl) throw new InvalidDataException("PATCH_IDENTITY_REJECTED");
        return new UpdateOffer{Index=index,BaseUrl=baseUrl,Manifest=manifest,Startup=startup,StartupSignature=startupSig,UpdateAvailable=true};
    }
    public static int Install(string root,string gameRoot,TestConfig current,UpdateOffer offer,IPatchTransport transport,CancellationToken cancel,Action<int,int> progress){
        if(offer==null || !offer.UpdateAvailable || offer.Manifest==null) throw new InvalidDataException("PATCH_OFFER_REQUIRED");
        // The base in the offer is compared with the one configured at install time, so an offer
        // cannot survive a change of server setting.
        if(ValidateBase(offer.BaseUrl)!=ValidateBase(LauncherState.ReadStartup(root,LauncherState.PublicKey()).PublicBaseUrl)) throw new InvalidDataException("PATCH_ORIGIN_CHANGED");
        // Each payload is fetched by its lowercase hash into the staging path that TestChannel
        // supplies. Cancellation is checked before each file and during each copy.
        return TestChannel.InstallRemoteVerified(root,gameRoot,current,offer.Manifest,offer.Startup,offer.StartupSignature,(entry,stage)=>{ cancel.ThrowIfCancellationRequested(); transport.Save(Address(offer.BaseUrl,"launcher/patches/sha256/"+entry.SHA256.ToLowerInvariant()+".bin"),stage,entry.SIZE,cancel); },()=>{ cancel.ThrowIfCancellationRequested(); return PatchCore.ClientRunning(); },progress);
    }
    public static int RepairRemote(string root,string gameRoot,TestConfig config,Entry[] broken,IPatchTransport transport,CancellationToken cancel,Action<ScanProgress> progress){
        StartupManifest startup=LauncherState.ReadStartup(root,LauncherState.PublicKey());
        Manifest manifest=TestChannel.Load(root,config);
        // Repair goes ahead only when the startup file, the test config and the loaded manifest
        // agree on hash and version.
        if(startup.ManifestSHA256!=config.MANIFEST_SHA256 || manifest.VERSION!=startup.Version) throw new InvalidDataException("REPAIR_IDENTITY_REJECTED");
        var expected=manifest.FILES.ToDictionary(e=>e.PATH);
        // Every broken entry must appear in the manifest with the same hash and size, so a caller
        // cannot request other paths or contents.
        foreach(Entry e in broken) if(!expected.ContainsKey(e.PATH) || expected[e.PATH].SHA256!=e.SHA256 || expected[e.PATH].SIZE!=e.SIZE) throw new InvalidDataException("REPAIR_MANIFEST_MISMATCH");
        string baseUrl=ValidateBase(startup.PublicBaseUrl); int done=0; long bytes=0;
        // Progress is reported after each file is saved. The byte count adds whole entry sizes,
        // and the total is summed again on every report.
        return PatchCore.ApplyValidated(gameRoot,new Manifest{FILES=broken},(e,p)=>{ cancel.ThrowIfCancellationRequested(); transport.Save(Address(baseUrl,"launcher/patches/sha256/"+e.SHA256.ToLowerInvariant()+".bin"),p,e.SIZE,cancel); bytes+=e.SIZE; progress(new ScanProgress{Current=++done,Total=broken.Length,File=e.PATH,Bytes=bytes,TotalBytes=broken.Sum(x=>x.SIZE)}); },PatchCore.ClientRunning,(a,b)=>cancel.ThrowIfCancellationRequested(),null);
    }
}
}
