/*
 * Runs the storage layer against a live MySQL server named by MIREBEX_TEST_MYSQL: migration, a
 * full sale read back, a copy of local data, server error codes, and the external admin-reset
 * tool. Each test starts from EmptyServer, which drops every table, or from MigratedServer, which
 * then applies the schema. The checks compare what the server stores and returns with what the
 * service layer produced, often through a second Database opened on the same settings. The
 * reset-tool test runs child processes through Run and finds the built tool with ToolPath.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Data.MySql;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Services;
using Xunit;

namespace MireBex.Tests;

/// <summary>The shared server database, in MIREBEX_TEST_MYSQL. Every MySQL test is in this one
/// class, so they run one at a time; each starts by dropping every table of the database.</summary>
public class MySqlTests
{
    /// <summary>
    /// Each read parses the variable afresh, so a test can change its own copy without touching the
    /// others.
    /// </summary>
    static MySqlSettings Settings => MySqlSettings.Parse(Environment.GetEnvironmentVariable("MIREBEX_TEST_MYSQL")
        ?? throw new InvalidOperationException("MIREBEX_TEST_MYSQL is not set."));

    /// <summary>
    /// Drops every table of the target database so a test starts from nothing.
    /// </summary>
    static Database EmptyServer()
    {
        var db = Database.ForMySql(Settings);
        db.Run(cn =>
        {
            // Turning off foreign key checks for this connection lets the tables drop in any
            // order.
            cn.Execute("SET FOREIGN_KEY_CHECKS = 0");
            foreach (var table in cn.Query<string>("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()").AsList())
                cn.Execute($"DROP TABLE `{table}`");
        });
        return db;
    }

    /// <summary>Connects and migrates, as DatabaseConnector.Initialize does.</summary>
    static Database MigratedServer()
    {
        var db = EmptyServer();
        db.Migrate();
        return db;
    }

    [Fact]
    public void MigratesEmptyServerThenFindsNothingPending()
    {
        var db = EmptyServer();
        // Migrate gives null when it succeeds.
        Assert.Null(db.Migrate());
        // AppliedAt is read with each version, so the later comparison also shows that a second
        // run rewrote no rows.
        List<string> Applied() => db.Run(cn => cn.Query<string>("SELECT CONCAT(Version, ' ', AppliedAt) FROM schema_migrations ORDER BY Version").AsList());
        var applied = Applied();
        // Versions run from 1 to SchemaVersion with no gap.
        Assert.Equal(Enumerable.Range(1, db.SchemaVersion), applied.Select(a => int.Parse(a.Split(' ')[0])));
        Assert.Equal(Database.AppVersion, db.DatabaseAppVersion);
        // Code step 3 made the unique order number index on the server.
        Assert.Equal(1L, db.Run(cn => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = 'ux_sales_order' AND NON_UNIQUE = 0")));

        Assert.Null(db.Migrate());
        Assert.Equal(applied, Applied());
    }

    [Fact]
    public void SaleCheckedOutOnServerReadsBackWhole()
    {
        var pos = new PosServices(MigratedServer());
        var admin = pos.Setup.Initialize(new SetupRequest
        {
            Store = new StoreSettings { StoreName = "Shop", TaxRates = { new TaxRate { Name = "VAT", Rate = 7.5m } } },
            AdminPassword = "1234", StoreType = "none"
        });
        var tea = new Product { Name = "Tea", Price = 2.35m, Stock = 10 };
        // The bag is tax exempt, does not track stock and is sold in a fractional quantity (1.5).
        var bag = new Product { Name = "Bag", Price = 0.15m, TaxExempt = true, TrackInventory = false };
        pos.Products.Save(tea);
        pos.Products.Save(bag);
        var cart = new Cart();
        cart.Add(tea, 3);
        cart.Add(bag, 1.5m);
        var payments = new List<PaymentEntry> { new PaymentEntry { Method = "card", Amount = 5, Reference = "T-1" }, new PaymentEntry { Method = "cash", Amount = 10 } };
        var sale = pos.Sales.Checkout(cart, payments, admin, null, "till-1");

        // Reads the sale through a fresh connection, so nothing cached from the checkout can
        // answer.
        var back = new PosServices(Database.ForMySql(Settings)).Sales.Get(sale.Id);
        Assert.Equal(new { sale.OrderNumber, sale.Subtotal, sale.TaxAmount, sale.TotalAmount, sale.PaidAmount, sale.ChangeAmount, sale.TaxIncluded, sale.OperatorName },
            new { back.OrderNumber, back.Subtotal, back.TaxAmount, back.TotalAmount, back.PaidAmount, back.ChangeAmount, back.TaxIncluded, back.OperatorName });
        // CreatedAt only has to match within a millisecond of what the server stores.
        Assert.Equal(sale.CreatedAt, back.CreatedAt, TimeSpan.FromMilliseconds(1));
        Assert.Equal(sale.Items.Select(i => new { i.ProductName, i.Quantity, i.UnitPrice, i.LineTotal, i.TaxAmount, i.TaxExempt, i.LineNo }),
            back.Items.Select(i => new { i.ProductName, i.Quantity, i.UnitPrice, i.LineTotal, i.TaxAmount, i.TaxExempt, i.LineNo }));
        Assert.Equal(sale.Payments.Select(p => new { p.Method, p.Amount, p.Reference }).OrderBy(p => p.Method),
            back.Payments.Select(p => new { p.Method, p.Amount, p.Reference }).OrderBy(p => p.Method));
        var tax = Assert.Single(back.Taxes);
        // The taxable base 7.05 is 3 × 2.35 for the tea; the exempt bag is not in it.
        Assert.Equal(new { Rate = 7.5m, Base = 7.05m }, new { tax.Rate, tax.Base });
        Assert.Equal(sale.TaxAmount, tax.Amount);
        // Stock of the tea fell 10 → 7, while the bag, which tracks no stock, has nothing to
        // check.
        Assert.Equal(7m, pos.Products.Get(tea.Id).Stock);

        // A transaction reads a row alike twice while another connection changes it in between.
        pos.Db.InTransaction((cn, tx) =>
        {
            string Name() => cn.ExecuteScalar<string>("SELECT Name FROM products WHERE Id = @Id", new { tea.Id }, tx);
            var first = Name();
            Database.ForMySql(Settings).Run(other => other.Execute("UPDATE products SET Name = 'Green tea' WHERE Id = @Id", new { tea.Id }));
            // The second read inside the transaction must match the first, though another
            // connection updated the row in between.
            Assert.Equal(first, Name());
        });
    }

    [Fact]
    public void LocalDataCopiesToServerAsTheImportDoes()
    {
        var local = Fixture.NewServices();
        var admin = local.Setup.Initialize(new SetupRequest { Store = new StoreSettings { StoreName = "Shop" }, AdminPassword = "1234" });
        var cart = new Cart();
        // Takes the first seeded product with a price above 0 and sells two of it.
        cart.Add(local.Products.Find(new ProductQuery()).First(p => p.Price > 0), 2);
        local.Sales.Checkout(cart, new List<PaymentEntry> { new PaymentEntry { Method = "cash", Amount = 1000 } }, admin);

        var server = MigratedServer();
        // Two passes, with AccountTables in the fourth argument the first time and the fifth the
        // second, as the import runs them.
        DataTransfer.Copy(local.Db, server, null, DataTransfer.AccountTables, null);
        DataTransfer.Copy(local.Db, server, null, null, DataTransfer.AccountTables);

        // SQLite's own tables and schema_migrations and db_info are left out of the row-count
        // comparison.
        var tables = local.Db.Run(cn => cn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' AND name NOT IN ('schema_migrations', 'db_info')").AsList());
        Assert.Contains("sale_items", tables);
        foreach (var table in tables)
            Assert.Equal((table, local.Db.Run(cn => cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM \"{table}\""))),
                (table, server.Run(cn => cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM `{table}`"))));
        // Setup without AdminUsername made the user "admin", and it signs in against the server
        // copy.
        Assert.NotNull(new PosServices(server).Users.Authenticate("admin", "1234"));
        // A second import finds the server no longer empty.
        Assert.Throws<DataTransferException>(() => DataTransfer.Copy(local.Db, server, null, DataTransfer.AccountTables, null));
    }

    [Fact]
    public void WrongPasswordAndUnknownDatabaseGiveServerErrors()
    {
        var wrong = Settings;
        wrong.Password += "-wrong";
        // MySQL error 1045 is access denied.
        Assert.Equal(1045, Assert.Throws<MySqlException>(() => Database.ForMySql(wrong).Migrate()).Number);
        // '_' in the granted name matches any one character, so the server says unknown, not denied.
        var unknown = Settings;
        // The name changes only where it has '_', and 1049 is the unknown-database error.
        unknown.Database = unknown.Database.Replace('_', 'X');
        Assert.Equal(1049, Assert.Throws<MySqlException>(() => Database.ForMySql(unknown).Migrate()).Number);
    }

    [Fact]
    public void ResetToolRenamesAdministratorToAdmin1234()
    {
        var pos = new PosServices(MigratedServer());
        pos.Setup.Initialize(new SetupRequest { Store = new StoreSettings { StoreName = "Shop" }, AdminUsername = "boss", AdminPassword = "boss-pass", StoreType = "none" });
        // An existing cashier named "admin" is in the way of the rename.
        pos.Users.Save(new User { Username = "admin", Role = UserRole.Cashier }, "cashier1");

        // The app keeps the password in mysql.json protected for the Windows user; mono protects
        // it the same way for the tool, run by the same user, to read back.
        var s = Settings;
        // Protects the password for the current user with the same entropy string, through the
        // csharp shell, so the tool can unprotect it.
        var (_, protectedPassword) = Run("csharp", null, "-r:System.Security", "-e",
            $"print(Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(\"{s.Password}\"), " +
            "System.Text.Encoding.UTF8.GetBytes(\"ElmeRen MySQL password\"), System.Security.Cryptography.DataProtectionScope.CurrentUser)))");
        var folder = Fixture.NewFolder();
        File.WriteAllText(Path.Combine(folder, "mysql.json"),
            $"{{\"Host\":\"{s.Host}\",\"Port\":{s.Port},\"Database\":\"{s.Database}\",\"User\":\"{s.User}\",\"PasswordProtected\":\"{protectedPassword.Trim()}\",\"Ssl\":\"{s.Ssl}\"}}");

        // Answering "no" makes the tool exit with 1 and leave the admin as "boss".
        Assert.Equal(1, Run("mono", "no\n", ToolPath(), folder).Exit);
        Assert.Equal("boss", pos.Users.GetAll().Single(u => u.Role == UserRole.Admin).Username);

        var (exit, output) = Run("mono", "yes\n", ToolPath(), folder);
        Assert.True(exit == 0, output);
        // After "yes" the admin is "admin" with password 1234, and the cashier who held that name
        // is now "admin_old".
        Assert.Contains("'boss' has been renamed to 'admin'", output);
        Assert.Equal(UserRole.Admin, pos.Users.Authenticate("admin", "1234")?.Role);
        Assert.NotNull(pos.Users.Authenticate("admin_old", "cashier1"));
    }

    /// <summary>
    /// Runs a program to completion and gives its exit code and standard output; a null input sends
    /// nothing.
    /// </summary>
    static (int Exit, string Output) Run(string program, string input, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true };
        // ArgumentList passes each argument as one, spaces and quotes included, so the -e script
        // arrives whole.
        foreach (var a in args) info.ArgumentList.Add(a);
        using var process = Process.Start(info);
        process.StandardInput.Write(input ?? "");
        // Closing stdin gives the child end of input after the answer.
        process.StandardInput.Close();
        // Reading all output before waiting keeps a full pipe from blocking the child.
        var output = process.StandardOutput.ReadToEnd();
        // Fails the test if the child is still running after 60 seconds.
        Assert.True(process.WaitForExit(60000), program + " did not finish");
        return (process.ExitCode, output);
    }

    /// <summary>The reset tool the test build made: beside the sources, or under an artifacts folder.</summary>
    static string ToolPath()
    {
        const string exe = "MireBex.ResetAdmin.exe";
        var config = typeof(MySqlTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
        // Walks up from the test binaries, trying at each folder the project bin layout and the
        // artifacts layout with a lowercased configuration name.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            foreach (var path in new[] { Path.Combine(dir.FullName, "MireBex.ResetAdmin", "bin", config, "net48", exe),
                         Path.Combine(dir.FullName, "bin", "MireBex.ResetAdmin", config.ToLowerInvariant(), exe) })
                if (File.Exists(path)) return path;
        // Reached only when no folder up to the root holds the tool.
        throw new FileNotFoundException(exe);
    }
}
