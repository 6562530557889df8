/*
 * Resolves which internal gateway serves a called number and writes that gateway's name as the API
 * result. The single argument must be an E.164 number; the database must open; and
 * InternalGateway.GetGateway must return a name. In every failure case nothing is written to the
 * stream and only a log entry is made, so the caller sees empty output.
 */
using FreeSWITCH;
using FreeSWITCH.Native.NativeImplementation;
using FreeSWITCH.Native;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using FsCALBEREL_Modules.InternalGateway_lib;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_InternalGateway : IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            CALBEREL_Log.WriteLine(() =>$"Arguments:{a_context.Arguments}!", LogLevel.Info);

            string[] args = a_context.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (!ValidateArguments(args))
            {                
                CALBEREL_Log.WriteLine(() => $"Error validating arguments.", LogLevel.Error); 
                return;
            }

            // The using block disposes the database handle on every return path, including the
            // early returns inside it.
            using(var db = CALBERELDb.AccessDatabase())
            {
                if (!db.IsOpen)
                {
                    CALBEREL_Log.WriteLine(() => $"Db is not open.", LogLevel.Error);
                    return;
                }                

                string calledNumber = args[0];
                string? gatewayName = InternalGateway.GetGateway(calledNumber, db);

                if (string.IsNullOrEmpty(gatewayName))
                {
                    CALBEREL_Log.WriteLine(() => "Number " + calledNumber + " is not internal!", LogLevel.Info);
                    return;
                }                

                // Only a non-empty gateway name ever reaches the stream.
                a_context.Stream.Write(gatewayName);
            }
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
            CALBEREL_Log.WriteLine(() => $"Not implemented", LogLevel.Error);
        }

        /// <summary>
        /// Requires exactly one token. For example, "123 456" fails on the count before any pattern
        /// check. The token is trimmed and then matched against E164Validator, and a failed match
        /// is logged and returns false.
        /// </summary>
        private bool ValidateArguments(string[] a_args)
        {
            int expectedArgCnt = 1;
            if (a_args.Length != expectedArgCnt)
            {
                CALBEREL_Log.WriteLine(() => $"\"Arguments\" must have a length of {expectedArgCnt}, not {a_args.Length}!", LogLevel.Error);
                return false;
            }

            var number = a_args[0].Trim();
            var isValid = CALBEREL_Helper.E164Validator.IsMatch(number);

            if(!isValid) 
            {                
                CALBEREL_Log.WriteLine(() => $"Argument ({number}) is neither a valid E.164 number!", LogLevel.Error);
            }

            return isValid;
        }
    }
}
