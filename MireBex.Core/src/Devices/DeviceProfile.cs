/*
 * Describes a peripheral as a data contract: identity, driver, display text and links, setting
 * fields, serial defaults, and the protocol pieces that the generic drivers read. GenericScale
 * uses Frame, Parse, Poll, Tare and Zero. GenericLineDisplay uses Cols, Rows and Commands, and
 * GenericDrawer uses the "open" command. The nested spec classes are serialized together with the
 * profile. Source is kept only in memory and decides IsBuiltIn.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// Only members marked DataMember are read or written; Order fixes their position in the
	/// output.
	/// </summary>
	[DataContract]
	public class DeviceProfile
	{
		[DataMember(Name = "id", Order = 1)]
		public string Id				{get;set;}
		[DataMember(Name = "role", Order = 2)]
		public string Role				{get;set;}
		[DataMember(Name = "name", Order = 3)]
		public string Name				{get;set;}
		[DataMember(Name = "driver", Order = 4)]
		public string Driver			{get;set;}
		/// <summary>
		/// With EmitDefaultValue false, a null collection or a zero number is left out of the
		/// written JSON rather than written as null or 0.
		/// </summary>
		[DataMember(Name = "description", Order = 5, EmitDefaultValue = false)]
		public Dictionary<string, string>	Description	{get;set;}
		[DataMember(Name = "links", Order = 6, EmitDefaultValue = false)]
		public List<string>		Links	{get;set;}
		[DataMember(Name = "fields", Order = 7, EmitDefaultValue = false)]
		public List<SettingField>	Fields	{get;set;}
		[DataMember(Name = "serial", Order = 8, EmitDefaultValue = false)]
		public SerialDefaults	Serial	{get;set;}

		[DataMember(Name = "names", Order = 9, EmitDefaultValue = false)]
		public Dictionary<string, string>	Names		{get;set;}
		[DataMember(Name = "frame", Order = 10, EmitDefaultValue = false)]
		public FrameSpec	Frame	{get;set;}
		[DataMember(Name = "poll", Order = 11, EmitDefaultValue = false)]
		public PollSpec		Poll	{get;set;}
		[DataMember(Name = "tare", Order = 12, EmitDefaultValue = false)]
		public string		Tare	{get;set;}
		[DataMember(Name = "zero", Order = 13, EmitDefaultValue = false)]
		public string		Zero	{get;set;}
		[DataMember(Name = "parse", Order = 14, EmitDefaultValue = false)]
		public ParseSpec	Parse	{get;set;}
		/// <summary>
		/// Zero means unset: GenericLineDisplay then falls back to 20 columns and 2 rows.
		/// </summary>
		[DataMember(Name = "cols", Order = 20, EmitDefaultValue = false)]
		public int			Cols	{get;set;}
		[DataMember(Name = "rows", Order = 21, EmitDefaultValue = false)]
		public int			Rows	{get;set;}
		[DataMember(Name = "commands", Order = 30, EmitDefaultValue = false)]
		public Dictionary<string, string>	Commands {get;set;}
		[DataMember(Name = "samples", Order = 40, EmitDefaultValue = false)]
		public List<ProfileSample>	Samples {get;set;}
		/// <summary>
		/// Source has no DataMember, so it never comes from or goes to JSON. A null Source is what
		/// makes IsBuiltIn true.
		/// </summary>
		public string	Source	{get;set;}
		public bool	IsBuiltIn => Source == null;
		/// <summary>
		/// Returns null when Commands is null, the key is absent, or the value is blank, so "open"
		/// set to "  " counts as no command. Callers test for null, not for empty.
		/// </summary>
		public string Command(string name) => Commands != null && Commands.TryGetValue(name, out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
		/// <summary>
		/// Returns a new empty list when Links is null; adding to that list does not set Links.
		/// </summary>
		public IList<string> AllLinks => Links ?? new List<string>();
		public override string ToString() => Name ?? Id;
	}
	[DataContract]
	public class SerialDefaults
	{
		[DataMember(Name = "baud", Order = 1, EmitDefaultValue = false)]
		public int Baud {get;set;}
		[DataMember(Name = "dataBits", Order = 2, EmitDefaultValue = false)]
		public int DataBits {get; set;}
		[DataMember(Name = "parity", Order = 3, EmitDefaultValue = false)]
		public string Parity {get; set;}
		[DataMember(Name = "stopBits", Order = 4, EmitDefaultValue = false)]
		public string StopBits {get; set;}
	}

	[DataContract]
	public class FrameSpec
	{
		[DataMember(Name = "start", Order = 1, EmitDefaultValue = false)]
		public string	Start	{get;set;}
		[DataMember(Name = "end", Order = 2, EmitDefaultValue = false)]
		public string	End		{get;set;}
		/// <summary>
		/// A fixed frame length, which Framer uses only when no end marker is given.
		/// </summary>
		[DataMember(Name = "length", Order = 3, EmitDefaultValue = false)]
		public int		Length	{get;set;}
	}
	[DataContract]
	public class PollSpec
	{
		/// <summary>
		/// Command has no EmitDefaultValue=false, so it is written even when null.
		/// </summary>
		[DataMember(Name = "command", Order = 1)]
		public string	Command		{get;set;}
		[DataMember(Name = "intervalMs", Order = 2, EmitDefaultValue = false)]
		public int		IntervalMs	{get;set;}
	}
	[DataContract]
	public class ParseSpec
	{
		[DataMember(Name = "pattern", Order = 1)]
		public string Pattern {get;set;}
		[DataMember(Name = "stableWhen", Order = 2, EmitDefaultValue = false)]
		public Dictionary<string, string>	StableWhen	{get;set;}
		[DataMember(Name = "impliedDecimals", Order = 3, EmitDefaultValue = false)]
		public int		ImpliedDecimals	{get;set;}
		[DataMember(Name = "unit", Order = 4, EmitDefaultValue = false)]
		public string		Unit	{get;set;}
	}
	[DataContract]
	public class ProfileSample
	{
		[DataMember(Name = "frame", Order = 1)]
		public string Frame	{get;set;}
		[DataMember(Name = "weight", Order = 2, EmitDefaultValue = false)]
		public decimal Weight {get;set;}
		[DataMember(Name = "unit", Order = 3, EmitDefaultValue = false)]
		public string Unit {get;set;}
		/// <summary>
		/// Stable is always written, even when false, unlike Ignored.
		/// </summary>
		[DataMember(Name = "stable", Order = 4)]
		public bool Stable {get;set;}
		[DataMember(Name = "ignored", Order = 5, EmitDefaultValue = false)]
		public bool Ignored {get;set;}
	}
}
