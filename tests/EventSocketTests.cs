/*
 * Runs EventSocket against a local HttpListener WebSocket server. The test checks that text frames
 * reach the callback, that binary and oversized frames are only logged, and that a close from the
 * server leads to a reconnect. RunAsync keeps looping until its token is cancelled and logs each
 * connect and disconnect.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace Sydania.Bills.Tests;

public class EventSocketTests
{
    [Fact]
    public async Task PassesTextOnDropsBadMessagesAndReconnectsAfterClose()
    {
        // Binding port 0 and then releasing it picks a free port for HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        var received = new BlockingCollection<string>();
        var log = new ConcurrentQueue<string>();
        using var stop = new CancellationTokenSource();
        Task run = new EventSocket(new Uri($"ws://localhost:{port}/"), received.Add, log.Enqueue).RunAsync(stop.Token);

        WebSocket server = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        await server.SendAsync(new byte[] { 1, 2 }, WebSocketMessageType.Binary, true, default);
        // A 262,145-byte text frame is dropped like the binary one, and the connection stays open
        // for the next frame.
        await server.SendAsync(Encoding.UTF8.GetBytes(new string('a', 262_145)), WebSocketMessageType.Text, true, default);
        await server.SendAsync(Encoding.UTF8.GetBytes("{\"event\":\"gift\"}"), WebSocketMessageType.Text, true, default);
        Assert.True(received.TryTake(out string? text, 5000));
        Assert.Equal("{\"event\":\"gift\"}", text);
        await server.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
        // Accepting a second handshake shows that the socket reconnected after the normal close.
        await (await listener.GetContextAsync()).AcceptWebSocketAsync(null);
        // Seven entries cover everything up to the second connect; cancelling then adds the final
        // disconnect, which makes eight.
        Assert.True(SpinWait.SpinUntil(() => log.Count == 7, 5000));
        stop.Cancel();
        await run;

        Assert.Equal([
            "Connecting to TikFinity.", "Connected to TikFinity.",
            "Ignored a binary or oversized TikFinity message.", "Ignored a binary or oversized TikFinity message.",
            "Disconnected from TikFinity.", "Connecting to TikFinity.", "Connected to TikFinity.",
            "Disconnected from TikFinity."], log);
    }
}
