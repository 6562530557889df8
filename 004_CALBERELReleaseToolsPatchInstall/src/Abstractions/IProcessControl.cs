namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IProcessControl
{
    /// <summary>
    /// Start failure is reported through the boolean result of TryStart.
    /// </summary>
    void Kill(string processName);
    bool TryStart(string executablePath);
}
