namespace MireBex.Core.Data
{
    /// <summary>The database engine behind a <see cref="Database"/>; the member name is the migration folder.</summary>
    public enum DbProvider
    {
        Sqlite,
        MySql
    }
}
