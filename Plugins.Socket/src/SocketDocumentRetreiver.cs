/*
 * Connects the socket server to the tracker's document lookup: constructing it creates the server
 * and its caches, and GetDocument passes the application's process name and id on.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

public class SocketDocumentRetreiver : IDocumentRetreiver
{
    private DocumentSocketServer _server;

    public SocketDocumentRetreiver()
    {
        _server = new DocumentSocketServer();
    }

    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
    }
}
