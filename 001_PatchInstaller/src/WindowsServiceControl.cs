using System.ServiceProcess;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Lists and stops Windows services through the Service Control Manager.
/// </summary>
public sealed class WindowsServiceControl : IServiceControl
{
    /// <summary>Names of the services whose name starts with the prefix and that are not stopped.</summary>
    public IReadOnlyList<string> GetActiveServiceNames(string prefix)
    {
        ServiceController[] services = ServiceController.GetServices();
        try
        {
            return services
                .Where(s => s.ServiceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                            && s.Status != ServiceControllerStatus.Stopped)
                .Select(s => s.ServiceName)
                .ToList();
        }
        finally
        {
            foreach (ServiceController service in services)
            {
                service.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends the stop request to a running or paused service and returns without waiting; a
    /// service in a pending state is left alone, so the caller's next sweep asks again.
    /// </summary>
    public void Stop(string serviceName)
    {
        using ServiceController service = new ServiceController(serviceName);
        if (service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.Paused && service.CanStop)
        {
            service.Stop();
        }
    }
}
