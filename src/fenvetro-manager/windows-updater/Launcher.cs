using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Borderless WinForms window whose whole visible interface is a WebView2 page. Hidden WinForms
/// controls hold the state, and PushState serialises that state to the page. Messages from the page
/// start a node.exe child process, and the JSON lines it writes update the controls.
/// </summary>
sealed class Launcher:Form
{
    /// <summary>
    /// folder holds the chosen client root. log collects stderr lines, scope, fallback, source and
    /// retry messages, and stdout lines that cannot be parsed. These controls are never added to
    /// Controls, so they only hold state that is mirrored to the page.
    /// </summary>
    TextBox folder,log;
    Label state;
    ProgressBar progress;
    Button choose,check,update,pause,play;
    /// <summary>
    /// The node.exe process of the current run. Its event handlers compare it against a captured
    /// copy, so output from a replaced process is ignored.
    /// </summary>
    Process child;
    /// <summary>
    /// applying becomes true once an apply or recover phase is reported, and Pause then refuses to
    /// kill the process. ready becomes true when the page sends its ready message, and it gates
    /// PushState.
    /// </summary>
    bool paused,applying,isBusy,ready;
    readonly string home=AppDomain.CurrentDomain.BaseDirectory;
    readonly JavaScriptSerializer json=new JavaScriptSerializer();
    WebView2 web;
    System.Windows.Forms.Timer timer;
    WindowBar titlebar;
    /// <summary>
    /// The last JSON snapshot posted to the page. PushState posts only when a new snapshot differs,
    /// so the 120 ms timer does not resend unchanged state.
    /// </summary>
    string lastState="";
    /// <summary>
    /// Set only by --render in Main. When it is non-null, the window runs a scripted UI check after
    /// navigation, writes a screenshot and result files next to this path, and closes itself.
    /// </summary>
    static string renderPath;
    static int renderWidth=1240,renderHeight=840;
    static double renderZoom=1;
    /// <summary>
    /// The process exit code returned from Main. It is set to 1 when WebView2 setup or the render
    /// check fails.
    /// </summary>
    static int exitCode;
    public Launcher()
    {
        Text="CyneVio Launcher — 0.3.5"; FormBorderStyle=FormBorderStyle.None;
        Padding=new Padding(5);
        AutoScaleMode=System.Windows.Forms.AutoScaleMode.Dpi;
        MinimumSize=new Size(1000,660);
        // The window is clamped to the primary screen's working area minus 20 px. For example, the
        // default 1240x840 on a 1366x728 working area gives 1240x708.
        ClientSize=new Size(Math.Min(renderWidth,Screen.PrimaryScreen.WorkingArea.Width-20),Math.Min(renderHeight,Screen.PrimaryScreen.WorkingArea.Height-20));
        BackColor=Color.FromArgb(7,11,18); StartPosition=FormStartPosition.CenterScreen;
        using(var icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyneVio.ico")){if(icon!=null)Icon=new Icon(icon);}
        folder=new TextBox{Text=LoadFolder()};
        log=new TextBox();state=new Label{Text=String.IsNullOrWhiteSpace(folder.Text)?"Выберите папку клиента":"Клиент выбран. Можно начинать."};
        progress=new ProgressBar();choose=new Button();check=new Button();update=new Button();pause=new Button{Enabled=false};play=new Button();
        progress.Visible=false;
        web=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};
        Controls.Add(web);
        titlebar=new WindowBar(this);
        Controls.Add(titlebar);
        // Without a border, maximising would otherwise cover the taskbar, so MaximizedBounds is
        // set to the working area of the current screen. The LocationChanged handler refreshes it
        // when a normal-state window moves, for example to another monitor.
        MaximizedBounds=Screen.FromControl(this).WorkingArea;
        LocationChanged+=delegate{if(WindowState==FormWindowState.Normal)MaximizedBounds=Screen.FromControl(this).WorkingArea;};
        // WebView2 setup starts only after the form is shown. On failure the exception text goes
        // to a temp file, a message box appears only outside render mode, and the form closes with
        // exit code 1.
        Shown+=async delegate{try{await InitializeWeb();}catch(Exception error){File.WriteAllText(Path.Combine(Path.GetTempPath(),"CyneVio-webview-error.txt"),error.ToString());exitCode=1;if(renderPath==null)MessageBox.Show(this,"Не удалось открыть интерфейс. Установите Microsoft Edge WebView2 Runtime и повторите запуск.\n"+error.Message,"CyneVio");Close();}};
        timer=new System.Windows.Forms.Timer{Interval=120};timer.Tick+=delegate{PushState();};
        // Closing is refused while the child process still runs, so a download or install is not
        // left orphaned; the user must pause or wait.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(child!=null && !child.HasExited){e.Cancel=true;state.Text="Сначала приостановите загрузку или дождитесь установки.";}else timer.Stop();};
    }
    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        // WM_NCHITTEST (0x84) is answered here because the form has no border to resize by. It is
        // handled only in normal state, so a maximised window cannot be resized from its edges.
        if(m.Msg==0x84 && WindowState==FormWindowState.Normal)
        {
            long position=m.LParam.ToInt64();
            // LParam carries screen coordinates as two 16-bit halves. Casting each half to short
            // keeps negative values for monitors left of or above the primary one.
            Point point=PointToClient(new Point((short)(position & 0xffff),(short)((position >> 16) & 0xffff)));
            const int border=6;
            bool left=point.X<border,right=point.X>=Width-border,top=point.Y<border,bottom=point.Y>=Height-border;
            // These are the standard hit-test codes: 10/11 left/right, 12/15 top/bottom, 13/14 top
            // corners and 16/17 bottom corners. Top and bottom are tested first, so corners win
            // over edges; a point at (2,3) is both left and top and gives 13, the top-left corner.
            if(left||right||top||bottom){m.Result=(IntPtr)(top?(left?13:right?14:12):bottom?(left?16:right?17:15):(left?10:11));return;}
        }
        base.WndProc(ref m);
    }
    async Task InitializeWeb()
    {
        // WebView2 user data is kept under LocalApplicationData rather than beside the executable.
        var directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyneVio","WebView2");
        var environment=await CoreWebView2Environment.CreateAsync(null,directory,null);
        await web.EnsureCoreWebView2Async(environment);
        web.ZoomFactor=renderZoom;
        var core=web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled=false;core.Settings.AreDevToolsEnabled=false;core.Settings.IsStatusBarEnabled=false;core.Settings.AreHostObjectsAllowed=false;
        // The ui folder beside the executable is served under a virtual https host name. The
        // handlers below cancel navigation to any other URI, swallow new-window requests and deny
        // every permission request.
        core.SetVirtualHostNameToFolderMapping("launcher.cynevio.local",Path.Combine(home,"ui"),CoreWebView2HostResourceAccessKind.DenyCors);
        core.NavigationStarting+=delegate(object sender,CoreWebView2NavigationStartingEventArgs e){if(e.Uri!="https://launcher.cynevio.local/index.html")e.Cancel=true;};
        core.NewWindowRequested+=delegate(object sender,CoreWebView2NewWindowRequestedEventArgs e){e.Handled=true;};
        core.PermissionRequested+=delegate(object sender,CoreWebView2PermissionRequestedEventArgs e){e.State=CoreWebView2PermissionState.Deny;};
        core.WebMessageReceived+=WebMessage;
        core.NavigationCompleted+=async delegate(object sender,CoreWebView2NavigationCompletedEventArgs e){if(!e.IsSuccess){state.Text="Не удалось загрузить интерфейс";return;}
            // Render mode waits for the page to settle. It then clicks maximise, restore and
            // minimise on the title bar and checks WindowState after each, throwing on the first
            // mismatch.
            if(renderPath!=null){
                try{
                    await Task.Delay(500);PushState();var beforeMaximize=Bounds;titlebar.MaximizeButton.PerformClick();await Task.Delay(150);
                    if(WindowState!=FormWindowState.Maximized || !Screen.FromControl(this).WorkingArea.Contains(Bounds))throw new Exception("Maximize test failed");
                    titlebar.MaximizeButton.PerformClick();await Task.Delay(150);
                    if(WindowState!=FormWindowState.Normal)throw new Exception("Restore test failed");
                    titlebar.MinimizeButton.PerformClick();await Task.Delay(150);
                    if(WindowState!=FormWindowState.Minimized)throw new Exception("Minimize test failed");
                    WindowState=FormWindowState.Normal;Bounds=beforeMaximize;await Task.Delay(150);
                    var originalState=state.Text;
                    // Feeds a fake download line to the page; 1 of 4 gives 25%. It then feeds a
                    // launched line and queries the DOM after each, to confirm the page shows the
                    // busy and then the idle state.
                    Busy(true);progress.Visible=true;OnLine("{\"phase\":\"download\",\"done\":1,\"total\":4}");PushState();await Task.Delay(200);
                    string active=await core.ExecuteScriptAsync("document.querySelector('[data-action=play]').disabled && document.querySelector('#bar').style.width==='25%' && !document.querySelector('#pause').disabled");
                    Busy(false);OnLine("{\"phase\":\"launched\"}");PushState();await Task.Delay(200);
                    string launched=await core.ExecuteScriptAsync("!document.querySelector('[data-action=play]').disabled && document.querySelector('#bar').style.width==='0%' && document.querySelector('#status').textContent==='Игра запущена.'");
                    if(active!="true" || launched!="true")throw new Exception("UI bridge state test failed");state.Text=originalState;PushState();await Task.Delay(200);
                    // ExecuteScriptAsync returns its result JSON-encoded. The JSON.stringify
                    // output therefore arrives as a string literal and is decoded twice before its
                    // fields are read.
                    string interactive=await core.ExecuteScriptAsync("JSON.stringify({future:[...document.querySelectorAll('[data-nav]:not(.active),.account-button,.gold-link,.feature,#news-open')].filter(e=>e.tagName==='BUTTON').every(e=>e.disabled),settings:!!document.querySelector('#settings-open'),play:!!document.querySelector('[data-action=play]'),overflow:document.querySelector('.launcher').scrollWidth>document.querySelector('.launcher').clientWidth})");
                    string insideWindow=await core.ExecuteScriptAsync("[document.querySelector('[data-action=play]'),document.querySelector('[data-action=check]'),document.querySelector('#settings-open')].every(e=>{const r=e.getBoundingClientRect();return r.left>=0&&r.top>=0&&r.right<=innerWidth+1&&r.bottom<=innerHeight+1})");
                    var layoutPath=renderPath+".layout.json";
                    var layout=await core.ExecuteScriptAsync("JSON.stringify([...document.querySelectorAll(\"[data-action],#settings-open,.client-controls,.launcher,.sidebar\")].map(e=>({name:e.id||e.className,rect:e.getBoundingClientRect().toJSON()})))");
                    File.WriteAllText(layoutPath,layout);
                    // The result summary is written before the screenshot. The inside-window and
                    // overflow checks throw only after the PNG is saved, so a failing layout still
                    // leaves an image.
                    File.WriteAllText(renderPath+".json",json.Serialize(new{width=ClientSize.Width,height=ClientSize.Height,zoom=web.ZoomFactor,controls=true,settingsReachable=insideWindow=="true",stateBridge=true,uiState=json.Deserialize<string>(interactive)}));
                    using(var imageStream=new MemoryStream()){
                        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,imageStream);imageStream.Position=0;
                        // The captured page preview lacks the WinForms title bar. The bar is
                        // therefore drawn to its own bitmap, and both images are composited onto a
                        // canvas the size of the client area.
                        using(Image image=Image.FromStream(imageStream))
                        using(Bitmap output=new Bitmap(ClientSize.Width,ClientSize.Height))
                        using(Graphics graphics=Graphics.FromImage(output)){
                            graphics.Clear(BackColor);
                            using(Bitmap chrome=new Bitmap(titlebar.Width,titlebar.Height))
                            {
                                titlebar.DrawToBitmap(chrome,new Rectangle(Point.Empty,chrome.Size));
                                graphics.DrawImageUnscaled(chrome,titlebar.Location);
                            }
                            graphics.DrawImage(image,web.Bounds);output.Save(renderPath,System.Drawing.Imaging.ImageFormat.Png);
                            if(insideWindow!="true" || Convert.ToBoolean(json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(json.Deserialize<string>(interactive))["overflow"]))throw new Exception("Controls outside window");
                        }
                    }
                }catch(Exception error){exitCode=1;File.WriteAllText(renderPath+".error",error.ToString());}
                titlebar.CloseButton.PerformClick();
            }};
        core.Navigate("https://launcher.cynevio.local/index.html");
    }
    void PushState()
    {
        // Nothing is posted until the page's ready message has set this flag in WebMessage; the
        // timer starts at the same point.
        if(!ready) return;
        var s=json.Serialize(new{state=state.Text,folder=folder.Text,log=log.Text,progress=progress.Value,progressVisible=progress.Visible,busy=isBusy,canPause=pause.Enabled});
        if(s!=lastState){lastState=s;web.CoreWebView2.PostWebMessageAsJson(s);}
    }
    static string SettingsPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyneVio","launcher-settings.json");}}
    static string LoadFolder()
    {
        // A missing file, bad JSON or an absent clientRoot key all give an empty folder, which
        // later makes Start open the folder dialog.
        try{return new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string,string>>(File.ReadAllText(SettingsPath))["clientRoot"];}catch{return "";}
    }
    void ChooseFolder()
    {
        using(var dialog=new FolderBrowserDialog()){
            bool fullClient=false;
            // fullClient in launcher.config.json switches the dialog between two modes. It either
            // picks a download target, with new folders allowed and no content check, or an
            // existing client. Read errors leave it false.
            try{var config=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(File.ReadAllText(Path.Combine(home,"launcher.config.json")));fullClient=config.ContainsKey("fullClient")&&Convert.ToBoolean(config["fullClient"]);}catch{}
            dialog.Description=fullClient?"Выберите отдельную папку для скачивания или обновления клиента":"Выберите корневую папку установленного клиента High Five, а не папку system";
            dialog.ShowNewFolderButton=fullClient;
            if(Directory.Exists(folder.Text))dialog.SelectedPath=folder.Text;
            if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            try{
                // Trailing separators are trimmed so that the system-folder check and the
                // protected-root prefix tests see one canonical form.
                var selected=Path.GetFullPath(dialog.SelectedPath).TrimEnd(Path.DirectorySeparatorChar);
                if(String.Equals(Path.GetFileName(selected),"system",StringComparison.OrdinalIgnoreCase))throw new Exception("Выберите папку на уровень выше system.");
                if(!fullClient && (!Directory.Exists(Path.Combine(selected,"SysTextures"))||!Directory.Exists(Path.Combine(selected,"Animations"))))throw new Exception("Здесь не найден клиент High Five: выберите его корень с папками SysTextures и Animations. Лёгкий патч не содержит полную игру.");
                // Refuses each listed root and anything beneath it. Appending a backslash to the
                // prefix stops a sibling folder whose name merely starts with a root's name from
                // matching.
                foreach(string protectedRoot in new[]{@"Z:\l2 original client",@"Z:\l2client",@"Z:\l2 CyneVio client"})if(String.Equals(selected,protectedRoot,StringComparison.OrdinalIgnoreCase)||selected.StartsWith(protectedRoot+"\\",StringComparison.OrdinalIgnoreCase))throw new Exception("Эта исходная папка защищена. Выберите отдельную тестовую копию клиента.");
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                // Settings go to a uniquely named temporary file first and are then swapped in
                // with File.Replace or File.Move, so an interrupted write cannot leave a truncated
                // settings file.
                var temporary=SettingsPath+"."+Guid.NewGuid().ToString("N")+".tmp";
                File.WriteAllText(temporary,json.Serialize(new System.Collections.Generic.Dictionary<string,string>{{"clientRoot",selected}}),new UTF8Encoding(false));
                if(File.Exists(SettingsPath)) File.Replace(temporary,SettingsPath,null); else File.Move(temporary,SettingsPath);
                // A folder that was saved successfully immediately starts an update run.
                folder.Text=selected;Start("update");
            }catch(Exception error){state.Text=error.Message;MessageBox.Show(this,error.Message,"Папка клиента",MessageBoxButtons.OK,MessageBoxIcon.Information);}
        }
    }
    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Backslashes before a quote are
    /// doubled plus one, and trailing backslashes are doubled before the closing quote. For
    /// example, a b\ becomes "a b\\", as the self-test in Main checks.
    /// </summary>
    static string Quote(string value){var s=new StringBuilder("\"");int backslashes=0;foreach(char c in value){if(c=='\\')backslashes++;else{if(c=='"')s.Append('\\',backslashes*2+1);else s.Append('\\',backslashes);s.Append(c);backslashes=0;}}s.Append('\\',backslashes*2);s.Append('"');return s.ToString();}
    /// <summary>
    /// Pause stays disabled during applying, so an install cannot be interrupted from the UI.
    /// </summary>
    void Busy(bool busy){isBusy=busy;folder.Enabled=choose.Enabled=check.Enabled=update.Enabled=play.Enabled=!busy;pause.Enabled=busy && !applying;}
    void Start(string action)
    {
        // The guards run in order. A running job wins. An empty folder opens the chooser. A
        // missing folder or a missing node.exe, cli.mjs or config only reports a status and
        // returns.
        if(isBusy)return;
        if(String.IsNullOrWhiteSpace(folder.Text)){ChooseFolder();return;}
        if(!Directory.Exists(folder.Text)){state.Text="Сохранённая папка недоступна. Подключите диск или нажмите «Выбрать…».";return;}
        var node=Path.Combine(home,"node.exe");var cli=Path.Combine(home,"src","cli.mjs");var config=Path.Combine(home,"launcher.config.json");
        if(!File.Exists(node)||!File.Exists(cli)||!File.Exists(config)){state.Text="Комплект лаунчера неполный: нужны node.exe, src и настройки рядом с EXE.";return;}
        paused=false;applying=false;Busy(true);progress.Visible=true;progress.Value=0;state.Text=action=="play"?"Подготовка запуска…":"Проверка и восстановление клиента…";
        // The CLI receives the action, the trimmed client folder and the config path. stdout is
        // read as UTF-8 JSON lines and stderr as plain log text.
        child=new Process();child.StartInfo=new ProcessStartInfo(node,Quote(cli)+" "+Quote(action)+" "+Quote(folder.Text.Trim())+" "+Quote(config)){WorkingDirectory=home,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};
        // current captures this process. The handlers below run on the UI thread through Post and
        // drop events once child points to a newer run.
        child.EnableRaisingEvents=true;var current=child;
        child.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null)Post(()=>{if(child==current)OnLine(e.Data);});};
        child.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){if(e.Data!=null)Post(()=>{if(child==current)log.AppendText(e.Data+Environment.NewLine);});};
        // On exit the busy state is cleared. A kill from Pause and a non-zero exit code each set
        // their own status. A clean exit keeps whatever status the last output line set.
        child.Exited+=delegate{Post(()=>{if(child!=current)return;Busy(false);pause.Enabled=false;progress.Visible=false;if(paused)state.Text="Пауза. Нажмите «Скачать / обновить», чтобы продолжить.";else if(current.ExitCode!=0)state.Text="Операция остановлена. Причина указана в журнале.";});};
        try{child.Start();child.BeginOutputReadLine();child.BeginErrorReadLine();}catch(Exception error){Busy(false);state.Text=error.Message;}
    }
    /// <summary>
    /// Marshals work to the UI thread. Events that arrive after the form is disposed, or before its
    /// handle exists, are dropped.
    /// </summary>
    void Post(Action action){if(!IsDisposed&&IsHandleCreated)BeginInvoke(action);}
    /// <summary>
    /// Pausing kills the process, and resuming is a fresh update run. The paused flag makes the
    /// Exited handler show the pause message instead of the error message.
    /// </summary>
    void Pause(){if(child!=null&&!child.HasExited&&!applying){paused=true;child.Kill();pause.Enabled=false;}}
    void OnLine(string line)
    {
        try{
            // Each stdout line must be a JSON object with a phase key. A parse failure or missing
            // key lands in the catch, and the raw line is logged instead.
            var data=json.Deserialize<System.Collections.Generic.Dictionary<string,object>>(line);string phase=Convert.ToString(data["phase"]);
            var names=new System.Collections.Generic.Dictionary<string,string>{{"check","Проверка файлов"},{"download","Скачивание"},{"stage","Подготовка файлов"},{"apply","Установка"},{"recover","Восстановление после прерывания"}};
            if(phase=="scope"){var mode=Convert.ToString(data["mode"]);log.AppendText((mode=="first"?(data.ContainsKey("fullClientBootstrap")&&Convert.ToBoolean(data["fullClientBootstrap"])?"Первый запуск: полная проверка клиента.":"Первый запуск: system и наличие наших текстур."):mode=="quick"?"Быстрый запуск: конфигурация и наличие l2.exe.":"Проверка всех файлов выпуска.")+Environment.NewLine);return;}
            if(phase=="error"){progress.Visible=false;state.Text=Convert.ToString(data["message"]);log.AppendText("Ошибка: "+state.Text+Environment.NewLine);return;}
            if(phase=="fallback"){state.Text="Переключение на резервный источник обновлений…";log.AppendText(state.Text+(data.ContainsKey("host")?" "+data["host"]:"")+Environment.NewLine);return;}
            if(phase=="source"){log.AppendText("Источник обновлений: "+data["host"]+Environment.NewLine);return;}
            // retry has no return, so the steps below can still update the progress when the line
            // carries done and total.
            if(phase=="retry"){state.Text="Связь прервалась. Повтор "+data["attempt"]+" из "+data["max"]+(data.ContainsKey("file")?": "+data["file"]:"");log.AppendText(state.Text+(data.ContainsKey("reason")?" ("+data["reason"]+")":"")+Environment.NewLine);}
            if(phase=="result"){bool ready=Convert.ToBoolean(data["ready"]);state.Text=ready?"Клиент проверен и готов к запуску.":("Требуют установки или восстановления: "+data["changes"]+" файлов. Нажмите «Скачать / обновить».");progress.Value=100;progress.Visible=false;log.AppendText(state.Text+Environment.NewLine);return;}
            if(phase=="launched"){progress.Value=100;progress.Visible=false;state.Text="Игра запущена.";return;}
            // Once installation or recovery starts, pausing stays disabled for the rest of the
            // run.
            if(phase=="apply"||phase=="recover"){applying=true;pause.Enabled=false;}
            if(names.ContainsKey(phase))state.Text=names[phase]+(data.ContainsKey("file")?": "+data["file"]:"");
            // Progress is done divided by total as a percentage. total is clamped to at least 1
            // and the result is capped at 100; done 3 and total 8 gives 37 after truncation.
            if(data.ContainsKey("done")&&data.ContainsKey("total"))progress.Value=Math.Min(100,(int)(Convert.ToDouble(data["done"])*100.0/Math.Max(1,Convert.ToDouble(data["total"]))));
        }catch{log.AppendText(line+Environment.NewLine);}
    }
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
        // --render takes path [width height [zoom]] and fills the render globals. zoom is parsed
        // with the invariant culture, so a dot decimal works under any locale.
        if(args.Length>=2 && args[0]=="--render")
        {
            renderPath=args[1];
            if(args.Length>=4){renderWidth=Int32.Parse(args[2]);renderHeight=Int32.Parse(args[3]);}
            if(args.Length>=5)renderZoom=Double.Parse(args[4],System.Globalization.CultureInfo.InvariantCulture);
        }
        // --self-test builds the form without a message loop and checks Quote and then the
        // launched line. It returns 1 or 2 for the first mismatch, and 0 when both pass.
        if(args.Length>0&&args[0]=="--self-test")
        {
            using(var form=new Launcher())
            {
                if(Quote("a b\\")!="\"a b\\\\\"")return 1;
                form.OnLine("{\"phase\":\"launched\"}");
                if(form.progress.Value!=100||form.state.Text!="Игра запущена.")return 2;
            }
            return 0;
        }
        Application.Run(new Launcher());
        return exitCode;
    }
    void WebMessage(object sender,CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only messages whose source is exactly the local index page are handled.
        if(e.Source!="https://launcher.cynevio.local/index.html")return;
        try{var data=json.Deserialize<System.Collections.Generic.Dictionary<string,string>>(e.WebMessageAsJson);string action=data["action"];
            // ready starts the 120 ms push timer. In interactive mode with no saved folder, it
            // also queues the chooser to open after this handler returns.
            if(action=="ready"){ready=true;timer.Start();PushState();if(renderPath==null && String.IsNullOrWhiteSpace(folder.Text))BeginInvoke(new Action(ChooseFolder));return;}
            if(action=="pause"){Pause();return;}
            // pause is handled above this guard because it only matters while busy; every other
            // action is ignored during a run. check and update both start the same update action.
            if(isBusy)return;
            if(action=="choose")ChooseFolder();else if(action=="play")Start("play");else if(action=="update"||action=="check")Start("update");
        }catch(Exception error){state.Text=error.Message;}
    }
}
