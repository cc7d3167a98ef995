using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace AlraVo
{
    public enum SqlCommandType { Reader = 0, Scalar = 1, NonQuery = 2, MultiReader = 3 }
    public delegate void LogExceptionFunction(string message);
    public delegate void ErrorEventHandler(object sender, DatabaseAccessorEventArgs e);

    /// <summary>
    /// Pairs a prepared command with how ExecuteCachedCommand should run it; the command owns its
    /// own open connection until deleted or the cache is emptied.
    /// </summary>
    internal class CachedSqlCommand
    {
        internal SqlCommand command;
        internal SqlCommandType type;

        public CachedSqlCommand(SqlCommand command, SqlCommandType type)
        {
            this.command = command;
            this.type = type;
        }
    }

    /// <summary>
    /// Holds a command with a failure counter and caller name, both starting at zero and the given
    /// caller.
    /// </summary>
    internal class AsyncSqlCommand
    {
        internal SqlCommand command;
        internal int failureCount;
        internal string callingFunction;

        public AsyncSqlCommand(SqlCommand command, string callingFunction)
        {
            this.command = command;
            this.failureCount = 0;
            this.callingFunction = callingFunction;
        }
    }

    /// <summary>
    /// Positive values mean the worker loop keeps running; negative values make the loop condition
    /// fail, so the sign is what matters.
    /// </summary>
    internal enum BulkExecState { Running = 1, EndCalled = 2, EndNow = -2, Stopped = -1 }
    internal class BulkExecParameter
    {
        private string commandTemplate;
        private IsolationLevel? isolationLevel;
        private bool? endOnException;

        public string CommandTemplate { get { return commandTemplate; } }
        public IsolationLevel? IsolationLevel { get { return isolationLevel; } }
        public bool? EndOnException { get { return endOnException; } }

        public BulkExecParameter(string commandTemplate, IsolationLevel? isolationLevel, bool? endOnException)
        {
            this.commandTemplate = commandTemplate;
            this.isolationLevel = isolationLevel;
            this.endOnException = endOnException;
        }
    }
    
    /// <summary>
    /// Simple database accessor designed for basic SQL statements
    /// </summary>
    public class DatabaseAccessor
    {
        //Constant definitions
        private const int maxCachedCommands = 10;

        private LogExceptionFunction LogException;

        private BulkExecState bulkExecState;

        private string connectionString;
        private string connectionStringAsync;
        private int timeout;

        private int activeAsyncQueries;
        private ManualResetEvent queueReadyFlag;
        private ManualResetEvent noAsyncQueriesFlag;
        private Queue<object[]> execQueue;
        private System.Threading.Thread bulkExecThread;

        /// <summary>
        /// Matches '@' followed by the letters, digits, '$' and '_' of a T-SQL parameter name, so
        /// markers like "@$1" and "@first_name" become whole parameters.
        /// </summary>
        private static Regex paramRegex = new Regex("@[a-zA-Z0-9_$]+", RegexOptions.Compiled);
        private Dictionary<string, CachedSqlCommand> commandCache;
        private Exception lastException;
        private object syncObj;

        //Events
        /// <summary>
        /// Occurs when an exception occurs during BulkExec DataBase submissions
        /// </summary>
        public event ErrorEventHandler BulkExecError;
        /// <summary>
        /// Occurs when an exception occurs during an asynchronous non query execution
        /// </summary>
        public event ErrorEventHandler AsyncExecError;

        /// <summary>
        /// The last exception to be caught
        /// </summary>
        public Exception LastException { get { return lastException; } }
        /// <summary>
        /// The size of the exec queue
        /// </summary>
        public int ExecQueueSize { get { return (bulkExecState == BulkExecState.Stopped) ? 0 : execQueue.Count; } }
        /// <summary>
        /// The number of active asynchronous queries
        /// </summary>
        public int ActiveAsyncQueries { get { return activeAsyncQueries; } }
        /// <summary>
        /// The timeout given to the SqlCommand objects (in seconds).
        /// </summary>
        public int Timeout { get { return this.timeout; } set { this.timeout = value; } }
        /// <summary>
        /// The identifiers of the cached commands
        /// </summary>
        public string[] CachedCommands 
        { 
            // Builds a new array on each read, so callers can hold the result while the cache
            // changes.
            get 
            {
                //Dictionary.Keys does not have an indexer
                string[] commands = new string[commandCache.Count];
                int i = 0;
                foreach (string key in commandCache.Keys) { commands[i] = key; i++; } 
                return commands;
            } 
        }
        /// <summary>
        /// The connection string
        /// </summary>
        public string ConnectionString
        {
            get { return connectionString; }
            set {
                //Set both the connection strings
                connectionString = value;
                // Appends an Application Name that marks the asynchronous connections, whether or
                // not the value ends with ';', e.g. "Data Source=x" becomes
                // "Data Source=x;Application Name=DatabaseAccessorAsync;". A null value throws here.
                connectionStringAsync = value + (value.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            }
        }

        /// <summary>
        /// Create an instance of DatabaseAccessor
        /// </summary>
        /// <param name="connectionString">The database connection string</param>
        /// <param name="LogException">The function by which to output exceptions; if null, output to Console</param>
        /// <param name="timeout">The timeout for db operations (in seconds)</param>
        public DatabaseAccessor(string connectionString, LogExceptionFunction LogException, int timeout)
        {
            this.connectionString = connectionString;
            // The async string differs from the plain one, so the two draw from separate
            // connection pools.
            this.connectionStringAsync = this.connectionString + (connectionString.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            this.timeout = timeout;
            Initialize(LogException);
        }

        /// <summary>
        /// Establishes a connection to the specified server using integrated SQL security and minimum pool size of 5; database will default to master
        /// </summary>
        /// <param name="server">Server to connect to. For default instance, can just be the computer name. For named instances, should be of form Computer Name\Instance Name</param>
        /// <param name="LogException">The function by which to output exceptions; if null, output to Console</param>
        public DatabaseAccessor(string server, LogExceptionFunction LogException)
        {
            // The empty Initial Catalog leaves the server's default database in place.
            connectionString = "Data Source=" + server + ";Initial Catalog=;Integrated Security=True;Min Pool Size=5;";
            connectionStringAsync = connectionString + (connectionString.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            Initialize(LogException);
        }

        /// <summary>
        /// Establishes a connection to the specified server and database using integrated SQL security
        /// </summary>
        /// <param name="server">Server to connect to. For default instance, can just be the computer name. For named instances, should be of form Computer Name\Instance Name</param>
        /// <param name="database">Database to connect to</param>
        /// <param name="LogException">The function by which to output exceptions; if null, output to Console</param>
        public DatabaseAccessor(string server, string database, LogExceptionFunction LogException)
        {
            connectionString = String.Format(
                "Data Source={0};Initial Catalog={1};Integrated Security=True;Min Pool Size=5;",
                server, database);
            connectionStringAsync = connectionString + (connectionString.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            Initialize(LogException);
        }

        /// <summary>
        /// Establishes a connection to the specified server and database using SQL Server authentication
        /// </summary>
        /// <param name="server">Server to connect to. For default instance, can just be the computer name. For named instances, should be of form Computer Name\Instance Name</param>
        /// <param name="database">Database to connect to</param>
        /// <param name="user">User to log on as</param>
        /// <param name="pass">User password</param>
        /// <param name="LogException">The function by which to output exceptions; if null, output to Console</param>
        public DatabaseAccessor(string server, string database, string user, string pass, LogExceptionFunction LogException)
        {
            connectionString = String.Format(
                "Data Source={0};Initial Catalog={1};Integrated Security=False;User ID={2};Password={3};Min Pool Size=5;",
                server, database, user, pass);
            connectionStringAsync = connectionString + (connectionString.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            Initialize(LogException);
        }

        /// <summary>
        /// Establishes a connection to the specified server and database using SQL Server authentication and minimum pool size of 5; database will default to master
        /// </summary>
        /// <param name="server">Server to connect to. For default instance, can just be the computer name. For named instances, should be of form Computer Name\Instance Name</param>
        /// <param name="user">User to log on as</param>
        /// <param name="pass">User password</param>
        /// <param name="LogException">The function by which to output exceptions; if null, output to Console</param>
        public DatabaseAccessor(string server, string user, string pass, LogExceptionFunction LogException)
        {
            connectionString = String.Format(
                "Data Source={0};Initial Catalog=;Integrated Security=False;User ID={1};Password={2};Min Pool Size=5;",
                server, user, pass);
            connectionStringAsync = connectionString + (connectionString.EndsWith(";") ? "Application Name=DatabaseAccessorAsync;" : ";Application Name=DatabaseAccessorAsync;");
            Initialize(LogException);
        }

        /// <summary>
        /// Initialize data
        /// </summary>
        private void Initialize(LogExceptionFunction LogException)
        {
            // Console.WriteLine matches the delegate signature, so errors still get written when
            // no logger is supplied.
            if (LogException == null)
                this.LogException = new LogExceptionFunction(Console.WriteLine);
            else
                this.LogException = LogException;

            this.activeAsyncQueries = 0;
            this.noAsyncQueriesFlag = new ManualResetEvent(true);
            // The capacity only presizes the dictionary; the limit of ten is enforced in
            // CacheCommand.
            this.commandCache = new Dictionary<string, CachedSqlCommand>(maxCachedCommands);
            this.syncObj = new object();
            // Stopped lets the first BeginBulkExec call pass its state check.
            this.bulkExecState = BulkExecState.Stopped;
        }

        #region Private event methods
        private void OnBulkExecError(DatabaseAccessorEventArgs e)
        {
            if (this.BulkExecError != null)
                this.BulkExecError(this, e);
        }

        private void OnAsyncExecError(DatabaseAccessorEventArgs e)
        {
            if (this.AsyncExecError != null)
                this.AsyncExecError(this, e);
        }
        #endregion

        #region Caching methods
        /// <summary>
        /// Caches a command witha  parameterized SqlCommand object
        /// </summary>
        /// <param name="identifier">An identifier for this cached command</param>
        /// <param name="commandTemplate">The SQL command; should contain parameter markers prefixed with '@' for fields that will be filled in at execution, e.g. "SELECT FieldA,FieldB FROM TableA WHERE FieldC = @randvalue"</param>
        /// <param name="type">The type of command to be executed</param>
        /// <returns>true on success; false on failure</returns>
        public bool CacheCommand(string identifier, string commandTemplate, SqlCommandType type)
        {
            // Replacing an existing identifier still needs a free slot, so a full cache refuses
            // even overwrites. A null identifier throws here.
            if (commandCache.Count < maxCachedCommands && identifier.Length > 0)
            {
                SqlCommand command;
                if (GetParameterizedCommand(commandTemplate, out command))
                {
                    // An existing entry under the same key is closed and disposed before it is
                    // replaced.
                    DeleteCachedCommand(identifier);
                    commandCache[identifier] = new CachedSqlCommand(command, type);
                    return true;
                }
                else { return false; }
            }
            else { return false; }
        }
        /// <summary>
        /// Clears the command cache
        /// </summary>
        public void EmptyCache()
        {
            foreach (KeyValuePair<string, CachedSqlCommand> pair in commandCache)
            {
                // Each cached command holds its own connection, so it must be closed before the
                // command is disposed.
                pair.Value.command.Connection.Close();
                pair.Value.command.Dispose();
            }
            commandCache.Clear();
        }
        /// <summary>
        /// Returns the SQL statement behind a cached command object
        /// </summary>
        /// <param name="identifier">The command identifier</param>
        /// <returns>The SQL statement of the given cached object; an empty string is returned on failure</returns>
        public string GetCachedCommandText(string identifier)
        {
            CachedSqlCommand cmd;
            if (commandCache.TryGetValue(identifier, out cmd))
            {
                return cmd.command.CommandText;
            }
            else { return String.Empty; }
        }
        /// <summary>
        /// Deletes a cached SqlCommand object
        /// </summary>
        /// <param name="identifier">Specifies the command to be released</param>
        public void DeleteCachedCommand(string identifier)
        {
            CachedSqlCommand cmd;
            if (commandCache.TryGetValue(identifier, out cmd))
            {
                cmd.command.Connection.Close();
                cmd.command.Dispose();
                commandCache.Remove(identifier);
            }
        }
        /// <summary>
        /// Executes a cached SQL command
        /// </summary>
        /// <param name="identifier">The identifier for the cached command</param>
        /// <param name="result">When successful, will contain the result of the command</param>
        /// <param name="values">Zero or more values to insert into the parameter slots specified during caching</param>
        /// <returns>true on success; false on failure</returns>
        public bool ExecuteCachedCommand(string identifier, out object result, params object[] values)
        {
            CachedSqlCommand cmd;
            if (commandCache.TryGetValue(identifier, out cmd))
            {
                // A cached command's connection may have been closed elsewhere, so it is reopened
                // before every run.
                if (cmd.command.Connection.State != ConnectionState.Open)
                {
                    try { cmd.command.Connection.Open(); }
                    catch (Exception e)
                    {
                        LogException("Failed to open closed database connection. Error: " + e.Message);
                        lastException = e;
                        result = null;
                        return false;
                    }
                }

                // The number of values must equal the number of distinct parameter markers, taken
                // in the order they first appear in the template.
                if (SetParametersValues(cmd.command, values))
                {
                    try
                    {
                        DataTableCollection collection;
                        switch (cmd.type)
                        {
                            case SqlCommandType.Reader:
                                collection = ExecuteReader(cmd.command);
                                // A reader that returns no result set gives an empty table rather
                                // than null, so callers can always read rows.
                                if (collection != null && collection.Count > 0)
                                    result = collection[0];
                                else
                                    result = new DataTable();
                                return true;
                            case SqlCommandType.NonQuery:
                                result = cmd.command.ExecuteNonQuery();
                                return true;
                            case SqlCommandType.Scalar:
                                result = cmd.command.ExecuteScalar();
                                return true;
                            case SqlCommandType.MultiReader:
                                result = ExecuteReader(cmd.command);
                                return true;
                            default:
                                result = null;
                                return false;
                        }
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Failed to execute cached command {0}. Type: {1} Text: {2} Values: {3}. Error: {4}",
                            identifier, cmd.type, cmd.command.CommandText, ParametersArrayToString(values), e.Message));
                        lastException = e;
                        result = null;
                        return false;
                    }
                }
                else
                {
                    LogException("Couldn't set cached command parameters. Values: " + ParametersArrayToString(values));
                    result = null;
                    return false;
                }
            }
            else
            {
                LogException(String.Format("Command identifier \"{0}\" does not exist in cache", identifier));
                result = null;
                return false;
            }
        }
        
        /// <summary>
        /// Returns the result of the given command
        /// </summary>
        /// <param name="cmd">SqlCommand that specifies the query to execute</param>
        /// <returns>DataTableCollection returns by query; null in case of failure</returns>
        private DataTableCollection ExecuteReader(SqlCommand cmd)
        {
            DataSet ds = new DataSet();

            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
            adapter.Fill(ds);

            // Null means there was no result set; exceptions from Fill pass through to the caller.
            return (ds.Tables.Count > 0) ? ds.Tables : null;
        }
        #endregion

        /// <summary>
        /// Attempts to open connection using current settings; useful for debugging purposes
        /// </summary>
        /// <returns>true on success; false on failure</returns>
        public bool TestConnection()
        {
            using (SqlConnection conn = GetConnection(false))
            { return (conn != null); }
        }

        #region Query execution methods
        /// <summary>
        /// Gets an open database connection
        /// </summary>
        /// <returns>An open database connection; or null on failure</returns>
        private SqlConnection GetConnection(bool isAsync)
        {
            try
            {
                SqlConnection conn;
                if (isAsync)
                    conn = new SqlConnection(connectionStringAsync);
                else
                    conn = new SqlConnection(connectionString);
                conn.Open();

                // Any other state after Open falls through to return null without logging.
                if (conn.State == ConnectionState.Open)
                    return conn;
            }
            catch (Exception e)
            {
                LogException("Failed to establish connection. Error: " + e.Message);
                lastException = e;
            }
            return null;
        }

        /// <summary>
        /// Returns the results of an executed SQL statement
        /// </summary>
        /// <param name="sqlStatement">A SQL statement returning results</param>
        /// <returns>DataTable of the results; an empty DataTable on failure</returns>
        public DataTable ExecuteReader(string sqlStatement)
        {
            DataTableCollection tables = ExecuteMultiReader(sqlStatement);
            // Empty or failed queries give an empty table, so a failure cannot be told apart from
            // no rows.
            return (tables != null && tables.Count > 0) ? tables[0] : new DataTable();
        }

        /// <summary>
        /// Returns the results of an executed SQL statement
        /// </summary>
        /// <param name="sqlStatement">A SQL statement returning results</param>
        /// <returns>DataTableCollection of the results; null on failure</returns>
        public DataTableCollection ExecuteMultiReader(string sqlStatement)
        {
            // A null statement throws here instead of returning null.
            if (sqlStatement.Length == 0) { return null; }
            using (SqlConnection conn = GetConnection(false))
            {
                if (conn == null) { return null; }
                using (SqlCommand cmd = new SqlCommand(sqlStatement, conn))
                {
                    cmd.CommandTimeout = this.timeout;
                    try
                    {
                        return ExecuteReader(cmd);
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Failed to execute reader: {0}. Error: {1}", sqlStatement, e.Message));
                        lastException = e;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Executes a parameterless query not expecting a result
        /// </summary>
        /// <param name="sqlStatement">The query to be executed</param>
        /// <returns>The number of rows affected on success; 0 on failure</returns>
        public int ExecuteNonQuery(string sqlStatement)
        {
            if (sqlStatement.Length == 0) { return 0; }
            int rowsAffected = 0;

            using (SqlConnection conn = GetConnection(false))
            {
                if (conn == null) return 0;
                using (SqlCommand cmd = new SqlCommand(sqlStatement, conn))
                {
                    cmd.CommandTimeout = this.timeout;
                    try
                    {
                        rowsAffected = cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Failed to execute NonQuery: {0}. Error: {1}", sqlStatement, e.Message));
                        lastException = e;
                    }
                }
            }

            // Zero is returned both on failure and when no rows were affected.
            return rowsAffected;
        }

        /// <summary>
        /// Executes the specified non-query without expecting a result
        /// </summary>
        /// <param name="sqlStatement">SQL query to execute</param>
        public void ExecuteNonQueryAsync(string sqlStatement)
        {
            if (sqlStatement.Length == 0) { return; }
            // Once execution has begun, ownership of the connection and command passes to
            // NonQueryExecuted, which closes them when execution completes.
            SqlConnection conn = GetConnection(true);
            if (conn == null) { return; }
            SqlCommand cmd = new SqlCommand(sqlStatement, conn);
            cmd.CommandTimeout = this.timeout;

            try
            {
                // The counter is raised under the same lock the callback uses to lower it, so a
                // fast completion cannot drop it below zero.
                lock (syncObj)
                {
                    cmd.BeginExecuteNonQuery(NonQueryExecuted, cmd);
                    // The counter is only raised after BeginExecuteNonQuery succeeds, so a failed
                    // start never leaves it stuck above zero.
                    activeAsyncQueries++;
                    noAsyncQueriesFlag.Reset();
                }
            }
            catch (Exception e)
            {
                LogException(String.Format("Failed to begin execution of non query command: {0}. Error: {1}", sqlStatement, e.Message));
                OnAsyncExecError(new DatabaseAccessorEventArgs(e, sqlStatement, null));
                cmd.Connection.Close();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Callback method invoked when an execute non query command completes
        /// </summary>
        /// <param name="asyn">Object representing state of asynchronous operation</param>
        private void NonQueryExecuted(IAsyncResult asyn)
        {
            // AsyncState is the command passed to BeginExecuteNonQuery.
            SqlCommand cmd = (SqlCommand)asyn.AsyncState;
            try
            {
                cmd.EndExecuteNonQuery(asyn);
            }
            catch (Exception e)
            {
                LogException(String.Format("Failed to asynchronously execute non-query: {0}. Error: {1}", cmd.CommandText, e.Message));
                OnAsyncExecError(new DatabaseAccessorEventArgs(e, cmd.CommandText, null));
            }
            finally
            {
                // When the last query finishes, the flag is set to release WaitForAsyncQueries.
                lock (syncObj)
                {
                    activeAsyncQueries--;
                    if (activeAsyncQueries == 0)
                        noAsyncQueriesFlag.Set();
                }
                cmd.Connection.Close();
                cmd.Dispose();
            }
        }

        /// <summary>
        /// Executes a query returning the first column of the first row
        /// </summary>
        /// <param name="sqlStatement">Query to execute</param>
        /// <returns>Scalar result of the query on success; null on failure</returns>
        public object ExecuteScalar(string sqlStatement)
        {
            if (sqlStatement.Length == 0) { return null; }
            object result = null;

            using (SqlConnection conn = GetConnection(false))
            {
                if (conn == null) { return null; }
                using (SqlCommand cmd = new SqlCommand(sqlStatement, conn))
                {
                    cmd.CommandTimeout = this.timeout;
                    try
                    {
                        result = cmd.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Failed to execute scalar {0}. Error: {1}", sqlStatement, e.Message));
                        lastException = e;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Executes a query returning the first column of the first row
        /// </summary>
        /// <typeparam name="T">The value type of the database result</typeparam>
        /// <param name="sqlStatement">Query to execute</param>
        /// <returns>Scalar result of the query on success; null on failure</returns>
        public T? ExecuteScalar<T>(string sqlStatement)
            where T : struct
        {
            if (sqlStatement.Length == 0) { return null; }

            using (SqlConnection conn = GetConnection(false))
            {
                if (conn == null) { return null; }
                using (SqlCommand cmd = new SqlCommand(sqlStatement, conn))
                {
                    cmd.CommandTimeout = this.timeout;
                    try
                    {
                        // The unboxing cast needs the exact stored type, so an int column read as
                        // long throws, and a DBNull result also throws. Both cases are logged and
                        // return null.
                        return (T)cmd.ExecuteScalar();
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Failed to execute scalar {0}. Error: {1}", sqlStatement, e.Message));
                        lastException = e;
                    }
                }
            }

            return null;
        }
        #endregion

        #region BulkExec methods
        /// <summary>
        /// Begins a transaction without attempting to end it
        /// </summary>
        /// <param name="commandTemplate">The SQL statement wihtout values filled into the parameter slots, e.g. "INSERT INTO TableA (FieldA, FieldB) VALUES (@$1, @$2)"</param>
        /// <param name="isolationLevel">Specifies the transaction locking behavior for queries within the transaction</param>
        /// <param name="endOnException">Specifies the behavior taken by the bulk exec thread if an error occurs</param>
        /// <returns>true on success; false on failure</returns>
        public bool BeginBulkExecTrans(string commandTemplate, IsolationLevel isolationLevel, bool endOnException)
        {
            return BeginBulkExec(commandTemplate, isolationLevel, endOnException);
        }
        /// <summary>
        /// Begins a non-transactional BulkExec transaction
        /// </summary>
        /// <param name="commandTemplate">The SQL statement wihtout values filled into the parameter slots, e.g. "INSERT INTO TableA (FieldA, FieldB) VALUES (@$1, @$2)"</param>
        /// <returns>true on success; false on failure</returns>
        public bool BeginBulkExec(string commandTemplate)
        {
            return BeginBulkExec(commandTemplate, null, null);
        }

        private bool BeginBulkExec(string commandTemplate, IsolationLevel? isolationLevel, bool? endOnException)
        {
            // Only one bulk run at a time; a second Begin fails until the worker sets its state
            // back to Stopped.
            if (bulkExecState != BulkExecState.Stopped)
                return false;

            bulkExecThread = new System.Threading.Thread(this.BulkExec);
            //certain items need to be set up first time through
            if (execQueue == null)
            {
                execQueue = new Queue<object[]>();
                queueReadyFlag = new ManualResetEvent(false);
            }
            else
            {
                // Values left over from an earlier run are dropped so they cannot run against the
                // new template.
                lock (execQueue)
                {
                    execQueue.Clear();
                    queueReadyFlag.Reset();
                }
            }

            //explicitly set first so that new thread doesn't exit immediately
            bulkExecState = BulkExecState.Running;

            try
            {
                bulkExecThread.Name = "BulkExec Thread";
                bulkExecThread.IsBackground = true;
                bulkExecThread.Start(new BulkExecParameter(commandTemplate, isolationLevel, endOnException));
                // The check only tests that a background or waiting flag is present; IsBackground
                // is set before Start, so the Background flag is normally there.
                if ((bulkExecThread.ThreadState & (ThreadState.Background | ThreadState.WaitSleepJoin)) != 0)
                {
                    return true;
                }
                else
                {
                    bulkExecState = BulkExecState.Stopped;
                    return false;
                }
            }
            catch (Exception e)
            {
                LogException("Failed to start BulkExec thread. Error: " + e.Message);
                lastException = e;
                bulkExecState = BulkExecState.Stopped;
                return false;
            }
        }

        /// <summary>
        /// End the BulkExec transaction
        /// </summary>
        /// <param name="forceEnd">If transactional, specifies whether to abort the transaction or attempt to complete it</param>
        public void EndBulkExec(bool forceEnd)
        {
            EndBulkExec(forceEnd, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// End the BulkExec transaction
        /// </summary>
        /// <param name="forceEnd">If transactional, specifies whether to abort the transaction or attempt to complete it</param>
        /// <param name="timeout">The maximum time to wait for the BulkExec thread to join, in milliseconds</param>
        public void EndBulkExec(bool forceEnd, int timeout)
        {
            if (bulkExecState == BulkExecState.Stopped)
                return;

            //signal bulk exec process to end
            lock (execQueue)
            {
                // Setting the state and the flag under the queue lock keeps the worker from
                // resetting the flag between the two steps and missing the end signal.
                bulkExecState = forceEnd ? BulkExecState.EndNow : BulkExecState.EndCalled;
                queueReadyFlag.Set();
            }

            // A negative timeout waits forever; after a timed-out Join the worker may still be
            // running and the state may not yet be Stopped.
            if (bulkExecThread.ThreadState != ThreadState.Stopped)
            {
                try
                {
                    if (timeout < 0) 
                        bulkExecThread.Join();
                    else
                        bulkExecThread.Join(timeout);
                }
                catch (Exception e)
                {
                    LogException("Failed to join bulk exec thread. Error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Pause operation until all asynchronous queries have completed
        /// </summary>
        public void WaitForAsyncQueries()
        {
            noAsyncQueriesFlag.WaitOne();
        }

        /// <summary>
        /// Enqueues a query with values for its parameters to be executed
        /// </summary>
        /// <param name="values">Value to be filled into the parameter slots for the command template</param>
        public void EnqueForBulkExec(params object[] values)
        {
            // execQueue is null until BeginBulkExec first runs, so enqueueing before then throws.
            lock (execQueue)
            {
                execQueue.Enqueue(values);
                queueReadyFlag.Set();
            }
        }

        /// <summary>
        /// Executive method for bulk execution thread
        /// </summary>
        private void BulkExec(object parameterObj)
        {
            SqlCommand cmd;
            BulkExecParameter parameter = parameterObj as BulkExecParameter;

            // The command gets its own connection here, so any transaction is confined to this
            // worker.
            if (!GetParameterizedCommand(parameter.CommandTemplate, out cmd))
            {
                OnBulkExecError(new DatabaseAccessorEventArgs(
                    new Exception("Failed to create parameterized command"), null, null));
                bulkExecState = BulkExecState.Stopped;
                return;
            }
            
            object[] values = null;
            SqlTransaction transaction = null;
            // A null isolation level means a non-transactional run; if BeginTransaction fails, the
            // run ends with a BulkExecError instead of going on without a transaction.
            if (parameter.IsolationLevel != null)
            {
                try
                {
                    transaction = cmd.Connection.BeginTransaction(parameter.IsolationLevel.Value, "BulkExecTrans");
                    cmd.Transaction = transaction;
                }
                catch (Exception e)
                {
                    LogException("Failed to begin bulk exec transaction. Error: " + e.Message);
                    OnBulkExecError(new DatabaseAccessorEventArgs(e, parameter.CommandTemplate, null));
                    cmd.Connection.Close();
                    cmd.Dispose();
                    bulkExecState = BulkExecState.Stopped;
                    return;
                }
            }

            //Loop until the bulk exec state is no longer "Running"
            while (bulkExecState > 0)
            {
                //Wait for values to be enqueued
                queueReadyFlag.WaitOne();

                //Dequeue values from the queue
                try
                {
                    lock (execQueue)
                    {
                        // When the queue is empty the flag is reset and the worker waits again,
                        // until EndCalled turns into a normal exit.
                        if (execQueue.Count > 0)
                            values = execQueue.Dequeue();
                        else
                            //End the process if there are no events and we're just waiting to end
                            if (bulkExecState == BulkExecState.EndCalled)
                            { break; }
                            else
                            { queueReadyFlag.Reset(); continue; }
                    }
                }
                catch { continue; }

                //set values for this command
                if (SetParametersValues(cmd, values))
                {
                    try
                    {
                        //execute command and transaction
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        LogException(String.Format("Bulk exec failed for statement: {0} with parameters {1}. Error: {2}",
                            parameter.CommandTemplate, ParametersArrayToString(values), e.Message));
                        OnBulkExecError(new DatabaseAccessorEventArgs(
                            e, parameter.CommandTemplate, values));

                        // EndOnException is null for non-transactional runs, so errors there never
                        // stop the loop.
                        if (parameter.EndOnException != null)
                        {
                            if (parameter.EndOnException.Value)
                            {
                                if (transaction != null && transaction.Connection != null)
                                {
                                    try
                                    {
                                        // After a rollback the transaction's Connection becomes
                                        // null, which skips the commit below.
                                        transaction.Rollback();
                                    }
                                    catch (Exception e2)
                                    {
                                        LogException("Failed to explicitly rollback BulkExec transaction. Error: " + e2.Message);
                                    }
                                }

                                bulkExecState = BulkExecState.EndNow;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    LogException(String.Format("Couldn't set bulk exec parameters for statement: {0}. Values: {1}",
                        parameter.CommandTemplate, ParametersArrayToString(values)));
                    OnBulkExecError(new DatabaseAccessorEventArgs(
                        new Exception("Failed to set bulk exec parameters"), parameter.CommandTemplate, values));
                }
            }

            // On a forced end any values still queued are discarded without being run.
            lock (execQueue) { execQueue.Clear(); }

            if (transaction != null && transaction.Connection != null)
            {
                try
                {
                    // A normal end leaves the state at EndCalled and commits; a forced end (EndNow)
                    // rolls back what the run executed.
                    if (bulkExecState == BulkExecState.EndNow)
                        transaction.Rollback();
                    else
                        transaction.Commit();
                }
                catch (Exception e)
                {
                    LogException("Failed to commit bulk exec transaction. Error: " + e.Message);
                }
            }

            cmd.Connection.Close();
            cmd.Dispose();
            if (transaction != null)
                transaction.Dispose();

            // Set last, so a new BeginBulkExec cannot start until cleanup is done.
            bulkExecState = BulkExecState.Stopped;
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Fills in SqlCommand parameters with a given set of values
        /// </summary>
        /// <param name="cmd">The SqlCommand object</param>
        /// <param name="values">The values to be filled into the SqlCommand parameters</param>
        /// <returns>True on success, false on failure</returns>
        private bool SetParametersValues(SqlCommand cmd, object[] values)
        {
            // A null values array throws here; the values are matched to the parameters by
            // position.
            if (values.Length == cmd.Parameters.Count)
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters[i].Value = values[i];
                return true;
            }
            else { return false; }
        }

        /// <summary>
        /// Converts a Parameters array to a comma delimited string
        /// </summary>
        /// <param name="values">The Parameters array</param>
        /// <returns>The converted values array as a comma delimited string</returns>
        private string ParametersArrayToString(object[] values)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
                sb.Append((values[i] != System.DBNull.Value ? values[i] : "NULL") + ",");
            return sb.Length > 0 ? sb.ToString(0, sb.Length - 1) : String.Empty;
        }

        /// <summary>
        /// Returns a SqlCommand with parameters filled in from a command template
        /// </summary>
        /// <param name="commandTemplate">The SQL statement wihtout values filled into the parameter slots, e.g. "INSERT INTO TableA (FieldA, FieldB) VALUES (@$1, @$2)"</param>
        /// <param name="cmd">The SqlCommand object created from this method, or null on failure</param>
        /// <returns>true on success; false on failure</returns>
        private bool GetParameterizedCommand(string commandTemplate, out SqlCommand cmd)
        {
            // Each parameterized command opens its own connection, which the caller must close.
            SqlConnection conn = GetConnection(false);
            if (conn == null) { cmd = null; return false; }
            cmd = conn.CreateCommand();
            cmd.CommandText = commandTemplate;
            cmd.CommandTimeout = this.timeout;

            MatchCollection matches = paramRegex.Matches(cmd.CommandText);
            foreach (Match match in matches)
            {
                // A marker repeated in the template becomes a single parameter, so one value fills
                // every place it appears.
                if (!cmd.Parameters.Contains(match.Value))
                {
                    //begin building a parameter
                    SqlParameter prm = cmd.CreateParameter();
                    prm.ParameterName = match.Value;

                    //add the parameter to the command
                    cmd.Parameters.Add(prm);
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Clears the connection pool explicitly; useful for debugging
        /// </summary>
        public void ClearConnectionPool()
        {
            // Each call opens a connection just to find its pool and closes it afterwards; a null
            // connection makes ClearPool throw.
            using (SqlConnection conn = GetConnection(false))
            { SqlConnection.ClearPool(conn); }
            using (SqlConnection connAsync = GetConnection(true))
            { SqlConnection.ClearPool(connAsync); }
        }

        /// <summary>
        /// Clears all connection pools; useful for debugging
        /// </summary>
        public void ClearAllConnectionPools()
        {
            SqlConnection.ClearAllPools();
        }
    }
}
