/*
 * Deletes rotated log files whose names start with "xcc.log." once they are at least a given
 * number of days old. The day count comes from the argument and defaults to 5. The folder is taken
 * from the logfile param of the first profile in conf/autoload_configs/logfile.conf.xml, with
 * "log/" as the fallback. Results go only to the log; nothing is written to the response stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FreeSWITCH;


namespace FsCALBEREL_Modules
{
    public class CALBEREL_CleanUpLog : IApiPlugin
    {

        public void Execute(ApiContext a_context)
        {

            int iDays = 5;   //default days

            // A missing or non-numeric argument keeps 5 days; zero or a negative number is used as
            // given.
            if (!String.IsNullOrEmpty(a_context.Arguments) && Int32.TryParse(a_context.Arguments.Trim(), out int iArgDays))
                iDays = iArgDays;

            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Info, "Arguments:{0} days:{1}!", a_context.Arguments, iDays);

            try
            {
                // The config path is relative to the process working directory; a missing file or
                // a missing profiles, profile or settings element throws into the catch below.
                // Only the first profile is read.
                IEnumerable<XElement> param = from el in XElement.Load(@"conf/autoload_configs/logfile.conf.xml").Element("profiles").Element("profile").Element("settings").Elements("param")
                                              where (string)el.Attribute("name") == "logfile"
                                              select el;

                string logFile = @"log/";

                // More than one logfile param aborts the run without deleting anything.
                if (param.Count() > 1)
                {
                    Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Error, "The logfile.conf.xml have more then one attribute with the name logfile! {0}", param.Count());
                    return;
                }
                
                if (param.Count() == 1)
                {
                    foreach (XElement par in param)
                    {
                        // The assignment sets logFile inside the test; a param without a value
                        // attribute throws instead of reaching this branch.
                        if (String.IsNullOrEmpty(logFile = par.Attribute("value").Value))
                        {
                            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Error, "The param -> logfile element have an empty value attribute!", a_context.Arguments, iDays);
                            return;
                        }
                    }
                }
                
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Info, "Logfile:{0}; Interval:{1} days!", logFile, iDays);

                string logPath = String.Empty;                

                // For "log/", GetDirectoryName returns "log", which is not empty, so the Uri
                // branch is taken; a relative folder lies below the working directory.
                if (String.IsNullOrEmpty(Path.GetDirectoryName(logFile)))
                    logPath = logFile;
                else
                    logPath = new Uri(Path.GetFullPath(Path.GetDirectoryName(logFile))).LocalPath;


                string logPrefix = "xcc.log.";
                DateTime now = DateTime.Now;

                foreach (var item in Directory.GetFiles(logPath))
                {
                    if (Path.GetFileName(item).StartsWith(logPrefix))
                    {

                        // TimeSpan.Days truncates to whole days: with 5, a file 4 d 23 h old is
                        // kept and one 5 d 1 min old is deleted. A value of 0 selects practically
                        // every matching file.
                        if ((now - File.GetLastWriteTime(item)).Days >= iDays)
                        {
                            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Notice, "Delete {0}", item);
                            // An exception from any delete ends the loop, so the remaining old
                            // files wait for the next run.
                            File.Delete(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), ex);
            }
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
            throw new NotSupportedException();
        }
    }
}
