using System;
using System.IO;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services;

/// <summary>Cihaz başına ayarlar; veritabanından bağımsız bir JSON dosyasında durur.</summary>
public class DeviceSettingsStore
{
    private readonly string _path;

    public DeviceSettingsStore(string path)
    {
        _path = path;
        Current = Load();
    }

    public DeviceSettings Current { get; private set; }

    /// <summary>
    /// Yüklemeden önce ayar dosyası yoksa true. <see cref="Load"/> dosyayı kendisi yazabildiği
    /// için bu bayrak en başta belirlenir.
    /// </summary>
    public bool IsFirstRun { get; private set; }

    private DeviceSettings Load()
    {
        DeviceSettings s = null;
        // Captured before Load may create the file itself.
        IsFirstRun = !File.Exists(_path);
        try
        {
            if (File.Exists(_path))
                s = Json.Deserialize<DeviceSettings>(File.ReadAllText(_path));
        }
        // An existing file that cannot be read stops the load, so it is never saved over with defaults.
        catch (Exception e) { throw new IOException(_path + ": " + e.Message, e); }
        s = s ?? new DeviceSettings();

        // Terminal kimliği ilk kurulumda üretilir ve cihazla birlikte kalır.
        if (s.TerminalId.IsBlank())
        {
            s.TerminalId = Ids.New();
            if (s.TerminalName.IsBlank())
                s.TerminalName = Environment.MachineName;
            // A failed write leaves an in-memory id, so a new one is generated on the next start.
            try { Save(s); } catch (Exception) { /* kalıcılaşmasa da bellekteki kimlik kullanılsın */ }
        }
        return s;
    }

    public void Save(DeviceSettings settings = null)
    {
        if (settings != null)
            Current = settings;
        // Creates the folder on first save; existing folders are left alone.
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, Json.Serialize(Current));
    }
}
