/*
 * Builds the list of patch files by walking each category folder under the patch root recursively
 * and mapping every file onto that category's target directory.
 */
using System.IO.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class PatchFileEnumerator
{
    private readonly IFileSystem _fileSystem;

    public PatchFileEnumerator(IFileSystem fileSystem) => _fileSystem = fileSystem;

    public IReadOnlyList<PatchFile> Enumerate(string patchRoot, IReadOnlyList<string> categories,
        IReadOnlyDictionary<string, string> targetMap)
    {
        var files = new List<PatchFile>();
        foreach (string category in categories)
        {
            string sourceCategoryRoot = _fileSystem.Path.Combine(patchRoot, category);
            // A category is skipped without warning when its source folder is absent or it has no
            // entry in the target map.
            if (!_fileSystem.Directory.Exists(sourceCategoryRoot) || !targetMap.TryGetValue(category, out string? targetRoot))
                continue;

            foreach (string sourcePath in _fileSystem.Directory.GetFiles(sourceCategoryRoot, "*", SearchOption.AllDirectories))
            {
                string relativePath = _fileSystem.Path.GetRelativePath(sourceCategoryRoot, sourcePath);
                // Subfolders are kept: with Bin mapped to C:\App\bin, Bin\sub\a.dll gives the
                // relative path sub\a.dll and the target C:\App\bin\sub\a.dll.
                string targetPath = _fileSystem.Path.Combine(targetRoot, relativePath);
                files.Add(new PatchFile(category, sourcePath, relativePath, targetPath));
            }
        }
        return files;
    }
}
