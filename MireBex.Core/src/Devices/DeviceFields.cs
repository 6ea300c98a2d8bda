using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// One setting of a driver, shown as one row of the settings form. Type is text, number,
	/// bool, select (Options), secret, lookup (values from Lookup) or pair.
	/// </summary>
	[DataContract]
	public class SettingField
	{
		[DataMember(Name = "key", Order = 1)]
		public string Key		{get;set;}
		[DataMember(Name = "type", Order = 2)]
		public string Type		{get;set;}
		[DataMember(Name = "label", Order = 3, EmitDefaultValue = false)]
		public Dictionary<string, string>	Label	{get;set;}
		[DataMember(Name = "hint", Order = 4, EmitDefaultValue = false)]
		public Dictionary<string, string>	Hint	{get;set;}
		[DataMember(Name = "default", Order = 5, EmitDefaultValue = false)]
		public string Default	{get;set;}
		[DataMember(Name = "options", Order = 6, EmitDefaultValue = false)]
		public List<SettingOption>	Options	{get;set;}
		[DataMember(Name = "lookup", Order = 7, EmitDefaultValue = false)]
		public string Lookup	{get;set;}
	}
	[DataContract]
	public class SettingOption
	{
		[DataMember(Name = "value", Order = 1)]
		public string Value		{get;set;}
		[DataMember(Name = "label", Order = 2, EmitDefaultValue = false)]
		public Dictionary<string, string>	Label	{get;set;}
	}

	public static class DeviceFields
	{
		static readonly string[] Types = {"text", "number", "bool", "select", "secret", "lookup", "pair"};
		static readonly string[] LinkKinds = {"serial", "tcp", "printer"};

		/// <summary>Null when the profile's fields and links are usable, otherwise why not.</summary>
		public static string Validate(DeviceProfile profile)
		{
			foreach (var link in profile.AllLinks)
				if (!LinkKinds.Contains(link))
					return "Unknown link \"" + link + "\" (serial, tcp or printer)";
			var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var f in profile.Fields ?? new List<SettingField>()) {
				if (string.IsNullOrWhiteSpace(f?.Key))
					return "A field has no \"key\"";
				if (!keys.Add(f.Key))
					return "Field \"" + f.Key + "\" appears twice";
				if (!Types.Contains(f.Type))
					return "Field \"" + f.Key + "\": \"type\" must be one of " + string.Join(", ", Types);
				if (f.Type == "select" && (f.Options == null || f.Options.Count == 0))
					return "Field \"" + f.Key + "\": a select needs \"options\"";
				if (f.Type == "lookup" && string.IsNullOrWhiteSpace(f.Lookup))
					return "Field \"" + f.Key + "\": a lookup needs \"lookup\"";
			}
			return null;
		}

		/// <summary>
		/// The profile's own fields after the fields its links need: the link choice when there
		/// are several, the serial port settings (defaults from "serial") and host and port for TCP.
		/// </summary>
		public static List<SettingField> For(DeviceProfile profile)
		{
			var own = profile.Fields ?? new List<SettingField>();
			var ret = new List<SettingField>();
			void Add(string key, string type, string label, string value, params string[] options)
			{
				if (own.Any(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)))
					return;
				ret.Add(new SettingField {
					Key = key, Type = type, Label = new Dictionary<string, string> {{"en", label}}, Default = value,
					Options = options.Length == 0 ? null : options.Select(o => new SettingOption {Value = o}).ToList(),
					Lookup = key == "port" ? "serialPorts" : null,
				});
			}
			var links = profile.AllLinks;
			if (links.Count > 1)
				Add("link", "select", "Connection", links[0], links.ToArray());
			if (links.Contains("serial")) {
				var serial = profile.Serial ?? new SerialDefaults();
				Add("port", "lookup", "Serial port", null);
				Add("baud", "select", "Baud rate", (serial.Baud > 0 ? serial.Baud : 9600).ToString(CultureInfo.InvariantCulture),
						"1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200");
				Add("dataBits", "select", "Data bits", (serial.DataBits > 0 ? serial.DataBits : 8).ToString(CultureInfo.InvariantCulture), "7", "8");
				Add("parity", "select", "Parity", serial.Parity ?? "None", "None", "Even", "Odd", "Mark", "Space");
				Add("stopBits", "select", "Stop bits", SerialLink.ParseStopBits(serial.StopBits) == System.IO.Ports.StopBits.Two ? "2"
						: SerialLink.ParseStopBits(serial.StopBits) == System.IO.Ports.StopBits.OnePointFive ? "1.5" : "1", "1", "1.5", "2");
			}
			if (links.Contains("tcp")) {
				Add("host", "text", "Host or IP address", null);
				Add("tcpPort", "number", "TCP port", null);
			}
			ret.AddRange(own);
			return ret;
		}

		/// <summary>The setup of a role with this profile; values missing from the saved ones take the field defaults.</summary>
		public static DeviceSetup Setup(string role, DeviceProfile profile, IDictionary<string, string> values = null)
		{
			return new DeviceSetup(role, profile, SettingFields.Merge(For(profile), values));
		}
	}

	public static class SettingFields
	{
		/// <summary>
		/// The text for a language: the exact culture ("fr-FR"), then its neutral one ("fr"), then
		/// English, then the first text there is; fallback when there are none.
		/// </summary>
		public static string Text(Dictionary<string, string> texts, string language, string fallback = null)
		{
			if (texts == null || texts.Count == 0)
				return fallback;
			string Find(string key) => key == null ? null : texts.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
			var neutral = language?.Split('-')[0];
			return Find(language) ?? Find(neutral) ?? Find("en") ?? texts.Values.First();
		}

		/// <summary>A copy of the values with every missing field set to its default.</summary>
		public static Dictionary<string, string> Merge(List<SettingField> fields, IDictionary<string, string> values)
		{
			var ret = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
			foreach (var f in fields ?? new List<SettingField>())
				if (f.Default != null && !ret.ContainsKey(f.Key))
					ret[f.Key] = f.Default;
			return ret;
		}
	}
}
