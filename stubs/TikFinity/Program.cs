// Stand-in for TikFinity's local WebSocket event server: it listens on localhost:21213 and sends
// each line typed on its input, as it is, as one text message to every connected client.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

var clients = new ConcurrentDictionary<WebSocket, bool>();
var listener = new HttpListener();
listener.Prefixes.Add("http://localhost:21213/");
listener.Start();
Console.WriteLine("TikFinity stand-in listening on ws://localhost:21213/. Type a line to send it as an event.");
_ = Task.Run(async () =>
{
    while (true)
    {
        HttpListenerContext context = await listener.GetContextAsync();
        if (!context.Request.IsWebSocketRequest) { context.Response.StatusCode = 400; context.Response.Close(); continue; }
        WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        clients[socket] = true;
        Console.WriteLine("Client connected.");
        _ = Task.Run(async () =>
        {
            // Reading until the client closes or fails shows when it leaves.
            try { while ((await socket.ReceiveAsync(new byte[1024], default)).MessageType != WebSocketMessageType.Close) { } }
            catch (WebSocketException) { }
            clients.TryRemove(socket, out _);
            Console.WriteLine("Client left.");
        });
    }
});
while (Console.ReadLine() is { } line)
{
    byte[] message = Encoding.UTF8.GetBytes(line);
    foreach (WebSocket socket in clients.Keys)
    {
        try { await socket.SendAsync(message, WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
    }
    Console.WriteLine($"Sent to {clients.Count} client(s).");
}
