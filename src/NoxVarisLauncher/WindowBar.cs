/*
 * Draws a 44-pixel title strip docked at the top of a form, with three flat caption buttons:
 * minimize, maximize or restore, and close. Dragging the strip moves the window and
 * double-clicking it toggles maximize. The mouse handler gives the drag to Windows by releasing
 * capture and sending a caption click. CaptionButton draws its own glyph from a kind number, and
 * the maximize glyph reads the form's current state.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class WindowBar:Panel
{private readonly Form window;
 public readonly Button MinimizeButton,MaximizeButton,CloseButton;
 [DllImport("user32.dll")]
 private static extern bool ReleaseCapture();
 [DllImport("user32.dll")]
 private static extern IntPtr SendMessage(IntPtr h,int m,IntPtr w,IntPtr l);
 public WindowBar(Form owner)
 {
  window=owner;
  Height=44;
  Dock=DockStyle.Top;
  BackColor=Color.FromArgb(10,17,26);
  DoubleBuffered=true;
  // The kind argument picks the glyph and hover colour: 0 minimize, 1 maximize or restore, 2
  // close.
  MinimizeButton=Make("Свернуть",0,delegate{window.WindowState=FormWindowState.Minimized;});
  MaximizeButton=Make("Развернуть или восстановить",1,delegate{ToggleMaximize();});
  CloseButton=Make("Закрыть",2,delegate{window.Close();});
  // Buttons are only positioned here, in 48-pixel slots from the right. For Width 800, close sits
  // at 752, maximize at 704 and minimize at 656.
  Resize+=delegate
  {
   CloseButton.SetBounds(Width-48,0,48,44);
   MaximizeButton.SetBounds(Width-96,0,48,44);
   MinimizeButton.SetBounds(Width-144,0,48,44);
  };
  MouseDown+=delegate(object sender,MouseEventArgs e)
  {
   if(e.Button!=MouseButtons.Left){return;}
   if(e.Clicks==2){ToggleMaximize();}
   else
   {
    if(window.WindowState==FormWindowState.Maximized)
    {
     // This keeps the cursor at the same relative spot when a maximized window is restored.
     // Clicking X=960 on a 1920 bar gives ratio 0.5, so a 1000-wide window is placed at cursor X
     // minus 500.
     double ratio=(double)e.X/Width;
     window.WindowState=FormWindowState.Normal;
     window.Location=new Point(Cursor.Position.X-(int)(window.Width*ratio),Cursor.Position.Y-20);
    }
    // The panel holds mouse capture after MouseDown. 0xA1 with 2 is WM_NCLBUTTONDOWN on HTCAPTION,
    // which starts the system move loop.
    ReleaseCapture();
    SendMessage(window.Handle,0xA1,new IntPtr(2),IntPtr.Zero);
   }
  };
 }

 public void ToggleMaximize()
 {
  window.WindowState=window.WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;
  // The maximize glyph depends on WindowState, so it must be repainted after the state changes.
  MaximizeButton.Invalidate();
  Invalidate();
 }

 private Button Make(string name,int kind,EventHandler handler)
 {
  CaptionButton b=new CaptionButton(kind);
  b.AccessibleName=name;b.TabStop=true;b.FlatStyle=FlatStyle.Flat;
  b.BackColor=BackColor;b.ForeColor=Color.FromArgb(198,210,224);
  b.Click+=handler;Controls.Add(b);return b;
 }

 protected override void OnPaint(PaintEventArgs e)
 {
  base.OnPaint(e);
  using(SolidBrush brush=new SolidBrush(Color.FromArgb(143,162,185)))
  using(Font f=new Font("Segoe UI",9f,FontStyle.Bold))
  {e.Graphics.DrawString("NOXVARIS   /   LAUNCHER",f,brush,18,13);}
  using(Pen pen=new Pen(Color.FromArgb(30,45,63)))
  {e.Graphics.DrawLine(pen,0,Height-1,Width,Height-1);}
 }

 private sealed class CaptionButton:Button
 {
  private int kind;private bool hover;
  public CaptionButton(int value){kind=value;SetStyle(ControlStyles.OptimizedDoubleBuffer,true);}
  protected override void OnMouseEnter(EventArgs e){hover=true;Invalidate();base.OnMouseEnter(e);}
  protected override void OnMouseLeave(EventArgs e){hover=false;Invalidate();base.OnMouseLeave(e);}
  protected override void OnPaint(PaintEventArgs e)
  {
   // Only the close button turns red on hover.
   e.Graphics.Clear(hover?kind==2?Color.FromArgb(165,53,61):Color.FromArgb(31,47,65):BackColor);
   int x=Width/2,y=Height/2;
   using(Pen pen=new Pen(ForeColor,1.5f))
   {
    if(kind==0)
    {e.Graphics.DrawLine(pen,x-5,y+3,x+5,y+3);}
    else if(kind==1)
    {
     // FindForm is null before the button is parented. When the window is maximized, the front
     // square is filled to hide the back square's lines.
     if(FindForm()!=null&&FindForm().WindowState==FormWindowState.Maximized)
     {
      e.Graphics.DrawRectangle(pen,x-3,y-6,9,9);
      using(SolidBrush fill=new SolidBrush(hover?Color.FromArgb(31,47,65):BackColor))
      {e.Graphics.FillRectangle(fill,x-6,y-3,9,9);}
      e.Graphics.DrawRectangle(pen,x-6,y-3,9,9);
     }
     else{e.Graphics.DrawRectangle(pen,x-5,y-5,10,10);}
    }
    else{e.Graphics.DrawLine(pen,x-5,y-5,x+5,y+5);e.Graphics.DrawLine(pen,x+5,y-5,x-5,y+5);}
   }
   // The focus rectangle is drawn only when focus cues are shown, which matters because TabStop is
   // true.
   if(Focused&&ShowFocusCues)
   {ControlPaint.DrawFocusRectangle(e.Graphics,new Rectangle(5,5,Width-10,Height-10));}
  }
 }
}
