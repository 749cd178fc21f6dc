/*
 * Shows JPEG frames from a remote session in a zoomed canvas and, when control was granted and the
 * checkbox is on, turns local mouse and key events into RemoteInput messages for the send
 * delegate. Mouse positions become 0..1 fractions of the displayed picture. A failed send unchecks
 * the box, whose handler then sends a release. Closing disposes the image and calls the stop
 * callback.
 */
namespace ElleTra;

sealed class ViewerWindow:Form{
readonly Func<RemoteInput,Task>send;readonly Action stop;long lastMove;
sealed class Canvas:PictureBox{public Canvas()=>SetStyle(ControlStyles.Selectable,true);}
readonly Canvas canvas=new(){Dock=DockStyle.Fill,BackColor=Color.FromArgb(23,35,42),SizeMode=PictureBoxSizeMode.Zoom,TabStop=true};
readonly CheckBox input=new(){Text="Enviar teclado y ratón",AutoSize=true,Checked=false,Enabled=false};
/// <summary>
/// Rejects oversized data and anything not starting with the JPEG start-of-image marker FF D8.
/// </summary>
public void Frame(byte[] jpg){if(jpg.Length>1_800_000||jpg.Length<4||jpg[0]!=0xFF||jpg[1]!=0xD8)throw new InvalidDataException("Imagen no válida.");
using var ms=new MemoryStream(jpg);using var image=Image.FromStream(ms);if(image.Width>2000||image.Height>1200)throw new InvalidDataException("Imagen demasiado grande.");var old=canvas.Image;
// The stream is disposed on return, so the frame is kept as a new Bitmap; the old one is disposed
// only after the swap.
var bmp=new Bitmap(image);if(IsDisposed){bmp.Dispose();return;}canvas.Image=bmp;old?.Dispose();}
/// <summary>
/// Zoom mode letterboxes, so the scale is the smaller ratio: canvas 1000x600 with image 2000x1000
/// gives s=0.5, h=500, a 50-pixel top margin, and e.Y=300 maps to y=0.5.
/// </summary>
async Task Input(string type,MouseEventArgs e,bool down=false){if(!input.Checked||canvas.Image==null)return;double s=Math.Min(1.0*canvas.Width/canvas.Image.Width,1.0*canvas.Height/canvas.Image.Height);double w=canvas.Image.Width*s,h=canvas.Image.Height*s;
// A button going up outside the picture sends a general release, so no remote button stays down.
double x=(e.X-(canvas.Width-w)/2)/w,y=(e.Y-(canvas.Height-h)/2)/h;if(x<0||x>1||y<0||y>1){if(type=="button"&&!down)await Safe(new RemoteInput("release"));return;}
// Left is 1, right 2, any other button 3.
await Safe(new RemoteInput(type,x,y,0,down,e.Button==MouseButtons.Left?1:(e.Button==MouseButtons.Right?2:3),e.Delta));}
async Task Safe(RemoteInput e){try{await send(e);}catch{input.Checked=false;}}
public ViewerWindow(string name,bool control,Func<RemoteInput,Task> sender,Action end){send=sender;stop=end;
Text="ElleTra · "+name;Size=new Size(1150,760);MinimumSize=new Size(650,400);KeyPreview=true;
var bar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=55,Padding=new Padding(12),BackColor=Color.White};bar.Controls.Add(new Label{Text=control?"Sesión autorizada por el cliente":"Sesión de solo visualización",AutoSize=true,Padding=new Padding(0,5,10,0)});
input.Enabled=control;input.Checked=control;
bar.Controls.Add(input);var close=new Button{Text="Finalizar sesión",AutoSize=true};close.Click+=(_,_)=>Close();bar.Controls.Add(close);
Controls.Add(canvas);Controls.Add(bar);

canvas.MouseDown+=async(_,e)=>{canvas.Focus();await Input("button",e,true);};
canvas.MouseUp+=async(_,e)=>await Input("button",e);
// Moves are throttled to at most one per 45 ms.
canvas.MouseMove+=async(_,e)=>{if(Environment.TickCount64-lastMove<45)return;lastMove=Environment.TickCount64;await Input("move",e);};
canvas.MouseWheel+=async(_,e)=>await Input("wheel",e);
// KeyPreview lets the form see keys first; they are suppressed so local controls don't also act on
// them.
KeyDown+=async(_,e)=>{if(!input.Checked||!canvas.Focused)return;e.Handled=e.SuppressKeyPress=true;await Safe(new RemoteInput("key",Key:(int)e.KeyCode,Down:true));};
KeyUp+=async(_,e)=>{if(!input.Checked||!canvas.Focused)return;e.Handled=e.SuppressKeyPress=true;await Safe(new RemoteInput("key",Key:(int)e.KeyCode));};
Deactivate+=async(_,_)=>await Safe(new RemoteInput("release"));
input.CheckedChanged+=async(_,_)=>{if(!input.Checked)await Safe(new RemoteInput("release"));};
FormClosed+=(_,_)=>{canvas.Image?.Dispose();stop();};}
}
