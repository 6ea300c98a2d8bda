/*
 * For each role, holds the chosen profile name and one settings dictionary per profile, so values
 * survive switching between profiles. Role and Normalize replace null collections that loaded data
 * can contain. Clone makes a deep copy by a JSON round trip.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MireBex.Core.Devices
{
	[DataContract]
	public class PeripheralConfig
	{
		[DataMember(Name = "roles", Order = 1)]
		public Dictionary<string, RoleConfig>	Roles {get;set;} = new Dictionary<string, RoleConfig>();
		/// <summary>
		/// Asking for a role that doesn't exist adds an empty entry to Roles, and that entry is
		/// saved with the config.
		/// </summary>
		public RoleConfig Role(string role)
		{
			if (Roles == null)
				Roles = new Dictionary<string, RoleConfig>();
			RoleConfig ret;
			if (!Roles.TryGetValue(role, out ret) || ret == null)
				Roles[role] = ret = new RoleConfig();
			if (ret.Settings == null)
				ret.Settings = new Dictionary<string, Dictionary<string, string>>();
			return ret;
		}
		public PeripheralConfig Clone()
		{
			// Only DataMember data survives the round trip.
			return Json.Deserialize<PeripheralConfig>(Json.Serialize(this)).Normalize();
		}
		public PeripheralConfig Normalize()
		{
			if (Roles == null)
				Roles = new Dictionary<string, RoleConfig>();
			// Null role entries stay null here; Role replaces them when that role is accessed.
			foreach (var r in Roles.Values)
				if (r != null && r.Settings == null)
					r.Settings = new Dictionary<string, Dictionary<string, string>>();
			return this;
		}
	}
	[DataContract]
	public class RoleConfig
	{
		// null = この役割は使わない
		[DataMember(Name = "profile", Order = 1, EmitDefaultValue = false)]
		public	string								Profile		{get;set;}
		[DataMember(Name = "settings", Order = 2)]
		public	Dictionary<string, Dictionary<string, string>> Settings	{get;set;} = new Dictionary<string, Dictionary<string, string>>();
		/// <summary>
		/// A whitespace-only profile counts as disabled.
		/// </summary>
		public bool IsEnabled => !string.IsNullOrWhiteSpace(Profile);
		/// <summary>
		/// For a missing profile it returns a new dictionary that is not stored, so writes to it
		/// are lost.
		/// </summary>
		public Dictionary<string, string> ValuesOf(string profile)
		{
			Dictionary<string, string> ret;
			return profile != null && Settings != null
					&& Settings.TryGetValue(profile, out ret) && ret != null ? ret : new Dictionary<string, string>();
		}
	}
}
