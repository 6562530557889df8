// Stand-in for the native core of FreeSWITCH behind its managed API: the global variables and
// directories, the API command dispatch (managedcore, bgapi, global_getvar/global_setvar, the
// commands of other modules answered from the run's replies), the calls (channels) of a run,
// the fired events and their bindings, and the console output. The host example (FsHost) and
// the tests drive a run through this class.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FreeSWITCH.Native.NativeImplementation
{
    public static class StandIn
    {
        /// <summary>A call (channel) of the run: its variables, the digits queued for it and what was done on it.</summary>
        public class Call
        {
            private readonly List<string> m_actions = new List<string>();

            internal Call(string uuid)
            {
                Uuid = uuid;
            }

            public string Uuid { get; }
            public ConcurrentDictionary<string, string> Variables { get; } = new ConcurrentDictionary<string, string>();
            public ConcurrentQueue<string> Digits { get; } = new ConcurrentQueue<string>();
            public string State { get; set; } = "CS_EXECUTE";

            /// <summary>What was done on the call, in order, e.g. "EXECUTE set a=b", "TRANSFER 100 XML default", "HANGUP NORMAL_CLEARING".</summary>
            public IReadOnlyList<string> Actions
            {
                get { lock (m_actions) { return m_actions.ToArray(); } }
            }

            internal void Record(string what)
            {
                lock (m_actions)
                {
                    m_actions.Add(what);
                }
                Print("[" + Uuid + "] " + what, true);
            }
        }

        /// <summary>An event as it was fired.</summary>
        public record FiredEvent(string Type, string Subclass, IReadOnlyList<KeyValuePair<string, string>> Headers, string Body)
        {
            /// <summary>The value of the first header of that name, null when there is none.</summary>
            public string Header(string name)
            {
                return Headers.Where(h => h.Key == name).Select(h => h.Value).FirstOrDefault();
            }
        }

        private static readonly object s_outLock = new object();
        private static readonly ConcurrentDictionary<string, string> s_globals = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, Call> s_calls = new ConcurrentDictionary<string, Call>();
        private static readonly List<string> s_commands = new List<string>();
        private static readonly List<FiredEvent> s_events = new List<FiredEvent>();
        private static readonly List<EventBinding> s_bindings = new List<EventBinding>();
        private static readonly List<Task> s_jobs = new List<Task>();

        /// <summary>FreeSWITCH's console: logs, printed commands, call actions and events go here.</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>Replies of other FreeSWITCH modules: command line (e.g. "callcenter_config agent list") -> answer.</summary>
        public static ConcurrentDictionary<string, string> Replies { get; } = new ConcurrentDictionary<string, string>();

        /// <summary>The commands that went to other modules (printed, answered from Replies), in order.</summary>
        public static IReadOnlyList<string> Commands
        {
            get { lock (s_commands) { return s_commands.ToArray(); } }
        }

        /// <summary>The fired events, in order.</summary>
        public static IReadOnlyList<FiredEvent> Events
        {
            get { lock (s_events) { return s_events.ToArray(); } }
        }

        public static void Print(string text, bool newLine)
        {
            lock (s_outLock)
            {
                if (newLine)
                {
                    Out.WriteLine(text);
                }
                else
                {
                    Out.Write(text);
                }
                Out.Flush();
            }
        }

        // ---- global variables and directories ----

        public static string GetGlobal(string name)
        {
            return name != null && s_globals.TryGetValue(name, out string value) ? value : null;
        }

        /// <summary>An empty or null value removes the variable.</summary>
        public static void SetGlobal(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                s_globals.TryRemove(name, out _);
            }
            else
            {
                s_globals[name] = value;
            }
        }

        /// <summary>
        /// Sets FreeSWITCH's directories below baseDir (created when missing): base_dir, conf_dir
        /// (conf), db_dir (db, also SWITCH_GLOBAL_dirs.db_dir), log_dir (log), recordings_dir
        /// (recordings), sounds_dir (sounds), each as a global variable.
        /// </summary>
        public static void SetBaseDir(string baseDir)
        {
            string full = Path.GetFullPath(baseDir);
            SetGlobal("base_dir", full);
            foreach (string dir in new[] { "conf", "db", "log", "recordings", "sounds" })
            {
                string path = Path.Combine(full, dir);
                Directory.CreateDirectory(path);
                SetGlobal(dir + "_dir", path);
            }
            freeswitch.SWITCH_GLOBAL_dirs.db_dir = GetGlobal("db_dir");
        }

        /// <summary>Adds the replies of a JSON file holding one object: { "command line": "answer", ... }.</summary>
        public static void LoadReplies(string jsonFile)
        {
            var replies = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(jsonFile));
            foreach (var reply in replies)
            {
                Replies[reply.Key] = reply.Value;
            }
        }

        // ---- calls ----

        /// <summary>Creates a call with the channel variables; sets uuid and created_time (now, microseconds) unless given.</summary>
        public static Call NewCall(string uuid, IDictionary<string, string> variables = null)
        {
            var call = new Call(uuid);
            call.Variables["uuid"] = uuid;
            call.Variables["created_time"] = ((DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 10).ToString();
            foreach (var variable in variables ?? new Dictionary<string, string>())
            {
                call.Variables[variable.Key] = variable.Value;
            }
            s_calls[uuid] = call;
            return call;
        }

        /// <summary>The call of that uuid, null when the run created none.</summary>
        public static Call FindCall(string uuid)
        {
            return uuid != null && s_calls.TryGetValue(uuid, out Call call) ? call : null;
        }

        // ---- events ----

        internal static void AddBinding(EventBinding binding)
        {
            lock (s_bindings) { s_bindings.Add(binding); }
        }

        internal static void RemoveBinding(EventBinding binding)
        {
            lock (s_bindings) { s_bindings.Remove(binding); }
        }

        internal static void Fire(FiredEvent fired, switch_event native)
        {
            var text = new StringBuilder("[EVENT] " + fired.Type + " " + fired.Subclass);
            foreach (var header in fired.Headers)
            {
                text.Append("\n  " + header.Key + ": " + header.Value);
            }
            if (fired.Body != null)
            {
                text.Append("\n\n" + fired.Body);
            }
            Print(text.ToString(), true);
            lock (s_events) { s_events.Add(fired); }

            EventBinding[] bindings;
            lock (s_bindings) { bindings = s_bindings.Where(b => b.Matches(native)).ToArray(); }
            foreach (var binding in bindings)
            {
                try
                {
                    binding.Handler(new EventBinding.EventBindingArgs { EventObj = native });
                }
                catch (Exception ex)
                {
                    Log.WriteLine(LogLevel.ERR, "Event handler failed: {0}", ex.Message);
                }
            }
        }

        // ---- API commands and applications ----

        /// <summary>Runs one API command line as FreeSWITCH's console does and returns the answer.</summary>
        public static string ExecuteLine(string commandLine, CoreSession session = null)
        {
            string line = (commandLine ?? "").Trim();
            int space = line.IndexOf(' ');
            return space < 0 ? ExecuteApi(line, "", session) : ExecuteApi(line.Substring(0, space), line.Substring(space + 1), session);
        }

        public static string ExecuteApi(string command, string args, CoreSession session = null)
        {
            args = (args ?? "").Trim();
            switch (command)
            {
                case "managedcore":
                    return RunApiPlugin(args);
                case "managedrun":
                    return RunBackgroundPlugin(args);
                case "bgapi":
                    string job = Guid.NewGuid().ToString();
                    lock (s_jobs)
                    {
                        s_jobs.Add(Task.Run(() => Print("[BACKGROUND_JOB " + job + "] " + args + "\n" + ExecuteLine(args), true)));
                    }
                    return "+OK Job-UUID: " + job;
                case "global_getvar":
                    if (args.Length == 0)
                    {
                        return string.Concat(s_globals.OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + "=" + g.Value + "\n"));
                    }
                    return GetGlobal(args) ?? "";
                case "global_setvar":
                    int eq = args.IndexOf('=');
                    if (eq <= 0)
                    {
                        return "-USAGE: global_setvar <var>=<value>";
                    }
                    SetGlobal(args.Substring(0, eq).Trim(), args.Substring(eq + 1).Trim());
                    return "+OK";
                default:
                    string line = (command + " " + args).Trim();
                    Print("[API] " + line, true);
                    lock (s_commands) { s_commands.Add(line); }
                    return Replies.TryGetValue(line, out string reply) ? reply : "-ERR " + command + " Command not found!\n";
            }
        }

        /// <summary>Waits until every command started by bgapi has finished.</summary>
        public static void WaitBackground()
        {
            Task[] jobs;
            lock (s_jobs) { jobs = s_jobs.ToArray(); s_jobs.Clear(); }
            Task.WaitAll(jobs);
        }

        /// <summary>Runs the application on the call; of all applications only "managedcore &lt;AppClass&gt; &lt;args&gt;" is run.</summary>
        internal static void ExecuteApp(string application, string args, string uuid)
        {
            if (application != "managedcore")
            {
                return;
            }
            SplitClass(args, out string className, out string rest);
            Type type = FindPlugin(className, typeof(IAppPlugin));
            if (type == null)
            {
                Log.WriteLine(LogLevel.ERR, "No app plugin {0} found", className);
                return;
            }
            try
            {
                using (var session = new ManagedSession(uuid))
                {
                    ((IAppPlugin)Activator.CreateInstance(type)).Run(new AppContext(rest, session));
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERR, "App plugin {0} failed: {1}", className, ex.ToString());
            }
        }

        /// <summary>The plug-in class of that name (or full name, any case) that implements the interface, among the loaded assemblies built on this API.</summary>
        public static Type FindPlugin(string className, Type pluginInterface)
        {
            string api = typeof(IApiPlugin).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetReferencedAssemblies().Any(r => r.Name == api)))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                // FreeSWITCH's managed module finds plug-ins by name case-insensitively.
                Type found = types.FirstOrDefault(t => (string.Equals(t.Name, className, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(t.FullName, className, StringComparison.OrdinalIgnoreCase))
                    && !t.IsAbstract && pluginInterface.IsAssignableFrom(t));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static string RunApiPlugin(string args)
        {
            SplitClass(args, out string className, out string rest);
            Type type = FindPlugin(className, typeof(IApiPlugin));
            if (type == null)
            {
                return "-ERR No api plugin " + className + " found\n";
            }
            var stream = new Stream();
            try
            {
                ((IApiPlugin)Activator.CreateInstance(type)).Execute(new ApiContext(rest, stream, null));
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERR, "Api plugin {0} failed: {1}", className, ex.ToString());
            }
            return stream.ToString();
        }

        // managedrun: the api plug-in's ExecuteBackground on its own task; the answer comes at once.
        private static string RunBackgroundPlugin(string args)
        {
            SplitClass(args, out string className, out string rest);
            Type type = FindPlugin(className, typeof(IApiPlugin));
            if (type == null)
            {
                return "-ERR No api plugin " + className + " found\n";
            }
            lock (s_jobs)
            {
                s_jobs.Add(Task.Run(() =>
                {
                    try
                    {
                        ((IApiPlugin)Activator.CreateInstance(type)).ExecuteBackground(new ApiBackgroundContext(rest));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(LogLevel.ERR, "Api plugin {0} failed in background: {1}", className, ex.ToString());
                    }
                }));
            }
            return "+OK\n";
        }

        private static void SplitClass(string args, out string className, out string rest)
        {
            string trimmed = (args ?? "").Trim();
            int space = trimmed.IndexOf(' ');
            className = space < 0 ? trimmed : trimmed.Substring(0, space);
            rest = space < 0 ? "" : trimmed.Substring(space + 1);
        }

        /// <summary>Forgets the global variables, replies, calls, commands, events and bindings of a run.</summary>
        public static void Reset()
        {
            WaitBackground();
            s_globals.Clear();
            Replies.Clear();
            s_calls.Clear();
            lock (s_commands) { s_commands.Clear(); }
            lock (s_events) { s_events.Clear(); }
            lock (s_bindings) { s_bindings.Clear(); }
            freeswitch.SWITCH_GLOBAL_dirs.db_dir = null;
        }
    }
}
