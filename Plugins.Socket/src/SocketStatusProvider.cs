using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Override)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    /// <summary>
    /// A private-mode report gives Private. Without a browser report, or for an ordinary tab, it
    /// returns null, so other providers decide and the activity is tracked.
    /// </summary>
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

        return isPrivate == true ? ApplicationStatus.Private : null;
    }
}
