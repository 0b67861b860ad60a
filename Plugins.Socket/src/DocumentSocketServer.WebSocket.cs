using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    /// <summary>
    /// Starts the browser-report server on this machine at port; the timer calls this on every
    /// tick, and a server that is listening is left alone.
    /// </summary>
    private void InitializeWebSocketServer()
    {
        if (webSocketServer is { IsListening: true })
            return;

        webSocketServer = new WebSocketServer(IPAddress.Loopback, port);
        webSocketServer.AddWebSocketService<DocumentExtension>("/");
        webSocketServer.Start();
    }
}
