/*
 * API command that bridges an existing channel to a new target. The arguments are split on single
 * spaces and must give exactly two parts: a channel uuid and a bridge target string. A target that
 * contains spaces is therefore rejected. A ManagedSession is opened for the uuid, the bridge
 * application runs on it, and the finally block disposes that session on every path. Success
 * writes +OK, while argument errors and exceptions write -ERR with a reason.
 */
#region NameSpace declarations

#region Using directives

using System;
using FreeSWITCH;

using FsCALBEREL_Modules.Helper;

#endregion


#endregion

namespace FsCALBEREL_Modules {
    public class CALBEREL_Bridge : IApiPlugin {
        #region Interface IApiPlugIn Members

        public void Execute(ApiContext a_context) {
            String l_Result = "";
            FreeSWITCH.Native.ManagedSession l_session = null;
            try {
                String[] l_args = a_context.Arguments.Split(' ');
                // Doubled spaces also produce empty parts here, because Split keeps empty entries.
                if (l_args.Length != 2) {
                    l_Result = "The argument count must be 2!";
                    goto Done;
                }


                l_session = new FreeSWITCH.Native.ManagedSession(l_args[0]);

                if (l_session == null) {
                    l_Result = string.Format("No ManagedSession for the uuid:[{0}] found!", l_args[0]);
                    goto Done;
                }


                Log.Write(LogLevel.INFO, "CALBEREL -> State:{0}", l_session.getState());

                Log.WriteLine(LogLevel.DEBUG, "CALBEREL -> Start Bride:{0} Arguments:{1}", ToString(), a_context.Arguments);
                // Runs the bridge application on the target channel with the second argument as
                // its data; the +OK below is written only after this call returns.
                l_session.Execute("bridge", l_args[1]);
                Log.WriteLine(LogLevel.DEBUG, "CALBEREL -> End Bridge:{0} Arguments:{1}", ToString(), a_context.Arguments);


                a_context.Stream.Write("+OK");
                return;

            }
            catch (Exception l_ex) {
                l_Result = "Exception occurred!";
                Log.WriteLine(LogLevel.ERR, "CALBEREL -> {0} Message:{1}", l_Result, l_ex.Message);
            }
            finally {
                if (l_session != null)
                    l_session.Dispose();
            }


        // Reached by goto from the argument checks or by falling out of the catch block; the
        // success path returns before this point.
        Done:
            a_context.Stream.Write(string.Format("-ERR {0}", l_Result));
        }




        /// <summary>
        /// Background use only logs an error and writes nothing to the caller.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            CALBEREL_Log.WriteLine(LogLevel.ERR, "Not implemented");
        }


        #endregion
    }
}
