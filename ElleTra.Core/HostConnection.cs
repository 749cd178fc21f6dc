using System.Net.WebSockets;
using System.Text.Json;

namespace ElleTra;

/// <summary>Lado host del enlace único: asistencia temporal o conexión permanente.</summary>
public sealed partial class HostConnection : IDisposable
{
    public const string Endpoint = "wss://relay.example/ws2";
    public const string ProtectedCapability = "protected-desktop-v1";
    public static readonly TimeSpan ProtectedLimit = TimeSpan.FromMinutes(5);
    /// <summary>
    /// After this many consecutive capture failures the frame loop is expected to give up; the
    /// counter itself lives with the frame sender.
    /// </summary>
    private const int MaxCaptureFailures = 5;
    private readonly bool permanent;
    private readonly string id, credential, computer;
    private readonly Func<CancellationToken, Task<byte[]>> capture;
    private readonly Func<RemoteInput, Task> apply;
    private readonly Func<Task> release;
    private readonly Func<bool> canControl, ready;
    private readonly Action<Message> changed;
    private readonly Func<bool>? protectedDesktop;
    private readonly Action<string>? log;
    private readonly Action<string>? chat;        // entrante, en este proceso
    private readonly Action? chatReady;
    private readonly RateLimit chatOut = new(Chat.SendInterval), chatIn = new(Chat.ReceiveInterval);
    private readonly Func<(MonitorInfo[] List, int Selected)>? monitors;   // enumera y conmuta este proceso
    private readonly Action<int>? selectMonitor;
    private readonly RateLimit monitorIn = new(TimeSpan.FromMilliseconds(200));
    private volatile bool viewerMonitors;
    private volatile bool listRequested;
    private volatile MonitorInfo[]? lastList;
    private int shown;
    private volatile int pendingMonitor = -1;
    private readonly SemaphoreSlim secureSend = new(1);
    private readonly CancellationTokenSource lifetime = new();
    private Wire? wire;
    private SecureSession? secure;
    private CancellationTokenSource? sharing;
    private Task? sending;
    private bool control;
    private string reference = "";
    private volatile bool relayProtected, paused;
    private int stopped;
    private volatile bool viewerChat;

    public HostConnection(bool permanent, string id, string credential, string computer,
        Func<CancellationToken, Task<byte[]>> capture, Func<RemoteInput, Task> apply, Func<Task> release,
        Func<bool> canControl, Func<bool> ready, Action<Message> changed, Func<bool>? protectedDesktop = null, Action<string>? log = null,
        Action<string>? chat = null, Action? chatReady = null, Func<(MonitorInfo[] List, int Selected)>? monitors = null, Action<int>? selectMonitor = null)
    {
        this.permanent = permanent;
        this.id = id;
        this.credential = credential;
        this.computer = computer;
        this.capture = capture;
        this.apply = apply;
        this.release = release;
        this.canControl = canControl;
        this.ready = ready;
        this.changed = changed;
        this.log = log;
        this.protectedDesktop = protectedDesktop;
        this.chat = chat;
        this.monitors = monitors;
        this.chatReady = chatReady;
        this.selectMonitor = selectMonitor;
    }

    /// <summary>El control remoto depende del enlace y de la comprobación local de seguridad.</summary>
    public bool CanApplyInput => Volatile.Read(ref stopped) == 0 && control && sharing is { IsCancellationRequested: false } && canControl();

