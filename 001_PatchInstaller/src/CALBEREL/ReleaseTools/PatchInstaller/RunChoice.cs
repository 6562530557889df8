namespace CALBEREL.ReleaseTools.PatchInstaller;

/// <summary>
/// What to do on a given run: install (or re-apply) the patch, or apply the
/// UNDO backup.
/// </summary>
public enum RunChoice
{
    /// <summary>Install (or re-apply) the patch.</summary>
    Install,

    /// <summary>Apply the UNDO backup (restore the original files).</summary>
    Undo,

    /// <summary>Leave without changing anything.</summary>
    Cancel,
}
