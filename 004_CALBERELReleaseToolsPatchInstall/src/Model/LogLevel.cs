/*
 * Severity of a reported message, ordered by value from Info up to Error.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public enum LogLevel
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