    /// <summary>Mientras dura el enlace.</summary>
    public async Task Run(Uri? endpoint = null, CancellationToken stop = default)
    {
        // Linking to lifetime lets Dispose and End stop the loop even when the caller's token
        // never fires.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, stop);
        var ct = linked.Token;
        using var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Only the connect is bounded to 20 seconds; the receive loop afterwards runs on the
            // untimed token.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(endpoint ?? new(Endpoint), timeout.Token);
        }
        using var active = new Wire(socket);
        wire = active;
        await active.Json(new(permanent ? "permanent" : "temporary",
            permanent ? id : null, credential, Name: computer), ct);
        var heartbeat = Heartbeat(active, ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var packet = await active.Receive(8192, ct);
                if (packet is null) break;
                if (packet.Type == WebSocketMessageType.Binary)
                {
                    // Binary frames arriving outside a live session are dropped silently, so late
                    // frames after "ended" cannot reach input or chat.
                    if (secure is not null && sharing is not null && !sharing.IsCancellationRequested)
                    {
                        var (kind, payload) = secure.Unprotect(packet.Data);
                        // Kind 2 is chat, 3 is monitors, 1 is input; any other kind aborts the
                        // whole link.
                        if (kind == Chat.Kind)
                        {
                            if (chat is not null)
                            {
                                var chatMessage = Chat.Decode(payload);
                                // Chat lines are ignored until the viewer has sent "hello", and
                                // chatReady fires once per session.
                                if (chatMessage?.Type == "hello") { if (!viewerChat) { viewerChat = true; chatReady?.Invoke(); } }
                                else if (chatMessage?.Type == "chat" && viewerChat && chatIn.Allow() && Chat.Clean(chatMessage.Text) is { } line) chat(line);
                            }
                        }
                        else if (kind == Monitors.Kind)
                        {
                            if (monitors is not null && selectMonitor is not null)
                            {
                                var monitorMessage = Monitors.Decode(payload);
                                // A list request only raises flags; MonitorTick builds and sends
                                // the list later.
                                if (monitorMessage?.Type == "list-request") { viewerMonitors = true; listRequested = true; }
                                else if (monitorMessage?.Type == "select" && viewerMonitors && lastList is { } every && Monitors.ValidIndex(monitorMessage.Index, every.Length)
                                         && monitorIn.Allow())
                                    pendingMonitor = monitorMessage.Index;   // lo aplica MonitorTick
                            }
                        }
                        else if (kind != 1) throw new InvalidDataException();
                        else if (!paused)
                        {
                            // When control is not allowed, every input frame releases held keys
                            // and buttons instead of being applied, so nothing stays pressed.
                            if (CanApplyInput) { var input = JsonSerializer.Deserialize<RemoteInput>(payload); if (input is not null) await apply(input); }
                            else await release();
                        }
                    }
                    continue;
                }
                var message = Wire.Parse(packet);
                switch (message.Type)
                {
                    case "registered":
                        changed(message);
                        if (permanent) await active.Json(new("ready", Control: ready()), ct);
                        break;
                    case "linked":
                        changed(message);
                        break;
                    case "request":
                        // A second request while a session is open, or a request with a proof not
                        // exactly 64 characters long, ends the link instead of replacing the
                        // session.
                        if (sharing is not null || !ready() || message.Proof?.Length != 64 || message.PublicKey is null || message.Reference is null)
                            throw new InvalidDataException();
                        secure = new(); secure.Establish(message.PublicKey, message.Proof, host: true);
                        reference = message.Reference;
                        relayProtected = message.Text == ProtectedCapability;
                        // Control needs both the technician's request and the local check at this
                        // moment; CanApplyInput checks it again for each input.
                        control = message.Control && canControl();
                        sharing = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        changed(message with { Type = "connected", Control = control });
                        // Features.Join drops the null entries, so only the features with a local
                        // handler are offered.
                        var grant = new Message("grant", PublicKey: secure.PublicKey, Text: "input-atomic-v2", Capabilities: Features.Join(chat is null ? null : Chat.Capability, monitors is not null && selectMonitor is not null ? Monitors.Capability : null), Control: control, Reference: reference, Version: AppVersion.Current);
                        await active.Json(grant, ct);
                        // Frames runs on the session token, so StopSharing can cancel it and wait
                        // for it.
                        sending = Frames(active, secure, sharing.Token);
                        break;
                    case "ended":
                        await StopSharing();
                        changed(message);
                        // A temporary host leaves after one session; a permanent one reports ready
                        // again.
                        if (!permanent) return;
                        await active.Json(new("ready", Control: ready()), ct);
                        break;
                    case "error":
                        changed(message);
                        return;
                    default:
                        throw new InvalidDataException();
                }
            }
        }
        finally
        {
            // Cancelling first stops the heartbeat before StopSharing and the wait on it.
            linked.Cancel();
            await StopSharing();
            // The heartbeat ends by cancellation, so only that exception is expected here; any
            // other one still propagates.
            try { await heartbeat; } catch (OperationCanceledException) { }
            wire = null;
        }
    }

    private async Task Heartbeat(Wire active, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(10_000, ct);
            await active.Json(new("ping"), ct);
            // A permanent host reports that it is not ready while a session is active.
            if (permanent) await active.Json(new("ready", Control: ready() && sharing is null), ct);
        }
    }

    private async Task SendSecure(Wire active, SecureSession channel, byte kind, byte[] data, CancellationToken ct)
    {
        // The lock keeps chat, monitor and frame writes from interleaving on the socket and keeps
        // the Protect order the same as the send order.
        await secureSend.WaitAsync(ct);
        try
        {
            await active.Send(channel.Protect(kind, data), WebSocketMessageType.Binary, ct);
        }
        finally { secureSend.Release(); }
    }

    /// <summary>Control de monitores de este proceso. Un cambio pedido se aplica aquí mismo.</summary>
    private async Task MonitorTick(Wire active, SecureSession channel, CancellationToken ct)
    {
        if (monitors is null || selectMonitor is null || !viewerMonitors) return;
        try
        {
            var (list, selected) = monitors();
            if (list.Length == 0) return;
            var sent = lastList;
            string? fallback = null;
            // On the first list, an out-of-range selection falls back to the primary monitor.
            if (sent is null) shown = Monitors.ValidIndex(selected, list.Length) ? selected : Monitors.PrimaryIndex(list);
            // The request is taken and cleared together, so a selection is applied at most once.
            var request = pendingMonitor; pendingMonitor = -1;
            var changed = sent is null || !sent.AsSpan().SequenceEqual(list);
            if (request >= 0 && Monitors.ValidIndex(request, list.Length) && request != shown) { shown = request; changed = true; }
            else if (sent is not null && changed && (!Monitors.ValidIndex(shown, list.Length) || shown >= sent.Length || sent[shown] != list[shown]))
            {
                shown = Monitors.PrimaryIndex(list);   // el elegido se fue: vuelta al principal en la misma lista
                fallback = "fallback";
            }
            else if (sent is not null && changed) fallback = "changed";
            // Nothing is sent when the list is unchanged, unless the viewer has asked for it.
            if (!changed && !listRequested) return;
            listRequested = false;
            if (changed || selected != shown) selectMonitor(shown);
            lastList = list;
            // At most 16 monitors are sent; shown may still be an index beyond the ones sent.
            await SendSecure(active, channel, Monitors.Kind, Monitors.Encode(new("list", list.Take(Monitors.Max).ToArray(), shown, fallback)), ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            log?.Invoke($"Monitores: no se pudo actualizar la lista ({ex.GetType().Name}).");
        }
    }

    /// <summary>Envía un mensaje del chat seguro; false si no hay enlace o el texto no vale.</summary>
    public async Task<bool> SendChat(string? text)
    {
        var active = wire; var channel = secure;
        // The session token is captured once so that a later StopSharing cancels this send.
        var token = sharing?.Token ?? default;
        if (chat is null || !viewerChat || active is null || channel is null || sharing is null
            || token.IsCancellationRequested || Chat.Clean(text) is not { } line
            || !chatOut.Allow()) return false;
        try { await SendSecure(active, channel, Chat.Kind, Chat.Encode(new("chat", line)), token); return true; }
        catch { return false; }
    }

    private async Task Announce(Wire active, bool on, CancellationToken ct)
    {
        // Only relays that announced the protected capability receive these notices.
        if (relayProtected)
            await active.Json(new("protected-desktop", Text: on ? "on" : "off", Reference: reference), ct);
    }

    public async Task End()
    {
        // stopped is set before cancelling, so CanApplyInput turns false right away.
        Interlocked.Exchange(ref stopped, 1);
        control = false;
        sharing?.Cancel();
        var active = wire;
        try
        {
            if (active?.Socket.State == WebSocketState.Open)
            {
                // The end notice gets one second; the socket is aborted in any case.
                using var timeout = new CancellationTokenSource(1000);
                await active.Json(new("end"), timeout.Token);
            }
        }
        catch { }
        finally { Dispose(); }
    }

    private async Task StopSharing()
    {
        sharing?.Cancel();
        // The frame sender must finish before secure is disposed, or it could call Protect on a
        // disposed session.
        if (sending is not null) { try { await sending; } catch { } }
        sending = null;
        // Held input is released on every session end, including errors.
        await release();
        secure?.Dispose();
        secure = null;
        sharing?.Dispose();
        sharing = null;
        control = false;
        reference = "";
        paused = false;
        relayProtected = false;
        viewerChat = false;
        // All per-viewer negotiation is reset, so the next session must send hello and
        // list-request again.
        viewerMonitors = false; listRequested = false; pendingMonitor = -1; lastList = null;
    }

    public void Dispose()
    {
        Interlocked.Exchange(ref stopped, 1);
        control = false;
        lifetime.Cancel();
        // Abort makes a pending Receive fail at once instead of waiting for a message.
        wire?.Socket.Abort();
    }
}
