// Stand-in for the ElleTra server (DefaultServer in MainWindow), which can't be had: technician
// login at POST /api/login and the session relay at /ws, enough to try the window on 127.0.0.1.
// Technician accounts come from the settings, for example on the command line:
// --Accounts:0:Email=ana@example.com --Accounts:0:Password=secreto --Accounts:0:Name=Ana
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using ElleTra;

var app = WebApplication.CreateBuilder(args).Build();
var accounts = app.Configuration.GetSection("Accounts").Get<Account[]>() ?? [];
var tokens = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, Session>();
app.UseWebSockets();

app.MapPost("/api/login", (Login login) =>
{
    var account = accounts.FirstOrDefault(a => a.Email == login.Email && a.Password == login.Password);
    if (account is null) return Results.Unauthorized();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = account.Name;
    return Results.Ok(new { token });
});

app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    var bearer = context.Request.Headers.Authorization.ToString();
    tokens.TryGetValue(bearer.StartsWith("Bearer ") ? bearer[7..] : "", out var technician);
    using var wire = new Wire(await context.WebSockets.AcceptWebSocketAsync());
    Session? session = null;
    var customer = false;
    var farewell = "La otra parte ha cerrado la sesión.";
    try
    {
        while (true)
        {
            var packet = await wire.Receive();
            if (packet is null) break;
            // Frames and input go to the other side of the pair unchanged.
            if (packet.Type == WebSocketMessageType.Binary)
            {
                var other = customer ? session?.Technician : session?.Customer;
                if (other is not null) await other.Send(packet.Data, WebSocketMessageType.Binary);
                continue;
            }
            var message = Wire.Parse(packet);
            switch (message.Type)
            {
                case "register" when session is null && message.Proof is not null:
                    session = new Session(wire, message.Proof);
                    customer = true;
                    do session.Id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                    while (!sessions.TryAdd(session.Id, session));
                    await wire.Json(new("registered", session.Id));
                    break;
                case "join" when session is null:
                    // Only a token this server issued, a registered ID with its own proof, and one
                    // technician a session.
                    if (technician is null || message.Id is null || !sessions.TryGetValue(message.Id, out var found)
                        || found.Proof != message.Proof || Interlocked.CompareExchange(ref found.Technician, wire, null) is not null)
                    {
                        await wire.Json(new("error", Text: "No se pudo conectar: revisa el ID, la clave y tu sesión."));
                        break;
                    }
                    session = found;
                    await found.Customer.Json(new("request", PublicKey: message.PublicKey, Name: technician));
                    await wire.Json(new("waiting", Text: "Esperando la autorización del cliente."));
                    break;
                case "grant" when customer && session?.Technician is { } viewer:
                    await viewer.Json(new("grant", PublicKey: message.PublicKey, Control: message.Control));
                    break;
                case "deny" when customer:
                    farewell = "El cliente ha rechazado la sesión.";
                    return;
            }
        }
    }
    catch { }
    finally
    {
        // The other side is told and its connection closed; its own handler then ends.
        if (session is not null)
        {
            sessions.TryRemove(new(session.Id, session));
            var other = customer ? session.Technician : session.Customer;
            try
            {
                if (other is not null)
                {
                    await other.Json(new("ended", Text: farewell));
                    await other.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
            catch { }
        }
    }
});

app.Run();

record Login(string Email, string Password);
record Account(string Email, string Password, string Name);

sealed class Session(Wire customer, string proof)
{
    public Wire Customer { get; } = customer;
    public string Proof { get; } = proof;
    public string Id = "";
    public Wire? Technician;
}
