/*
 * Collects verification entries and derives every count from them on each access; any status other
 * than Ok counts as incorrect.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed class VerificationResult
{
    private readonly List<VerificationEntry> _entries = [];

    public IReadOnlyList<VerificationEntry> Entries => _entries;

    public void Add(VerificationEntry entry)
    {
        _entries.Add(entry);
    }

    public int Total => _entries.Count;

    public int Correct => _entries.Count(e => e.Status == VerificationStatus.Ok);

    public int Incorrect => Total - Correct;

    public bool AllCorrect => Incorrect == 0;

    /// <summary>
    /// An empty result reports 100; otherwise 2 correct of 3 gives 66.666… which rounds to 66.67.
    /// </summary>
    public double SuccessRatePercent => Total == 0 ? 100 : Math.Round(Correct / (double)Total * 100, 2);
}
