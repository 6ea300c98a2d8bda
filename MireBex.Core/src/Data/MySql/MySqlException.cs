using System;

namespace MireBex.Core.Data.MySql
{
    /// <summary>A MySQL failure. <see cref="Number"/> is the server's error number, 0 when the server could not be reached.</summary>
    public sealed class MySqlException : System.Data.Common.DbException
    {
        public MySqlException(string message, int number, Exception inner = null) : base(message, inner)
        {
            Number = number;
        }

        /// <summary>1045 access denied, 1044 no rights, 1049 unknown database, 1062 duplicate key, ...; 0 for connection failures.</summary>
        public int Number { get; }
    }
}
