/*
 * Keeps a WebSocket connection to the configured URL open until cancelled, reconnecting three
 * seconds after any drop or error. Each connection reassembles text messages from frames up to a
 * size cap, decodes them as strict UTF-8 and passes the text to the receive callback. Binary and
 * oversized messages are dropped whole. Cancellation from the stop token ends the loop quietly.
 */
using System.Net.WebSockets;
using System.Text;

namespace Sydania.Bills;

internal sealed class EventSocket
{
    /// <summary>
    /// Cap on one reassembled message, 256 KiB.
    /// </summary>
    private const int MaxMessageBytes = 262_144;
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters, so malformed text is
    /// dropped.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly Uri url;
    private readonly Action<string> receive;
    private readonly Action<string> log;

    public EventSocket(Uri url, Action<string> receive, Action<string> log)
    {
        this.url = url;
        this.receive = receive;
        this.log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // A new client per attempt, because a ClientWebSocket cannot be connected a second
                // time.
                using (ClientWebSocket socket = new())
                {
                    bool connected = false;
                    try
                    {
                        log("Connecting to TikFinity.");
                        await socket.ConnectAsync(url, stop).ConfigureAwait(false);
                        connected = true;
                        log("Connected to TikFinity.");
                        await ReceiveMessagesAsync(socket, stop).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
                    catch (Exception exception) { log("TikFinity connection error: " + exception.GetType().Name + "."); }
                    finally { if (connected) log("Disconnected from TikFinity."); }
                }
                // A cancel during this delay throws and is swallowed by the outer handler, ending
                // the task.
                await Task.Delay(TimeSpan.FromSeconds(3), stop).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    private async Task ReceiveMessagesAsync(ClientWebSocket socket, CancellationToken stop)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        bool discard = false;
        while (!stop.IsCancellationRequested)
        {
            WebSocketReceiveResult frame = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop).ConfigureAwait(false);
            // The server's close is answered with our own close, waited at most one second, and
            // the method returns so the caller reconnects.
            if (frame.MessageType == WebSocketMessageType.Close)
            {
                using CancellationTokenSource closing = CancellationTokenSource.CreateLinkedTokenSource(stop);
                closing.CancelAfter(TimeSpan.FromSeconds(1));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", closing.Token).ConfigureAwait(false);
                return;
            }
            if (!discard)
            {
                // Once a message is marked discard, its later frames are not buffered; the flag
                // resets at the message end. Example: 258,000 buffered bytes plus an 8,192-byte
                // frame gives 266,192, over 262,144.
                if (frame.MessageType != WebSocketMessageType.Text || message.Length + frame.Count > MaxMessageBytes)
                {
                    discard = true;
                    log("Ignored a binary or oversized TikFinity message.");
                }
                else message.Write(buffer, 0, frame.Count);
            }
            if (!frame.EndOfMessage) continue;
            if (!discard)
            {
                // GetBuffer avoids a copy, so only the first Length bytes are read. Callback
                // exceptions are caught so one bad message does not drop the connection.
                try { receive(StrictUtf8.GetString(message.GetBuffer(), 0, (int)message.Length)); }
                catch (DecoderFallbackException) { log("Ignored invalid UTF-8 from TikFinity."); }
                catch (Exception exception) { log("Ignored invalid TikFinity message: " + exception.GetType().Name + "."); }
            }
            discard = false;
            // Empties the stream for the next message while keeping its capacity.
            message.SetLength(0);
        }
    }
}
