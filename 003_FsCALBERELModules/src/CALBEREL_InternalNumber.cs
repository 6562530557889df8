/*
 * Looks up the gateway name stored for an exact number in the internalNumberMap table. It writes
 * the first column of the first row, or an empty string when the query fails or returns no rows.
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using System.Data;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_InternalNumber : IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            CALBEREL_Log.WriteLine(() => $"Arguments:{a_context.Arguments}!", LogLevel.Info);
            string[] args = a_context.Arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (args.Length != 1)
            {
                CALBEREL_Log.WriteLine(() => $"Number of arguments must be 1, not {args.Length}!", LogLevel.Error);
                return;
            }
            
            using var db = CALBERELDb.AccessDatabase();
            // Single quotes are doubled, so a value like O'Neil becomes 'O''Neil' inside the SQL
            // literal instead of ending it.
            string sql = $"SELECT gwName from internalNumberMap WHERE number ='{args[0].Replace("'", "''")}'";
            // A failed query is only logged and execution continues. dbTable may then be null, and
            // the ?? below turns that into an empty result.
            if (!db.ExecuteWithResult(sql, out DataTable? dbTable))
            {
                CALBEREL_Log.WriteLine(() => "Error executing query to internalnumbermap", LogLevel.Error);
            }

            try
            {
                // With zero rows, Rows[0] throws IndexOutOfRangeException, which the catch turns
                // into an empty answer.
                a_context.Stream.Write(dbTable?.Rows[0]?[0]?.ToString() ?? string.Empty);
            }
            catch (IndexOutOfRangeException ex)
            {
                CALBEREL_Log.WriteLine(() => "Exception occurred: " + ex.Message, LogLevel.Error);
                a_context.Stream.Write(string.Empty);
            }
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
            CALBEREL_Log.WriteLine(() => $"Not implemented", LogLevel.Error);
        }
    }
}
