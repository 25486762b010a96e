/*
 * Supplies the launcher's look: the Kanit fonts and the app icon, both loaded once from embedded
 * resources, and a themed replacement for the message box. Font sizes are in pixels, and Dialog
 * builds a dark fixed-size form with gold buttons that returns the DialogResult of the button
 * chosen.
 */
using System; using System.Drawing; using System.Drawing.Text; using System.Reflection; using System.Collections.Generic; using System.IO; using System.Runtime.InteropServices; using System.Windows.Forms;
namespace LanvaVan {
public static class Theme {
    /// <summary>
    /// The font bytes are copied to unmanaged memory because the collection reads them from there.
    /// The pointers are kept for as long as the collection is in use.
    /// </summary>
    static readonly PrivateFontCollection fonts=new PrivateFontCollection(); static readonly List<IntPtr> memory=new List<IntPtr>();
    /// <summary>
    /// The icon's source stream is held in a static field, so it stays open alongside the icon.
    /// </summary>
    static readonly MemoryStream iconStream=LoadIcon(); static readonly Icon icon=new Icon(iconStream);
    static Theme(){
        string[] requiredFonts=new string[]{"Kanit-Regular.ttf","Kanit-Bold.ttf"};
        foreach(string resource in requiredFonts){
            using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)){
                byte[] data=new byte[s.Length]; s.Read(data,0,data.Length); IntPtr ptr=Marshal.AllocCoTaskMem(data.Length); Marshal.Copy(data,0,ptr,data.Length); fonts.AddMemoryFont(ptr,data.Length); memory.Add(ptr);
            }
        }
        // Both resource files must register one family, so the first family must be named Kanit or
        // the type fails to initialize.
        if(fonts.Families[0].Name!="Kanit") throw new InvalidDataException("KANIT_LOAD_FAILED");
    }
    static MemoryStream LoadIcon(){ using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico")){ if(s==null) throw new InvalidDataException("ICON_RESOURCE_MISSING"); MemoryStream m=new MemoryStream(); s.CopyTo(m); m.Position=0; return m; } }
    /// <summary>
    /// A clone is returned so that callers can dispose their copy without affecting the shared
    /// icon.
    /// </summary>
    public static Icon AppIcon(){ return (Icon)icon.Clone(); }
    /// <summary>
    /// Mono's libgdiplus cannot measure a font of a private collection (its font map keeps the fonts
    /// it saw before they were added), so there the same family is asked for by name.
    /// </summary>
    public static Font Font(float size,FontStyle style=FontStyle.Regular){ Font f=new Font(fonts.Families[0],size,style,GraphicsUnit.Pixel); try{ if(f.Height>0) return f; }catch(ArgumentException){} f.Dispose(); return new Font(fonts.Families[0].Name,size,style,GraphicsUnit.Pixel); }
    public static DialogResult Dialog(IWin32Window owner,string text,string title,MessageBoxButtons buttons=MessageBoxButtons.OK,MessageBoxIcon icon=MessageBoxIcon.None){
        using(Icon appIcon=AppIcon()) using(Font font=Font(18,FontStyle.Regular)) using(Form f=new Form{Text=title,Width=600,Height=280,StartPosition=FormStartPosition.CenterParent,BackColor=Color.FromArgb(29,27,25),ForeColor=Color.Beige,Font=font,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}){
            f.Icon=appIcon;
            Label label=new Label{Text=text,Dock=DockStyle.Fill,Padding=new Padding(24),UseCompatibleTextRendering=true}; f.Controls.Add(label);
            FlowLayoutPanel bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,FlowDirection=FlowDirection.RightToLeft}; f.Controls.Add(bar);
            // Only YesNo gets two buttons, and any other setting falls back to a single OK. In the
            // right-to-left flow, No is added first and sits at the far right.
            DialogResult[] results=buttons==MessageBoxButtons.YesNo?new[]{DialogResult.No,DialogResult.Yes}:new[]{DialogResult.OK};
            // No becomes the Escape button and Yes or OK the Enter button. Each button's
            // DialogResult closes the form with that result.
            foreach(DialogResult r in results){ GoldButton b=new GoldButton{Text=r==DialogResult.Yes?"ดำเนินการต่อ":(r==DialogResult.No?"ยกเลิก":"ตกลง"),Width=160,Height=44,Font=font,DialogResult=r}; bar.Controls.Add(b); if(r==DialogResult.No) f.CancelButton=b; else f.AcceptButton=b; }
            return f.ShowDialog(owner);
        }
    }
}
}
