/*
 * Stops or starts every IIS application pool named in the options, in list order, and reports
 * progress after each pool.
 */
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class IisPoolController
{
    private readonly IIisControl _iis;
    private readonly IInstallerReporter _reporter;

    public IisPoolController(IIisControl iis, IInstallerReporter reporter)
    {
        _iis = iis;
        _reporter = reporter;
    }

    public void StopAll(InstallerOptions options)
    {
        IReadOnlyList<string> pools = options.IisPoolNames;
        for (int i = 0; i < pools.Count; i++)
        {
            // There is no exception handling here: if StopPool throws, the loop ends and the
            // exception reaches the caller, leaving the later pools untouched.
            _iis.StopPool(pools[i]);
            _reporter.ReportProgress("Stopped pool: " + pools[i], i + 1, pools.Count);
        }
    }

    public void StartAll(InstallerOptions options)
    {
        IReadOnlyList<string> pools = options.IisPoolNames;
        for (int i = 0; i < pools.Count; i++)
        {
            _iis.StartPool(pools[i]);
            _reporter.ReportProgress("Started pool: " + pools[i], i + 1, pools.Count);
        }
    }
}
