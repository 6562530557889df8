/*
 * Declares a single lookup that returns an environment variable's value by name.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IEnvironment
{
    string GetVariable(string name);
}
