// Stand-in for FreeSWITCH's managed API (mod_managed): the plug-in interfaces and the contexts
// FreeSWITCH hands to a dialplan application (IAppPlugin) and to an API command (IApiPlugin).
using FreeSWITCH.Native;

namespace FreeSWITCH
{
    public interface IAppPlugin
    {
        void Run(AppContext context);
    }

    public interface IApiPlugin
    {
        void Execute(ApiContext context);
        void ExecuteBackground(ApiBackgroundContext context);
    }

    public class AppContext
    {
        public AppContext(string arguments, ManagedSession session)
        {
            Arguments = arguments;
            Session = session;
        }

        public string Arguments { get; }
        public ManagedSession Session { get; }
    }

    public class ApiContext
    {
        public ApiContext(string arguments, Stream stream, Event evt)
        {
            Arguments = arguments;
            Stream = stream;
            Event = evt;
        }

        public string Arguments { get; }
        public Stream Stream { get; }
        /// <summary>The event the command came with; null for a command typed at the console.</summary>
        public Event Event { get; }
    }

    public class ApiBackgroundContext
    {
        public ApiBackgroundContext(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }
}
