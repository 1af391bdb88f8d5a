/*
 * Runs a bundled Node server as a child process and shows its state through a tray icon and menu.
 * The constructor runs first-run setup when config.json is missing, builds the menu, starts a
 * one-second timer and calls Start. Start reads the port, makes a fresh control token and launches
 * the server with the token and data directory in its inherited environment. Each Tick polls the
 * server's launcher endpoint, opens the browser once the server is ready and starts update
 * installers the server names. Stop handles both restart and quit. The working and polling flags
 * stop UI-thread async handlers from overlapping.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Sockets;

internal sealed class TrayContext : ApplicationContext
{
/// <summary>
/// The value named "ICY AI" under this per-user Run key holds the command from StartupCommand.
/// </summary>
private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
 private readonly string root, data, privateRoot; private readonly NotifyIcon icon; private readonly ToolStripMenuItem status, open, setup, restart, startup;
 private readonly System.Windows.Forms.Timer timer; private readonly EventWaitHandle openSignal, quitSignal; private Process server, installer; private string control; private int port;
/// <summary>
/// ready, busy and needsSetup come from the last poll. working is set while Stop runs. polling is
/// set while a Tick request is in flight. restartNotice asks for a balloon after a restart
/// succeeds.
/// </summary>
private readonly string machineId = MachineIdentity.GetHash(); private bool ready, working, polling, openWhenReady, busy, restartNotice, needsSetup, updating; private readonly JavaScriptSerializer json = new JavaScriptSerializer(); private IntPtr job = IntPtr.Zero;
 /// <summary>
 /// root is the parent of the executable's folder, and the runtime, scripts and icon are all
 /// resolved under it. background only controls whether the browser opens on its own when the
 /// server is ready.
 /// </summary>
 public TrayContext(string dataRoot, string appId, bool background){root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..")); data=dataRoot; privateRoot=Path.Combine(data,"chat");
 if(!File.Exists(Path.Combine(privateRoot,"config.json")))InitializeData(); openWhenReady=!background;
 // These are named auto-reset events, so another process using the same appId can Set them. Each
 // Set is consumed by a single WaitOne(0) in Tick.
 openSignal=new EventWaitHandle(false,EventResetMode.AutoReset,appId+"_open"); quitSignal=new EventWaitHandle(false,EventResetMode.AutoReset,appId+"_quit");
 status=new ToolStripMenuItem("Starting…"){Enabled=false}; open=new ToolStripMenuItem("Open ICY AI",null,(sender,e)=>Open("/")); setup=new ToolStripMenuItem("Server setup",null,(sender,e)=>Open("/setup"));
 // CheckOnClick flips Checked before Click fires, so ChangeStartup sees the new state.
 restart=new ToolStripMenuItem("Restart server",null,async(sender,e)=>await Stop(true)); startup=new ToolStripMenuItem("Start with Windows"){CheckOnClick=true,Checked=StartupMatches()}; startup.Click+=ChangeStartup;
 var menu=new ContextMenuStrip(); menu.Items.AddRange(new ToolStripItem[]{status,new ToolStripSeparator(),open,setup,restart,new ToolStripMenuItem("View server log",null,(sender,e)=>ViewLog()),startup,new ToolStripSeparator(),new ToolStripMenuItem("Quit",null,async(sender,e)=>await Stop(false))});
 icon=new NotifyIcon{Text="ICY AI",Icon=new System.Drawing.Icon(Path.Combine(root,"chat","icons","app.ico")),ContextMenuStrip=menu,Visible=true}; icon.DoubleClick+=(sender,e)=>Open("/");
 // Start comes last because State writes to menu items and the icon, which must already exist.
 timer=new System.Windows.Forms.Timer{Interval=1000}; timer.Tick+=async(sender,e)=>await Tick(); timer.Start(); Start(); }
 /// <summary>
 /// Runs initialize.cjs and blocks for up to 15 seconds. A timeout or a non-zero exit code throws,
 /// which aborts construction.
 /// </summary>
 private void InitializeData(){string node=Path.Combine(root,"runtime","node","node.exe"), script=Path.Combine(root,"packaging","runtime","initialize.cjs");
 if(!File.Exists(node)||!File.Exists(script))throw new InvalidOperationException("The bundled first-run runtime is missing."); var boundedJob=Job.CreateKillOnClose(); if(boundedJob==IntPtr.Zero)throw new InvalidOperationException("Could not contain first-run setup."); var old=Environment.GetEnvironmentVariable("ICY_AI_DATA_DIR");
 // The variable is set on this process so the child inherits it, and the finally block restores
 // the earlier value.
 try{Environment.SetEnvironmentVariable("ICY_AI_DATA_DIR",data); using(var setupProcess=Job.Start(boundedJob,node,script,root)){ if(!setupProcess.WaitForExit(15000)||setupProcess.ExitCode!=0)throw new InvalidOperationException("First-run setup failed. See "+Path.Combine(privateRoot,"setup.log"));}}
 finally{Environment.SetEnvironmentVariable("ICY_AI_DATA_DIR",old); Job.Close(boundedJob);}}
 /// <summary>
 /// The command has the form "&lt;exe&gt;" --data-dir "&lt;data&gt;" --background. Both paths are
 /// quoted so that spaces survive.
 /// </summary>
 private string Quote(string value){return "\""+value+"\"";} private string StartupCommand(){return Quote(Application.ExecutablePath)+" --data-dir "+Quote(data)+" --background";}
 /// <summary>
 /// The comparison ignores case, so an entry written for a different data directory counts as not
 /// matching.
 /// </summary>
 private bool StartupMatches(){using(var key=Registry.CurrentUser.OpenSubKey(RunKey))return key!=null&&string.Equals(key.GetValue("ICY AI") as string,StartupCommand(),StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Unchecking refuses to delete an entry whose command differs. The throw goes to the catch, which
 /// restores the checkbox from the registry.
 /// </summary>
 private void ChangeStartup(object sender,EventArgs args){try{using(var key=Registry.CurrentUser.CreateSubKey(RunKey)){if(startup.Checked)key.SetValue("ICY AI",StartupCommand(),RegistryValueKind.String);else{var value=key.GetValue("ICY AI") as string;if(value!=null&&!string.Equals(value,StartupCommand(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("The startup entry belongs to another ICY AI installation.");key.DeleteValue("ICY AI",false);}}}
 catch(Exception error){startup.Checked=StartupMatches();MessageBox.Show(error.Message,"ICY AI startup");}}
 /// <summary>
 /// Open and setup are enabled only for a ready server that is not being stopped. Restart is
 /// disabled while Stop runs.
 /// </summary>
 private void State(string value)
 { status.Text=value; icon.Text="ICY AI · "+value; open.Enabled=setup.Enabled=ready&&!working; restart.Enabled=!working; }

/// <summary>
/// Appends one UTC timestamped line to server.log and ignores every error.
/// </summary>
private void Log(string message)
{
    try
    {
        string path=Path.Combine(privateRoot,"server.log");
        // Once the file is over 2 MiB, only its last 1 MiB is kept. A 3,000,000-byte file is cut
        // to the bytes from offset 1,951,424 onward.
        if(File.Exists(path)&&new FileInfo(path).Length>2097152L)
        {
            byte[] old=File.ReadAllBytes(path), tail=new byte[1048576];
            Buffer.BlockCopy(old,old.Length-tail.Length,tail,0,tail.Length);
            File.WriteAllBytes(path,tail);
        }
        // The sharing flags let the server keep writing the same file while this line is appended.
        using(var stream=new FileStream(path,FileMode.Append,FileAccess.Write,FileShare.Read|FileShare.Write|FileShare.Delete))
        using(var writer=new StreamWriter(stream))
        writer.WriteLine(DateTime.UtcNow.ToString("o")+" tray "+message);
    }
    catch
    {
    }
}

private void ViewLog()
{
    try{
        // A running server gets the log page in the browser, with the control token in the
        // fragment. Otherwise the raw file opens in Notepad.
        if(ready&&!working){ Process.Start(new ProcessStartInfo("https://127.0.0.1:"+port+"/server-log#setup="+control){UseShellExecute=true,WorkingDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}); }else Process.Start(new ProcessStartInfo("notepad.exe", Quote(Path.Combine(privateRoot,"server.log"))){WorkingDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)});
    }
    catch(Exception error){icon.ShowBalloonTip(4000,"ICY AI",error.Message,ToolTipIcon.Error);}
}
/// <summary>
/// Any failure here ends in Cleanup with server left null, so later ticks keep showing "Server
/// stopped".
/// </summary>
private void Start()
 { ready=false; busy=false; Log("Server starting"); State("Starting…"); try { var config=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(Path.Combine(privateRoot,"config.json"))); port=Convert.ToInt32(config["port"]);
 // If a connection succeeds within 250 ms, the port is taken and the thrown
 // InvalidOperationException propagates. A refused connection surfaces as an AggregateException
 // from Wait and is ignored.
 if(port<1||port>65535) throw new InvalidOperationException("Invalid server port."); using(var existing=new TcpClient()){var connecting=existing.ConnectAsync("127.0.0.1",port); try{if(connecting.Wait(250)&&existing.Connected)throw new InvalidOperationException("Port "+port+" is already in use. Close the existing server before starting this launcher; no existing process was changed.");}catch(AggregateException){}}
 string node=Path.Combine(root,"runtime","node","node.exe"), script=Path.Combine(root,"scripts","launch.cjs");
 // 32 random bytes become a 64-character uppercase hex token once BitConverter's dashes are
 // removed.
 if(!File.Exists(node)||!File.Exists(script)) throw new FileNotFoundException("The bundled ICY AI runtime or launcher is missing."); var token=new byte[32]; using(var random=RandomNumberGenerator.Create())random.GetBytes(token); control=BitConverter.ToString(token).Replace("-",""); job=Job.CreateKillOnClose(); if(job==IntPtr.Zero)throw new InvalidOperationException("Could not create the server process container."); string oldData=Environment.GetEnvironmentVariable("ICY_AI_DATA_DIR"), oldControl=Environment.GetEnvironmentVariable("ICY_AI_CONTROL_TOKEN"), oldMachine=Environment.GetEnvironmentVariable("ICY_AI_MACHINE_ID");
 try{Environment.SetEnvironmentVariable("ICY_AI_DATA_DIR",data); Environment.SetEnvironmentVariable("ICY_AI_CONTROL_TOKEN",control); Environment.SetEnvironmentVariable("ICY_AI_MACHINE_ID",machineId); server=Job.Start(job,node,script,root);}
 finally{Environment.SetEnvironmentVariable("ICY_AI_DATA_DIR",oldData);Environment.SetEnvironmentVariable("ICY_AI_CONTROL_TOKEN",oldControl);Environment.SetEnvironmentVariable("ICY_AI_MACHINE_ID",oldMachine);}}
 catch(Exception error){Cleanup(); State("Server stopped"); Log(error.Message); icon.ShowBalloonTip(5000,"ICY AI",error.Message,ToolTipIcon.Error);} }
 /// <summary>
 /// Sends a GET for status when action is null, and otherwise a POST with {"action":...}. The
 /// callers pass only the literals "stop" and "update-failed".
 /// </summary>
 private string Request(string action)
 { var pem=File.ReadAllText(Path.Combine(privateRoot,"certs","cert.pem"));
 // The PEM header and footer are stripped, and FromBase64String ignores the remaining line breaks.
 var expected=new X509Certificate2(Convert.FromBase64String(pem.Replace("-----BEGIN CERTIFICATE-----","").Replace("-----END CERTIFICATE-----","").Trim()));
 // Proxy is null so that loopback traffic goes straight to the server. Both timeouts are 2.5
 // seconds.
 HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://127.0.0.1:"+port+"/api/launcher"); request.Proxy=null; request.Timeout=2500; request.ReadWriteTimeout=2500; request.KeepAlive=false;
 // The server is trusted only if its certificate thumbprint equals that of cert.pem. Chain and
 // name errors are ignored.
 request.Headers["X-ICY-AI-Launcher"]=control; request.ServerCertificateValidationCallback=(sender,certificate,chain,errors)=>certificate!=null&&string.Equals(expected.Thumbprint,certificate.GetCertHashString(),StringComparison.OrdinalIgnoreCase);
 if(action!=null){request.Method="POST"; request.ContentType="application/json"; var body=Encoding.UTF8.GetBytes("{\"action\":\""+action+"\"}"); request.ContentLength=body.Length; using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);}
 // A non-success status throws WebException, and Stop depends on this to detect 409.
 try{using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream()))return reader.ReadToEnd();}
 finally{expected.Dispose();}
 }
 /// <summary>
 /// A quit signal wins over everything else. An open signal only sets a flag, which is honoured
 /// once the server reports ready. A tick is skipped while a poll or Stop is in progress.
 /// </summary>
 private async Task Tick()
 { if(quitSignal.WaitOne(0)){ await Stop(false); return; } if(openSignal.WaitOne(0))openWhenReady=true; if(polling||working)return; polling=true;
 try{
 // The exit code is read before Cleanup disposes the process. Cleanup sets server to null, so the
 // exit is logged only once.
 if(server==null||server.HasExited){ if(server!=null){int code=server.ExitCode; Cleanup(); Log("The server exited ("+code+"). See server.log.");} ready=false; State("Server stopped"); return; }
 // A non-zero installer exit is reported back to the server.
 if(installer!=null&&installer.HasExited){int code=installer.ExitCode; installer.Dispose(); installer=null; updating=false; Log("Update installer exited ("+code+")"); if(code!=0) await Task.Run(()=>Request("update-failed")); }
 string text=await Task.Run(()=>Request(null)); var response=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(text);
 // Missing keys count as false. A value that is not a bool throws, and the catch below turns that
 // into "Connecting…".
 ready=response.ContainsKey("ready")&&(bool)response["ready"]; needsSetup=response.ContainsKey("setupPending")&&(bool)response["setupPending"]; busy=response.ContainsKey("busy")&&(bool)response["busy"]; State(busy?"Working":"Running");
 if(ready&&restartNotice){restartNotice=false;Log("Server restarted and responding"); icon.ShowBalloonTip(3000,"ICY AI","Server restarted.",ToolTipIcon.Info);}
 if(ready&&openWhenReady){openWhenReady=false;Open("/");}
 if(response.ContainsKey("install"))LaunchUpdate(response["install"] as string);
 }catch{ready=false;State("Connecting…");}finally{polling=false;} }
 private void LaunchUpdate(string file){try{
 string updates=Path.GetFullPath(Path.Combine(data,"updates"))+Path.DirectorySeparatorChar, path=Path.GetFullPath(file??"");
 if(!path.StartsWith(updates,StringComparison.OrdinalIgnoreCase)||!path.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||!File.Exists(path))throw new InvalidOperationException("The update installer path was rejected.");
 updating=true; Log("Starting update installer "+Path.GetFileName(path)); installer=Process.Start(new ProcessStartInfo(path,"/S"){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(path)});
 }catch(Exception error){updating=false;Log("Update installer could not start: "+error.Message);try{Request("update-failed");}catch{} }}
 /// <summary>
 /// A request for "/" goes to "/setup" while setup is pending. The setup page gets the control
 /// token in the URL fragment.
 /// </summary>
 private void Open(string path){if(!ready||working)return; if(path=="/"&&needsSetup)path="/setup"; if(path=="/setup")path+="#setup="+control;
 try{Process.Start(new ProcessStartInfo("https://127.0.0.1:"+port+path){UseShellExecute=true,WorkingDirectory=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)});}
 catch(Exception error){Log(error.Message);icon.ShowBalloonTip(4000,"ICY AI",error.Message,ToolTipIcon.Error);} }
 private async Task Stop(bool again)
 { if(working)return; if(busy&&!updating&&MessageBox.Show("Work is in progress. "+(again?"Restart":"Quit")+" and stop it?","ICY AI",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
 // A 409 from "stop" cancels the whole operation and leaves the server running. Any other error is
 // logged, and cleanup then continues. The wait for exit is capped at 5 seconds before the job is
 // closed. A restart sets restartNotice so the next ready poll shows a balloon.
 working=true; Log(again?"Restart requested":"Quit requested"); State(again?"Restarting…":"Stopping…"); try{ if(server!=null&&!server.HasExited){ try{await Task.Run(()=>Request("stop"));}catch(WebException error){HttpWebResponse response=error.Response as HttpWebResponse;if(response!=null&&response.StatusCode==HttpStatusCode.Conflict){working=false;State("Working");icon.ShowBalloonTip(4000,"ICY AI","Server setup is still applying. Wait before quitting or restarting.",ToolTipIcon.Info);return;}} await Task.Run(()=>server.WaitForExit(5000)); }}catch(Exception error){Log(error.Message);} Cleanup(); working=false; ready=false; if(again){restartNotice=true;Start();}else{Log("Server stopped; tray exiting");ExitThread();} }
/// <summary>
/// Each field is reset after release, so repeated calls do nothing.
/// </summary>
private void Cleanup(){ if(job!=IntPtr.Zero){Job.Close(job);job=IntPtr.Zero;} if(server!=null){server.Dispose();server=null;}}
 /// <summary>
 /// Hiding the icon before disposal keeps a stale icon out of the notification area. Cleanup also
 /// runs here, covering an exit that did not go through Stop.
 /// </summary>
 protected override void ExitThreadCore(){timer.Stop();timer.Dispose();icon.Visible=false;icon.Icon.Dispose();icon.ContextMenuStrip.Dispose();icon.Dispose();Cleanup();openSignal.Dispose();quitSignal.Dispose();base.ExitThreadCore();}
}
