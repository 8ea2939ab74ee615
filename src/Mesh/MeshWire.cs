/*
 * Wraps one ClientWebSocket behind IMeshWire. ConnectAsync applies the request headers, connects
 * and starts a background reader. The reader rebuilds frames into whole messages and awaits the
 * receive callback for each message in turn. Sends go through a semaphore, so only one is in
 * flight at a time. Stop runs only once, whoever calls it: it cancels the reader, aborts the
 * socket and reports the reason through end.
 */
using System.Net.WebSockets;
using System.Text;

namespace BrameRia.Mesh;

/// <summary>One WebSocket to the server: whole messages in through the receive callback, its end reported once.</summary>
public interface IMeshWire : IAsyncDisposable
{
    Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string>? headers, CancellationToken ct);
    Task SendTextAsync(string text, CancellationToken ct);
    Task SendAsync(byte[] data, WebSocketMessageType type, CancellationToken ct);
    void Stop(string reason);
}

sealed class MeshWebSocket(int maximumMessage, Func<WebSocketMessageType, byte[], Task> receive, Action<string> end) : IMeshWire
{
    readonly ClientWebSocket socket = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly CancellationTokenSource lifetime = new();
    Task reader = Task.CompletedTask;
    int ended;

    public async Task ConnectAsync(Uri uri, IReadOnlyDictionary<string, string>? headers, CancellationToken ct)
    {
        foreach (var header in headers ?? new Dictionary<string, string>()) socket.Options.SetRequestHeader(header.Key, header.Value);
        // Connection failures become a MeshTransportException that names only the scheme, host and
        // port.
        try { await socket.ConnectAsync(uri, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is WebSocketException or System.Net.WebException)
        { throw new MeshTransportException($"Could not connect to {uri.GetLeftPart(UriPartial.Authority)}: {ex.Message}", ex); }
        reader = Task.Run(ReadAsync);
    }

    async Task ReadAsync()
    {
        var buffer = new byte[65536];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) { Stop(result.CloseStatusDescription is { Length: > 0 } text ? text : "Connection closed by the server."); return; }
                    // The running total is checked before each write, so an oversized message is
                    // rejected partway through and ends the connection.
                    if (message.Length + result.Count > maximumMessage) throw new InvalidDataException("The server sent an oversized message.");
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Awaiting the callback keeps messages in order, but nothing more is read until it
                // finishes.
                await receive(result.MessageType, message.ToArray()).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { Stop(ex is OperationCanceledException ? "Connection closed." : ex.Message); }
    }

    public Task SendTextAsync(string text, CancellationToken ct) => SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, ct);

    public async Task SendAsync(byte[] data, WebSocketMessageType type, CancellationToken ct)
    {
        // ClientWebSocket allows one send at a time, so concurrent senders wait here.
        await sending.WaitAsync(ct).ConfigureAwait(false);
        try { await socket.SendAsync(new ArraySegment<byte>(data), type, true, ct).ConfigureAwait(false); }
        finally { sending.Release(); }
    }

    public void Stop(string reason)
    {
        if (Interlocked.Exchange(ref ended, 1) != 0) return;
        lifetime.Cancel();
        socket.Abort();
        end(reason);
    }

    public async ValueTask DisposeAsync()
    {
        Stop("Connection closed.");
        // Reader errors are ignored here because Stop has already reported the end.
        try { await reader.ConfigureAwait(false); } catch { }
        socket.Dispose();
    }
}
