using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MireBex.Core.Printing;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// A byte pipe to a device: serial port, TCP socket or a receipt printer's connection.
	/// </summary>
	public interface IDeviceLink : IDisposable
	{
		string Description	{get;}
		bool IsOpen			{get;}
		event Action<byte[]> Received;
		void Open();
		void Close();
		void Write(byte[] data);
	}

	public interface IDevice : IDisposable
	{
		DeviceSetup Setup	{get;}
		string Name			{get;}
		DeviceStatus Status	{get;}
		string StatusText	{get;}
		event EventHandler StatusChanged;
		void Start();
	}

	public interface IScale : IDevice
	{
		WeightReading Last	{get;}
		bool CanTare		{get;}
		bool CanZero		{get;}
		void Tare();
		void Zero();
		event EventHandler<WeightReading> WeightChanged;
	}

	public interface ICashDrawer : IDevice
	{
		void Open();
	}

	public interface ICustomerDisplay : IDevice
	{
		void Show(CustomerDisplayState state);
	}

	public interface IReceiptPrinter : IDevice
	{
		int Columns				{get;}
		TextMeasure Measure		{get;}
		bool AutoPrint			{get;}
		int Copies				{get;}
		bool OpenDrawerOnCash	{get;}
		/// <summary>False when OpenDrawer and SendRaw cannot work on this printer.</summary>
		bool CanSendRaw			{get;}
		void Print(ReceiptDocument receipt);
		void OpenDrawer();
		void SendRaw(byte[] data);
	}

	/// <summary>
	/// Offered by drivers whose settings need the device itself: lookups ("lookup" fields) and
	/// pairing ("pair" fields).
	/// </summary>
	public interface IDeviceSetupActions
	{
		Task<IReadOnlyList<DeviceOption>> LookupAsync(string lookup, CancellationToken cancel);
		Task<DevicePairing> StartPairingAsync(string name, CancellationToken cancel);
		Task<DevicePairing> CheckPairingAsync(string id, CancellationToken cancel);
	}

	public class DeviceOption
	{
		public string Value	{get;set;}
		public string Label	{get;set;}
	}

	public class DevicePairing
	{
		public string Id	{get;set;}
		public string Code	{get;set;}
		public string Value	{get;set;}
		public bool Paired	{get;set;}
		public bool Expired	{get;set;}
	}

	public enum DeviceStatus
	{
		NotStarted,
		Connecting,
		Online,
		NotConnected,
		Error,
		Stopped,
	}

	public enum DisplayMode
	{
		Idle,
		Cart,
		Due,
		Change,
		Closed,
		Item = Cart,
		ActiveSale = Cart,
		Sale = Cart,
		Line = Cart,
		Paying = Due,
	}

	/// <summary>
	/// Where drivers write their log lines; the host sets both hooks. They do nothing until then.
	/// </summary>
	public static class DeviceLog
	{
		public static Action<string> Info				{get;set;} = s => { };
		public static Action<string, Exception> Error	{get;set;} = (s, e) => { };
	}

	public class WeightReading
	{
		public decimal Value		{get;set;}
		public decimal Kilograms	{get;set;}
		public string Unit			{get;set;}
		public bool Stable			{get;set;}
		public DateTime Time		{get;set;}
		public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Unit + (Stable ? "" : " ~");
	}

	/// <summary>
	/// What the customer sees: the mode, the last line touched and the totals.
	/// </summary>
	public class CustomerDisplayState
	{
		public DisplayMode Mode				{get;set;}
		public string LastItemName			{get;set;}
		public decimal LastItemQuantity		{get;set;}
		public decimal LastItemAmount		{get;set;}
		public decimal ItemCount			{get;set;}
		public decimal Subtotal				{get;set;}
		public decimal Discount				{get;set;}
		public decimal OrderDiscount		{get;set;}
		public decimal Tax					{get;set;}
		public decimal Total				{get;set;}
		public decimal Paid					{get;set;}
		public decimal Change				{get;set;}
		public List<DisplayLine> Lines		{get;set;} = new List<DisplayLine>();
		public IReadOnlyList<KeyValuePair<string, decimal>> Promotions	{get;set;} = new List<KeyValuePair<string, decimal>>();
		public static CustomerDisplayState Idle() => new CustomerDisplayState {Mode = DisplayMode.Idle};
	}

	public class DisplayLine
	{
		public string Name			{get;set;}
		public string Unit			{get;set;}
		public string Promotion		{get;set;}
		public decimal Quantity		{get;set;}
		public decimal UnitPrice	{get;set;}
		public decimal Amount		{get;set;}
		public bool IsWeighed		{get;set;}
	}
}
