/*
 * Builds a launcher window whose buttons each run an async action that first downloads and
 * verifies a signed manifest, then counts mismatched files, applies updates through PatchCore, or
 * starts the game. The manifest and its raw and signature bytes live in shared fields, so
 * LoadManifest runs before anything reads them. Refusals are reported by throwing, and Add shows
 * the message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;

namespace LanvaVan {
  public sealed class LauncherForm : Form {
    private readonly string root=AppDomain.CurrentDomain.BaseDirectory;
    private readonly Label status=new Label{AutoSize=false,Height=80,Dock=DockStyle.Top};
    private readonly Label version=new Label{AutoSize=false,Height=45,Dock=DockStyle.Top};
    private readonly TextBox notes=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
    private readonly ProgressBar progress=new ProgressBar{Dock=DockStyle.Bottom,Height=22};
    private readonly FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=100};
    private Manifest manifest;
    private byte[] raw,signature;

    public LauncherForm() {
      Text="เกมตัวอย่าง"; Size=new Size(650,530); MinimumSize=Size; Font=new Font("Tahoma",11); Padding=new Padding(20);
      version.Text="เวอร์ชันที่ติดตั้ง: ยังไม่ได้ตรวจสอบ"; status.Text="ตรวจสอบอัปเดตก่อนเข้าเกม";
      Controls.Add(notes); Controls.Add(status); Controls.Add(version); Controls.Add(buttons); Controls.Add(progress);
      Add("ตรวจสอบอัปเดต",async()=>{await LoadManifest();CheckFiles();});
      Add("อัปเดตเกม",UpdateFiles); Add("ตรวจสอบไฟล์",async()=>{await LoadManifest();CheckFiles();}); Add("ซ่อมไฟล์",UpdateFiles);
      // Launch is refused while the client is running, while an unfinished update journal exists,
      // or while any manifest entry fails PatchCore.Matches; only then is the contract built and
      // the process handle started and disposed.
      Add("เข้าเกม",async()=>{await LoadManifest(); if(PatchCore.ClientRunning()) throw new InvalidOperationException("CLIENT_RUNNING"); if(File.Exists(Path.Combine(root,".patch","journal.json"))) throw new InvalidOperationException("กรุณาซ่อมไฟล์เพื่อกู้คืนการอัปเดตที่ค้างอยู่"); if(manifest.FILES.Any(e=>!PatchCore.Matches(root,e))) throw new InvalidOperationException("REPAIR_REQUIRED"); var s=PatchCore.LaunchContract(root,manifest); using(Process.Start(s)){} status.Text="เปิดเกมแล้ว";});
    }

    private void Add(string text,Func<Task> action) {
      var b=new Button{Text=text,AutoSize=true,Height=38}; buttons.Controls.Add(b);
      // The whole panel is disabled so actions cannot overlap on the shared fields, and finally
      // re-enables it even after a failure.
      b.Click+=async(s,e)=>{ buttons.Enabled=false; try{await action();}catch(Exception x){status.Text="ยังดำเนินการไม่ได้: "+x.Message;}finally{buttons.Enabled=true;}
      };
    }

    private static byte[] Fetch(string address,int maximum) {
      // Only https addresses without embedded credentials are accepted, and redirects are disabled
      // below.
      var u=new Uri(address); if(u.Scheme!="https" || !string.IsNullOrEmpty(u.UserInfo)) throw new InvalidDataException("HTTPS_REQUIRED");
      var request=(HttpWebRequest)WebRequest.Create(u); request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=15000;
      using(var response=(HttpWebResponse)request.GetResponse()) using(var stream=response.GetResponseStream()) using(var output=new MemoryStream()) {
        if(response.StatusCode!=HttpStatusCode.OK) throw new IOException("HTTP_STATUS"); var b=new byte[8192]; int n;
        // The cap is checked before each write, so with maximum 4096 the response fails as soon as
        // a 4097th byte arrives.
        while((n=stream.Read(b,0,b.Length))>0) { if(output.Length+n>maximum) throw new IOException("RESPONSE_TOO_LARGE"); output.Write(b,0,n); }
        return output.ToArray();
      }
    }

    private async Task LoadManifest() {
      status.Text="กำลังตรวจลายเซ็นและข้อมูลอัปเดต…"; var urlPath=Path.Combine(root,"config","update-url.txt");
      if(!File.Exists(urlPath) || string.IsNullOrWhiteSpace(File.ReadAllText(urlPath))) throw new InvalidOperationException("ยังไม่ได้กำหนดบริการอัปเดต"); var url=File.ReadAllText(urlPath).Trim();
      // The signature comes from the same address with .sig appended, capped at 4096 bytes, while
      // the manifest may reach 64 MiB.
      raw=await Task.Run(()=>Fetch(url,64*1024*1024)); signature=await Task.Run(()=>Fetch(url+".sig",4096));
      string publicKey; using(var reader=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("trusted-public-key.xml"))) publicKey=reader.ReadToEnd();
      manifest=PatchCore.Verify(raw,signature,publicKey);
      // The verified manifest must list Client/Client.exe with exactly this SHA-256 value,
      // compared case-insensitively.
      if(!manifest.FILES.Any(e=>e.PATH=="Client/Client.exe" && e.SHA256.Equals("6B50D4DE5A9A2C50C62C3302F498FBC6306C018058E2420F5C7F7521F5504ACC",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("CLIENT_MANIFEST_ENTRY_REQUIRED");
      var versionPath=Path.Combine(root,".patch","installed-version.txt");
      if(File.Exists(versionPath)) {
        Version installed,available;
        // Only the part before the first hyphen is compared, so 1.2.0-beta against installed 1.3.0
        // is rejected; if either side fails to parse, the check is skipped.
        if(Version.TryParse(File.ReadAllText(versionPath).Trim().Split('-')[0],out installed) &&
            Version.TryParse(manifest.VERSION.Split('-')[0],out available) && available<installed) throw new InvalidDataException("DOWNGRADE_REJECTED");
      }
      version.Text="เวอร์ชันที่ติดตั้ง: "+(File.Exists(versionPath)?File.ReadAllText(versionPath).Trim():"ยังไม่ได้ยืนยัน")+"   ล่าสุด: "+manifest.VERSION;
      notes.Text=manifest.NOTES??""; status.Text="ตรวจลายเซ็นสำเร็จ";
    }

    private void CheckFiles() {
      int pending=manifest.FILES.Count(e=>!PatchCore.Matches(root,e)); status.Text=pending==0?"ไฟล์ตรงกับ manifest ครบแล้ว":"ต้องอัปเดต/ซ่อม "+pending+" ไฟล์";
    }

    private async Task UpdateFiles() {
      // Apply runs on a worker thread, so progress goes through BeginInvoke; total 0 shows 100,
      // otherwise 3 of 12 files shows 25.
      await LoadManifest(); progress.Value=0; var done=await Task.Run(()=>PatchCore.Apply(root,manifest,PatchCore.Download,PatchCore.ClientRunning,(finished,total)=>BeginInvoke(new Action(()=>{progress.Value=total==0?100:finished*100/total; status.Text="ตรวจไฟล์ดาวน์โหลด "+finished+" / "+total;})),null));
      // The version is recorded only after Apply returns without throwing, and LoadManifest reads
      // it for the downgrade check.
      File.WriteAllText(Path.Combine(root,".patch","installed-version.txt"),manifest.VERSION); progress.Value=100; status.Text="อัปเดตสำเร็จ "+done+" ไฟล์";
    }
  }
}
