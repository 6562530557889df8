/*
 * Receives a run's output as callbacks: the run start with its phase count, the plan, numbered
 * phase headings, leveled messages, counted or fractional status, the verification result and a
 * closing InstallerSummary.
 */
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IInstallerReporter
{
    void BeginRun(int totalPhases);
    void ReportPlan(InstallerPlan plan);
    void BeginPhase(int index, string title);
    void Report(LogLevel level, string message);
    void ReportProgress(string detail, int completed, int total);
    /// <summary>
    /// The fraction is nullable, so status can be reported without a known share done.
    /// </summary>
    void ReportStatus(string detail, double? fraction);
    void ReportVerificationResult(VerificationResult result);
    void EndRun(InstallerSummary summary);
}
