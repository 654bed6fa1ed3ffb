// Stand-in for the Microsoft.Web.WebView2 package off Windows, where the Edge WebView2 runtime (a browser) is missing:
// only the types and members that Launcher.cs uses. The page runs in headless Chromium through host.mjs (node.exe beside
// the EXE, playwright-core), in JSON lines over its stdin/stdout; events are raised on the UI thread. The control paints
// Chromium's latest picture of the page and passes mouse clicks into it; the host ends with the control.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Runs the page in a node host process and talks to it in JSON lines: a background thread
    /// reads each line and hands it to the UI thread, which completes the pending call with the
    /// same id or raises the matching event. The control paints the host's latest frame and sends
    /// it size, zoom and left clicks.
    /// </summary>
    public enum CoreWebView2HostResourceAccessKind{Deny,Allow,DenyCors}
    public enum CoreWebView2PermissionState{Default,Allow,Deny}
    public enum CoreWebView2CapturePreviewImageFormat{Png,Jpeg}
    public class CoreWebView2Environment
    {
        /// <summary>
        /// All three arguments are ignored, unlike the real CreateAsync, which uses them; only
        /// whether /usr/bin/chromium exists is checked.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder,object options)
        {if(!File.Exists("/usr/bin/chromium"))throw new FileNotFoundException("Chromium не найден","/usr/bin/chromium");return Task.FromResult(new CoreWebView2Environment());}
    }
    /// <summary>
    /// These settings are only stored and never reach the page, unlike the real ones.
    /// </summary>
    public class CoreWebView2Settings{public bool AreDefaultContextMenusEnabled{get;set;}public bool AreDevToolsEnabled{get;set;}public bool IsStatusBarEnabled{get;set;}public bool AreHostObjectsAllowed{get;set;}}
    public class CoreWebView2NavigationStartingEventArgs:EventArgs{public string Uri{get;internal set;}public bool Cancel{get;set;}}
    public class CoreWebView2NavigationCompletedEventArgs:EventArgs{public bool IsSuccess{get;internal set;}}
    public class CoreWebView2NewWindowRequestedEventArgs:EventArgs{public bool Handled{get;set;}}
    public class CoreWebView2PermissionRequestedEventArgs:EventArgs{public CoreWebView2PermissionState State{get;set;}}
    public class CoreWebView2WebMessageReceivedEventArgs:EventArgs{public string Source{get;internal set;}public string WebMessageAsJson{get;internal set;}}
    public class CoreWebView2
    {
        readonly Control owner;readonly Process host;int next;
        readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=Int32.MaxValue};
        readonly Dictionary<int,TaskCompletionSource<string>> calls=new Dictionary<int,TaskCompletionSource<string>>();
        internal readonly TaskCompletionSource<bool> Started=new TaskCompletionSource<bool>();
        internal Image Frame;
        public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067
        /// <summary>
        /// This event and PermissionRequested are never raised here, unlike in WebView2.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        internal CoreWebView2(Control control)
        {
            owner=control;var home=AppDomain.CurrentDomain.BaseDirectory;
            host=Process.Start(new ProcessStartInfo(Path.Combine(home,"node.exe"),"host.mjs"){WorkingDirectory=home,UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true});
            new Thread(Read){IsBackground=true}.Start();
        }
        void Read()
        {
            string line;
            while((line=host.StandardOutput.ReadLine())!=null){var m=json.Deserialize<Dictionary<string,object>>(line);try{owner.BeginInvoke(new Action(()=>Receive(m)));}catch{return;}}
            try{owner.BeginInvoke(new Action(()=>{var error=new IOException("WebView2: host.mjs завершился");Started.TrySetException(error);foreach(var call in calls.Values)call.TrySetException(error);calls.Clear();}));}catch{}
        }
        void Receive(Dictionary<string,object> m)
        {
            object ev;
            if(!m.TryGetValue("ev",out ev)){var call=calls[(int)m["id"]];calls.Remove((int)m["id"]);if(m.ContainsKey("error"))call.SetException(new InvalidOperationException((string)m["error"]));else call.SetResult((string)m["result"]);}
            else if((string)ev=="ready")Started.TrySetResult(true);
            else if((string)ev=="starting"){var e=new CoreWebView2NavigationStartingEventArgs{Uri=(string)m["url"]};NavigationStarting?.Invoke(this,e);Send(new{op="answer",id=m["id"],cancel=e.Cancel});}
            else if((string)ev=="completed")NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=(bool)m["ok"]});
            else if((string)ev=="message")WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs{Source=(string)m["source"],WebMessageAsJson=(string)m["json"]});
            else if((string)ev=="frame"){var old=Frame;using(var png=Image.FromStream(new MemoryStream(Convert.FromBase64String((string)m["png"]))))Frame=new Bitmap(png);if(old!=null)old.Dispose();owner.Invalidate();}
        }
        internal void Send(object message){try{lock(host)host.StandardInput.WriteLine(json.Serialize(message));}catch(IOException){}}
        Task<string> Call(string op,string arg){var call=new TaskCompletionSource<string>();calls[++next]=call;Send(new{op,id=next,arg});return call.Task;}
        internal void Close(){try{host.StandardInput.Close();if(!host.WaitForExit(5000))host.Kill();}catch{}}
        /// <summary>
        /// accessKind is ignored, while the real method applies it.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName,string folderPath,CoreWebView2HostResourceAccessKind accessKind){Send(new{op="map",host=hostName,folder=folderPath});}
        public void Navigate(string uri){Send(new{op="navigate",url=uri});}
        public void PostWebMessageAsJson(string webMessageAsJson){Send(new{op="post",json=webMessageAsJson});}
        public Task<string> ExecuteScriptAsync(string javaScript){return Call("eval",javaScript);}
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat,Stream imageStream)
        {var image=Convert.FromBase64String(await Call("capture",imageFormat==CoreWebView2CapturePreviewImageFormat.Png?"png":"jpeg"));imageStream.Write(image,0,image.Length);}
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;
    public class WebView2:Control
    {
        double zoom=1;
        public CoreWebView2 CoreWebView2{get;private set;}
        public Color DefaultBackgroundColor{get{return BackColor;}set{BackColor=value;}}
        public double ZoomFactor{get{return zoom;}set{zoom=value;if(CoreWebView2!=null)CoreWebView2.Send(new{op="zoom",zoom});}}
        public WebView2(){SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.AllPaintingInWmPaint|ControlStyles.UserPaint,true);}
        /// <summary>
        /// environment is ignored, while the real method uses the one passed in.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            var core=new CoreWebView2(this);
            try{await core.Started.Task;}catch{core.Close();throw;}
            CoreWebView2=core;OnResize(EventArgs.Empty);ZoomFactor=zoom;
        }
        protected override void OnResize(EventArgs e){base.OnResize(e);if(CoreWebView2!=null)CoreWebView2.Send(new{op="size",width=Width,height=Height});}
        protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(BackColor);if(CoreWebView2!=null&&CoreWebView2.Frame!=null)e.Graphics.DrawImage(CoreWebView2.Frame,ClientRectangle);}
        /// <summary>
        /// Only left clicks reach the page; keyboard, wheel and other mouse input do not, unlike
        /// the real control.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e){base.OnMouseClick(e);if(CoreWebView2!=null&&e.Button==MouseButtons.Left)CoreWebView2.Send(new{op="click",x=e.X,y=e.Y});}
        protected override void Dispose(bool disposing){if(disposing&&CoreWebView2!=null)CoreWebView2.Close();base.Dispose(disposing);}
    }
}
