using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Stops the running XPhone server: the client applications, then - only after the operator
/// confirms - the services and IIS pools, waiting until the services have really been removed.
/// </summary>
public sealed class ServerShutdown
{
    /// <summary>What will be interrupted, shown to the operator before shutting the server down.</summary>
    private static readonly IReadOnlyList<string> ShutdownWarnings =
    [
        "XPhone Clients will be disconnected",
        "XPhone meetings",
        "XPhone softphone calls",
        "XPhone voicemail and auto-attendants",
        "XPhone fax services",
        "XPhone IIS application pools"
    ];

    private readonly IProcessControl processControl;

    private readonly IServiceControl services;

    private readonly IisPoolController iisPools;

    private readonly IShutdownConfirmation shutdownConfirmation;

    private readonly IRegistryReader registry;

    private readonly IInstallerReporter reporter;

    public ServerShutdown(
        IProcessControl processControl,
        IServiceControl services,
        IisPoolController iisPools,
        IShutdownConfirmation shutdownConfirmation,
        IRegistryReader registry,
        IInstallerReporter reporter)
    {
        this.processControl = processControl;
        this.services = services;
        this.iisPools = iisPools;
        this.shutdownConfirmation = shutdownConfirmation;
        this.registry = registry;
        this.reporter = reporter;
    }

    /// <summary>Force-close the XPhone client applications, which must stop first.</summary>
    public void StopApplications(InstallerOptions options)
    {
        foreach (var application in options.XPhoneApplications)
        {
            // Clients are killed without confirmation; only the service stop below asks the
            // operator first.
            processControl.Kill(application);
        }

        reporter.Report(LogLevel.Success, "XPhone applications stopped.");
    }

    /// <summary>
    /// Stop the IIS application pools and the XPhone services, then wait until they are really
    /// gone. Skipped cleanly when no service is running.
    /// </summary>
    public async Task StopServicesIfRunningAsync(InstallerOptions options, CancellationToken cancellationToken = default)
    {
        // Nothing running means no confirmation prompt and no IIS pool stop either.
        if (services.GetActiveServiceNames(options.ServicePrefix).Count == 0)
        {
            return;
        }

        // Declining aborts the whole install with its own exit code, before anything has been
        // stopped.
        if (!shutdownConfirmation.Confirm(ShutdownWarnings))
        {
            throw new InstallerException(InstallExitCode.AbortedByOperator, "Shutdown was not confirmed by the operator; installation aborted.");
        }

        // IIS pools are stopped before the services.
        iisPools.StopAll(options);
        await StopServicesAndWaitAsync(options, cancellationToken);
    }

    private async Task StopServicesAndWaitAsync(InstallerOptions options, CancellationToken cancellationToken)
    {
        var stopRequested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sensible bound on consecutive polls with no observed shutdown progress: cover the stop
        // timeout but fail promptly on a genuine stall.
        var maxStalledPolls = ResiliencePipelineFactory.PollAttempts(options.ServiceStopTimeout, options.PollInterval);

        var stalledPolls = 0;
        string? lastProgress = null;

        // Keep requesting stop each sweep: a service that was still in START_PENDING when the
        // first stop was requested may become stoppable a moment later.
        while (true)
        {
            var active = RequestStopForActiveServices(options, stopRequested);
            if (active.Count == 0)
            {
                break;
            }

            var (meter, info) = ReadShutdownMeter(options);

            // Progress is the active count plus the registry meter and info text; any change in
            // any part resets the stall counter.
            var progress = $"{active.Count}|{meter}|{info}";
            if (progress == lastProgress)
            {
                if (++stalledPolls >= maxStalledPolls)
                {
                    // The message states the configured timeout, derived from maxStalledPolls ×
                    // PollInterval rounded up.
                    throw new InstallerException(InstallExitCode.ServiceStopTimeout, $"No shutdown progress for {(int)options.ServiceStopTimeout.TotalSeconds}s; {active.Count} service(s) still running: {string.Join(", ", active)}");
                }
            }
            else
            {
                stalledPolls = 0;
                lastProgress = progress;
            }

            reporter.ReportStatus(ShutdownDetail(active.Count, info), ShutdownFraction(meter));
            // Cancellation surfaces here as an exception, leaving services in whatever state they
            // reached.
            await Task.Delay(options.PollInterval, cancellationToken);
        }

        reporter.Report(LogLevel.Success, "All XPhone services stopped.");
    }

    private IReadOnlyList<string> RequestStopForActiveServices(InstallerOptions options, HashSet<string> stopRequested)
    {
        var active = services.GetActiveServiceNames(options.ServicePrefix);
        foreach (var service in active)
        {
            // The log line is written once per service, but Stop is re-sent on every sweep.
            if (stopRequested.Add(service))
            {
                reporter.Report(LogLevel.Info, "  Stopping service: " + service);
            }

            services.Stop(service);
        }

        return active;
    }

    private (string? Meter, string? Info) ReadShutdownMeter(InstallerOptions options)
    {
        var stateKey = options.RegistryKey + "\\ServerState";
        var meter = registry.ReadString(stateKey, "ServerStartupMeter");
        var info = registry.ReadString(stateKey, "ServerStartupInfo");
        return (meter, info);
    }

    private static string ShutdownDetail(int activeCount, string? info)
    {
        return !string.IsNullOrWhiteSpace(info) ? info! : $"Stopping {activeCount} service(s)";
    }

    private static double? ShutdownFraction(string? meter)
    {
        // The meter is read as a percentage; 250 clamps to 1.0, and unparsable or missing text
        // yields null so no fraction is shown.
        return double.TryParse(meter, out var percent) ? Math.Clamp(percent / 100.0, 0.0, 1.0) : null;
    }
}
