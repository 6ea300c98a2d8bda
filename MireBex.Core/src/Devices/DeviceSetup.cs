using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// What a driver is started with: the role, the profile and the setting values.
	/// </summary>
	public class DeviceSetup
	{
		readonly Dictionary<string, string>	_values;

		public DeviceSetup(string role, DeviceProfile profile, IDictionary<string, string> values)
		{
			Role	= role;
			Profile	= profile;
			Name	= profile.Name ?? profile.Id;
			_values	= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var pair in values ?? new Dictionary<string, string>())
				_values[pair.Key] = pair.Value;
			// Any change of the profile or of a value gives another signature.
			Signature = role + "\n" + Json.Serialize(profile) + "\n"
					+ string.Join("\n", _values.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value));
		}
		public DeviceProfile Profile	{get;}
		public string Role				{get;}
		public string Name				{get;}
		public string Signature			{get;}

		/// <summary>Null when the value is missing or blank.</summary>
		public string Get(string key)
		{
			string value;
			return _values.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
		}
		public int Int(string key, int fallback)
		{
			int value;
			return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}
		public bool Bool(string key, bool fallback)
		{
			bool value;
			return bool.TryParse(Get(key), out value) ? value : fallback;
		}
	}
}
