using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LanvaVan {
  /// <summary>
  /// The test channel's window: readiness check and news, Play (through the local relay in
  /// INTERNET_TEST), online update, repair from the update service or from install media,
  /// registration and cancel.
  /// </summary>
  public sealed class TestLauncherForm : Form {
    private readonly string root=AppDomain.CurrentDomain.BaseDirectory;
    private readonly bool internet;
    private readonly Label state=new Label{AutoSize=false,Height=90,Dock=DockStyle.Top,UseCompatibleTextRendering=true};
    private readonly Label status=new Label{AutoSize=false,Height=50,Dock=DockStyle.Top,UseCompatibleTextRendering=true};
    private readonly TextBox news=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BorderStyle=BorderStyle.None,TabStop=false};
    private readonly ProgressBar progress=new ProgressBar{Dock=DockStyle.Bottom,Height=14};
    private readonly FlowLayoutPanel buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=110};
    private readonly GoldButton play=new GoldButton{Text="เข้าเกม",Primary=true,Width=170,Height=48,Enabled=false}, stop=new GoldButton{Text="ยกเลิก",Width=120,Height=48,Enabled=false};
    private CancellationTokenSource cancel;
    private bool ready;

    public TestLauncherForm(bool internet) {
      this.internet=internet; Text="เกมตัวอย่าง - ช่องทดสอบ"+(internet?" (อินเทอร์เน็ต)":""); Size=new Size(820,600); MinimumSize=Size; Padding=new Padding(20);
      BackColor=Color.FromArgb(29,27,25); ForeColor=Color.Beige; Font=Theme.Font(18); Icon=Theme.AppIcon(); state.Font=Theme.Font(22,FontStyle.Bold); news.BackColor=BackColor; news.ForeColor=ForeColor;
      Controls.Add(news); Controls.Add(status); Controls.Add(state); Controls.Add(buttons); Controls.Add(progress);
      Add(play,Play); Add(new GoldButton{Text="อัปเดต"},UpdateGame); Add(new GoldButton{Text="ซ่อมไฟล์"},()=>Repair(null));
      Add(new GoldButton{Text="ซ่อมจากแผ่นติดตั้ง"},()=>{ using(var pick=new FolderBrowserDialog{Description="เลือกโฟลเดอร์แผ่นติดตั้งเกม"}) return pick.ShowDialog(this)==DialogResult.OK?Repair(pick.SelectedPath):Task.FromResult(0); });
      // Mono cannot open a web address through the shell, so on Unix the desktop's xdg-open gets it.
      Add(new GoldButton{Text="สมัครสมาชิก"},()=>{ string address=RuntimeProfile.Resolve(TestChannel.Config(root),internet).Registration; if(Environment.OSVersion.Platform==PlatformID.Unix) Process.Start("xdg-open",address); else Process.Start(address); return Task.FromResult(0); });
      // Cancel stays usable while an action runs; it cancels the scan, update or repair.
      buttons.Controls.Add(stop); stop.Click+=(s,e)=>cancel.Cancel();
      Shown+=async(s,e)=>await Run(()=>Task.FromResult(0));
    }

    private void Add(GoldButton b,Func<Task> action) {
      if(b!=play){ b.Width=Math.Max(120,TextRenderer.MeasureText(b.Text,Font).Width+24); b.Height=48; }
      buttons.Controls.Add(b); b.Click+=async(s,e)=>await Run(action);
    }

    /// <summary>
    /// One action at a time: the buttons but Cancel stay disabled while it runs, a failure shows
    /// only as status text, and the readiness check runs again after it.
    /// </summary>
    private async Task Run(Func<Task> action) {
      foreach(Control c in buttons.Controls) c.Enabled=c==stop; cancel=new CancellationTokenSource();
      try{ await action(); }
      catch(OperationCanceledException){ status.Text="ยกเลิกแล้ว"; }
      catch(Exception x){ status.Text="ยังดำเนินการไม่ได้: "+x.Message; }
      finally{ await Check(); foreach(Control c in buttons.Controls) c.Enabled=c!=stop && (c!=play || ready); }
    }

    private async Task Check() {
      string text;
      try{ var config=TestChannel.Config(root); string key=LauncherState.PublicKey(); await Task.Run(()=>LauncherState.FastCheck(root,config,key)); text="READY_TO_PLAY"; }
      catch(Exception x){ text=LauncherState.State(x)+Environment.NewLine+x.Message; }
      ready=text=="READY_TO_PLAY"; state.Text=text;
      try{ news.Text=string.Join(Environment.NewLine+Environment.NewLine,LauncherState.News(root).Select(n=>n.Title+"   "+n.Date+Environment.NewLine+n.Body)); }
      catch(Exception x){ news.Text="ยังโหลดข่าวไม่ได้: "+x.Message; }
    }

    /// <summary>
    /// Progress waits until the window shows it, so it never lands after the action's last status.
    /// </summary>
    private void Post(int current,int total,string what) {
      Invoke(new Action(()=>{ progress.Value=total==0?100:current*100/total; status.Text=what+" "+current+" / "+total; }));
    }

    private async Task Play() {
      await Check(); if(!ready) throw new InvalidOperationException("ยังไม่พร้อมเข้าเกม");
      var profile=RuntimeProfile.Resolve(TestChannel.Config(root),internet); PlayerRelay relay=null;
      if(profile.Mode=="INTERNET_TEST") {
        if(!LocalGameName.Ready()) {
          if(Theme.Dialog(this,"ต้องเพิ่มชื่อ "+LocalGameName.Name+" ให้เครื่องนี้ก่อนเข้าเกม โดยใช้สิทธิ์ผู้ดูแลระบบ","เกมตัวอย่าง",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
          using(var setup=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--prepare-local-name"){UseShellExecute=true,Verb="runas"})) await Task.Run(()=>setup.WaitForExit());
          if(!LocalGameName.Ready()) throw new InvalidOperationException("LOCAL_GAME_NAME_NOT_READY");
        }
        RelayOwnership.CleanupStale(root);
        // A compatible relay that already runs is used as it is.
        try{ relay=await Task.Run(()=>profile.PrepareRelay(root)); } catch(RelayStatusException x) when(x.Status=="RELAY_ALREADY_RUNNING_COMPATIBLE"){ }
      }
      try{
        var start=profile.Command(LauncherState.GameRoot(root));
        using(var lifetime=new ClientLifetime(Process.Start(start),start.FileName)) {
          while(true){ status.Text="เปิดเกมแล้ว"; await Task.Delay(1000); var snapshot=await Task.Run(()=>lifetime.Poll()); status.Text=snapshot.State; if(snapshot.State=="CLIENT_EXITED" || snapshot.State=="CLIENT_EXITED_NORMALLY") break; }
        }
      } finally{ if(relay!=null) relay.Dispose(); }
    }

    private async Task UpdateGame() {
      var token=cancel.Token; var transport=new HttpsPatchTransport(); status.Text="กำลังตรวจสอบอัปเดต…";
      var offer=await Task.Run(()=>OnlinePatch.Check(root,transport));
      if(!offer.UpdateAvailable){ status.Text="เป็นเวอร์ชันล่าสุดแล้ว "+offer.Index.Version; return; }
      var config=TestChannel.Config(root); string gameRoot=LauncherState.GameRoot(root); progress.Value=0;
      int done=await Task.Run(()=>OnlinePatch.Install(root,gameRoot,config,offer,transport,token,(finished,total)=>Post(finished,total,"ดาวน์โหลด")));
      progress.Value=100; status.Text="อัปเดตเป็น "+offer.Index.Version+" สำเร็จ "+done+" ไฟล์";
    }

    /// <summary>
    /// Scans the install against the test manifest, then repairs what is bad from the update
    /// service, or from the install media folder when one is given.
    /// </summary>
    private async Task Repair(string media) {
      var token=cancel.Token; var config=TestChannel.Config(root); string gameRoot=LauncherState.GameRoot(root); var manifest=TestChannel.Load(root,config); progress.Value=0;
      var bad=await Task.Run(()=>RepairScan.Scan(gameRoot,manifest,token,p=>Post(p.Current,p.Total,"ตรวจไฟล์")));
      if(bad.Length==0){ status.Text="ไฟล์เกมครบถ้วน ไม่ต้องซ่อม"; return; }
      Action<ScanProgress> report=p=>Post(p.Current,p.Total,"ซ่อมไฟล์");
      int done=await Task.Run(()=>media==null?OnlinePatch.RepairRemote(root,gameRoot,config,bad,new HttpsPatchTransport(),token,report):RepairScan.Fix(gameRoot,media,manifest,bad,token,report));
      progress.Value=100; status.Text="ซ่อมไฟล์สำเร็จ "+done+" ไฟล์";
    }
  }
}
