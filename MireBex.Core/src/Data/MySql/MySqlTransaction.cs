/*
 * Ends a transaction started by MySqlConnection with a single COMMIT or ROLLBACK. Disposing it
 * before either has run, while the connection is open, rolls it back.
 */
using System;

namespace MireBex.Core.Data.MySql
{
    /// <summary>A MySQL transaction, driven with explicit <c>START TRANSACTION</c> / <c>COMMIT</c> / <c>ROLLBACK</c>.</summary>
    public sealed class MySqlTransaction : System.Data.Common.DbTransaction
    {
        /// <summary>
        /// Set to null once the transaction has ended, which marks it finished.
        /// </summary>
        MySqlConnection _connection;

        internal MySqlTransaction(MySqlConnection connection) { _connection = connection; }

        /// <inheritdoc/>
        protected override System.Data.Common.DbConnection DbConnection { get { return _connection; } }

        /// <inheritdoc/>
        public override System.Data.IsolationLevel IsolationLevel { get { return System.Data.IsolationLevel.RepeatableRead; } }

        /// <inheritdoc/>
        public override void Commit() => End("COMMIT");

        /// <inheritdoc/>
        public override void Rollback() => End("ROLLBACK");

        void End(string sql)
        {
            if (_connection == null) throw new InvalidOperationException("Transaction already completed.");
            var conn = _connection;
            // Both references are cleared before the SQL runs. If COMMIT or ROLLBACK throws, the
            // transaction still counts as ended, a second call throws, and the connection can
            // start a new one.
            _connection = null;
            conn.CurrentTransaction = null;
            conn.Execute(sql);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing && _connection != null && _connection.State == System.Data.ConnectionState.Open) Rollback();
            base.Dispose(disposing);
        }
    }
}
