/*
 * Checks that a fresh SQLite file records schema versions 1 through SchemaVersion and keeps a
 * saved category readable from a second Database on the same file.
 */
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Services;
using Xunit;

namespace MireBex.Tests;

public class DatabaseTests
{
    [Fact]
    public void CreatedFileHasEveryMigrationAndServesRows()
    {
        var db = Fixture.NewDatabase();
        // Running Migrate again on a file that is already migrated returns null.
        Assert.Null(db.Migrate(System.IO.Path.GetTempPath()));
        var applied = db.Run(cn => cn.Query<int>("SELECT Version FROM schema_migrations").ToList());
        Assert.Equal(Enumerable.Range(1, db.SchemaVersion), applied.OrderBy(v => v));

        var categories = new CategoryService(db);
        categories.Save(new Category { Name = " Drinks " });
        Assert.Equal("Drinks", Assert.Single(new CategoryService(Database.ForSqliteFile(db.FilePath)).GetAll()).Name);
    }
}
