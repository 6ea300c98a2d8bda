
namespace MireBex.Core.Data.MySql
{
    /// <summary>A named value for a <see cref="MySqlCommand"/>; binding reads only the name and the value.</summary>
    public sealed class MySqlParameter : DbValueParameter { }

    /// <summary>The parameters of a <see cref="MySqlCommand"/>; names match without a leading @, ?, : and without case.</summary>
    public sealed class MySqlParameterCollection : DbParameterList<MySqlParameter>
    {
        public MySqlParameterCollection() : base('@', '?', ':') { }
    }
}
