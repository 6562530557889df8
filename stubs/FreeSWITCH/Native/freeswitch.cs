// Stand-in for FreeSWITCH's managed API: the static class "freeswitch" (global variables and
// FreeSWITCH's directories, SWITCH_GLOBAL_dirs).
using FreeSWITCH.Native.NativeImplementation;

#pragma warning disable CS8981 // the name FreeSWITCH gives the class
namespace FreeSWITCH.Native
{
    public static class freeswitch
    {
        /// <summary>The value of a global variable, null when it is not set.</summary>
        public static string getGlobalVariable(string name)
        {
            return StandIn.GetGlobal(name);
        }

        public static switch_directories SWITCH_GLOBAL_dirs { get; } = new switch_directories();
    }

    public class switch_directories
    {
        public string db_dir { get; set; }
    }
}
