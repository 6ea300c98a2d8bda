/*
 * Keeps the peripheral config in memory, loaded from Path once at construction. Use swaps the
 * in-memory config without writing it. Save writes the file first and then makes the saved config
 * current.
 */
using System;
using System.IO;
using System.Text;

namespace MireBex.Core.Devices
{
	public class PeripheralStore
	{
		public const string FileName = "peripherals.json";
		public PeripheralStore(string path)
		{
			Path = path;
			Current = Load();
		}
		public string Path	{get;}
		public PeripheralConfig Current	{get; private set;}
		private PeripheralConfig Load()
		{
			try {
				if (File.Exists(Path))
					return (Json.Deserialize<PeripheralConfig>(File.ReadAllText(Path, Encoding.UTF8)) ?? new PeripheralConfig()).Normalize();
			} catch (Exception) {
			}
			return new PeripheralConfig();
		}

		public void Use(PeripheralConfig config)
		{
			Current = (config ?? new PeripheralConfig()).Normalize();
		}
		public void Save(PeripheralConfig config)
		{
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
			var temp = Path + ".tmp";
			// Writing to a temporary file and then replacing the old one leaves the old file whole
			// if writing fails. The text is UTF-8 without a BOM.
			File.WriteAllText(temp, ProfileCatalog.Indent(Json.Serialize(config)), new UTF8Encoding(false));
			if (File.Exists(Path))
				File.Replace(temp, Path, null);
			else
				File.Move(temp, Path);
			// Unlike Use, the config is stored as given, without Normalize.
			Current = config;
		}
	}
}
