// Host example: does FreeSWITCH's part for a run of the plug-in classes. It loads the plug-in
// assembly (as FreeSWITCH's managed module does) and reads lines from standard input like
// FreeSWITCH's console: API commands, and what a dialplan call needs (create a call with its
// channel variables, queue digits for it, run an app plug-in on it). Output goes to stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;

namespace FsHost
{
    public static class Host
    {
        public const string PluginFile = "FsCALBEREL_Modules.dll";

        /// <summary>
        /// Sets FreeSWITCH's directories below baseDir (default: the current directory), adds the
        /// replies of replyFile (JSON: { "command line": "answer" }) and loads the plug-in assembly
        /// (default: beside the host, else the build output of 003_FsCALBERELModules).
        /// </summary>
        public static void Start(string baseDir = null, string replyFile = null, string pluginPath = null)
        {
            StandIn.SetBaseDir(baseDir ?? Directory.GetCurrentDirectory());
            if (!string.IsNullOrEmpty(replyFile))
            {
                StandIn.LoadReplies(replyFile);
            }
            string path = pluginPath ?? DefaultPluginPath();
            if (path == null || !File.Exists(path))
            {
                Log.WriteLine(LogLevel.WARNING, "Plug-in assembly {0} not found", path ?? PluginFile);
                return;
            }
            LoadPlugin(Path.GetFullPath(path));
        }

        /// <summary>
        /// Runs one console line and returns its answer:
        ///   call &lt;uuid&gt; [name=value ...]   creates a call with these channel variables
        ///   digits &lt;uuid&gt; &lt;digits&gt;         queues digits for the call's next PlayAndGetDigits
        ///   app &lt;uuid&gt; &lt;AppClass&gt; [args]   runs the app plug-in on the call (dialplan "managedcore")
        ///   vars &lt;uuid&gt; / actions &lt;uuid&gt;    the call's variables / what was done on it, one a line
        ///   &lt;ApiClass&gt; [args]               the same as "managedcore &lt;ApiClass&gt; [args]"
        ///   any other line                  an API command (managedcore, bgapi, global_getvar, ...)
        /// </summary>
        public static string Line(string consoleLine)
        {
            string line = (consoleLine ?? "").Trim();
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return "";
            }
            StandIn.Call call = words.Length > 1 ? StandIn.FindCall(words[1]) : null;
            switch (words[0])
            {
                case "call" when words.Length > 1:
                    var variables = words.Skip(2).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                    StandIn.NewCall(words[1], variables);
                    return "+OK " + words[1];
                case "digits" when call != null && words.Length > 2:
                    call.Digits.Enqueue(words[2]);
                    return "+OK";
                case "app" when call != null && words.Length > 2:
                    using (var session = new ManagedSession(words[1]))
                    {
                        session.Execute("managedcore", string.Join(" ", words.Skip(2)));
                    }
                    return "+OK";
                case "vars" when call != null:
                    return string.Concat(call.Variables.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => v.Key + "=" + v.Value + "\n"));
                case "actions" when call != null:
                    return string.Concat(call.Actions.Select(a => a + "\n"));
                case "call":
                case "digits":
                case "app":
                case "vars":
                case "actions":
                    return "-ERR no call " + (words.Length > 1 ? words[1] : "(uuid missing)");
            }
            if (StandIn.FindPlugin(words[0], typeof(IApiPlugin)) != null)
            {
                line = "managedcore " + line;
            }
            return StandIn.ExecuteLine(line);
        }

        /// <summary>Options --base DIR, --replies FILE, --plugin PATH (else FSHOST_BASE_DIR, FSHOST_REPLIES, FSHOST_PLUGIN).</summary>
        public static int Main(string[] args)
        {
            Start(Setting(args, "--base", "FSHOST_BASE_DIR"), Setting(args, "--replies", "FSHOST_REPLIES"), Setting(args, "--plugin", "FSHOST_PLUGIN"));
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string answer = Line(line);
                if (answer.Length > 0)
                {
                    StandIn.Print(answer.TrimEnd('\n'), true);
                }
            }
            StandIn.WaitBackground();
            return 0;
        }

        private static string Setting(string[] args, string option, string variable)
        {
            int i = Array.IndexOf(args, option);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(variable);
        }

        private static string DefaultPluginPath()
        {
            string beside = Path.Combine(System.AppContext.BaseDirectory, PluginFile);
            if (File.Exists(beside))
            {
                return beside;
            }
            // Else the build output of the plug-in project, found upward from the host.
            for (var dir = new DirectoryInfo(System.AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var output = new DirectoryInfo(Path.Combine(dir.FullName, "003_FsCALBERELModules", "bin"));
                if (output.Exists)
                {
                    return output.GetFiles(PluginFile, SearchOption.AllDirectories).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName;
                }
            }
            return null;
        }

        // A plug-in the host already knows (e.g. referenced by a test project) is taken as it is;
        // else it is loaded from its path, its dependencies from its folder or, for a plug-in that
        // is built but not published, from the NuGet packages its deps.json names.
        private static void LoadPlugin(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            try
            {
                Assembly.Load(name);
                return;
            }
            catch (FileNotFoundException)
            {
            }
            var resolver = new AssemblyDependencyResolver(path);
            AssemblyLoadContext.Default.Resolving += (context, dependency) =>
            {
                string file = resolver.ResolveAssemblyToPath(dependency) ?? Path.Combine(Path.GetDirectoryName(path), dependency.Name + ".dll");
                file = File.Exists(file) ? file : FromPackages(Path.ChangeExtension(path, ".deps.json"), dependency.Name);
                return file != null && File.Exists(file) ? context.LoadFromAssemblyPath(file) : null;
            };
            AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
        }

        private static string FromPackages(string depsFile, string assemblyName)
        {
            if (!File.Exists(depsFile))
            {
                return null;
            }
            string packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            using var deps = JsonDocument.Parse(File.ReadAllText(depsFile));
            foreach (var target in deps.RootElement.GetProperty("targets").EnumerateObject())
            {
                foreach (var library in target.Value.EnumerateObject())
                {
                    if (!library.Value.TryGetProperty("runtime", out JsonElement runtime))
                    {
                        continue;
                    }
                    foreach (var asset in runtime.EnumerateObject())
                    {
                        if (Path.GetFileNameWithoutExtension(asset.Name) == assemblyName
                            && deps.RootElement.GetProperty("libraries").GetProperty(library.Name).TryGetProperty("path", out JsonElement dir))
                        {
                            return Path.Combine(packages, dir.GetString(), asset.Name);
                        }
                    }
                }
            }
            return null;
        }
    }
}
