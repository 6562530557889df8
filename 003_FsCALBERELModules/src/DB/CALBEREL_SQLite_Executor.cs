/*
 * Keeps one shared SQLite connection for each of three database files, created on first use of its
 * static property. A semaphore of count one for each database makes access one at a time: each
 * DbAccess takes it when constructed and releases it only in Dispose, so callers must dispose it
 * or every later access waits forever. Opening and reopening go through a static lock and then the
 * same semaphore. On the first open a static adapter picks the native SQLite provider: the system
 * library on Linux, the bundled one otherwise. DbAccess runs commands, optionally inside one
 * transaction, which Dispose commits.
 */
using FreeSWITCH;
using FsCALBEREL_Modules.Helper;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace FsCALBEREL_Modules.DB
{
    /// <summary>
    /// Both constructors are private, so instances come only from the Lazy fields below.
    /// </summary>
    public class CALBEREL_SQLite_Executor
    {
        /// <summary>
        /// Used to lock the SyncRoot for a connection operation
        /// </summary>
        private static object SyncRoot = new object();

        /// <summary>
        /// Lazy creation opens the database on first use of CALBERELDb, not at type load.
        /// </summary>
        private static readonly Lazy<CALBEREL_SQLite_Executor> m_calberel = new(() => new());

        /// <summary>
        /// This property is replaced on each reopen; DbAccess reads it through a delegate after
        /// getting the semaphore, not when AccessDatabase is called.
        /// </summary>
        private SqliteConnection Connection { get; set; }

        private readonly string m_dbName;
        /// <summary>
        /// Count one: held by a live DbAccess, by SetupConnection(true) and by
        /// ReloadOrOpenConnection, so a reopen waits until the current DbAccess is disposed.
        /// </summary>
        private readonly SemaphoreSlim m_dbAccessSemaphore = new SemaphoreSlim(1, 1);


        /// <summary>
        /// Used only to number the log prefix of each DbAccess.
        /// </summary>
        private long m_dbAccessCounter = 0;

        // It is not possible to lock a long variable, so the Interlocked methods have to be used.
        // To prevent an overflow, we set it to zero if it is too high

        public static CALBEREL_SQLite_Executor CALBERELDb => m_calberel.Value;

        private static readonly Lazy<CALBEREL_SQLite_Executor> m_core = new(() => new("core.db"));

        [Obsolete("Ein Zugriff auf die CoreDb aus unserem Code sollte nicht notwendig sein. " +
            "Wenn es notwendig wäre, dann müsste man mit dem cli befehl 'xml_locate configuration configuration name switch.conf' und schauen was im element 'core-db-name' steht. Mit der gleichen Logik/Fallback wie im Freeswitch-Code müsste man dann den SQLite connection-string bauen!")]
        public static CALBEREL_SQLite_Executor CoreDb => m_core.Value;

        private static readonly Lazy<CALBEREL_SQLite_Executor> m_callcenter = new(() => new("callcenter.db"));
        public static CALBEREL_SQLite_Executor CallcenterDb => m_callcenter.Value;

        private CALBEREL_SQLite_Executor() : this("calberel.db") { }

        private CALBEREL_SQLite_Executor(string a_db)
        {
            m_dbName = a_db;
            // Takes the semaphore itself, since no DbAccess can exist yet. If Open throws, the
            // exception leaves the Lazy factory, and the default Lazy mode caches it, so every
            // later use of that static property rethrows it.
            SetupConnection(true);
        }

        /// <summary>
        /// Opens the connection if it is not open yet
        /// </summary>
        /// <param name="a_lockDbAccess">
        /// If True, the connection will be locked.
        /// Otherwise, the connection needs to be locked before calling this method
        /// </param>
        private bool SetupConnection(bool a_lockDbAccess)
        {
            // Checked outside the lock so an open connection costs no locking, then checked again
            // inside because another thread may have opened it meanwhile.
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                lock (CALBEREL_SQLite_Executor.SyncRoot)
                {
                    // False when the caller already holds the semaphore; waiting again on a
                    // count-one semaphore would block forever.
                    if (a_lockDbAccess)
                    {
                        m_dbAccessSemaphore.Wait();
                    }

                    try
                    {
                        if (Connection == null || Connection.State != ConnectionState.Open)
                        {
                            CALBEREL_Log.WriteLine($"Open DB -> {m_dbName}");
                            //--> start: issue#1699 (ARM)
                            if (m_nativeLibararyAdapter == null)
                            {
                                // The adapter is static and shared by all three databases; it is
                                // created before the first SqliteConnection so the provider is set
                                // when Open runs.
                                m_nativeLibararyAdapter = new NativeLibraryAdapter();
                            }
                            //<-- end: issue#1699 (ARM)
                            Connection = new SqliteConnection();
                            // Path is the FreeSWITCH db directory plus the file name, for example
                            // "<dbdir>/calberel.db"; the file names come only from the constructors
                            // above.
                            Connection.ConnectionString = $@"Data Source={CALBEREL_Helper.GetFsDbDir()}{Path.DirectorySeparatorChar}{m_dbName}";

                            CALBEREL_Log.WriteLine($"Try open database with '{Connection.ConnectionString}'", LogLevel.DEBUG);

                            Connection.Open();

                            if (m_dbName == "calberel.db")
                            {
                                if (!SetPragma())
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (a_lockDbAccess)
                        {
                            m_dbAccessSemaphore.Release();
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Must run after every open, since foreign-key checking is a per-connection setting; any
        /// failure is logged and returns false.
        /// </summary>
        private bool SetPragma()
        {
            try
            {

                // foreign_keys has to be activated for each connection (docs: https://www.sqlite.org/foreignkeys.html#fk_enable)
                using (SqliteCommand command = new SqliteCommand("", Connection))
                {
                    command.CommandText = "PRAGMA foreign_keys = ON;";
                    command.ExecuteNonQuery();
                }

                // normal will block while reading
                // exclusive settings keeps database access without releasing it
                using (SqliteCommand command = new SqliteCommand("", Connection))
                {
                    command.CommandText = "PRAGMA locking_mode = NORMAL;";
                    command.ExecuteNonQuery();
                }
                return true;

            }
            catch (Exception e)
            {
                CALBEREL_Log.WriteLine(e);
                return false;
            }
        }
        /// <summary>
        /// Takes the static lock first and the semaphore second, the same order as SetupConnection,
        /// then closes and disposes the old connection. Errors while closing are logged and the
        /// reopen goes on. Because SyncRoot is static, a reopen of one database also holds up the
        /// opening of the others.
        /// </summary>
        public bool ReloadOrOpenConnection()
        {
            lock (CALBEREL_SQLite_Executor.SyncRoot)
            {
                m_dbAccessSemaphore.Wait();

                try
                {

                    try
                    {
                        if (Connection != null)
                        {
                            if (Connection.State == ConnectionState.Open)
                            {
                                Connection.Close();
                            }
                            Connection.Dispose();
                        }
                    }
                    catch (Exception e)
                    {
                        CALBEREL_Log.WriteLine(e);
                    }

                    try
                    {
                        // False is passed because the semaphore is already held here.
                        return SetupConnection(false);
                    }
                    catch (Exception e)
                    {
                        CALBEREL_Log.WriteLine(e);
                    }
                }
                finally
                {
                    m_dbAccessSemaphore.Release();
                }
            }
            return false;
        }

        /// <summary>
        /// Blocks inside the DbAccess constructor until the semaphore is free. When the counter
        /// reaches long.MaxValue it is set back to 0, so the next access is numbered 1 and logs as
        /// 'calberel.db-1'.
        /// </summary>
        public DbAccess AccessDatabase()
        {
            // Sicherstellen das der int nicht überläuft
            Interlocked.CompareExchange(ref m_dbAccessCounter, 0, long.MaxValue);

            // DbCounter erhöhen
            var tempCounter = Interlocked.Increment(ref m_dbAccessCounter);

            // The connection is read once access is granted; if it is not open, the DbAccess
            // reports IsOpen false and each Execute method throws.
            return new DbAccess(m_dbAccessSemaphore, () => Connection, $@"'{m_dbName}-{tempCounter}'");
        }

        //Durch den lock ist der Code gegen Zugriff von außen gesichert
        // --> start: issue#1699 (ARM)
        private static NativeLibraryAdapter? m_nativeLibararyAdapter = null;

        /// <summary>
        /// On Linux it loads the system SQLite library and gives the dynamic provider its exports
        /// through GetFunctionPointer; elsewhere it uses the bundled provider. Exceptions are only
        /// logged, so the failure surfaces later when a connection is opened.
        /// </summary>
        private class NativeLibraryAdapter : IGetFunctionPointer
        {
            const string Libname = "libsqlite3.so.0";
            readonly IntPtr m_library;

            public NativeLibraryAdapter()
            {
                try
                {
                    if (CALBEREL_Helper.IsLinux())
                    {
                        m_library = System.Runtime.InteropServices.NativeLibrary.Load(Libname);

                        if (IntPtr.Zero == m_library)
                        {
                            CALBEREL_Log.WriteLine($"Loading of {Libname} failed.", LogLevel.CRIT);
                        }
                        SQLite3Provider_dynamic_cdecl.Setup("sqlite3", this);
                        raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
                    }
                    else
                    {
                        raw.SetProvider(new SQLite3Provider_e_sqlite3());
                    }
                }
                catch (Exception e)
                {
                    CALBEREL_Log.WriteLine(e);
                }
            }

            /// <summary>
            /// Returns IntPtr.Zero when the library does not export the requested symbol.
            /// </summary>
            public IntPtr GetFunctionPointer(string name)
            {
                if (System.Runtime.InteropServices.NativeLibrary.TryGetExport(m_library, name, out IntPtr pointer))
                {
                    return pointer;
                }
                return IntPtr.Zero;
            }
        }
        // <-- end: issue#1699 (ARM)

        public class DbAccess : IDisposable
        {
            private readonly SemaphoreSlim m_dbSemaphore;
            private SqliteTransaction? m_transaction;
            private readonly SqliteConnection? m_connection;
            private readonly bool m_isOpen;
            private readonly string m_logPrefix;
            /// <summary>
            /// Waits on the semaphore before anything else and holds it until Dispose, so two
            /// DbAccess objects for the same database never run at once.
            /// </summary>
            public DbAccess(SemaphoreSlim a_dbSemaphore, Func<SqliteConnection?> a_connection, string a_logPrefix)
            {
                m_dbSemaphore = a_dbSemaphore;
                m_logPrefix = a_logPrefix;

                m_transaction = null;

                CALBEREL_Log.WriteLine(AppendLogPrefix("Waiting for access"), LogLevel.DEBUG);
                m_dbSemaphore.Wait();

                CALBEREL_Log.WriteLine(AppendLogPrefix("Access granted"), LogLevel.DEBUG);
                // Read after the wait, so a connection reopened meanwhile is the one used.
                m_connection = a_connection();
                // This is a snapshot taken at construction; each Execute method checks the live
                // connection state again.
                m_isOpen = m_connection != null && m_connection.State == ConnectionState.Open;
            }

            public bool IsOpen => m_isOpen;

            /// <summary>
            /// An empty command or a closed connection throws, but SQL errors are logged at CRIT
            /// and give false. The command joins the open transaction, if there is one.
            /// </summary>
            public bool ExecuteWithoutResult(string a_command)
            {
                if (string.IsNullOrEmpty(a_command))
                {
                    throw new ApplicationException(AppendLogPrefix("The command string is null or empty!"));
                }

                var returnValue = false;

                if (m_connection != null && m_connection.State == ConnectionState.Open)
                {

                    try
                    {
                        using (SqliteCommand command = new SqliteCommand("", m_connection, m_transaction))
                        {
                            command.CommandText = a_command;
                            CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{command.CommandText}]"), LogLevel.DEBUG);
                            command.ExecuteNonQuery();
                        }
                        returnValue = true;
                    }
                    catch (Exception e)
                    {
                        CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{a_command}]{Environment.NewLine}{e.Message}"), LogLevel.CRIT);
                    }
                }
                else
                {
                    throw new ApplicationException(AppendLogPrefix("Connection is null or \"State\" is not \"Open\"!"));
                }

                return returnValue;
            }

            public bool ExecuteWithResult(string a_command, out DataTable a_dataTable)
            {
                if (string.IsNullOrEmpty(a_command))
                {
                    throw new ApplicationException(AppendLogPrefix("The command string is null or empty!"));
                }

                // setup return values
                bool returnValue = false;
                // Set before any check, so the out table is never null, even when false is
                // returned.
                a_dataTable = new DataTable();

                // start check for connection
                if (m_connection != null && m_connection.State == ConnectionState.Open)
                {
                    try
                    {
                        // try build sql command
                        using (SqliteCommand command = new SqliteCommand("", m_connection, m_transaction))
                        {
                            // set command text
                            command.CommandText = a_command;
                            CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{command.CommandText}]"), LogLevel.DEBUG);

                            // execute command
                            using (SqliteDataReader dataReader = command.ExecuteReader())
                            {
                                a_dataTable.Load(dataReader);
                            }
                        }

                        if (a_dataTable.Rows.Count >= 0)
                        {
                            returnValue = true;
                        }
                    }
                    catch (Exception e)
                    {
                        CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{a_command}]{Environment.NewLine}{e.Message}"), LogLevel.CRIT);
                    }
                }
                else
                {
                    throw new ApplicationException(AppendLogPrefix("Connection is null or \"State\" is not \"Open\"!"));
                }

                return returnValue;
            }

            /// <summary>
            /// The callback gets the live reader and must read everything it needs before
            /// returning, because the command is disposed right after. Exceptions thrown by the
            /// callback are caught and logged like SQL errors and give false.
            /// </summary>
            public bool ExecuteWithResult(string a_command, Action<SqliteDataReader> a_dataReader)
            {
                if (string.IsNullOrEmpty(a_command))
                {
                    throw new ApplicationException(AppendLogPrefix("The command string is null or empty!"));
                }

                bool returnValue = false;

                if (m_connection != null && m_connection.State == ConnectionState.Open)
                {
                    try
                    {
                        using (SqliteCommand command = new SqliteCommand("", m_connection, m_transaction))
                        {
                            command.CommandText = a_command;
                            CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{command.CommandText}]"), LogLevel.DEBUG);
                            a_dataReader(command.ExecuteReader());
                        }

                        returnValue = true;
                    }
                    catch (Exception e)
                    {
                        CALBEREL_Log.WriteLine(AppendLogPrefix($"Command.CommandText: [{a_command}]{Environment.NewLine}{e.Message}"), LogLevel.CRIT);
                    }
                }
                else
                {
                    throw new ApplicationException(AppendLogPrefix("Connection is null or \"State\" is not \"Open\"!"));
                }

                return returnValue;
            }

            /// <summary>
            /// Only one transaction at a time: a second call returns false and leaves the first one
            /// open. Serializable isolation; every later Execute call passes it along. The
            /// connection must be open, since it is used without a null check.
            /// </summary>
            public bool OpenTransaction()
            {
                if (m_transaction != null)
                {
                    return false;
                }

                m_transaction = m_connection!.BeginTransaction(IsolationLevel.Serializable);
                CALBEREL_Log.WriteLine(AppendLogPrefix($"OPEN Transaction"), LogLevel.DEBUG);
                return true;
            }

            public bool IsTransactionOpen => m_transaction != null;

            /// <summary>
            /// Rollback is never called here; Dispose also commits, so an abandoned transaction is
            /// committed, not discarded. A failed commit throws; the transaction is then disposed
            /// (rolled back) all the same, so the connection can open the next one.
            /// </summary>
            public void Commit()
            {
                if (m_transaction != null)
                {
                    try
                    {
                        m_transaction.Commit();
                    }
                    finally
                    {
                        m_transaction.Dispose();
                        m_transaction = null;
                    }

                    CALBEREL_Log.WriteLine(AppendLogPrefix($"CLOSE Transaction"), LogLevel.DEBUG);
                }
            }

            private string AppendLogPrefix(string a_msg) => $"{m_logPrefix} {a_msg}";

            /// <summary>
            /// Runs Dispose on the finalizer thread if the caller never did, which commits and
            /// releases the semaphore there.
            /// </summary>
            ~DbAccess()
            {
                Dispose();
            }

            bool m_isDisposed = false;

            /// <summary>
            /// Commits first and releases the semaphore second, so the next waiter sees the
            /// committed data. Every exception is swallowed, and the flag is set in finally, so a
            /// second call cannot release the semaphore twice.
            /// </summary>
            public void Dispose()
            {
                if (m_isDisposed)
                {
                    return;
                }

                try
                {
                    try
                    {
                        Commit();
                    }
                    catch (Exception e)
                    {
                        try { CALBEREL_Log.WriteLine(AppendLogPrefix($"Commit failed, the transaction is rolled back: {e.Message}"), LogLevel.CRIT); } catch { }
                    }

                    try
                    {
                        CALBEREL_Log.WriteLine(AppendLogPrefix($"releasing access"), LogLevel.DEBUG);
                    }
                    catch { }

                    m_dbSemaphore.Release();
                }
                catch { }
                finally
                {
                    m_isDisposed = true;
                }
            }
        }
    }
}
