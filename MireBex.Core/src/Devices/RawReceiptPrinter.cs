using System;
using MireBex.Core.Printing;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// Receipt printer driven with ESC/POS bytes over a serial or TCP link ("printer.raw"). Work is
	/// queued on the device thread, so a slow printer never holds the caller.
	/// </summary>
	public class RawReceiptPrinter : DeviceBase, IReceiptPrinter
	{
		readonly ReceiptEncoder	_encoder;
		public RawReceiptPrinter(DeviceSetup setup, IDeviceLink link) : base(setup, link)
		{
			int codePage = setup.Int("codePage", 437);
			_encoder = new ReceiptEncoder(setup.Profile, codePage);
			Measure = TextMeasure.ForCodePage(codePage);
		}
		public int Columns			=> ReceiptPrinters.ColumnsOf(Setup);
		public TextMeasure Measure	{get;}
		public bool AutoPrint		=> Setup.Bool("autoPrint", true);
		public int Copies			=> Math.Max(1, Setup.Int("copies", 1));
		public bool OpenDrawerOnCash => Setup.Bool("openDrawerOnCash", true);
		public bool CanSendRaw		=> true;

		public void Print(ReceiptDocument receipt)
		{
			var data = _encoder.Encode(receipt);
			Post(() => Send(data));
		}
		public void OpenDrawer()
		{
			var data = _encoder.OpenDrawer();
			Post(() => Send(data));
		}
		public void SendRaw(byte[] data)
		{
			Post(() => Send(data));
		}
	}
}
