using System.Runtime.InteropServices;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Removes the downloaded-file mark (the <c>Zone.Identifier</c> alternate data stream) from every
/// file below a folder, as PowerShell's Unblock-File does.
/// </summary>
public sealed class FileUnblocker : IFileUnblocker
{
    private const string ZoneIdentifierStream = ":Zone.Identifier";

    public void UnblockRecursive(string root)
    {
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            // A file without the stream fails with "file not found", which is the unblocked state.
            DeleteFile(file + ZoneIdentifierStream);
        }
    }

    [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteFile(string path);
}
