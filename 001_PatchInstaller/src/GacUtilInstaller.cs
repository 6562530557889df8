using System.Diagnostics;
using System.Reflection;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Registers assemblies in the .NET Framework global assembly cache with the <c>gacutil.exe</c>
/// that the patch ships beside them in its Gac folder, and finds an assembly's installed copy in
/// the GAC folders (<c>%windir%\Microsoft.NET\assembly\GAC_*\Name\v4.0_Version_Culture_Token\</c>).
/// </summary>
public sealed class GacUtilInstaller : IGac
{
    private const string GacUtilFileName = "gacutil.exe";

    private static readonly string[] GacRoots = ["GAC_MSIL", "GAC_64", "GAC_32"];

    /// <summary>Runs <c>gacutil /i dll /f</c>; throws when gacutil is missing or fails.</summary>
    public void Install(string dllPath)
    {
        string gacUtil = Path.Combine(Path.GetDirectoryName(dllPath) ?? string.Empty, GacUtilFileName);
        if (!File.Exists(gacUtil))
        {
            throw new FileNotFoundException("gacutil.exe is missing beside the GAC assemblies.", gacUtil);
        }

        ProcessStartInfo startInfo = new ProcessStartInfo(gacUtil)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("/nologo");
        startInfo.ArgumentList.Add("/i");
        startInfo.ArgumentList.Add(dllPath);
        startInfo.ArgumentList.Add("/f");

        using Process process = Process.Start(startInfo)!;
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"gacutil could not register {Path.GetFileName(dllPath)} (exit {process.ExitCode}): {output}");
        }
    }

    /// <summary>
    /// Path of the GAC copy with the same name, version, culture and public key token as the given
    /// assembly; null when none is installed or the file is no strong-named assembly.
    /// </summary>
    public string? FindInstalledAssembly(string dllPath)
    {
        AssemblyName name;
        try
        {
            name = AssemblyName.GetAssemblyName(dllPath);
        }
        catch (BadImageFormatException)
        {
            return null;
        }

        byte[]? token = name.GetPublicKeyToken();
        if (token is null || token.Length == 0 || name.Name is null)
        {
            return null;
        }

        string folder = $"v4.0_{name.Version}_{name.CultureName}_{Convert.ToHexString(token).ToLowerInvariant()}";
        string assemblyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", "assembly");
        return GacRoots
            .Select(root => Path.Combine(assemblyRoot, root, name.Name, folder, Path.GetFileName(dllPath)))
            .FirstOrDefault(File.Exists);
    }
}
