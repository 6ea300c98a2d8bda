using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Payments;

namespace MireBex.Core.Devices
{
	public class DriverInfo
	{
		public string Id	{get;set;}
		public string Role	{get;set;}
		public Func<DeviceSetup, IDevice> Create	{get;set;}
	}

	public static class DeviceRoles
	{
		/// <summary>In the order devices are opened: the receipt printer comes before a drawer wired to it.</summary>
		public static IEnumerable<string> All {get;} = new[] {"receiptPrinter", "cashDrawer", "scale", "lineDisplay", "screen", "cardTerminal"};
	}

	/// <summary>
	/// Makes devices from setups: the profile's driver picks the class, the setup's "link"
	/// (else the profile's first link) picks the connection.
	/// </summary>
	public class DeviceFactory
	{
		readonly Func<IReceiptPrinter>	_receiptPrinter;
		readonly Dictionary<string, DriverInfo>	_drivers = new Dictionary<string, DriverInfo>();

		public DeviceFactory(ProfileCatalog catalog, DisplayText displayText, Func<IReceiptPrinter> receiptPrinter)
		{
			DisplayText		= displayText ?? new DisplayText();
			_receiptPrinter	= receiptPrinter;
			Register(new DriverInfo {Id = "scale.generic", Role = "scale", Create = s => new GenericScale(s, Link(s))});
			Register(new DriverInfo {Id = "display.generic", Role = "lineDisplay", Create = s => new GenericLineDisplay(s, Link(s), DisplayText)});
			Register(new DriverInfo {Id = "drawer.generic", Role = "cashDrawer", Create = s => new GenericDrawer(s, Link(s))});
			Register(new DriverInfo {Id = "printer.raw", Role = "receiptPrinter", Create = s => new RawReceiptPrinter(s, Link(s))});
			Register(new DriverInfo {Id = CardTerminalStandIn.DriverId, Role = "cardTerminal", Create = s => new CardTerminalStandIn(s)});
		}
		public DisplayText DisplayText	{get;}

		/// <summary>A driver registered again under the same id replaces the earlier one.</summary>
		public void Register(DriverInfo driver)
		{
			_drivers[driver.Id] = driver;
		}
		public bool Supports(DeviceProfile profile)
		{
			DriverInfo driver;
			return profile?.Driver != null && _drivers.TryGetValue(profile.Driver, out driver)
					&& string.Equals(driver.Role, profile.Role, StringComparison.OrdinalIgnoreCase);
		}
		public IDevice Create(DeviceSetup setup)
		{
			DriverInfo driver;
			if (setup.Profile.Driver == null || !_drivers.TryGetValue(setup.Profile.Driver, out driver))
				throw new InvalidOperationException("Unknown driver \"" + setup.Profile.Driver + "\"");
			return driver.Create(setup);
		}

		private IDeviceLink Link(DeviceSetup setup)
		{
			var kind = setup.Get("link") ?? setup.Profile.AllLinks.FirstOrDefault();
			switch (kind) {
			case "serial":
				var serial = setup.Profile.Serial ?? new SerialDefaults();
				return new SerialLink(setup.Get("port"), setup.Int("baud", serial.Baud), setup.Int("dataBits", serial.DataBits),
						setup.Get("parity") ?? serial.Parity, setup.Get("stopBits") ?? serial.StopBits);
			case "tcp":
				return new TcpLink(setup.Get("host"), setup.Int("tcpPort", 0));
			case "printer":
				var printer = _receiptPrinter?.Invoke() ?? throw new InvalidOperationException("No receipt printer is set up");
				// The printer in use at the time of sending, so a printer reopened later is still reached.
				return new PrinterLink(data => (_receiptPrinter() ?? printer).SendRaw(data), printer.Name);
			default:
				throw new ArgumentException("Profile " + setup.Profile.Id + " has no usable link (" + kind + ")");
			}
		}
	}
}
