/*
 * Resolves a dialled number to the name of the gateway it should be routed through, using an
 * SQLite connection the caller has already opened. GetGateway first queries the fmcUserData table,
 * which yields a name only for an active line with follow-me enabled. It then falls back to the
 * internalNumberMap table, and the first non-empty name wins. A null result means the database was
 * not open, neither table gave a name, or an exception was caught and logged.
 */
using System;
using System.Data;
using FreeSWITCH;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules.InternalGateway_lib
{
    class InternalGateway
    {
        internal static string GetGateway(string a_destination, CALBEREL_SQLite_Executor.DbAccess a_dbAccess)
        {
            try
            {
                // The caller owns the connection; nothing here opens or closes it.
                if (!a_dbAccess.IsOpen)
                {
                    CALBEREL_Log.WriteLine(LogLevel.ALERT, $"Db is not open.");
                    return null;
                }
                else
                {
                    string gatewayName;
                    // Both the return value and a non-empty name are checked before the name is
                    // returned; otherwise control falls through to the next table.
                    if (QueryFmcUserTable(a_dbAccess, a_destination, out gatewayName))
                    {
                        if (!string.IsNullOrEmpty(gatewayName))
                        {
                            return gatewayName;
                        }
                    }

                    string internalNumberMapName;
                    // QueryInternalNumberTable returns true for any single row, even one with an
                    // empty gwName, so this emptiness check is what turns such a row into no
                    // match.
                    if (QueryInternalNumberTable(a_dbAccess, a_destination, out internalNumberMapName))
                    {
                        if (!string.IsNullOrEmpty(internalNumberMapName))
                        {
                            return internalNumberMapName;
                        }
                    }

                    CALBEREL_Log.WriteLine(LogLevel.NOTICE, $"Number {a_destination} is not internal!");
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(LogLevel.ALERT, $"{ex.Message}");
            }

            return null;
        }

        private static bool QueryFmcUserTable(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, string a_number,
            out string a_result)
        {
            try
            {
                // Single quotes in the number are doubled so the value stays inside the SQL string
                // literal: 12'3 becomes '12''3'. A null number gives lineNumber=''.
                string cmd =
                    $"SELECT followMeEnabled, softphoneEnabled, gwName FROM fmcUserData WHERE active='1' AND lineNumber='{a_number?.Replace("'", "''")}'";

                DataTable res;
                if (!a_dbAccess.ExecuteWithResult(cmd, out res))
                {
                    CALBEREL_Log.WriteLine(LogLevel.ALERT, $"Error while execute \"{cmd}\"!");
                    a_result = string.Empty;
                    return false;
                }
                else
                {
                    // there should be exactly 1 row , if there are more or less, ignore that row

                    if (res.Rows.Count != 1)
                    {
                        // Zero rows and duplicate rows both count as no match.
                        CALBEREL_Log.WriteLine(LogLevel.NOTICE, $"No entry found!");
                        a_result = string.Empty;
                        return false;
                    }
                    else
                    {
                        // check whether follow me is enabled or disabled
                        bool followMeEnabled =
                            CALBEREL_Convert.ToBooleanWithDBNullCheck(res.Rows[0]["followMeEnabled"]);
                        // A DBNull followMeEnabled reads as false through the helper, and a DBNull
                        // gwName becomes an empty string through ToString.
                        string gw = res.Rows[0]["gwName"].ToString();

                        // The gateway is used only when follow-me is enabled; otherwise the result
                        // is empty and the method returns false, even though the log below still
                        // prints the gateway name.
                        a_result = followMeEnabled ? gw : string.Empty;
                        CALBEREL_Log.WriteLine(LogLevel.NOTICE,
                            $"softphone or anydevice gateway: {(String.IsNullOrEmpty(gw) ? "not found." : gw)}");

                        return !string.IsNullOrEmpty(a_result);
                    }
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(LogLevel.ALERT, ex.Message);
                a_result = string.Empty;
                return false;
            }
        }

        private static bool QueryInternalNumberTable(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, string a_number,
            out string a_result)
        {
            try
            {
                string cmd =
                    $"SELECT gwName from internalNumberMap WHERE number ='{a_number?.Replace("'", "''")}'";

                DataTable res;
                if (!a_dbAccess.ExecuteWithResult(cmd, out res))
                {
                    CALBEREL_Log.WriteLine(LogLevel.ALERT, $"Error while execute \"{cmd}\"!");
                    a_result = string.Empty;
                    return false;
                }
                else
                {
                    if (res.Rows.Count != 1)
                    {
                        CALBEREL_Log.WriteLine(LogLevel.NOTICE, $"No entry found!");
                        a_result = string.Empty;
                        return false;
                    }

                    // Reads the first selected column, which is gwName.
                    string gw = res.Rows[0][0].ToString() ?? string.Empty;

                    CALBEREL_Log.WriteLine(LogLevel.NOTICE,
                        $"conference or call-center gateway: {(String.IsNullOrEmpty(gw) ? "not found" : gw)}");

                    a_result = gw;
                    return true;
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(LogLevel.ALERT, ex.Message);
                a_result = string.Empty;
                return false;
            }
        }
    }
}
