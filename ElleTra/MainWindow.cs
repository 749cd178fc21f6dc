using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElleTra;

sealed class MainWindow : Form
{
 const string DefaultServer = "https://remoto.example";
 readonly TextBox server=new(), id=new(){ReadOnly=true}, code=new(){ReadOnly=true}, remoteId=new(), remoteCode=new(), user=new(), password=new(){UseSystemPasswordChar=true};
 readonly ComboBox monitor=new(){DropDownStyle=ComboBoxStyle.DropDownList};
 readonly Label status=new(){AutoSize=true,MaximumSize=new Size(460,0),ForeColor=Color.FromArgb(32,91,76)};
 readonly Button receive=new(){Text="Preparar asistencia",Height=44},connect=new(){Text="Solicitar conexión",Height=44},stop=new(){Text="Finalizar y revocar acceso",Height=42,Enabled=false};
 readonly Panel consent=new(){AutoSize=true,Visible=false,BackColor=Color.FromArgb(234,245,239),Padding=new Padding(15),Dock=DockStyle.Top};
 readonly Label requester=new(){AutoSize=true,MaximumSize=new Size(400,0)};
 readonly CheckBox allowControl=new(){Text="Permitir controlar teclado y ratón",AutoSize=true};
 readonly TabControl tabs=new(){Dock=DockStyle.Fill};
 static readonly Color Blue=Color.FromArgb(21,57,82), Green=Color.FromArgb(31,94,77);
 Wire? wire; SecureSession? crypto; CancellationTokenSource? lifetime; Task? captureTask; ViewerWindow? viewer;
 string secret="",publicKey="",token="";
 bool host,granted,control;
 Rectangle bounds;
 readonly string settings=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ElleTra","servidor.txt");

