/*
 * Implements the FreeSWITCH IApiPlugin interface with its foreground and background entry points.
 */
using FreeSWITCH;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_CallCenterAgentStatusLog : IApiPlugin
    {
        public void Execute(ApiContext context)
        {
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
        }
    }
}
