/*
 * Records unexpected exceptions as UTF-8 text logs in a logs folder under the given root, and
 * Install hooks the UI-thread, app-domain and unobserved-task events so each writes such a log.
 * Write builds one uniquely named report per call, writes it under a shared lock, then tries to
 * copy it into a launcher/logs folder of a named ancestor directory. UI-thread failures also raise
 * a counter, set the fatal flag, show an error box and end the message loop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace LanvaVan {
public static class ErrorDiagnostics {
    /// <summary>
    /// The counter is raised atomically, and only the UI-thread handler sets the flag.
    /// </summary>
    static readonly object gate=new object(); public static int UnhandledUIExceptions; public static bool FatalExitRequested;
    public static void Install(){
        Application.ThreadException+=(s,e)=>{ Interlocked.Increment(ref UnhandledUIExceptions); FatalExitRequested=true; Write(AppDomain.CurrentDomain.BaseDirectory,"UNHANDLED_UI",e.Exception); MessageBox.Show("Launcher พบข้อผิดพลาด กรุณาส่งไฟล์บันทึกให้ผู้ดูแล","โยวกังไทย",MessageBoxButtons.OK,MessageBoxIcon.Error); Application.Exit(); };
        // A thrown object that is not an Exception is replaced by a placeholder exception, so
        // Write always gets a type and a message.
        AppDomain.CurrentDomain.UnhandledException+=(s,e)=>Write(AppDomain.CurrentDomain.BaseDirectory,"UNHANDLED_APP",e.ExceptionObject as Exception ?? new Exception("NON_EXCEPTION_UNHANDLED"));
        TaskScheduler.UnobservedTaskException+=(s,e)=>Write(AppDomain.CurrentDomain.BaseDirectory,"UNOBSERVED_TASK",e.Exception);
    }
    public static string Write(string root,string stage,Exception ex){
        string dir=Path.Combine(root,"logs"); PatchCore.NoLinks(dir); Directory.CreateDirectory(dir);
        // The millisecond UTC stamp plus six hex digits of a new GUID keeps two reports made in
        // the same millisecond from sharing a name.
        string name="launcher-error-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".log";
        string path=Path.Combine(dir,name), text="UTC="+DateTime.UtcNow.ToString("o")+Environment.NewLine+"STAGE="+stage+Environment.NewLine+"ASSEMBLY="+typeof(ErrorDiagnostics).Assembly.FullName+Environment.NewLine+"EXCEPTION_TYPE="+ex.GetType().FullName+Environment.NewLine+"EXCEPTION_MESSAGE="+ex.Message+Environment.NewLine+"STACK_TRACE="+ex.StackTrace+Environment.NewLine+"INNER_EXCEPTION="+(ex.InnerException==null?"NONE":ex.InnerException.ToString())+Environment.NewLine;
        lock(gate){ File.WriteAllText(path,text,new UTF8Encoding(false));
            // Walks upward from the parent of root to the nearest folder named
            // Sollelia-Thai-Server, ignoring case; it stops at that folder even when it has no
            // launcher subfolder.
            DirectoryInfo d=Directory.GetParent(Path.GetFullPath(root)); while(d!=null){ if(!d.Name.Equals("Sollelia-Thai-Server",StringComparison.OrdinalIgnoreCase)){ d=d.Parent; continue; }
                string owner=Path.Combine(d.FullName,"launcher","logs");
                // A failed copy does not fail the call: its exception type is appended to the
                // primary log, whose path is still returned.
                if(Directory.Exists(Path.Combine(d.FullName,"launcher"))) try{ PatchCore.NoLinks(owner); Directory.CreateDirectory(owner); File.WriteAllText(Path.Combine(owner,name),text,new UTF8Encoding(false)); }catch(Exception copyError){ File.AppendAllText(path,"OWNER_MIRROR_ERROR="+copyError.GetType().FullName+Environment.NewLine); }
                break;
            }
        }
        return path;
    }
}
}
