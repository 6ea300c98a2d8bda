#nullable disable

namespace MireBex.Core.Data.Sqlite
{
    /// <summary>A named value for a <see cref="SqliteCommand"/>; binding reads only the name and the value.</summary>
    public sealed class SqliteParameter : DbValueParameter { }

    /// <summary>The parameters of a <see cref="SqliteCommand"/>; names match without a leading @, :, $ and without case.</summary>
    public sealed class SqliteParameterCollection : DbParameterList<SqliteParameter>
    {
        public SqliteParameterCollection() : base('@', ':', '$') { }
    }
}
