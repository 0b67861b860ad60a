/*
 * Keeps the latest browser report per process and turns it into document information for the
 * tracker. Reports from DocumentExtension land in two static LRU caches, keyed by process id and
 * by lowercased process name, which the constructor creates before the socket server starts.
 * Lookups try the id cache first, then the name cache. A timer re-initializes the socket server.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    /// <summary>
    /// Five process names all map to one name, so a report stored under that name answers lookups
    /// for each of them.
    /// </summary>
    public static Dictionary<string, string> _mapProcessNames = new()
    {
        {StringTable.GetString(14195), StringTable.GetString(14149)},
        {StringTable.GetString(14156), StringTable.GetString(14149)},
        {StringTable.GetString(14164), StringTable.GetString(14149)},
        {StringTable.GetString(14117), StringTable.GetString(14149)},
        {StringTable.GetString(14127), StringTable.GetString(14149)},
    };

    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }
    private int port;
    private WebSocketServer webSocketServer;

    public DocumentSocketServer()
    {
        port = EmbeddedData.GetInt(2);
        var cacheTimeout = TimeSpan.FromMinutes(EmbeddedData.GetDouble(0));
        // Both caches are created before the socket server starts, so incoming reports, with or
        // without an id, have somewhere to go.
        DocumentCacheById = new LruCache<int?, BrowserMessage>(null, cacheTimeout, null, null, null, EmbeddedData.GetInt(1) != 0);
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, cacheTimeout, null, null, null, EmbeddedData.GetInt(1) != 0);
        InitializeWebSocketServer();

        var timer = new System.Timers.Timer
        {
            AutoReset = EmbeddedData.GetInt(0) != 0,
            Interval = EmbeddedData.GetDouble(1),
        };
        // Re-initializes the socket server when the timer fires; AutoReset decides whether this
        // repeats.
        timer.Elapsed += OnTimerElapsed;
        timer.Start();
    }

    public static DocumentInfo? GetDocument(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName, processId);
        return browserMessage == null ? null : GetDocumentInfo(browserMessage);
    }

    /// <summary>
    /// A null DocumentName is derived from Document by type, and if that yields null no info is
    /// returned; a null DocumentGroup is derived from the name.
    /// </summary>
    private static DocumentInfo GetDocumentInfo(BrowserMessage message)
    {
        // A report without a type is treated as a URL report and returns here once filled in.
        if (message.DocumentType == null) return FillUrlDocument(message);

        var type = message.DocumentType;
        var name = message.DocumentName ?? GetDocumentName(message.Document!, type);
        if (name == null) return null;

        var group = message.DocumentGroup ?? GetDocumentGroup(name, type);

        return new DocumentInfo
        {
            DocumentGroupName = group,
            DocumentName = name,
            DocumentType = type,
            Title = message.Title,
        };
    }

    private static DocumentInfo FillUrlDocument(BrowserMessage message)
    {
        // Changes the cached report itself, so later lookups of the same report skip this step.
        message.Document = message.Url;
        message.DocumentType = StringTable.GetString(13827);
        // The recursion ends after one step because DocumentType is now set.
        return GetDocumentInfo(message);
    }

    private static string? GetDocumentName(string document, string type)
    {
        // For one type the name is the extracted URL text, null when none can be extracted;
        // otherwise the document string is the name.
        return type == StringTable.GetString(13854)
            ? UrlHelper.ExtractUrl(document)?.ToString()
            : document;
    }

    private static string? GetDocumentGroup(string document, string type)
    {
        // The group is the URL host for one type, the file name for another, else the name itself.
        if (type == StringTable.GetString(14061))
            return UrlHelper.ExtractUrl(document)?.Host;
        if (type == StringTable.GetString(14072))
            return Path.GetFileName(document);
        return document;
    }

    public static bool? IsPrivate(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName, processId);
        return browserMessage?.IsPrivate;
    }

    private static BrowserMessage? GetBrowserMessage(string processName, int? processId)
    {
        // Example: an id missing from the id cache and the name "Foo", absent from the map, search
        // the name cache for "foo".
        return DocumentCacheById.GetValueOrDefault(processId)
               ?? DocumentCacheByProcessName.GetValueOrDefault((_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower()
                                                                ?? processName.ToLower()));
    }

    private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs eventArgs)
    {
        InitializeWebSocketServer();
    }
}
