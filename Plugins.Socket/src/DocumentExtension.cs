/*
 * Receives browser reports over a WebSocket, parses each message as a BrowserMessage and stores it
 * in a shared static cache, the latest report per key replacing the earlier one.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentExtension : WebSocketBehavior
{
    public DocumentExtension()
    {
        IgnoreExtensions = EmbeddedData.GetInt(0) != 0;
    }

    protected override void OnMessage(MessageEventArgs messageEventArgs)
    {
        var message = JsonConvert.DeserializeObject<BrowserMessage>(messageEventArgs.Data)!;

        // Reports without a process id are keyed by lowercased process name, so name lookups must
        // lowercase too.
        if (!message.ProcessId.HasValue)
            DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
        else
            DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(CloseEventArgs e)
    {
    }

    protected override void OnError(ErrorEventArgs e)
    {
    }
}
