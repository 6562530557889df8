/*
 * Holds the installer settings; only PatchRoot must be set, and every other property has a default
 * that an object initializer can override.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed class InstallerOptions
{
    public required string PatchRoot { get; init; }

    public string InstallerFileName { get; init; } = "Install-Patch.exe";

    /// <summary>
    /// A full registry path including the hive name, read with a value name through
    /// IRegistryReader.
    /// </summary>
    public string RegistryKey { get; init; } = @"HKEY_LOCAL_MACHINE\SOFTWARE\CALBEREL\XPhoneServer";

    public string DefaultInstallDir { get; init; } = @"C:\Program Files\CALBEREL\XPhone Connect Server";

    public IReadOnlyList<string> XPhoneApplications { get; init; } =
        ["ServerMng", "VDirAdmin", "DBExplorer", "SupportInfoCollector", "DialParamMng"];

    public IReadOnlyList<string> IisPoolNames { get; init; } =
        ["XPhoneConnectSites", "XPhoneConnectAnalytics", "XPhoneConnectMobile",
         "XPhoneConnectWebClientApi", "XPhoneConnectPushProxy", "XPhoneConnectNetCore", "XPhoneConnectApi"];

    /// <summary>
    /// A prefix for service names, matching the prefix parameter of
    /// IServiceControl.GetActiveServiceNames.
    /// </summary>
    public string ServicePrefix { get; init; } = "Atlas";

    public IReadOnlyList<string> FileCategories { get; init; } =
        ["Bin", "common64", "common32", "powershell"];

    /// <summary>
    /// Upper bound for waiting on locks; at the 2-second PollInterval default, three minutes give
    /// 90 intervals.
    /// </summary>
    public TimeSpan LockWaitTimeout { get; init; } = TimeSpan.FromMinutes(3);

    public TimeSpan ServiceStopTimeout { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Three retries at the 500 ms CopyRetryDelay default add up to 1.5 seconds of waiting.
    /// </summary>
    public int CopyRetryCount { get; init; } = 3;

    public TimeSpan CopyRetryDelay { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// All entries are written in lowercase.
    /// </summary>
    public IReadOnlyList<string> VerificationSkipFiles { get; init; } =
        ["gacutil.exe", "gacutlrc.dll", "gac_install.bat", "gacutil.exe.config", "readme.txt", "install-patch.exe", "checksum.exe"];
}
