/*
 * Deletes the file named by the whole trimmed argument string, and foreground and background API
 * calls behave the same. An empty argument, a path that is not an existing file, and a failed
 * delete are each only logged, and nothing is written back to the caller.
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.Helper;
using System;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_RemoveFile : IApiPlugin
    {
        private const string help = "CALBEREL_RemoveFile <path><filename>";

        public void Execute(ApiContext context)
        {
            DoIt(context.Arguments);
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
            DoIt(context.Arguments);
        }

        private void DoIt(string a_arguments)
        {
            // Only the ends are trimmed, so spaces inside the path are kept as part of the file
            // name.
            string path = a_arguments.Trim();
            if (string.IsNullOrEmpty(path))
            {
                CALBEREL_Log.WriteLine(() => "Argument is empty! -> {0}", LogLevel.Error, help);
                return;
            }

            // File.Exists is false for directories, so a directory path is logged as a missing
            // file and not deleted.
            if(!System.IO.File.Exists(path))
            {
                CALBEREL_Log.WriteLine(() => "File '{0}' does not exist! -> {1}", LogLevel.Error, path, help);
                return;
            }

            try
            {
                CALBEREL_Log.WriteLine(() => "Remove file '{0}'", LogLevel.Info, path);
                System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(ex);
            }
        }
    }
}
