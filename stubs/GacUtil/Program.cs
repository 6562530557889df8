// Stand-in for the .NET Framework's gacutil.exe, only for running Install-Patch under Wine where
// no GAC exists: "gacutil /i DLL [/f]" copies a strong-named assembly into the GAC folder layout
// %windir%\Microsoft.NET\assembly\GAC_MSIL\Name\v4.0_Version_Culture_Token\ that the installer reads.
using System.Reflection;

string? dll = args.SkipWhile(a => !a.Equals("/i", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
if (dll is null || !File.Exists(dll))
{
    Console.WriteLine("Failure adding assembly to the cache: The system cannot find the file specified.");
    return 1;
}

AssemblyName name = AssemblyName.GetAssemblyName(dll);
byte[] token = name.GetPublicKeyToken() ?? [];
if (token.Length == 0)
{
    Console.WriteLine("Failure adding assembly to the cache: Attempt to install an assembly without a strong name");
    return 1;
}

string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", "assembly", "GAC_MSIL",
    name.Name!, $"v4.0_{name.Version}_{name.CultureName}_{Convert.ToHexString(token).ToLowerInvariant()}");
Directory.CreateDirectory(folder);
File.Copy(dll, Path.Combine(folder, Path.GetFileName(dll)), overwrite: true);
Console.WriteLine("Assembly successfully added to the cache");
return 0;
