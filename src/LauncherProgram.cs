/*
 * Runs the local name setup for its single flag, rejects any other unexpected arguments with exit
 * code 2, then chooses the test or production launcher from a channel file.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace LanvaVan{public static class LauncherProgram{[STAThread]public static void Main(string[] args){if(args.Length==1 && args[0]=="--prepare-local-name"){Environment.ExitCode=LocalGameName.RunSetup(AppDomain.CurrentDomain.BaseDirectory);return;}
if(args.Length>1 || (args.Length==1 && args[0]!="--internet-test" && args[0]!="--ui-construction-test")){MessageBox.Show("ไม่สามารถอ่านคำสั่งเปิดโปรแกรมได้ กรุณาเปิดจากไอคอนเกม","เกมตัวอย่าง");Environment.ExitCode=2;return;}
ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
ErrorDiagnostics.Install();var channelPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"config","channel.txt");PatchCore.NoLinks(channelPath);var channel=File.Exists(channelPath)?File.ReadAllText(channelPath).Trim():"production";
// A missing channel file means production; any value other than test or production stops start-up.
if(channel!="test"&&channel!="production") throw new InvalidDataException("UNKNOWN_RELEASE_CHANNEL");using(var form=channel=="test" ? (Form)new TestLauncherForm(args.Length==1 && args[0]=="--internet-test") : new LauncherForm()) {
// The construction test returns without running the message loop, failing if fewer than four
// controls exist.
if(args.Length==1 && args[0]=="--ui-construction-test"){if(form.Controls.Count<4) throw new Exception("UI construction failed");return;}
Application.Run(form);}}}}
