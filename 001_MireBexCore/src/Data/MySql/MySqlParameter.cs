using System;
using System.Data;
using System.Data.Common;

namespace MireBex.Core.Data.MySql
{
    /// <summary>A named value for a <see cref="MySqlCommand"/>; binding reads only the name and the value.</summary>
    public sealed class MySqlParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override byte Precision { get; set; }
        public override byte Scale { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    /// <summary>The parameters of a <see cref="MySqlCommand"/>; names match without a leading @, ?, : and without case.</summary>
    public sealed class MySqlParameterCollection : DbParameterList<MySqlParameter>
    {
        public MySqlParameterCollection() : base('@', '?', ':') { }
    }
}
