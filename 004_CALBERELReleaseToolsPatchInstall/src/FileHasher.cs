/*
 * Compares two files by their SHA-256 digest, reading them through the injected file system.
 */
using System.IO.Abstractions;
using System.Security.Cryptography;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class FileHasher
{
    private readonly IFileSystem _fileSystem;

    public FileHasher(IFileSystem fileSystem) => _fileSystem = fileSystem;

    public string ComputeSha256(string path)
    {
        using var stream = _fileSystem.File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public bool AreEqual(string first, string second)
    {
        // A missing file counts as unequal, so OpenRead never runs on it.
        if (!_fileSystem.File.Exists(first) || !_fileSystem.File.Exists(second))
            return false;

        // ToHexString produces uppercase hex, so the ordinal case-insensitive comparison is
        // unaffected by casing.
        return string.Equals(ComputeSha256(first), ComputeSha256(second), StringComparison.OrdinalIgnoreCase);
    }
}
