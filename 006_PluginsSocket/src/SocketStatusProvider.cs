using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;

[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Override)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    /// <summary>
    /// Returns null when no browser report exists, so other providers decide. A private-mode report
    /// gives Private, and any other report gives NonTrackable.
    /// </summary>
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

        return !isPrivate.HasValue ? null :
            isPrivate.Value ? ApplicationStatus.Private : ApplicationStatus.NonTrackable;
    }
}