 public MainWindow(bool hostOnly=false)
 {
  Text="ElleTra · Asistencia técnica"; Size=new Size(610,940); MinimumSize=new Size(555,800); StartPosition=FormStartPosition.CenterScreen; Font=new("Segoe UI",10); BackColor=Color.White;
  Panel top=new(){Dock=DockStyle.Top,Height=90,Padding=new Padding(20),BackColor=Color.FromArgb(242,247,244)};
  var logo=GetType().Assembly.GetManifestResourceStream("lanlenor-logo");if(logo is not null) top.Controls.Add(new PictureBox{Image=new Bitmap(logo),SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(65,60),Location=new Point(20,14)});
  top.Controls.Add(new Label{Text="ElleTra",AutoSize=true,Font=new("Segoe UI",20,FontStyle.Bold),ForeColor=Blue,Location=new Point(100,14)});
  FlowLayoutPanel servers=new(){Dock=DockStyle.Top,Height=90,FlowDirection=FlowDirection.TopDown,Padding=new Padding(20,10,20,8),WrapContents=false};
  servers.Controls.Add(new Label{Text="Servidor de LANLENOR (dirección HTTPS)",AutoSize=true}); server.Width=470; server.PlaceholderText=DefaultServer; server.Text=ReadServer(); servers.Controls.Add(server);
  if(hostOnly){server.Text=DefaultServer;server.ReadOnly=true;}
  TabPage assistance=new("Recibir asistencia"){BackColor=Color.White,AutoScroll=true}, technician=new("Técnico LANLENOR"){BackColor=Color.White,AutoScroll=true};
  tabs.TabPages.Add(assistance);tabs.TabPages.Add(technician);
  if(hostOnly){tabs.TabPages.Remove(technician);Text="ElleTra Host · Recibir asistencia";}
  var first=Column(assistance);
  AddText(first,"Estamos para ayudarte.",17,true);
  AddText(first,"Genera una clave temporal. El técnico esperará tu autorización.",10);
  Field(first,"Pantalla que quieres compartir",monitor); foreach(var screen in Screen.AllScreens) monitor.Items.Add(screen.DeviceName+" · "+screen.Bounds.Width+" × "+screen.Bounds.Height); monitor.SelectedIndex=0;
  Style(receive);first.Controls.Add(receive);
  Field(first,"ID de este equipo",id); Field(first,"Clave temporal (privada)",code);
  var copy=new Button{Text="Copiar ID y clave",AutoSize=true};
  copy.Click+=(_,_)=>{if(id.Text!=""&&code.Text!="")Clipboard.SetText("ElleTra\nID: "+id.Text+"\nClave: "+code.Text);};
  first.Controls.Add(copy);
  var requestPanel=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,AutoSize=true,WrapContents=false};requestPanel.Controls.Add(requester);requestPanel.Controls.Add(allowControl);
  var authorize=new Button{Text="Autorizar sesión",Width=400,Height=40};Style(authorize);authorize.Click+=async(_,_)=>await Authorize();
  var deny=new Button{Text="Rechazar",Width=400,Height=35};deny.Click+=async(_,_)=>{if(wire!=null){try{await wire.Json(new("deny"));}catch{}}End(true);};
  requestPanel.Controls.Add(authorize);requestPanel.Controls.Add(deny);consent.Controls.Add(requestPanel);consent.Width=440;first.Controls.Add(consent);
  var second=Column(technician);
  AddText(second,"Conecta con tu cliente.",17,true);AddText(second,"Usa tu cuenta del servidor LANLENOR y los datos temporales que te facilite el cliente.",10);
  Field(second,"Usuario del técnico",user);Field(second,"Contraseña del técnico",password);Field(second,"ID del equipo",remoteId);Field(second,"Clave temporal del cliente",remoteCode);Style(connect);second.Controls.Add(connect);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=120,Padding=new Padding(20,10,20,10),FlowDirection=FlowDirection.TopDown,WrapContents=false};bottom.Controls.Add(status);stop.Width=470;bottom.Controls.Add(stop);
  Controls.Add(tabs);Controls.Add(servers);Controls.Add(top);Controls.Add(bottom);
  receive.Click+=async(_,_)=>await BeginSession(true);connect.Click+=async(_,_)=>await BeginSession(false);stop.Click+=(_,_)=>End(true);FormClosing+=(_,_)=>End(true);
  SetStatus("Pulsa Preparar asistencia y facilita el ID y la clave temporal al técnico de LANLENOR.");
 }
 static FlowLayoutPanel Column(Control parent){var p=new FlowLayoutPanel{Dock=DockStyle.Top,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoSize=true,Padding=new Padding(20),Width=490};parent.Controls.Add(p);return p;}
 static void AddText(FlowLayoutPanel p,string text,int size=10,bool bold=false){p.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(450,0),Font=new("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=Blue,Margin=new Padding(0,3,0,13)});}
 static void Field(FlowLayoutPanel p,string label,Control field){p.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new Padding(0,8,0,4)});field.Width=440;field.Margin=new Padding(0,0,0,7);p.Controls.Add(field);}
 static void Style(Button b){b.Width=440;b.BackColor=Green;b.ForeColor=Color.White;b.FlatStyle=FlatStyle.Flat;b.Margin=new Padding(0,14,0,10);}
 string ReadServer(){try{var value=File.Exists(settings)?File.ReadAllText(settings).Trim():"";return value.Length>0?value:DefaultServer;}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return DefaultServer;}}
 void SetStatus(string value){if(!IsDisposed)status.Text=value;}
 Uri Origin()
 {
  // Only a bare origin is accepted: no credentials, query, fragment or path, and plain HTTP only
  // for loopback addresses.
  if(!Uri.TryCreate(server.Text.Trim().TrimEnd('/'),UriKind.Absolute,out var origin)||!string.IsNullOrEmpty(origin.UserInfo)||origin.Query!=""||origin.Fragment!=""||origin.AbsolutePath!="/"||(origin.Scheme!="https"&&(origin.Scheme!="http"||!origin.IsLoopback)))throw new InvalidOperationException("Indica la dirección HTTPS del servidor. HTTP solo se permite en localhost para pruebas.");
  // The validated origin is saved as scheme plus authority, so a trailing slash or path never
  // reaches the settings file.
  Directory.CreateDirectory(Path.GetDirectoryName(settings)!);File.WriteAllText(settings,origin.GetLeftPart(UriPartial.Authority));return origin;
 }

 async Task BeginSession(bool receiving)
 {
  // The technician's ID and code are read before End clears the fields and tears down any previous
  // session, so a retry never reuses old state.
  var enteredId=remoteId.Text.Trim();var enteredCode=remoteCode.Text;End(true);
  try
  {
   var origin=Origin();host=receiving;
   receive.Enabled=connect.Enabled=false;server.Enabled=false;monitor.Enabled=false;stop.Enabled=true;
   lifetime=new CancellationTokenSource();var ct=lifetime.Token;crypto=new SecureSession();
   var socket=new ClientWebSocket();wire=new Wire(socket);
   if(!host)
   {
    // The code is checked after NormalizeSecret, so separators typed by the customer are allowed
    // as long as 32 hex digits remain.
    if(!Regex.IsMatch(enteredId,"^[0-9]{9}$")||!Regex.IsMatch(Wire.NormalizeSecret(enteredCode),"^[A-F0-9]{32}$"))throw new InvalidOperationException("Revisa el ID y la clave temporal que muestra el cliente.");
    using var http=new HttpClient{BaseAddress=origin,Timeout=TimeSpan.FromSeconds(20)};
    // The password field is cleared right after the login request is sent, whether or not it
    // succeeds.
    using var response=await http.PostAsJsonAsync("/api/login",new{email=user.Text.Trim(),password=password.Text},ct);password.Clear();
    if(!response.IsSuccessStatusCode)throw new InvalidOperationException("No se pudo iniciar sesión. Comprueba tu cuenta, contraseña y el servidor.");
    var body=await response.Content.ReadFromJsonAsync<JsonElement>(ct);token=body.GetProperty("token").GetString()!;socket.Options.SetRequestHeader("Authorization","Bearer "+token);
   }
   socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(20);
   var address=new UriBuilder(origin){Scheme=origin.Scheme=="https"?"wss":"ws",Path="/ws"};
   // The linked source bounds the connect to 20 seconds while still honouring a session-wide
   // cancel.
   using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct)){timeout.CancelAfter(TimeSpan.FromSeconds(20));await socket.ConnectAsync(address.Uri,timeout.Token);}
   if(host)
   {
    // Sixteen random bytes give the 32 hex characters that the "registered" handler splits into
    // eight groups of four, for example "0A1B-2C3D-…".
    secret=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));bounds=Screen.AllScreens[monitor.SelectedIndex].Bounds;
    // The secret never leaves this machine; the server only receives the proof derived from it.
    await wire.Json(new("register",Proof:Wire.Proof(secret)),ct);
   }
   else
   {secret=Wire.NormalizeSecret(enteredCode);await wire.Json(new("join",enteredId,Wire.Proof(secret),crypto.PublicKey),ct);}
   // Listen is not awaited, so BeginSession returns while receiving continues on the UI context.
   SetStatus(host?"Preparando ID y clave…":"Esperando autorización del cliente…");Listen(ct);
  }
  catch(Exception ex){SetStatus("No se pudo iniciar: "+ex.Message);End(false);}
 }

 async Task Authorize()
 {
  // A grant is ignored unless a request supplied the technician's public key, and it can only be
  // given once per session.
  if(wire==null||crypto==null||publicKey==""||granted)return;
  // Keys are established before "grant" is sent, and capture starts only after that, so no frame
  // leaves before the viewer can decrypt it.
  try{crypto.Establish(publicKey,secret,true);control=allowControl.Checked;granted=true;consent.Visible=false;await wire.Json(new("grant",PublicKey:crypto.PublicKey,Control:control),lifetime!.Token);SetStatus(control?"SESIÓN ACTIVA · El técnico puede ver y controlar esta pantalla. Pulsa Finalizar para revocar.":"SESIÓN ACTIVA · Solo visualización. Pulsa Finalizar para revocar.");captureTask=CaptureLoop(lifetime!.Token);}
  catch{SetStatus("No se pudo autorizar la sesión.");End(false);}
 }
 async Task CaptureLoop(CancellationToken ct)
 {
  // Frames are sent on channel 0 about four times a second; captures over 1,800,000 bytes end the
  // session instead of being sent.
  try{while(!ct.IsCancellationRequested&&granted&&wire!=null&&crypto!=null){var data=Desktop.Capture(bounds);if(data.Length>1_800_000)throw new InvalidOperationException("La captura supera el tamaño admitido.");await wire.Send(crypto.Protect(0,data),WebSocketMessageType.Binary,ct);await Task.Delay(250,ct);}}
  catch(OperationCanceledException){}catch{if(!ct.IsCancellationRequested){SetStatus("Se ha interrumpido la captura. La sesión ha finalizado.");End(false);}}
 }
 async Task Listen(CancellationToken ct)
 {
  // The wire is captured so that a Listen left over from an earlier session does not end the
  // session that replaced it.
  var active=wire!;
  try
  {
   while(!ct.IsCancellationRequested)
   {
    var packet=await active.Receive(2_000_000,ct);if(packet==null)break;
    if(packet.Type==WebSocketMessageType.Binary)
    {
     // Binary data before the session is granted is a protocol error and drops the connection.
     if(!granted||crypto==null)throw new InvalidDataException();
     var channel=crypto.Unprotect(packet.Data);
     // Input on channel 1 is applied only on the host and only when control was allowed at grant
     // time.
     if(host&&channel.Type==1&&control)
     {var input=JsonSerializer.Deserialize<RemoteInput>(channel.Payload);if(input!=null)Desktop.Apply(input,bounds);}
     else if(!host&&channel.Type==0)viewer?.Frame(channel.Payload);
     continue;
    }
    var message=Wire.Parse(packet);
    switch(message.Type)
    {
     // The code is shown grouped as eight blocks of four characters.
     case "registered" when host:id.Text=message.Id;code.Text=string.Join('-',Enumerable.Range(0,8).Select(i=>secret.Substring(i*4,4)));SetStatus("Sesión preparada durante 15 minutos. El técnico aún no tiene acceso a tu pantalla.");break;
     // Every new request clears the control checkbox, so control must be chosen again for each
     // session.
     case "request" when host:publicKey=message.PublicKey??"";requester.Text="El técnico "+message.Name+" solicita ver tu pantalla. ¿Autorizas esta sesión?";allowControl.Checked=false;consent.Visible=true;SetStatus("Solicitud del técnico. Esperando tu autorización.");break;
     case "waiting":SetStatus(message.Text??"Esperando al cliente.");break;
     case "grant" when !host:crypto.Establish(message.PublicKey,secret,false);granted=true;viewer=new(remoteId.Text,message.Control,SendInput,()=>End());viewer.Show(this);SetStatus("Sesión autorizada. La ventana remota está abierta.");break;
     // Returning here leaves the loop; the finally block then ends the session.
     case "ended" or "error":SetStatus(message.Text??"La sesión ha terminado.");return;
    }
   }
  }
  catch(OperationCanceledException){}
  catch(Exception){if(!ct.IsCancellationRequested)SetStatus("Conexión interrumpida o datos no válidos. Genera una nueva sesión para continuar.");}
  finally{if(wire==active)End(false);}
 }
 /// <summary>
 /// Only a granted viewer sends input, encrypted on channel 1; otherwise the call does nothing.
 /// </summary>
 Task SendInput(RemoteInput input)=>wire!=null&&crypto!=null&&granted&&!host?wire.Send(crypto.Protect(1,JsonSerializer.SerializeToUtf8Bytes(input)),WebSocketMessageType.Binary,lifetime!.Token):Task.CompletedTask;
 void End(bool showMessage=true)
 {
  // Whether input was being injected is read before the flags are reset, so held keys or buttons
  // are released only when needed.
  var wasControlling=host&&granted&&control;granted=false;lifetime?.Cancel();lifetime?.Dispose();lifetime=null;wire?.Dispose();wire=null;crypto?.Dispose();crypto=null;secret=publicKey=token="";
  id.Clear();code.Clear();remoteCode.Clear();consent.Visible=false;stop.Enabled=false;receive.Enabled=connect.Enabled=true;server.Enabled=monitor.Enabled=true;if(wasControlling){try{Desktop.Release();}catch{}}
  // The viewer is detached first so that its close callback, which calls End again, finds no
  // viewer to close.
  var finishedViewer=viewer;viewer=null;if(finishedViewer is not null&&!finishedViewer.IsDisposed)finishedViewer.Close();
  if(showMessage)SetStatus("Acceso revocado. Para otra asistencia prepara una nueva sesión.");
 }
}
