using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using MireBex.Core.Data;
using MireBex.Core.Services;

namespace MireBex.Tests;

/// <summary>Shared set-up: the code pages the receipt encoders use, and fresh local databases.</summary>
public static class Fixture
{
    [ModuleInitializer]
    internal static void Init() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>A new local database file with every migration applied, as the app creates it.</summary>
    public static Database NewDatabase()
    {
        var path = TempPath(".db");
        Database.CreateFile(path);
        return Database.ForSqliteFile(path);
    }

    public static PosServices NewServices() => new PosServices(NewDatabase());

    /// <summary>A new, unused path in the temporary folder.</summary>
    public static string TempPath(string suffix = "") => Path.Combine(Path.GetTempPath(), "mirebex-" + Guid.NewGuid().ToString("N") + suffix);

    public static string NewFolder() => Directory.CreateDirectory(TempPath()).FullName;
}
