/*
 * Runs one remote-desktop session for a single node over a relay WebSocket, from pairing through
 * input forwarding to teardown. ConnectAsync subscribes to client events, gets auth cookies, opens
 * the relay wire with ReceiveAsync and End as its callbacks, then asks the node over the control
 * channel to join the same relay id, waiting up to 45 seconds. ReceiveAsync completes pairing on
 * the first "c" or "cr" text and starts WriteInputAsync, which drains the bounded queue that
 * SendBinary fills. Every failure, event handler, DisconnectAsync and DisposeAsync funnels into
 * End, which runs only once, and an instance can be connected only once.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace BrameRia.Mesh;

public sealed class DesktopSession : IAsyncDisposable
{
    private readonly MeshClient client;
    private readonly string nodeId;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// SendBinary writes with TryWrite, so a full queue of 128 makes the write fail instead of
    /// waiting, and the session ends. WriteInputAsync is the only reader.
    /// </summary>
    private readonly Channel<Pending> input = Channel.CreateBounded<Pending>(new BoundedChannelOptions(128)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private IMeshWire? relay;
    private Task writer = Task.CompletedTask;
    /// <summary>
    /// Resolved by ReceiveAsync at pairing and cancelled by End. Asynchronous continuations keep
    /// ConnectAsync from resuming on the receive callback.
    /// </summary>
    private readonly TaskCompletionSource paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Flags set with Interlocked.Exchange: stopped lets End run once, and started lets
    /// ConnectAsync run once.
    /// </summary>
    private int stopped;
    private int started;
    private volatile bool ready;
    private volatile bool receivedFrame;
    private volatile bool viewOnly;
    public event Action? Ready;
    public event Action<byte[]>? ReceivedBinary;
    public event Action<string>? StatusChanged;
    public event Action<string>? Closed;
    /// <summary>
    /// True only between pairing and End.
    /// </summary>
    public bool IsReady => ready && Volatile.Read(ref stopped) == 0;
    public bool IsRecorded { get; private set; }
    public bool ViewOnly => viewOnly;

    public DesktopSession(MeshClient client, string nodeId)
    {
        this.client = client;
        this.nodeId = nodeId;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("A session cannot be reused.");
        client.Disconnected += ControlDisconnected;
        client.NodeRemoved += NodeRemoved;
        client.NodeChanged += NodeChanged;
        client.AuthorizationInvalidated += AuthorizationInvalidated;
        // Linking to lifetime means an End during connect also aborts the pending awaits below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(45));
            viewOnly = client.RequireDesktopNode(nodeId).ViewOnly;
            StatusChanged?.Invoke("Connecting...");
            var cookies = await client.RequestAuthCookiesAsync(timeout.Token).ConfigureAwait(false);
            StatusChanged?.Invoke("Opening desktop relay...");
            // The 16 random bytes become 32 hex characters. The same id goes into both the relay
            // URL and the tunnel request so the relay can join the two ends.
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var addr = "browser=1&p=2&nodeid=" + Uri.EscapeDataString(nodeId) + "&id=" + id + "&auth=" + Uri.EscapeDataString(cookies.Cookie);
            var uri = client.RelayUri(addr);
            relay = client.CreateWire(1024 * 1024 * 16, ReceiveAsync, End);
            await relay.ConnectAsync(uri, null, timeout.Token).ConfigureAwait(false);
            StatusChanged?.Invoke("Requesting remote desktop...");
            var query = "*" + uri.AbsolutePath + "?p=2&nodeid=" + Uri.EscapeDataString(nodeId) + "&id=" + id + "&rauth=" + Uri.EscapeDataString(cookies.RelayCookie);
            await client.SendCommandAsync(new
            {
                action = "msg",
                type = "tunnel",
                nodeid = nodeId,
                value = query,
                usage = 2
            }, timeout.Token).ConfigureAwait(false);
            StatusChanged?.Invoke("Waiting for remote agent...");
            // If End runs first, paired is cancelled and this throws into the catch.
            await paired.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
            // A background watchdog that returns quietly once lifetime is cancelled.
            _ = WaitForApprovalAsync();
        }
        catch
        {
            // Any failure tears down. Caller cancellation is rethrown as
            // OperationCanceledException, and everything else is replaced by
            // MeshTransportException.
            End("Desktop connection failed or timed out.");
            ct.ThrowIfCancellationRequested();
            throw new MeshTransportException("Desktop connection failed or timed out. Check that the agent is online and desktop access is allowed.");
        }
    }
    /// <summary>
    /// Relay callback. Binary data is passed on only after pairing, and status text over 64 KiB is
    /// rejected.
    /// </summary>
    async Task ReceiveAsync(WebSocketMessageType type, byte[] data)
    {
        if (Volatile.Read(ref stopped) != 0) return;
        if (type == WebSocketMessageType.Binary)
        {
            if (!ready) throw new InvalidDataException("Desktop data arrived before pairing.");
            ReceivedBinary?.Invoke(data);
            return;
        }
        if (data.Length > 65536) throw new InvalidDataException("Oversized desktop status.");
        var text = Encoding.UTF8.GetString(data);
        // Handshake, accepted only before ready. Both replies are sent before ready is set, and
        // ready is set before the writer starts and paired resolves, so SendBinary works as soon
        // as ConnectAsync returns.
        if (!ready && text is "c" or "cr")
        {
            IsRecorded = text == "cr";
            await relay!.SendTextAsync("{\"type\":\"options\",\"consent\":72}", lifetime.Token).ConfigureAwait(false);
            await relay.SendTextAsync("2", lifetime.Token).ConfigureAwait(false);
            ready = true;
            writer = Task.Run(WriteInputAsync);
            StatusChanged?.Invoke("Waiting for remote approval...");
            Ready?.Invoke();
            paired.TrySetResult();
            return;
        }
        // Text that is not JSON is ignored, including a repeated "c" after pairing.
        if (!text.StartsWith('{')) return;
        using var json = JsonDocument.Parse(text);
        var root = json.RootElement;
        if (MeshJson.Text(root, "action") == "ping" || MeshJson.Text(root, "type") == "ping")
        {
            // The pong uses the same key, action or type, that the ping used.
            await relay!.SendTextAsync(MeshJson.Text(root, "action") == "ping" ? "{\"action\":\"pong\"}" : "{\"type\":\"pong\"}", lifetime.Token).ConfigureAwait(false);
        }
        if (MeshJson.Text(root, "type") == "console")
        {
            // msgid 1 only updates the status, and 2 to 5 end the session with distinct reasons.
            // Any other value falls through to the msg check.
            switch (MeshJson.Number(root, "msgid"))
            {
                case 1:
                    StatusChanged?.Invoke("Waiting for remote approval...");
                    return;

                case 2:
                    End("Remote user declined the request.");
                    return;
                case 3:
                    End("The remote agent could not start desktop sharing.");
                    return;
                case 4:
                    End("Remote approval timed out.");
                    return;
                case 5:
                    End("Remote agent reported invalid data.");
                    return;
            }
            if (MeshJson.Text(root, "msg").Length > 0)
            {
                StatusChanged?.Invoke("Remote agent reported a desktop status message.");
            }
        }
    }

    /// <summary>
    /// Called when a decoded peer frame is ready to display.
    /// </summary>
    public void MarkFrameReceived() => receivedFrame = true;

    async Task WaitForApprovalAsync()
    {
        try
        {
            // Two minutes after pairing, the session ends unless MarkFrameReceived has been
            // called.
            await Task.Delay(TimeSpan.FromMinutes(2), lifetime.Token).ConfigureAwait(false);
            if (!receivedFrame) End("No desktop received. Approval may have timed out.");
        }
        catch (OperationCanceledException)
        {
        }
    }
    public bool SendBinary(byte[] bytes)
    {
        // Frames under 4 or over 65536 bytes are refused. The first two bytes form a big-endian
        // type, so 0x00 0x0A gives type 10.
        if (!IsReady || bytes.Length is < 4 or > 65536) return false;
        var type = (bytes[0] << 8) | bytes[1];
        // In view-only mode these types are refused before they are queued.
        if (ViewOnly && type is 1 or 2 or 10 or 85) return false;
        if (input.Writer.TryWrite(new Pending(bytes))) return true;
        // A dropped remote key/pointer reset would silently desynchronize the remote desktop.
        End("Desktop input queue is full. Reconnect to continue.");
        return false;
    }
    async Task WriteInputAsync()
    {
        try
        {
            await foreach (var item in input.Reader.ReadAllAsync(lifetime.Token).ConfigureAwait(false))
            {
                if (item.Bytes is {} bytes)
                {
                    var type = (bytes[0] << 8) | bytes[1];
                    // The view-only filter is applied again when the frame is dequeued.
                    if (!ViewOnly || type is not (1 or 2 or 10 or 85))
                        await relay!.SendAsync(bytes, WebSocketMessageType.Binary, lifetime.Token).ConfigureAwait(false);
                }
                // Barrier items carry no bytes. Completing one tells DisconnectAsync that every
                // item queued ahead of it has been sent.
                item.Barrier?.TrySetResult();
            }
        }
        catch
        {
            // A send failure or any other error ends the session. Cancellation by End lands here
            // too, but End then returns at once.
            End("Desktop connection ended.");
        }
        finally
        {
            while (input.Reader.TryRead(out var pending)) pending.Barrier?.TrySetCanceled();
        }
    }
    public async Task DisconnectAsync()
    {
        // Queues a flush barrier behind pending input and waits up to one second for it before
        // ending.
        if (IsReady)
        {
            var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (input.Writer.TryWrite(new Pending(null, barrier)))
            {
                try { await barrier.Task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
                catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { }
            }
        }
        End("Disconnected.");
    }
    /// <summary>
    /// Any loss of the control connection ends the session, whatever the reason.
    /// </summary>
    void ControlDisconnected(string reason) => End("TorviRel connection ended. Sign in again.");
    void AuthorizationInvalidated() => End("Access permissions changed. Reconnect after the device list refreshes.");
    void NodeRemoved(string id)
    { if (id == nodeId) End("Device is no longer available."); }
    /// <summary>
    /// Only this node matters. viewOnly is fixed at connect, so a change in it ends the session
    /// instead of being applied.
    /// </summary>
    void NodeChanged(MeshNode node)
    {
        if (node.Id != nodeId) return;
        if (!node.CanDesktop) End("Device disconnected or desktop access was removed.");
        else if (ViewOnly != node.ViewOnly) End("Desktop permissions changed. Reconnect to continue.");
    }
    /// <summary>
    /// Teardown: clear ready, cancel waits and the writer, close the queue, fail pairing, stop the
    /// relay, unsubscribe, then raise Closed once.
    /// </summary>
    internal void End(string reason)
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0) return;
        ready = false;
        lifetime.Cancel();
        input.Writer.TryComplete();
        paired.TrySetCanceled();
        relay?.Stop(reason);
        client.Disconnected -= ControlDisconnected;
        client.NodeRemoved -= NodeRemoved;
        client.NodeChanged -= NodeChanged;
        client.AuthorizationInvalidated -= AuthorizationInvalidated;
        Closed?.Invoke(reason);
    }

    /// <summary>
    /// End runs first so the writer loop exits through cancellation. The relay is disposed next,
    /// and the writer is awaited last; it is a completed task if pairing never happened.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        End("Disconnected.");
        if (relay is not null) await relay.DisposeAsync().ConfigureAwait(false);
        await writer.ConfigureAwait(false);
    }

    /// <summary>
    /// Holds either input bytes or a flush barrier.
    /// </summary>
    private sealed record Pending(byte[]? Bytes, TaskCompletionSource? Barrier = null);
}
