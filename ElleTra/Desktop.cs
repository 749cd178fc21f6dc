using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ElleTra;

/// <summary>
/// The customer's screen and input: captures the shared monitor as JPEG and injects the
/// technician's mouse and keyboard input through SendInput, remembering what it holds down.
/// </summary>
static class Desktop
{
 const uint MouseMove=0x0001,Wheel=0x0800,VirtualDesk=0x4000,Absolute=0x8000,KeyUp=0x0002;
 static readonly HashSet<int> keys=new(),buttons=new();
 struct MouseInput{public int X,Y;public uint Data,Flags,Time;public nint Extra;}
 struct KeyInput{public ushort Key,Scan;public uint Flags,Time;public nint Extra;}
 [StructLayout(LayoutKind.Explicit)] struct Union{[FieldOffset(0)]public MouseInput Mouse;[FieldOffset(0)]public KeyInput Key;}
 struct Input{public uint Type;public Union Data;}
 [DllImport("user32.dll",SetLastError=true)] static extern uint SendInput(uint count,Input[] inputs,int size);

 public static byte[] Capture(Rectangle bounds)
 {
  // A screen larger than 2000×1200, the most that ViewerWindow.Frame accepts, is scaled down to
  // fit, keeping its proportions.
  var scale=Math.Min(1.0,Math.Min(2000.0/bounds.Width,1200.0/bounds.Height));
  using var screen=new Bitmap(bounds.Width,bounds.Height);
  using(var g=Graphics.FromImage(screen))g.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size);
  using var scaled=scale<1?new Bitmap(screen,Math.Max(1,(int)(bounds.Width*scale)),Math.Max(1,(int)(bounds.Height*scale))):null;
  using var ms=new MemoryStream();(scaled??screen).Save(ms,ImageFormat.Jpeg);return ms.ToArray();
 }
 public static void Apply(RemoteInput input,Rectangle bounds)
 {
  switch(input.Type)
  {
   case "move":Mouse(input,bounds,MouseMove);break;
   case "wheel":Mouse(input,bounds,MouseMove|Wheel,input.Delta);break;
   case "button":Mouse(input,bounds,MouseMove|Button(input.Button,input.Down));if(input.Down)buttons.Add(input.Button);else buttons.Remove(input.Button);break;
   case "key":Key(input.Key,input.Down);if(input.Down)keys.Add(input.Key);else keys.Remove(input.Key);break;
   case "release":Release();break;
  }
 }
 /// <summary>
 /// Lifts every key and button still held down and forgets them, even when a send fails.
 /// </summary>
 public static void Release()
 {
  try{foreach(var key in keys)Key(key,false);foreach(var button in buttons)Send(new Input{Data=new(){Mouse=new(){Flags=Button(button,false)}}});}
  finally{keys.Clear();buttons.Clear();}
 }
 // Button 1 is left, 2 right and anything else middle.
 static uint Button(int button,bool down)=>button switch{1=>down?0x0002u:0x0004u,2=>down?0x0008u:0x0010u,_=>down?0x0020u:0x0040u};
 static void Mouse(RemoteInput input,Rectangle bounds,uint flags,int wheel=0)
 {
  // X and Y run from 0 to 1 over the shared monitor; SendInput takes 0..65535 over the virtual desktop.
  var desk=SystemInformation.VirtualScreen;
  var (x,y)=Monitors.VirtualDesk(bounds.X,bounds.Y,bounds.Width,bounds.Height,desk.X,desk.Y,desk.Width,desk.Height,input.X,input.Y);
  Send(new Input{Data=new(){Mouse=new(){X=x,Y=y,Data=(uint)wheel,Flags=flags|Absolute|VirtualDesk}}});
 }
 static void Key(int key,bool down)=>Send(new Input{Type=1,Data=new(){Key=new(){Key=(ushort)key,Flags=down?0:KeyUp}}});
 static void Send(Input input){if(SendInput(1,[input],Marshal.SizeOf<Input>())!=1)throw new Win32Exception();}
}
