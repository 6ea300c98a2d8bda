/*
 * MySqlSettings holds the connection options. It is parsed from a connection string and serialised
 * to JSON, which is what MySqlNative.Open receives. MySqlConnection keeps those settings, the
 * native handle and an Open/Closed state, and it tracks at most one transaction at a time.
 * Transactions are started and ended with plain SQL through Execute. Close disposes any open
 * transaction before it releases the handle.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace MireBex.Core.Data.MySql
{
    /// <summary>Connection settings for the MySQL client engine.</summary>
    [DataContract]
    public sealed class MySqlSettings
    {
        /// <summary>Host name of the server.</summary>
        [DataMember(Name = "host")] public string Host { get; set; } = "localhost";
        /// <summary>TCP port (3306 by default).</summary>
        [DataMember(Name = "port")] public int Port { get; set; } = 3306;
        /// <summary>User name.</summary>
        [DataMember(Name = "user")] public string User { get; set; } = "";
        /// <summary>Password.</summary>
        [DataMember(Name = "password")] public string Password { get; set; } = "";
        /// <summary>Database (schema) to use.</summary>
        [DataMember(Name = "database")] public string Database { get; set; } = "";
        /// <summary>SSL mode: none, preferred, required or verify.</summary>
        [DataMember(Name = "ssl")] public string Ssl { get; set; } = "preferred";
        /// <summary>Connection timeout in seconds.</summary>
        [DataMember(Name = "connect_timeout")] public int ConnectTimeout { get; set; } = 10;
        /// <summary>Maximum number of pooled connections.</summary>
        [DataMember(Name = "pool_max")] public int PoolMax { get; set; } = 16;

        /// <summary>Parses a MySqlConnector-style connection string.</summary>
        public static MySqlSettings Parse(string connectionString)
        {
            // Splits on ';' into key=value pairs and skips entries with no '=' or with '=' first.
            // Keys are lowercased with spaces removed, unknown keys are ignored, and a repeated
            // key overwrites the earlier value. For example, "Server=db; Port=3307; User Id=app"
            // sets Host "db", Port 3307 and User "app".
            var s = new MySqlSettings();
            foreach (var raw in (connectionString ?? "").Split(';'))
            {
                var idx = raw.IndexOf('=');
                if (idx <= 0) continue;
                // Removing spaces lets "User ID", "Initial Catalog" and "Connect Timeout" match
                // the keys below.
                var key = raw.Substring(0, idx).Trim().ToLowerInvariant().Replace(" ", "");
                var val = raw.Substring(idx + 1).Trim();
                switch (key)
                {
                    case "server": case "host": case "datasource": s.Host = val; break;
                    // int.Parse throws FormatException or OverflowException on a bad number, so
                    // Parse and the ConnectionString setter fail as a whole.
                    case "port": s.Port = int.Parse(val, CultureInfo.InvariantCulture); break;
                    case "database": case "initialcatalog": s.Database = val; break;
                    case "userid": case "user": case "username": case "uid": s.User = val; break;
                    case "password": case "pwd": s.Password = val; break;
                    case "sslmode":
                        // Five spellings map to the three modes handled here, and any other value,
                        // "preferred" included, becomes "preferred".
                        switch (val.ToLowerInvariant())
                        {
                            case "none": case "disabled": s.Ssl = "none"; break;
                            case "required": s.Ssl = "required"; break;
                            case "verifyca": case "verifyfull": case "verify": s.Ssl = "verify"; break;
                            default: s.Ssl = "preferred"; break;
                        }
                        break;
                    case "connecttimeout": case "connectiontimeout": s.ConnectTimeout = int.Parse(val, CultureInfo.InvariantCulture); break;
                    case "maxpoolsize": case "maximumpoolsize": s.PoolMax = int.Parse(val, CultureInfo.InvariantCulture); break;
                }
            }
            return s;
        }

        /// <summary>Renders as a MySqlConnector-style connection string.</summary>
        public override string ToString()
            => $"Server={Host};Port={Port};Database={Database};User={User};Password={Password};" +
               $"SslMode={Ssl};Connect Timeout={ConnectTimeout};Max Pool Size={PoolMax}";

        /// <summary>
        /// Open passes this JSON to the native engine, so the DataMember names define what the
        /// engine reads.
        /// </summary>
        internal string ToJson() => Json.Serialize(this);
    }

    /// <summary>A MySQL connection backed by the native client (<see cref="MySqlNative"/>).</summary>
    public sealed class MySqlConnection : System.Data.Common.DbConnection
    {
        /// <summary>
        /// Starts with the defaults, so Open works on localhost:3306 even if no connection string
        /// was ever set.
        /// </summary>
        MySqlSettings _settings = new MySqlSettings();
        string _connectionString;
        /// <summary>
        /// Only Closed and Open are ever assigned.
        /// </summary>
        System.Data.ConnectionState _state = System.Data.ConnectionState.Closed;

        /// <summary>Creates an empty connection.</summary>
        public MySqlConnection() { }
        /// <summary>Creates a connection from a MySqlConnector-style connection string.</summary>
        public MySqlConnection(string connectionString) { ConnectionString = connectionString; }

        /// <summary>
        /// Set by Open and cleared by Close; it is null whenever the connection is closed.
        /// </summary>
        internal MySqlHandle Handle { get; private set; }

        /// <summary>The transaction open on this connection, if any.</summary>
        internal MySqlTransaction CurrentTransaction { get; set; }

        /// <inheritdoc/>
        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // Settings can only change while closed. A null value is stored as "" and parses
                // to the defaults.
                if (_state != System.Data.ConnectionState.Closed)
                    throw new InvalidOperationException("Connection is open.");
                _connectionString = value ?? "";
                _settings = MySqlSettings.Parse(_connectionString);
            }
        }

        /// <inheritdoc/>
        public override string Database { get { return _settings.Database; } }
        /// <inheritdoc/>
        public override string DataSource { get { return _settings.Host + ":" + _settings.Port; } }
        /// <inheritdoc/>
        public override string ServerVersion
        {
            // Null while closed; otherwise the native engine is asked.
            get { return Handle == null ? null : MySqlNative.ServerVersion(Handle); }
        }
        /// <inheritdoc/>
        public override System.Data.ConnectionState State { get { return _state; } }

        /// <inheritdoc/>
        public override void Open()
        {
            // A second Open does nothing. If MySqlNative.Open throws, the state stays Closed and
            // Handle is not assigned.
            if (_state == System.Data.ConnectionState.Open) return;
            Handle = MySqlNative.Open(_settings.ToJson());
            _state = System.Data.ConnectionState.Open;
        }

        /// <inheritdoc/>
        public override void Close()
        {
            if (_state == System.Data.ConnectionState.Closed) return;
            try
            {
                // The transaction is disposed while the state is still Open, because
                // MySqlTransaction only rolls back on an open connection. The finally block still
                // releases the handle if that rollback throws.
                var tx = CurrentTransaction;
                if (tx != null) tx.Dispose();
            }
            finally
            {
                Handle?.Dispose();
                Handle = null;
                _state = System.Data.ConnectionState.Closed;
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // Disposing closes the connection, which rolls back any unfinished transaction.
            if (disposing) Close();
            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
        {
            // Only one transaction can exist at a time. CurrentTransaction is cleared when that
            // transaction commits or rolls back.
            if (CurrentTransaction != null) throw new InvalidOperationException("MySQL does not support nested transactions.");
            // The level must be set before START TRANSACTION to apply to it. Every level other
            // than the three named ones, Unspecified included, runs as REPEATABLE READ.
            switch (isolationLevel)
            {
                case System.Data.IsolationLevel.ReadUncommitted: Execute("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED"); break;
                case System.Data.IsolationLevel.ReadCommitted: Execute("SET TRANSACTION ISOLATION LEVEL READ COMMITTED"); break;
                case System.Data.IsolationLevel.Serializable: Execute("SET TRANSACTION ISOLATION LEVEL SERIALIZABLE"); break;
                default: Execute("SET TRANSACTION ISOLATION LEVEL REPEATABLE READ"); break;
            }
            Execute("START TRANSACTION");
            // Storing the transaction lets Close roll it back and makes a second BeginTransaction
            // throw.
            return CurrentTransaction = new MySqlTransaction(this);
        }

        /// <inheritdoc/>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        /// <inheritdoc/>
        protected override System.Data.Common.DbCommand CreateDbCommand() => new MySqlCommand { Connection = this };

        /// <summary>
        /// Runs one statement with no parameters through a fresh command; this is how the isolation
        /// level and transaction statements are sent.
        /// </summary>
        internal void Execute(string sql)
        {
            using (var c = new MySqlCommand(sql, this)) c.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks both the state and the handle, so a connection that was opened and then closed is
        /// rejected.
        /// </summary>
        internal void EnsureOpen()
        {
            if (_state != System.Data.ConnectionState.Open || Handle == null)
                throw new InvalidOperationException("Connection is not open.");
        }
    }
}
